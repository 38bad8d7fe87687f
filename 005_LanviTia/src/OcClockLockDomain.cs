/*
 * Defines the input and outcome records for locking a GPU's core and memory clocks on one bus.
 */
using System.Collections.Concurrent; using System.Diagnostics;
using System.Text.Json; using Microsoft.Win32;
namespace LanviTia {
 public sealed record OcClockLockRequest(int Bus,int? CoreLock,
  int? MemLock,Func<bool> Current,string? ExpectedUuid=null);
 public sealed record OcClockLockResult(string? Error,
  bool ClearPreviousError=false,bool RecordLockFailure=false);
}
