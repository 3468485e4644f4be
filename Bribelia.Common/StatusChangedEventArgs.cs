using System;

namespace Bribelia.Common
{
 // Arguments of the StatusChanged event.
 public class StatusChangedEventArgs : EventArgs
 {
  Status status;

  // Reveals the new status.
  public Status Status
  {
   get { return status; }
  }

  /// <summary>
  /// Null when ChangeStatus is called without a reason, for example on Connected.
  /// </summary>
  string reason;

  // Reveals the reason for the current status. Only in certain
  // cases this is not null, e.g. ConnectionFailed.
  public string Reason
  {
   get { return reason; }
  }

  // Create a new instance of this class using the specified status.
  public StatusChangedEventArgs(Status status, string reason)
  {
   this.status = status;
   this.reason = reason;
  }
 }
}
