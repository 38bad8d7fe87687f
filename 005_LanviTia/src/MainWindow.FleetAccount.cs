namespace LanviTia;

/// <summary>Window members the fleet account and remote-control files call.</summary>
public partial class MainWindow
{
    /// <summary>
    /// The kernel version catalogue is downloads/&lt;miner&gt;-versions.json, which
    /// LoadKernelVersions reads on every call; a refresh puts the current list in the version box
    /// (a caller resolving versions itself passes synchronizeTextBox false and reads the file anew).
    /// </summary>
    private Task RefreshKernelVersionCacheAsync(bool synchronizeTextBox = true, bool force = false)
    {
        if (synchronizeTextBox || force) RefreshKernelVersions();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A report whose account bearer was refused resumes the account from its stored portable
    /// copy; the resumed session, or null when there is none to resume or the server refused it.
    /// </summary>
    private async Task<FleetSessionData?> EnsureFleetReportTokenAsync(FleetSessionData session, CancellationToken cancellation)
    {
        if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(session.DeviceUuid)) return null;
        var durable = FleetSession.ReadPortableAccount(ClientRootDir(), session.Username, session.PortableSourceHash);
        if (durable == null || durable.Token == session.Token) return null;
        var resumed = await ResumeAccountFleetSessionAsync(session, session.DeviceUuid, cancellation, sourceOverride: durable);
        return resumed.IsOk ? _fleetSession : null;
    }

    /// <summary>The periodic rest as the fleet state reports it.</summary>
    private object BuildRestState() => new
    {
        enabled = _settings.RestEnabled,
        every_hours = RestPolicy.NormalizeHours(_settings.RestEveryHours),
        resting = IsRestingNow(),
    };

    /// <summary>The daily mining schedule as the fleet state reports it.</summary>
    private object BuildScheduleState() => new
    {
        enabled = _settings.ScheduleEnabled,
        start = _settings.ScheduleStart,
        stop = _settings.ScheduleStop,
        fired_for = string.IsNullOrEmpty(_settings.ScheduleFiredFor) ? null : _settings.ScheduleFiredFor,
    };

    private sealed partial class FleetActions
    {
        /// <summary>
        /// A start already under way read the settings before this commit: once it has finished,
        /// a running kernel restarts on the committed settings. Otherwise the usual decision after
        /// a configuration change applies.
        /// </summary>
        private async Task<string?> ApplyCommittedMiningConfigAsync(bool wasStarting)
        {
            if (!wasStarting) return await ApplyConfigChangeAsync();
            for (var waited = 0; _w._startingMining && waited < 60_000; waited += 250)
                await Task.Delay(250);
            return IsMining ? await RestartKernelAsync() : await ApplyConfigChangeAsync();
        }
    }
}
