// Stand-in for the host's machine-management API; logs to the console.
using System;
using System.Collections.Generic;
using ValviVik.ATR.Hardware;

namespace ValviVik.ATR.MachineManagement {
  public class FriendlyNameAttribute : Attribute {
    public FriendlyNameAttribute(string name) { Name = name; }
    public string Name { get; }
  }
  public enum IssueMode { Barcode }
  public enum ReceiveModes { Normal }
  public delegate void ReceiveReporter(string bin, bool success);

  public class PassiveIssueObject {
    public int Crib, Quantity; // Quantity: taken > 0, returned < 0
    public string CribBin, Rfid;
    public override string ToString() { return string.Format("crib {0} bin {1} rfid {2} quantity {3}", Crib, CribBin, Rfid, Quantity); }
  }

  public interface IMachineHardwareInterface : IDisposable { void Initialize(); }
  public interface IMachine : IDisposable {
    int Crib { get; set; }
    void Initialize();
  }
  public interface IPassiveIssue {
    bool BeginIssue();
    event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;
  }

  public class MachineManager {
    public static MachineManager GlobalManager { get; } = new MachineManager();
    public IMachine ClientMachine { get; set; }
    public static void OnLogEvent(object source, string format, params object[] args) { OnDebugLogEvent(source, string.Format(format, args)); }
    public static void OnDebugLogEvent(object source, string message) { Console.WriteLine("{0}: {1}", source, message); }
  }
}

namespace ValviVik.ATR.MachineManagement.Hardware {
  public class TagEventArgs : EventArgs { public RFIDTagInfo Tag; }
  public class DiscoveryEventArgs : TagEventArgs { }
  public class RescanEventArgs : EventArgs { public IList<RFIDTagInfo> Added, Removed; }
}

namespace ValviVik.ATR.MachineManagement.MachineSpecificBL {
  public interface IRFIDMachine : IMachine, IPassiveIssue { }
  public interface IAnalyzeScalePerformance {
    string GetScalePerformance(string cribbin, double UnitWeight);
    string ZeroAllScales();
    string GetCribBin(string id, int ch);
  }
  public interface IWeighStation : IMachine, IPassiveIssue, IAnalyzeScalePerformance { void OnEndIssue(); }
  public class DomesticTagRequestEventArgs : EventArgs { }
}
