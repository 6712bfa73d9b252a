/*
 * xUnit tests that build a HybridMachine as the console start does and run issue sessions by
 * opening an issue and raising the cabinet's DoorClosed, checking each EndIssue as
 * crib:rfid-or-bin:quantity strings. Other tests cover bin routing, sync upload order, the
 * threshold and domestic-tag rules, diagnostics and disposal. Each test gets a fresh instance, so
 * the reader and counters start empty, while the global managers and upload lists are static and
 * shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AccuDrawerCAHardware;
using HybridRFIDWeighStation;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using Xunit;

public class HybridMachineTests {
  /// <summary>
  /// Parses to module WS1, channel 1, because "S0001" is an S followed by digits.
  /// </summary>
  const string ScaleBin = "5-WS1-S0001-A";
  DummyHardware _reader = new DummyHardware();
  List<string> _ended = new List<string>();
  int _scans;

  // Wired as the start wires it, with a scale holding 10 pieces of 25 g.
  HybridMachine Make(params string[] rfids) {
    var machine = new HybridMachine();
    MachineManager.GlobalManager.ClientMachine = machine;
    _reader.Tags.AddRange(rfids.Select(rfid => Tag(rfid, 60)));
    machine.TagReader = _reader;
    machine.Crib = 5;
    machine.EndIssue += (m, t) => _ended.Add(string.Join(" ", t.Select(o => o.Crib + ":" + (o.Rfid ?? o.CribBin) + ":" + o.Quantity)));
    machine.Scan += (m, time) => _scans++;
    machine.Initialize();
    // Adding 250 g and then setting a count of 10 gives a unit weight of 250 / 10 = 25 g.
    machine.OnWeightAdded(ScaleBin, 250);
    machine.Adjust(ScaleBin, 10);
    return machine;
  }

  static RFIDTagInfo Tag(string rfid, int rssi) { return new RFIDTagInfo { Rfid = rfid, Rssi = rssi }; }

  static void CloseDoor(HybridMachine machine) { ((AccuDrawerHardwareInterface)machine.WeighStationInterface.Switch).CloseDoor(); }

  /// <summary>
  /// Joins every EndIssue of the session with "|", so an exact single result also shows that only
  /// one EndIssue was raised.
  /// </summary>
  string Session(HybridMachine machine, Action during = null) {
    _ended.Clear();
    Assert.True(machine.BeginIssue());
    during?.Invoke();
    CloseDoor(machine);
    return string.Join("|", _ended);
  }

  static string Log(Action action) {
    var console = Console.Out;
    var log = new StringWriter();
    Console.SetOut(log);
    action();
    Console.SetOut(console);
    return log.ToString();
  }

  [Fact]
  public void IssueSessionEndsOnceWithBothTransactions() {
    HybridMachine machine = null;
    Assert.Contains("AccuDrawerHardwareInterface: started", Log(() => machine = Make("E1", "E2")));
    // E1 leaving gives quantity 1 (taken); taking off 50 g at 25 g a piece gives (250 − 200) / 25
    // = 2.
    Assert.Equal("5:E1:1 5:" + ScaleBin + ":2", Session(machine, () => {
      _reader.Tags.RemoveAll(t => t.Rfid == "E1");
      machine.OnWeightAdded(ScaleBin, -50);
    }));
  }

  [Fact]
  public void RefusedBeginIssueKeepsOneScanHandler() {
    var machine = Make();
    Assert.True(machine.BeginIssue());
    Assert.False(machine.BeginIssue());
    CloseDoor(machine);
    Assert.Equal(1, _scans);
  }

  [Fact]
  public void HostEndingTheWeighStationWaitsForTheDrawer() {
    var machine = Make();
    // The direct OnEndIssue closes the weigh station's count at (250 − 225) / 25 = 1; the second
    // 25 g comes after it, so the door close reports 1, not 2.
    Assert.Equal("5:" + ScaleBin + ":1", Session(machine, () => {
      machine.OnWeightAdded(ScaleBin, -25);
      ((IWeighStation)machine).OnEndIssue();
      Assert.Empty(_ended);
      machine.OnWeightAdded(ScaleBin, -25);
    }));
  }

  [Fact]
  public void AdjustRoutesScaleAddressesToTheWeighStation() {
    var machine = Make();
    var grams = 0.0;
    machine.WeightAdded += (bin, g) => grams += g;
    machine.OnWeightAdded(ScaleBin, -50);
    Assert.Equal(8, machine.GetMeasuredBinQuantity(ScaleBin));
    Assert.Equal(-50, grams);
    // This is a scale address with no weight, so the weigh station refuses it because it reads 0.
    Assert.False(machine.Adjust("5-WS1-S0002-A", 5));
    // With an empty module part, true is expected, which the weigh station cannot give for a bin
    // that has no weight.
    Assert.True(machine.Adjust("5--S0002-A", 5));
    Assert.False(machine.Adjust("5-D1-3-A", -1));
  }

  [Fact]
  public void ReceiveRoutesBinsAndForwardsResults() {
    var machine = Make();
    var results = new List<string>();
    machine.Received += (bin, success) => results.Add(bin + success);
    machine.Receive(new List<string> { ScaleBin, "A-B-s0009-X", "A-B-S009-X", "A-B-S0009" }, ReceiveModes.Normal);
    // Results come grouped, not in input order; the S009 and S0009 bins report True although no
    // scale holds them, and the lowercase s fails ParseCribBin's S check, which gives False.
    Assert.Equal(new[] { "A-B-S009-XTrue", "A-B-S0009True", ScaleBin + "True", "A-B-s0009-XFalse" }, results);
  }

  [Fact]
  public void SyncUploadsRfidThenPendingTransactionsOnce() {
    Make();
    // Two machines are made, yet the log must show "Uploading" only once.
    Make();
    ATRLiteRFID.GlobalManager.Transactions.Add(new PassiveIssueObject { Rfid = "E1" });
    DataUploader.PendingTransactions.Add(new PassiveIssueObject { CribBin = ScaleBin });
    var log = Log(ATRLiteManager.Global.Sync);
    Assert.Equal(log.IndexOf("Uploading"), log.LastIndexOf("Uploading"));
    Assert.InRange(log.IndexOf("rfid E1"), 0, log.IndexOf("bin " + ScaleBin));
    Assert.Empty(ATRLiteRFID.GlobalManager.Transactions.Concat(DataUploader.PendingTransactions));
  }

  [Fact]
  public void NewTagsAboveThresholdAreReturnsOnlyWhenDomestic() {
    var machine = Make("E1");
    machine.Threshold = 50;
    // E2 is below the threshold of 50 and E3 is above it; discovery still reports all three.
    _reader.Tags.AddRange(new[] { Tag("E2", 40), Tag("E3", 60) });
    var seen = new List<string>();
    machine.DiscoveryReport += (s, e) => seen.Add(e.Tag.Rfid);
    machine.StartDiscovery();
    machine.TagAdded += (s, e) => seen.Add(e.Tag.Rfid);
    machine.RescanResults += (s, e) => seen.Add(e.Added.Count + " added");
    Assert.Equal(1, machine.RemoveFromCurrentTags("E1"));
    // E1 was taken out of the current tags but stayed domestic from the harvest, so it rescans as
    // added and returns as -1; E3 is added but not domestic, and E2 is filtered out.
    Assert.Equal("5:E1:-1", Session(machine));
    Assert.Equal(new[] { "E1", "E2", "E3", "E1", "E3", "2 added" }, seen);
    machine.AssignMode = true;
    machine.ClearCurrentTags();
    // With AssignMode on, both re-added tags become domestic and no transaction results.
    Assert.Equal("", Session(machine));
    machine.AssignMode = false;
    machine.ClearCurrentTags();
    // E1 and E3 are now both domestic, so each returns as -1.
    Assert.Equal("5:E1:-1 5:E3:-1", Session(machine));
  }

  [Fact]
  public void ScaleDiagnosticsAnswerThroughTheHybrid() {
    var machine = Make();
    Assert.IsAssignableFrom<System.Windows.Forms.Control>(Activator.CreateInstance(machine.ControlType));
    Assert.Equal(ScaleBin, machine.GetCribBin("WS1", 1));
    Assert.Contains("10 pieces", machine.GetScalePerformance(ScaleBin, 25));
    Assert.Contains("above 0", machine.GetScalePerformance(ScaleBin, 0));
    Assert.StartsWith("1 ", machine.ZeroAllScales());
  }

  [Fact]
  public void DisposedMachineIgnoresTheDoor() {
    var machine = Make("E1");
    machine.BeginIssue();
    machine.Dispose();
    CloseDoor(machine);
    Assert.Equal(0, _scans + _ended.Count);
  }
}
