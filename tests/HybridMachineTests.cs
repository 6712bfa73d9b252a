using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AccuDrawerCAHardware;
using HybridRFIDWeighStation;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using Xunit;

public class HybridMachineTests {
  const string ScaleBin = "5-WS1-S0001-A";
  DummyHardware _reader = new DummyHardware();

  // Wired as the start wires it.
  HybridMachine Make(params string[] tags) {
    var machine = new HybridMachine();
    MachineManager.GlobalManager.ClientMachine = machine;
    _reader.Tags.AddRange(tags.Select(Tag));
    machine.TagReader = _reader;
    machine.Crib = 5;
    machine.Initialize();
    return machine;
  }

  static RFIDTagInfo Tag(string rfidRssi) {
    var p = rfidRssi.Split(':');
    return new RFIDTagInfo { Rfid = p[0], Rssi = int.Parse(p[1]) };
  }

  static void CloseDoor(HybridMachine machine) { ((AccuDrawerHardwareInterface)machine.WeighStationInterface.Switch).CloseDoor(); }

  static string Log(Action action) {
    var console = Console.Out;
    var log = new StringWriter();
    Console.SetOut(log);
    try { action(); } finally { Console.SetOut(console); }
    return log.ToString();
  }

  static string Text(IEnumerable<PassiveIssueObject> transactions) {
    return string.Join(" ", transactions.Select(t => t.Crib + ":" + (t.Rfid ?? t.CribBin) + ":" + t.Quantity));
  }

  [Fact]
  public void IssueSessionEndsOnceWithTagAndWeightTransactions() {
    HybridMachine machine = null;
    Assert.Contains("AccuDrawerHardwareInterface: started", Log(() => machine = Make("E1:60", "E2:60")));
    machine.OnWeightAdded(ScaleBin, 250);
    Assert.True(machine.Adjust(ScaleBin, 10));
    var ended = new List<string>();
    var scans = 0;
    machine.EndIssue += (m, t) => ended.Add(Text(t));
    machine.Scan += (m, time) => scans++;
    Assert.True(machine.BeginIssue());
    _reader.Tags.RemoveAll(t => t.Rfid == "E1");
    machine.OnWeightAdded(ScaleBin, -50);
    CloseDoor(machine);
    Assert.Equal(new[] { "5:E1:1 5:" + ScaleBin + ":2" }, ended);
    Assert.Equal(1, scans);
  }

  [Fact]
  public void RefusedBeginIssueKeepsOneScanHandler() {
    var machine = Make("E1:60");
    var scans = 0;
    machine.Scan += (m, time) => scans++;
    Assert.True(machine.BeginIssue());
    Assert.False(machine.BeginIssue());
    CloseDoor(machine);
    Assert.Equal(1, scans);
  }
}
