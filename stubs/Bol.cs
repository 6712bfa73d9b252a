// Stand-in for the host's sync and upload: an upload is written to the log.
using System;
using System.Collections.Generic;
using ValviVik.ATR.MachineManagement;

namespace ValviVik.ATR.BOL {
  public class ATRLiteManager {
    public enum SyncState { Receiving, Sending }
    public static ATRLiteManager Global { get; } = new ATRLiteManager();
    public event Func<ATRLiteManager, SyncState, Action> Syncing;

    public void Sync() {
      foreach(var state in new[] { SyncState.Receiving, SyncState.Sending }) {
        foreach(Func<ATRLiteManager, SyncState, Action> handler in Syncing?.GetInvocationList() ?? new Delegate[0]) {
          handler(this, state)?.Invoke();
        }
      }
    }
  }

  public class ATRLiteRFID {
    public static ATRLiteRFID GlobalManager { get; } = new ATRLiteRFID();
    public List<PassiveIssueObject> Transactions { get; } = new List<PassiveIssueObject>();
  }

  public static class DataUploader {
    public static List<PassiveIssueObject> PendingTransactions { get; } = new List<PassiveIssueObject>();
    public static void UploadRfidTransactions(ATRLiteRFID manager) { Upload(manager.Transactions); }
    public static void UploadNonRfidPendingTransactions() { Upload(PendingTransactions); }

    static void Upload(List<PassiveIssueObject> transactions) {
      foreach(var t in transactions) { MachineManager.OnLogEvent("DataUploader", "uploaded {0}", t); }
      transactions.Clear();
    }
  }
}
