// Stand-in for the devices; DummyHardware simulates the cabinet.
using System;
using System.Collections.Generic;
using ValviVik.ATR.MachineManagement;

namespace ValviVik.ATR.Hardware {
  public class RFIDTagInfo {
    public string Rfid;
    public int Rssi;
  }
  public interface IRFIDTagReader { IList<RFIDTagInfo> ReadTags(); }
}

namespace ValviVik.ATR.Hardware.Hardware {
  public interface ILockMechanism { void Unlock(); void Lock(); }
  public interface IDoorSwitch { event EventHandler DoorClosed; }

  public class DummyHardware : ILockMechanism, IRFIDTagReader {
    // What lies in the drawer.
    public List<RFIDTagInfo> Tags { get; } = new List<RFIDTagInfo>();
    public IList<RFIDTagInfo> ReadTags() { return new List<RFIDTagInfo>(Tags); }
    public void Unlock() { MachineManager.OnLogEvent(this, "unlocked"); }
    public void Lock() { MachineManager.OnLogEvent(this, "locked"); }
  }
}
