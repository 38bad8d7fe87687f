/*
 * Runs recovery attempts one at a time, restoring clocks, then fans, then power, and returns
 * per-step flags with the faults gathered along the way. Fan and power ownership each come from a
 * journal built on the same storage callbacks, and the fan and power steps hold the shared
 * hardware-writer semaphore while they work. Each step stops once the request's current-check
 * turns false, which then marks the result cancelled instead of successful. Faults also go to an
 * optional observer whose exceptions are swallowed.
 */
using System.Security.Cryptography;

namespace LanviTia {
 public sealed class OcHardwareRecoveryService {
  readonly HardwareOwnershipTargets _power;
  readonly OwnedFanControls _fans;
  readonly SemaphoreSlim _hardwareWriter; readonly IOcHardwareRecoveryDriver _driver;
  readonly SemaphoreSlim _attempt=new(1,1); readonly Action<OcRecoveryFault>? _faultObserver;
  internal OcHardwareRecoveryService(HardwareOwnershipTargets power,OwnedFanControls fans,
   SemaphoreSlim hardwareWriter,IOcHardwareRecoveryDriver driver,
   Action<OcRecoveryFault>? faultObserver=null) {
   _power=power;_fans=fans;_hardwareWriter=hardwareWriter;_driver=driver;
   _faultObserver=faultObserver;
  }
  /// <summary>
  /// The two journals differ only in path and share the protect, unprotect and atomic-write
  /// callbacks.
  /// </summary>
  public static OcHardwareRecoveryService Create(OcRecoveryJournalStorage storage,
   SemaphoreSlim hardwareWriter,IOcHardwareRecoveryDriver driver,
   Action<OcRecoveryFault>? faultObserver=null) => new(
    new(new HardwareOwnershipJournal(storage.PowerPath,storage.Protect,
     storage.Unprotect,storage.WriteAtomic)),new(new HardwareOwnershipJournal(
     storage.FanPath,storage.Protect,storage.Unprotect,storage.WriteAtomic)),
    hardwareWriter,driver,faultObserver);
  public async Task<OcRecoveryResult> RestoreAsync(OcRecoveryRequest request) {
   var faults=new List<OcRecoveryFault>();
   void Fault(string step,string code,int? bus=null,string? detail=null) {
    var fault=new OcRecoveryFault(step,code,bus,detail);faults.Add(fault);
    try{_faultObserver?.Invoke(fault);}catch{}
   }
   // A step succeeds only if its action returns true and the request is still current afterwards;
   // false while still current records recovery_step_incomplete, and an exception becomes a fault
   // instead of propagating.
   async Task<bool> Step(string name,Func<Task<bool>> action) {
    if(!request.Current()) return false;
    try{var ok=await action();if(!ok&&request.Current())Fault(name,
     "recovery_step_incomplete");return ok&&request.Current();}
    catch(Exception e){Fault(name,"recovery_step_exception",detail:
     e.GetType().Name+": "+e.Message);return false;}
   }
   OcRecoveryResult Finish(bool clocks,bool fans,bool power) {
    bool cancelled=!request.Current();
    // For example, clocks and fans true but power false gives overall false while keeping each
    // step's flag.
    return new(!cancelled&&clocks&&fans&&power,cancelled,
     clocks,fans,power,faults.ToArray());
   }
   await _attempt.WaitAsync();
   try {
    if(!request.Current()) return Finish(false,false,false);
    // Callers are serialized by _attempt.
    try{await request.WaitForPreviousClockWriter();}
    catch(Exception e){Fault("clocks","previous_recovery_exception",
     detail:e.GetType().Name+": "+e.Message);}
    if(!request.Current()) return Finish(false,false,false);
    async Task<bool> ClocksAsync() {
     await request.RestoreClocks();var settings=request.ReadSettings();
     // Clocks count as restored only as ClocksConfirmed judges the pending reset flags, the locked
     // and applied bus counts, and any leftover trial or cloud recovery state.
     return NetbarDefaultRestore.ClocksConfirmed(
      request.ClockDefaultResetPending(),
      settings.SmartOc?.PendingDefaultReset==true,
      settings.GpuOcLockedBuses?.Count??0,
      settings.GpuOcAppliedBuses?.Count??0,
      settings.GpuOcTrial!=null,
      settings.CloudOcRecovery!=null);
    }
    var clocks=await Step("clocks",ClocksAsync);
    async Task<bool> FansAsync() {
     await _hardwareWriter.WaitAsync();
     try{
      if(!request.Current())return false;
      // With no fan targets recorded, the step succeeds without reading cards.
      if(!await Task.Run(() => _fans.HasTargets))return true;
      var cards=await _driver.ReadFanCardsAsync();
      if(!request.Current())return false;
      bool ok=await Task.Run(() => _fans.Restore(cards,null,
       _driver.RestoreFanAuto,request.Current));
      foreach(var failure in _fans.RestoreFailures)
       Fault("fans","fan_auto_recovery_failed",failure.Bus,failure.Detail);
      if(!ok&&_fans.LastFailure!=null)
       Fault("fans","ownership_journal_failed",detail:_fans.LastFailure);
      return ok;
     } finally{_hardwareWriter.Release();}
    }
    var fans=await Step("fans",FansAsync);
    async Task<IEnumerable<GpuService.GpuRow>> ReadRows()=>await _driver.ReadPowerAsync();
    async Task<bool> PowerAsync() {
     await _hardwareWriter.WaitAsync();
     try{if(!request.Current())return false;
      var targets=await Task.Run(_power.SnapshotUuids);
      if(!request.Current())return false;
      // Null means the power journal could not be read and fails the step; an empty array means
      // nothing to restore.
      if(targets==null){Fault("power","ownership_journal_unreadable",
       detail:_power.LastFailure);return false;}
      if(targets.Length==0)return true;
      var rows=await _driver.ReadPowerAsync();
      bool complete=true;
      foreach(var uuid in targets){
       if(!request.Current())return false;
       int? bus=_power.RecordedBusOf(uuid);
       // A bus that cloud recovery already attempted is left alone: the step is marked incomplete
       // but other UUIDs are still tried.
       if(bus is int recordedBus&&request.ReadSettings().CloudOcRecovery
        ?.PowerAttemptedBuses?.Contains(recordedBus)==true) {
        complete=false;
        Fault("power","cloud_recovery_still_pending",bus:recordedBus);
        continue;
       }
       try{
        string? driverDetail=null;
        // Keeps the driver's failure detail so the fault callback handed to RestorePowerAsync can
        // report it.
        async Task<bool> RestoreDriver(GpuService.GpuRow row,int bus) {
         var(ok,detail)=await _driver.RestorePowerAsync(row,request.Current);
         if(!ok)driverDetail=detail;
         return ok;
        }
        var restored=await NetbarDefaultRestore.RestorePowerAsync(rows,uuid,
         RestoreDriver,request.Current,ReadRows,
         reason=>Fault("power",reason,bus,driverDetail));
        // The UUID is marked complete in the journal only after a successful restore while still
        // current.
        var result=restored&&request.Current()
         &&await Task.Run(() => _power.Complete(uuid));
        if(restored&&!result)Fault("power","ownership_journal_commit_failed",
         bus,_power.LastFailure);
        complete&=result;
       }catch(Exception e){complete=false;Fault("power",
        "power_restore_exception",bus,
        e.GetType().Name+": "+e.Message);}
      }
      return complete;
     } finally{_hardwareWriter.Release();}
    }
    var power=await Step("power",PowerAsync);
    return Finish(clocks,fans,power);
   } finally{_attempt.Release();}
  }
 }
}
