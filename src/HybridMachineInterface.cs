using AccuDrawerCAHardware;
using ValviVik.ATR.MachineManagement;

namespace HybridRFIDWeighStation {
  // The shared cabinet hardware, started before either sub-machine.
  public class HybridMachineInterface : IMachineHardwareInterface {
    AccuDrawerHardwareInterface _accudrawerInterface;

    public HybridMachineInterface(AccuDrawerHardwareInterface accudrawerInterface) {
      _accudrawerInterface = accudrawerInterface;
    }

    public void Initialize() { _accudrawerInterface.Initialize(); }
    public void Dispose() { _accudrawerInterface.Dispose(); }
  }
}
