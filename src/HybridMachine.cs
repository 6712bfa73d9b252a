/*
 * Combines an RFID drawer machine and a weigh station into one machine that callers drive through
 * a single set of interfaces. The constructor builds both inner machines, wires the scale's lock
 * and door switch, and forwards their tag, rescan, discovery and weight events under this object
 * as sender. An issue session starts both sides; each side's end-of-issue is collected under a
 * lock, and one combined EndIssue fires only once both have reported. Adjust and Receive send each
 * bin to the scale or the drawer by the bin's text, and most RFID members simply delegate to the
 * drawer.
 */
using System;
using System.Collections.Generic;
using ValviVik.ATR.MachineManagement;
using ValviVik.ATR.MachineManagement.Hardware;
using WeighStationMachine;
using ValviVik.ATR.Hardware;
using AccuDrawerCAHardware;
using ValviVik.ATR.MachineManagement.MachineSpecificBL;
using System.Linq;
using ValviVik.ATR.Hardware.Hardware;

namespace HybridRFIDWeighStation {
  [FriendlyName("Hybrid Accucab/Weigh Station")]
  public class HybridMachine : IRFIDMachine, IWeighStation {
    AccuDrawerMachine _accudrawer;
    WeighStation _weighStation;
    /// <summary>
    /// Wraps the drawer's hardware interface in the constructor; the HardwareInterface setter can
    /// replace it with any HybridMachineInterface.
    /// </summary>
    HybridMachineInterface _hardwareInterface = null;
    int _crib;

    /// <summary>
    /// The weigh station gets a DummyHardware as its lock mechanism and takes the drawer's hardware
    /// interface as its door switch, so the scale follows the drawer's door.
    /// </summary>
    public HybridMachine() {
      var accudrawerHardware = new DummyHardware();
      _accudrawer = new AccuDrawerMachine();
      _accudrawer.RescanResults += _accudrawer_RescanResults;
      _accudrawer.DiscoveryReport += OnDiscoveryReport;
      _weighStation = new WeighStation();
      _weighStation.WeightAdded += _weighStation_WeightAdded;

      (_weighStation.HardwareInterface as WeighStationMachineInterface).LockMechanism = accudrawerHardware;
      (_weighStation.HardwareInterface as WeighStationMachineInterface).Switch = _accudrawer.HardwareInterface as IDoorSwitch;

      _hardwareInterface = new HybridMachineInterface(_accudrawer.HardwareInterface as AccuDrawerHardwareInterface);
      // The handler is static, so removing it before adding keeps a single subscription however
      // many instances are built.
      ValviVik.ATR.BOL.ATRLiteManager.Global.Syncing -= Global_Syncing;
      ValviVik.ATR.BOL.ATRLiteManager.Global.Syncing += Global_Syncing;
    }

    void _weighStation_WeightAdded(string cribBin, double weight) {
      if(WeightAdded != null) { WeightAdded(cribBin, weight); }
    }

    void _accudrawer_RescanResults(object sender, RescanEventArgs e) {
      if(RescanResults != null) { RescanResults(this, e); }
    }

    /// <summary>
    /// Runs the extra upload only in the Sending state; any other state returns null.
    /// </summary>
    static Action Global_Syncing(ValviVik.ATR.BOL.ATRLiteManager manager, ValviVik.ATR.BOL.ATRLiteManager.SyncState state) {
      if(state == ValviVik.ATR.BOL.ATRLiteManager.SyncState.Sending) {
        return CustomUploader;
      }
      return null;
    }

    /// <summary>
    /// Uploads the RFID transactions first and the pending non-RFID ones second.
    /// </summary>
    static void CustomUploader() {
      MachineManager.OnLogEvent("Hybrid Machine", "Uploading hybrid transactions");
      ValviVik.ATR.BOL.DataUploader.UploadRfidTransactions(ValviVik.ATR.BOL.ATRLiteRFID.GlobalManager);
      ValviVik.ATR.BOL.DataUploader.UploadNonRfidPendingTransactions();
    }

    public WeighStationMachineInterface WeighStationInterface {
      get {
        if(_weighStation != null) {
          // Reads the scale interface from the global client machine cast to HybridMachine, not
          // from this instance's field; the null check only tests this instance.
          return (MachineManager.GlobalManager.ClientMachine as HybridMachine)._weighStation.HardwareInterface as WeighStationMachineInterface;
        }
        return null;
      }
    }

    /// <summary>
    /// The hybrid interface is initialized before either inner machine. TagAdded is attached before
    /// the drawer initializes, so any tag it reports while starting is forwarded.
    /// </summary>
    public void Initialize() {
      _hardwareInterface.Initialize();
      _accudrawer.TagAdded += _accudrawer_TagAdded;
      _accudrawer.Initialize();
      _weighStation.Initialize();
    }

    void _accudrawer_TagAdded(object sender, TagEventArgs e) {
      if(TagAdded != null) { TagAdded(this, e); }
    }

    #region IMachine Members

    public IMachineHardwareInterface HardwareInterface {
      get { return _hardwareInterface; }
      set { _hardwareInterface = (HybridMachineInterface)value; }
    }

    /// <summary>
    /// Keeps the crib number the same across this object and both inner machines.
    /// </summary>
    public int Crib {
      get { return _crib; }
      set {
        _crib = value;
        _weighStation.Crib = value;
        _accudrawer.Crib = value;
      }
    }

    public IssueMode MachineIssueMode { get { return IssueMode.Barcode; } }
    public void Dispose() {
      _accudrawer.Dispose();
      _weighStation.Dispose();
      _hardwareInterface.Dispose();
    }
    #endregion

    bool _weighStationDone = false;
    List<PassiveIssueObject> _issues = new List<PassiveIssueObject>();
    bool _accudrawerDone = false;
    object _endIssueSyncObj = new object();
    bool _alreadyIssued = false;

    #region IPassiveIssue Members
    /// <summary>
    /// Resets both done flags, the shared issue list and the single-fire guard before either side
    /// can report. Because &amp;&amp; short-circuits, the drawer never begins its issue when the
    /// weigh station's BeginIssue returns false.
    /// </summary>
    public bool BeginIssue() {
      _alreadyIssued = false;
      // Scan is attached here and detached in _accudrawer_EndIssue; removed first, like EndIssue,
      // so calling BeginIssue again before the drawer ends keeps a single handler.
      _accudrawer.Scan -= _accudrawer_Scan;
      _accudrawer.Scan += _accudrawer_Scan;
      _weighStationDone = false;
      _accudrawerDone = false;
      _issues = new List<PassiveIssueObject>();
      // End handlers are removed before being added, so calling BeginIssue again keeps one handler
      // per side.
      _accudrawer.EndIssue -= _accudrawer_EndIssue;
      _weighStation.EndIssue -= _weighStation_EndIssue;
      _accudrawer.EndIssue += _accudrawer_EndIssue;
      _weighStation.EndIssue += _weighStation_EndIssue;
      return _weighStation.BeginIssue() && _accudrawer.BeginIssue();
    }

    /// <summary>
    /// Shares the lock with the drawer's handler, so the list append, the flag and the completion
    /// check happen as one step even if both sides finish on different threads.
    /// </summary>
    void _weighStation_EndIssue(IPassiveIssue sender, IList<PassiveIssueObject> issues) {
      lock(_endIssueSyncObj) {
        _issues.AddRange(issues);
        _weighStationDone = true;
        MachineManager.OnLogEvent(this, "Weigh Station EndIssue");
        OnEndIssue();
      }
    }

    /// <summary>
    /// Scan forwarding stops as soon as the drawer ends, before the lock is taken.
    /// </summary>
    void _accudrawer_EndIssue(IPassiveIssue sender, IList<PassiveIssueObject> issues) {
      _accudrawer.Scan -= _accudrawer_Scan;
      lock (_endIssueSyncObj) {
        _issues.AddRange(issues);
        _accudrawerDone = true;
        MachineManager.OnLogEvent(this, "AccuCab EndIssue");
        OnEndIssue();
      }
    }

    /// <summary>
    /// The explicit IWeighStation member forwards to the scale, while the public OnEndIssue below
    /// is the combined completion check.
    /// </summary>
    void IWeighStation.OnEndIssue() {
      _weighStation.OnEndIssue();
    }

    /// <summary>
    /// Fires only when both flags are set, and _alreadyIssued stops a second firing until
    /// BeginIssue resets it. With the scale reporting two items and the drawer one, the first
    /// report returns without firing and the second fires once with three items.
    /// </summary>
    public void OnEndIssue() {
      if(!_alreadyIssued) {
        if(_weighStationDone && _accudrawerDone) {
          _alreadyIssued = true;
          if(_issues.Count > 0) {
            foreach(PassiveIssueObject issue in _issues) {
              MachineManager.OnDebugLogEvent(this, string.Format("Transactions Created: {0}", issue));
            }
          } else {
            MachineManager.OnDebugLogEvent(this, "NO Transactions CREATED");
          }
          MachineManager.OnLogEvent(this, "All issues complete: {0} transactions created", _issues.Count);
          if(EndIssue != null) {
            MachineManager.OnLogEvent(this, "Firing 'EndIssue' event");
            // Subscribers get a copy, so the next BeginIssue replacing _issues doesn't touch the
            // list they hold.
            EndIssue(this, new List<PassiveIssueObject>(_issues));
          } else {
            MachineManager.OnLogEvent(this, "ERROR: No subscribers to 'EndIssue' for hybrid machine");
          }
        }
      }
    }

    void _accudrawer_Scan(IPassiveIssue sender, TimeSpan duration) {
      if(Scan != null) {
        Scan(this, duration);
      }
    }

    public event Action<IPassiveIssue, IList<PassiveIssueObject>> EndIssue;
    public event Action<IPassiveIssue, TimeSpan> Scan;

    #endregion

    #region IAdjust Members

    /// <summary>
    /// When parsing leaves the channel at -1 or yields no machine name, the bin goes to the drawer;
    /// otherwise it goes to the scale.
    /// </summary>
    public bool Adjust(string cribBin, int newQuantity) {
      string machineName = string.Empty;
      int ch = -1;
      WeighStationMachineInterface.ParseCribBin(cribBin, out machineName, out ch);
      if(ch == -1 || string.IsNullOrEmpty(machineName)) {
        return _accudrawer.Adjust(cribBin, newQuantity);
      } else {
        return _weighStation.Adjust(cribBin, newQuantity);
      }
    }

    #endregion

    #region IReceive Members

    /// <summary>
    /// Forwarding is attached only for these two calls, so a receive result reaches this object's
    /// subscribers only if an inner machine reports it before its Receive returns.
    /// </summary>
    public void Receive(List<string> bins, ReceiveModes mode) {
      _accudrawer.Received += OnReceive;
      _weighStation.Received += OnReceive;

      // Each bin goes to exactly one side, decided by IsScaleBin.
      var scaleBins = new List<string>(bins.Where(o => IsScaleBin(o)));
      var accudrawerBins = new List<string>(bins.Where(o => !IsScaleBin(o)));
      _accudrawer.Receive(accudrawerBins, mode);
      _weighStation.Receive(scaleBins, mode);

      _accudrawer.Received -= OnReceive;
      _weighStation.Received -= OnReceive;
    }

    /// <summary>
    /// Needs at least four dash-separated parts. For "1-2-S1234-4" the third part "S1234" starts
    /// with S and has five characters, so the result is true; "1-2-S1234" has three parts and gives
    /// false.
    /// </summary>
    bool IsScaleBin(string cribBin) {
      var parts = cribBin.Split('-');
      if(parts.Length <= 3) { return false; }
      var binStr = parts[2];
      return binStr.StartsWith("S", StringComparison.CurrentCultureIgnoreCase) && binStr.Length == 5;
    }

    void OnReceive(string bin, bool success) {
      if(_receiveReporter != null) {
        _receiveReporter(bin, success);
      }
    }

    ReceiveReporter _receiveReporter;
    /// <summary>
    /// The accessors keep the handlers in a private delegate, and OnReceive raises it on behalf of
    /// both inner machines.
    /// </summary>
    public event ReceiveReporter Received {
      add {
        _receiveReporter = (ReceiveReporter)Delegate.Combine(_receiveReporter, value);
      }
      remove {
        _receiveReporter = (ReceiveReporter)Delegate.Remove(_receiveReporter, value);
      }
    }

    #endregion

    public int CribType { get { return 17; } }
    #region IMachineValidation Members

    public string ConfigTitle {
      get { return "WeighStation Diagnostics"; }
    }

    public string ConfigDescription {
      get { return "Calibrate and Test Scales"; }
    }

    /// <summary>
    /// The diagnostics control shown for this machine is the scale utilities, not a drawer screen.
    /// </summary>
    public Type ControlType {
      get { return typeof(WeighStationMachine.ScaleDiagnostics.TabbedScaleUtilities); }
    }

    #endregion


    /// <summary>
    /// The tag reader, tag list, threshold, harvest flag and discovery all belong to the drawer
    /// alone; the scale has no part in RFID.
    /// </summary>
    public IRFIDTagReader TagReader {
      get {
        return _accudrawer.TagReader;
      }
      set {
        _accudrawer.TagReader = value;
      }
    }

    public IEnumerable<RFIDTagInfo> GetCurrentTags() {
      return _accudrawer.GetCurrentTags();
    }

    public void ClearCurrentTags() {
      _accudrawer.ClearCurrentTags();
    }

    public int Threshold {
      get {
        return _accudrawer.Threshold;
      }
      set {
        _accudrawer.Threshold = value;
      }
    }

    public event EventHandler<TagEventArgs> TagAdded;

    public event EventHandler<ValviVik.ATR.MachineManagement.Hardware.RescanEventArgs> RescanResults;

    public int RemoveFromCurrentTags(string rfid) {
      return _accudrawer.RemoveFromCurrentTags(rfid);
    }

    public bool InitialHarvestTaken {
      get {
        return _accudrawer.InitialHarvestTaken;
      }
      set {
        _accudrawer.InitialHarvestTaken = value;
      }
    }

    public void StartDiscovery() {
      _accudrawer.StartDiscovery();
    }

    /// <summary>
    /// Passes on the drawer's original sender, unlike the tag and rescan handlers, which put this
    /// object as sender.
    /// </summary>
    void OnDiscoveryReport(object sender, DiscoveryEventArgs e) {
      if(DiscoveryReport != null) { DiscoveryReport(sender, e); }
    }

    public event EventHandler<DiscoveryEventArgs> DiscoveryReport;

    public bool UsingPowerSave {
      get { return _accudrawer.UsingPowerSave; }
    }

    public bool AssignMode {
      get {
        return _accudrawer.AssignMode;
      }
      set {
        _accudrawer.AssignMode = value;
      }
    }

    /// <summary>
    /// The domestic tag list is kept by the drawer, and these members only forward to it.
    /// </summary>
    public void FlushDomestic() {
      _accudrawer.FlushDomestic();
    }

    public void AddToDomestic(string tag) {
      _accudrawer.AddToDomestic(tag);
    }

    #region IAnalyzeScalePerformance Members
    /// <summary>
    /// Scale performance, zeroing and crib-bin lookup are answered only by the weigh station.
    /// </summary>
    public string GetScalePerformance(string cribbin, double UnitWeight) {
      return _weighStation.GetScalePerformance(cribbin, UnitWeight);
    }

    public string ZeroAllScales() {
      return _weighStation.ZeroAllScales();
    }

    public string GetCribBin(string id, int ch) {
      return _weighStation.GetCribBin(id, ch);
    }

    #endregion

    public event Action<string, double> WeightAdded;
    public bool CreateTransOnAllWeightChange {
      get { return _weighStation.CreateTransOnAllWeightChange; }
    }

    /// <summary>
    /// Calls into the scale, which raises its own WeightAdded; the constructor's handler then
    /// re-raises it from this object.
    /// </summary>
    public void OnWeightAdded(string cribBin, double weight) {
      _weighStation.OnWeightAdded(cribBin, weight);
    }

    public int GetMeasuredBinQuantity(string cribBin) {
      return _weighStation.GetMeasuredBinQuantity(cribBin);
    }

    public event EventHandler<DomesticTagRequestEventArgs> RequestDomesticTags;

    /// <summary>
    /// Returns this instance's scale interface directly, unlike the WeighStationInterface property,
    /// which goes through the global manager.
    /// </summary>
    public IMachineHardwareInterface GetWeighStationMachineInterface() {
      return this._weighStation.HardwareInterface;
    }

  }
}
