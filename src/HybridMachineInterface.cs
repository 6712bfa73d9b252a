/*
 * Wraps one cabinet hardware interface as an IMachineHardwareInterface and passes Initialize and
 * Dispose straight through to it, so starting or stopping this wrapper starts or stops the
 * cabinet.
 */
using AccuDrawerCAHardware;
using ValviVik.ATR.MachineManagement;

namespace HybridRFIDWeighStation {
  // The shared cabinet hardware, started before either sub-machine.
  public class HybridMachineInterface : IMachineHardwareInterface {
    AccuDrawerHardwareInterface _cabinet;

    public HybridMachineInterface(AccuDrawerHardwareInterface cabinet) { _cabinet = cabinet; }

    public void Initialize() { _cabinet.Initialize(); }
    public void Dispose() { _cabinet.Dispose(); }
  }
}
