// Stand-in for the weigh station's library and its scale diagnostics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ValviVik.ATR.Hardware.Hardware;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;

namespace WeighStationMachine {
  public class WeighStationMachineInterface : IMachineHardwareInterface {
    // Grams per scale bin.
    public Dictionary<string, double> Weights { get; } = new Dictionary<string, double>();
    public ILockMechanism LockMechanism { get; set; }
    public IDoorSwitch Switch { get; set; }
    public void Initialize() { }
    public void Dispose() { }

    // crib-module-S<channel>-position gives the module and channel, anything else "" and -1.
    public static void ParseCribBin(string cribBin, out string machineName, out int ch) {
      var p = cribBin.Split('-');
      machineName = "";
      ch = -1;
      if(p.Length >= 4 && p[2].Length > 1 && p[2][0] == 'S' && p[2].Skip(1).All(char.IsDigit)) {
        machineName = p[1];
        ch = int.Parse(p[2].Substring(1));
      }
    }
  }

  public class WeighStation : IWeighStation {
    Dictionary<string, double> _unitWeights = new Dictionary<string, double>();
    Dictionary<string, double> _issueStart;

    public IMachineHardwareInterface HardwareInterface { get; } = new WeighStationMachineInterface();
    WeighStationMachineInterface Scales { get { return (WeighStationMachineInterface)HardwareInterface; } }
    public int Crib { get; set; }
    public bool CreateTransOnAllWeightChange { get; set; }

    public event Action<string, double> WeightAdded;
    public event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;
    public event ReceiveReporter Received;

    public void Initialize() { Scales.Switch.DoorClosed += OnDoorClosed; }
    public void Dispose() { Scales.Switch.DoorClosed -= OnDoorClosed; }
    void OnDoorClosed(object sender, EventArgs e) { OnEndIssue(); }

    double Reading(string cribBin) {
      Scales.Weights.TryGetValue(cribBin, out var grams);
      return grams;
    }

    public void OnWeightAdded(string cribBin, double grams) {
      Scales.Weights[cribBin] = Reading(cribBin) + grams;
      WeightAdded?.Invoke(cribBin, grams);
    }

    public bool Adjust(string cribBin, int newQuantity) {
      if(Reading(cribBin) <= 0 || newQuantity <= 0) { return false; }
      _unitWeights[cribBin] = Reading(cribBin) / newQuantity;
      return true;
    }

    public int GetMeasuredBinQuantity(string cribBin) {
      return _unitWeights.TryGetValue(cribBin, out var unit) ? (int)Math.Round(Reading(cribBin) / unit) : -1;
    }

    public bool BeginIssue() {
      if(_issueStart != null) { return false; }
      Scales.LockMechanism.Unlock();
      _issueStart = new Dictionary<string, double>(Scales.Weights);
      return true;
    }

    public void OnEndIssue() {
      if(_issueStart == null) { return; }
      Scales.LockMechanism.Lock();
      var transactions = new List<PassiveIssueObject>();
      foreach(var bin in _unitWeights.Keys) {
        _issueStart.TryGetValue(bin, out var before);
        var units = (before - Reading(bin)) / _unitWeights[bin];
        var quantity = (int)Math.Round(units);
        if(quantity != 0 || (CreateTransOnAllWeightChange && units != 0)) {
          transactions.Add(new PassiveIssueObject { Crib = Crib, CribBin = bin, Quantity = quantity });
        }
      }
      _issueStart = null;
      EndIssue?.Invoke(this, transactions);
    }

    public void Receive(List<string> bins, ReceiveModes mode) {
      foreach(var bin in bins) {
        WeighStationMachineInterface.ParseCribBin(bin, out var machineName, out var ch);
        Received?.Invoke(bin, ch != -1 && Scales.Weights.ContainsKey(bin));
      }
    }

    public string ZeroAllScales() {
      foreach(var bin in Scales.Weights.Keys.ToList()) { Scales.Weights[bin] = 0; }
      return string.Format("{0} scales zeroed", Scales.Weights.Count);
    }

    public string GetScalePerformance(string cribbin, double UnitWeight) {
      if(!Scales.Weights.ContainsKey(cribbin)) { return "no scale at " + cribbin; }
      if(UnitWeight <= 0) { return "unit weight must be above 0"; }
      return string.Format("{0} g, {1:0.##} pieces", Reading(cribbin), Reading(cribbin) / UnitWeight);
    }

    public string GetCribBin(string id, int ch) {
      return Scales.Weights.Keys.FirstOrDefault(bin => {
        WeighStationMachineInterface.ParseCribBin(bin, out var machineName, out var channel);
        return machineName == id && channel == ch;
      }) ?? "";
    }
  }
}

namespace WeighStationMachine.ScaleDiagnostics {
  public class TabbedScaleUtilities : UserControl {
    public TabbedScaleUtilities() {
      var answer = new Label { Dock = DockStyle.Bottom };
      var scales = MachineManager.GlobalManager.ClientMachine as IAnalyzeScalePerformance;
      var zero = new Button { Text = "Zero all" };
      zero.Click += (s, e) => answer.Text = scales.ZeroAllScales();
      var bin = new TextBox();
      var unitWeight = new NumericUpDown { Top = 30, DecimalPlaces = 2 };
      var test = new Button { Text = "Test", Top = 60 };
      test.Click += (s, e) => answer.Text = scales.GetScalePerformance(bin.Text, (double)unitWeight.Value);
      var tabs = new TabControl { Dock = DockStyle.Fill, TabPages = { new TabPage("Calibrate"), new TabPage("Test") } };
      tabs.TabPages[0].Controls.Add(zero);
      tabs.TabPages[1].Controls.AddRange(new Control[] { bin, unitWeight, test });
      Controls.AddRange(new Control[] { tabs, answer });
      Dock = DockStyle.Fill;
    }
  }
}
