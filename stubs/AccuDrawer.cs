// Stand-in for the RFID drawer cabinet's library: its controller and machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

namespace AccuDrawerCAHardware {
  public class AccuDrawerHardwareInterface : IMachineHardwareInterface, IDoorSwitch {
    public event EventHandler DoorClosed;
    public void Initialize() { MachineManager.OnLogEvent(this, "started"); }
    public void Dispose() { MachineManager.OnLogEvent(this, "stopped"); }
    public void Unlock() { MachineManager.OnLogEvent(this, "unlocked"); }
    public void CloseDoor() { DoorClosed?.Invoke(this, EventArgs.Empty); }
  }

  public class AccuDrawerMachine : IRFIDMachine {
    List<RFIDTagInfo> _current = new List<RFIDTagInfo>();
    HashSet<string> _domestic = new HashSet<string>();
    bool _issueOpen;

    public AccuDrawerHardwareInterface HardwareInterface { get; } = new AccuDrawerHardwareInterface();
    public IRFIDTagReader TagReader { get; set; }
    public int Crib { get; set; }
    public int Threshold { get; set; } // the least Rssi a read tag needs
    public bool InitialHarvestTaken { get; set; }
    public bool AssignMode { get; set; }
    public bool UsingPowerSave { get { return !_issueOpen; } }

    public event EventHandler<RescanEventArgs> RescanResults;
    public event EventHandler<DiscoveryEventArgs> DiscoveryReport;
    public event EventHandler<TagEventArgs> TagAdded;
    public event Action<IPassiveIssue, TimeSpan> Scan;
    public event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;
    public event ReceiveReporter Received;

    public void Initialize() {
      HardwareInterface.DoorClosed += OnDoorClosed;
      Rescan();
    }

    public void Dispose() { HardwareInterface.DoorClosed -= OnDoorClosed; }

    public bool BeginIssue() {
      if(TagReader == null) { return false; }
      HardwareInterface.Unlock();
      _issueOpen = true;
      return true;
    }

    void OnDoorClosed(object sender, EventArgs e) {
      if(!_issueOpen) { return; }
      _issueOpen = false;
      EndIssue?.Invoke(this, Rescan());
    }

    List<PassiveIssueObject> Rescan() {
      var transactions = new List<PassiveIssueObject>();
      if(TagReader == null) { return transactions; }
      var watch = Stopwatch.StartNew();
      var read = TagReader.ReadTags().Where(t => t.Rssi >= Threshold).ToList();
      Scan?.Invoke(this, watch.Elapsed);
      if(!InitialHarvestTaken) {
        _current = read;
        _domestic.UnionWith(read.Select(t => t.Rfid));
        InitialHarvestTaken = true;
        return transactions;
      }
      var removed = _current.Where(c => !read.Any(t => t.Rfid == c.Rfid)).ToList();
      var added = read.Where(t => !_current.Any(c => c.Rfid == t.Rfid)).ToList();
      transactions.AddRange(removed.Select(t => new PassiveIssueObject { Crib = Crib, Rfid = t.Rfid, Quantity = 1 }));
      foreach(var tag in added) {
        TagAdded?.Invoke(this, new TagEventArgs { Tag = tag });
        if(AssignMode) {
          _domestic.Add(tag.Rfid);
        } else if(_domestic.Contains(tag.Rfid)) {
          transactions.Add(new PassiveIssueObject { Crib = Crib, Rfid = tag.Rfid, Quantity = -1 });
        }
      }
      _current = read;
      RescanResults?.Invoke(this, new RescanEventArgs { Added = added, Removed = removed });
      return transactions;
    }

    public IEnumerable<RFIDTagInfo> GetCurrentTags() { return _current.ToList(); }
    public void ClearCurrentTags() { _current.Clear(); }
    public int RemoveFromCurrentTags(string rfid) { return _current.RemoveAll(t => t.Rfid == rfid); }
    public void FlushDomestic() { _domestic.Clear(); }
    public void AddToDomestic(string tag) { _domestic.Add(tag); }

    public void StartDiscovery() {
      foreach(var tag in TagReader.ReadTags()) { DiscoveryReport?.Invoke(this, new DiscoveryEventArgs { Tag = tag }); }
    }

    public bool Adjust(string cribBin, int newQuantity) {
      if(newQuantity < 0) { return false; }
      MachineManager.OnLogEvent(this, "{0} now holds {1}", cribBin, newQuantity);
      return true;
    }

    public void Receive(List<string> bins, ReceiveModes mode) {
      foreach(var bin in bins) { Received?.Invoke(bin, !string.IsNullOrEmpty(bin)); }
    }
  }
}
