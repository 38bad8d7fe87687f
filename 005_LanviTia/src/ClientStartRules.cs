using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>The --devices value the wrapper gets: "all" when blank, else the typed list as the host sends it.</summary>
internal static class DeviceInputRules
{
    internal static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "all" : value.Trim();
}

/// <summary>The complete launch command line must stay under the Windows safety limit.</summary>
internal static class DirectNodeLaunchLimits
{
    /// <summary>CreateProcess takes 32767 characters; a margin is left for the loader's own additions.</summary>
    internal const int MaxCommandLineChars = 30 * 1024;

    /// <summary>
    /// Counts the line as Windows builds it (each argument quoted, quotes inside escaped) and
    /// throws direct-node-command-line when it is too long.
    /// </summary>
    internal static void ValidateCommandLine(string fileName, IEnumerable<string> arguments)
    {
        var length = fileName.Length + 3 + arguments.Sum(a => a.Length + 3 + a.Count(c => c == '"'));
        if (length > MaxCommandLineChars) throw new DirectNodeConfigurationException("direct-node-command-line");
    }
}

/// <summary>
/// LAN sharing of verified downloads. Netbar clients share on the local network by default; the
/// wrapper reports its sharing state in lan-share/state.json under the client root.
/// The flag ("--lan-share netbar"), the state path and its 10-minute freshness are assumed: no file
/// here shows the wrapper's own argument or state file.
/// </summary>
internal static class LanShare
{
    internal static readonly TimeSpan StateFreshFor = TimeSpan.FromMinutes(10);

    internal static IReadOnlyList<string> NetbarArgs(bool netbar) => netbar ? ["--lan-share", "netbar"] : [];

    internal static string StatePath(string root) => Path.Combine(root, "lan-share", "state.json");

    /// <summary>The wrapper's last sharing state with its age; null when absent, unreadable or stale.</summary>
    internal static Dictionary<string, object>? ReadState(string root, DateTimeOffset now)
    {
        try
        {
            var file = new FileInfo(StatePath(root));
            if (!file.Exists || file.Length > 64 * 1024) return null;
            var age = now - new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
            if (age > StateFreshFor) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(file.FullName));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            var state = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
                state[property.Name] = property.Value.Clone();
            state["age_seconds"] = (long)Math.Max(0, age.TotalSeconds);
            return state;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}

/// <summary>The files a complete install holds, checked once at start.</summary>
internal static class InstallIntegrity
{
    internal static readonly IReadOnlyList<string> RequiredTools =
        ["obvitor-wrapper.exe", "obvitor-server.exe", "norrerex.exe", "obvitor_pools.json"];

    internal static string InstallRoot(string baseDirectory, Func<string> detectRoot)
    {
        var detected = detectRoot();
        return string.IsNullOrWhiteSpace(detected) ? baseDirectory : detected;
    }

    /// <summary>The required files found in none of the tool folders, plus the launcher when absent.</summary>
    internal static List<string> Missing(string installRoot)
    {
        var missing = RequiredTools.Where(name => !File.Exists(ToolEnv.ResolveToolPath(installRoot, name))).ToList();
        if (!File.Exists(Path.Combine(installRoot, "Torvovo.exe")) && !File.Exists(ClientSettingsPaths.ResolveLauncherPath()))
            missing.Insert(0, "Torvovo.exe");
        return missing;
    }
}

/// <summary>One running session as the window lists it.</summary>
internal sealed class SessionRow
{
    public long Accepted { get; init; }
    public long Rejected { get; init; }
    public string LastHashrate { get; init; } = "";

    internal static SessionRow From(SessionPayload session) => new()
    {
        Accepted = session.Metrics.Accepted,
        Rejected = session.Metrics.Rejected,
        LastHashrate = session.Metrics.LastHashrate,
    };

    internal static string FormatHashrate(double value, string unit) => MiningHashrate.FormatHashrate(value, unit);
}

/// <summary>
/// Repeated forwarding protection before any accepted share: the miner keeps hitting the relay's
/// guard and never gets a share through. After GuardLinesToRestart such lines in one process
/// with no accepted share, one restart is due; at most MaxRestarts per mining intent.
/// </summary>
internal sealed class GuardBacklogRecovery
{
    internal const int GuardLinesToRestart = 3;
    internal const int MaxRestarts = 2;
    // The guard line's wording is assumed (no file here shows the relay's text); an accepted share
    // matches the miners' "pool share accepted ... accepted=N" line.
    private static readonly Regex GuardLine = new(@"(?i)forward(?:ing)?[ _-]?(?:guard|protection)|relay[ _-]?guard|转发保护", RegexOptions.Compiled);
    private static readonly Regex AcceptedLine = new(@"(?i)share accepted|\baccepted[=:]\s*[1-9]|\baccepted\s*\(\s*[1-9]", RegexOptions.Compiled);
    private int _guardLines;
    private bool _accepted;
    private bool _pending;
    private bool _active;

    public int RestartCount { get; private set; }

    public void BeginIntent(DateTimeOffset now)
    {
        _active = true;
        RestartCount = 0;
        BeginProcess(now);
    }

    /// <summary>A new miner process of the same intent: its lines are counted afresh.</summary>
    public void BeginProcess(DateTimeOffset now)
    {
        _guardLines = 0;
        _accepted = false;
        _pending = false;
    }

    public void Cancel()
    {
        _active = false;
        _pending = false;
        _guardLines = 0;
    }

    /// <summary>True once, when this line makes a restart due.</summary>
    public bool ObserveLiveOutput(string line, DateTimeOffset now, bool eligible)
    {
        if (!_active || string.IsNullOrEmpty(line)) return false;
        if (AcceptedLine.IsMatch(line)) { _accepted = true; _guardLines = 0; return false; }
        if (_accepted || !GuardLine.IsMatch(line)) return false;
        _guardLines++;
        if (_pending || !eligible || RestartCount >= MaxRestarts || _guardLines < GuardLinesToRestart) return false;
        _pending = true;
        return true;
    }

    /// <summary>Takes the due restart when it is still wanted; counts it.</summary>
    public bool CanExecute(bool eligible)
    {
        if (!_pending || !_active) return false;
        _pending = false;
        if (!eligible || RestartCount >= MaxRestarts) return false;
        RestartCount++;
        return true;
    }
}

/// <summary>
/// A local backend started before this device had a fleet sign-in runs without device signing;
/// it is relaunched once the sign-in exists and nothing is mining.
/// </summary>
internal sealed class DeviceSignRelaunch
{
    private int _launchedPid;
    private bool _launchedSigned;

    internal Func<bool> DeviceSigned { get; set; } = static () => false;

    internal void NoteBackendLaunched(int pid)
    {
        if (pid == 0 || pid == _launchedPid) return;
        _launchedPid = pid;
        _launchedSigned = DeviceSigned();
    }

    internal bool ShouldRelaunch(int ownedBackendPid, bool busy) =>
        ownedBackendPid != 0 && !busy && ownedBackendPid == _launchedPid && !_launchedSigned && DeviceSigned();
}

/// <summary>Samples the miner process's resident memory each time it prints and keeps the peak.</summary>
internal sealed class MinerResidencyMonitor(Process process)
{
    public long PeakWorkingSetBytes { get; private set; }

    public void Sample()
    {
        try
        {
            process.Refresh();
            if (process.HasExited) return;
            PeakWorkingSetBytes = Math.Max(PeakWorkingSetBytes, process.WorkingSet64);
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }
}
