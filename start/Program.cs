// The start: the host's part, one command a line.
using System;
using System.Linq;
using System.Windows.Forms;
using AccuDrawerCAHardware;
using HybridRFIDWeighStation;
using ValviVik.ATR.BOL;
using ValviVik.ATR.Hardware;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

static class Program {
  const string Usage = "commands: begin|close|end|tag ID RSSI|untag ID|weigh BIN G|adjust BIN N|receive BIN..|count BIN|tags|remove ID|clear"
    + "|threshold N|harvest|discover|assign on/off|domestic ID|flush|status|perf BIN UNIT|zero|scalebin ID CH|sync|diag|quit";

  /// <summary>
  /// The first argument is the crib; each further RFID:RSSI argument seeds the simulated reader
  /// with a tag already lying in the drawer.
  /// </summary>
  static void Main(string[] args) {
    if(args.Length == 0) { Console.WriteLine("usage: Start.exe CRIB [RFID:RSSI ...]"); return; }
    var machine = new HybridMachine();
    // Set first so that the scale diagnostics control opened by "diag", which reads ClientMachine
    // in its constructor, finds this machine.
    MachineManager.GlobalManager.ClientMachine = machine;
    var reader = new DummyHardware();
    // A missing colon or a non-numeric RSSI throws here, outside the command loop's catch.
    reader.Tags.AddRange(args.Skip(1).Select(a => a.Split(':')).Select(p => new RFIDTagInfo { Rfid = p[0], Rssi = int.Parse(p[1]) }));
    machine.TagReader = reader;
    machine.Crib = int.Parse(args[0]);
    // Transactions with an RFID go to ATRLiteRFID's list and all others, such as scale
    // transactions naming only a bin, to DataUploader's pending list; each list is emptied when it
    // is uploaded.
    machine.EndIssue += (m, transactions) => {
      foreach(var t in transactions) {
        Console.WriteLine("EndIssue: " + t);
        (t.Rfid != null ? ATRLiteRFID.GlobalManager.Transactions : DataUploader.PendingTransactions).Add(t);
      }
    };
    machine.Scan += (m, time) => Console.WriteLine("Scan: " + time);
    machine.Received += (bin, success) => Console.WriteLine("Received: {0} {1}", bin, success);
    machine.TagAdded += (s, e) => Console.WriteLine("TagAdded: " + e.Tag.Rfid);
    machine.RescanResults += (s, e) => Console.WriteLine("RescanResults: added {0}, removed {1}", e.Added.Count, e.Removed.Count);
    machine.DiscoveryReport += (s, e) => Console.WriteLine("DiscoveryReport: {0} {1}", e.Tag.Rfid, e.Tag.Rssi);
    machine.WeightAdded += (bin, grams) => Console.WriteLine("WeightAdded: {0} {1}", bin, grams);
    machine.Initialize();
    Console.WriteLine(((FriendlyNameAttribute)Attribute.GetCustomAttribute(typeof(HybridMachine), typeof(FriendlyNameAttribute))).Name + " ready");
    string line;
    // Stops at the end of input or on a line that reads "quit" once trimmed; the machine is
    // disposed in both cases.
    while((line = Console.ReadLine()) != null && line.Trim() != "quit") {
      var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // Only index and format errors become the usage text, e.g. "weigh BIN" without grams fails
      // at w[2]; any other exception ends the program.
      try { Console.WriteLine(w.Length > 0 ? Run(machine, reader, w) : ""); } catch(Exception e) when(e is IndexOutOfRangeException || e is FormatException) { Console.WriteLine(Usage); }
    }
    machine.Dispose();
  }

  static object Run(HybridMachine m, DummyHardware reader, string[] w) {
    switch(w[0]) {
      case "begin": return m.BeginIssue();
      // Assumes the weigh station's door switch is the cabinet interface; raising its DoorClosed
      // takes the place of shutting the door.
      case "close": ((AccuDrawerHardwareInterface)m.WeighStationInterface.Switch).CloseDoor(); break;
      // Ends only the weigh station's side; the tests expect no EndIssue until the door closes.
      case "end": ((IWeighStation)m).OnEndIssue(); break;
      // Changes only what the reader returns on its next read; nothing is scanned until then.
      case "tag": reader.Tags.Add(new RFIDTagInfo { Rfid = w[1], Rssi = int.Parse(w[2]) }); break;
      case "untag": return reader.Tags.RemoveAll(t => t.Rfid == w[1]);
      case "weigh": m.OnWeightAdded(w[1], double.Parse(w[2])); break;
      case "adjust": return m.Adjust(w[1], int.Parse(w[2]));
      case "receive": m.Receive(w.Skip(1).ToList(), ReceiveModes.Normal); break;
      case "count": return m.GetMeasuredBinQuantity(w[1]);
      case "tags": return string.Join(" ", m.GetCurrentTags().Select(t => t.Rfid));
      case "remove": return m.RemoveFromCurrentTags(w[1]);
      case "clear": m.ClearCurrentTags(); break;
      case "threshold": m.Threshold = int.Parse(w[1]); break;
      // In AccuDrawerMachine's scan, a cleared flag turns the next read into the baseline, with
      // every tag marked domestic and no transactions.
      case "harvest": m.InitialHarvestTaken = false; break;
      case "discover": m.StartDiscovery(); break;
      case "assign": m.AssignMode = w[1] == "on"; break;
      case "domestic": m.AddToDomestic(w[1]); break;
      case "flush": m.FlushDomestic(); break;
      case "status":
        return string.Join(" ", m.Crib, m.CribType, m.MachineIssueMode, "powersave", m.UsingPowerSave, "assign", m.AssignMode, "harvest", m.InitialHarvestTaken);
      case "perf": return m.GetScalePerformance(w[1], double.Parse(w[2]));
      case "zero": return m.ZeroAllScales();
      case "scalebin": return m.GetCribBin(w[1], int.Parse(w[2]));
      case "sync": ATRLiteManager.Global.Sync(); break;
      case "diag":
        // Builds ControlType with its parameterless constructor and shows it in a modal window.
        new Form { Text = m.ConfigTitle, Controls = { (Control)Activator.CreateInstance(m.ControlType) } }.ShowDialog();
        break;
      default: return Usage;
    }
    return "ok";
  }
}
