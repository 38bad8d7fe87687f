/*
 * Restores driver-default power limits on selected GPUs under an exclusive async lock and reports
 * which cards were confirmed. Each card goes through the shared restore helper, which resets it,
 * re-reads power rows and reports failures as faults. Each confirmed card is then committed to the
 * power journal.
 */
namespace Torvovo.Control;

public sealed partial class HostOcExecutionService
{
    private sealed record Selection(string Coin, string Miner);
    public async Task<HostOcSnapshot> RestorePowerExplicitAsync(
        IReadOnlyCollection<int>? buses,
        Func<bool> current,
        CancellationToken cancellation=default)
    {
        await _owner.WaitAsync(cancellation);
        try
        {
            // The fault counter is compared after the loop, so any fault raised during this run
            // yields "partial_failure".
            long before=Interlocked.Read(ref _faultSequence);
            _working=_read();
            var confirmed=new List<LanviTia.LocalGpu>();
            if(_cloudActive){_status="cloud_managed";return BuildSnapshot();}
            IReadOnlyList<LanviTia.GpuService.GpuRow> rows=await _driver.ReadPowerAsync();
            // A null bus set selects every reported card.
            foreach(var row in rows.Where(row=>buses==null||buses.Contains(LanviTia.OcHelperClient.BusFromPciId(row.busId)))){
                // An early stop returns without updating status or filling PowerDefaultsRestored.
                if(!current())return BuildSnapshot();
                int bus=LanviTia.OcHelperClient.BusFromPciId(row.busId);
                if(await LanviTia.NetbarDefaultRestore.RestorePowerAsync(
                    rows,
                    row.uuid,
                    async(card,_)=>{
                        var outcome=await _driver.RestorePowerAsync(card,current);
                        if(!outcome.Item1)Fault(new("power","driver_default_power_failed",bus,outcome.Item2));
                        return outcome.Item1;
                    },
                    current,
                    async()=>await _driver.ReadPowerAsync(),
                    reason=>Fault(new("power",reason,bus)))){
                    confirmed.Add(new(row.uuid,bus,row.name,""));
                    // A journal commit failure records a fault, but the card stays in the
                    // confirmed list.
                    if(!_power.Complete(row.uuid))Fault(new("power","power_journal_commit_failed",bus,_power.LastFailure));
                }
            }
            // An empty power read counts as a fault, so the status becomes "partial_failure".
            if(rows.Count==0)Fault(new("power","power_control_unavailable"));
            _status=Interlocked.Read(ref _faultSequence)==before?"manual":"partial_failure";
            return BuildSnapshot() with{PowerDefaultsRestored=confirmed.ToArray()};
        }finally{Refresh();_owner.Release();}
    }
}
