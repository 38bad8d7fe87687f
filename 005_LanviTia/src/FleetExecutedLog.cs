using System.IO;
using System.Text.Json;

namespace LanviTia;

/// <summary>Durable command outcomes. Entries start unknown before execution; success and
/// failure are both stored before acknowledgement is retried. The ledger is the only
/// piece that lets a restarted agent or a native reinstall distinguish a lost ACK from a
/// command that never ran. Reading is deliberately strict: a corrupted file fails closed
/// rather than re-enabling an old signed command.</summary>
internal sealed class FleetExecutedLog : IFleetExecutedStore
{
    private const int MaxEntries = 500;
    private readonly string _path;
    private readonly bool _loaded;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    public static string DefaultPath()
        => Path.Combine(ClientProfile.RoamingData, "Torvovo", "fleet-executed.json");

    public FleetExecutedLog(string? path = null)
    {
        _path = path ?? DefaultPath();
        try
        {
            string json = File.ReadAllText(_path);
            var ids = JsonSerializer.Deserialize<List<string>>(json) ?? throw new InvalidDataException("Missing command execution log");
            // Markers only modify a preceding base record: "!id" is failed, a bare id is ok, "?id"
            // turns failed into unknown, "+id" clears AckConfirmed. So an unknown entry with no
            // acknowledgement is stored as "!id", "?id", "+id".
            foreach (string raw in ids)
            {
                if (string.IsNullOrEmpty(raw)) throw new InvalidDataException("Empty command execution record");
                bool begin = raw[0] == '?';
                bool success = raw[0] == '+';
                bool failed = raw[0] == '!';
                string id = begin || success || failed ? raw[1..] : raw;
                if (!ValidId(id)) throw new InvalidDataException("Invalid command execution record");
                if (begin)
                {
                    // "?" is valid only directly after a failed base record, because TryCommit
                    // writes unknown that way.
                    if (!_entries.TryGetValue(id, out Entry interrupted) || interrupted.Outcome != FleetLegacyExecution.Failed)
                        throw new InvalidDataException("Unpaired command execution intent");
                    _entries[id] = new Entry(FleetLegacyExecution.Unknown, interrupted.AckConfirmed);
                }
                else if (success)
                {
                    // "+" on an entry that was already cleared means the marker is duplicated, so
                    // it counts as corrupt.
                    if (!_entries.TryGetValue(id, out Entry confirmed) || !confirmed.AckConfirmed)
                        throw new InvalidDataException("Unpaired command acknowledgment marker");
                    _entries[id] = confirmed with { AckConfirmed = false };
                }
                else if (!_entries.TryAdd(id, new Entry(failed ? FleetLegacyExecution.Failed : FleetLegacyExecution.Ok, true)))
                    throw new InvalidDataException("Duplicate command execution record");
            }
            // _loaded stays false on any parse error, so Reserve then returns Unavailable for
            // every command.
            _loaded = true;
        }
        catch (FileNotFoundException)
        {
            // A pre-first-command agent has no ledger. A malformed file must not
            // masquerade as absence: leave journaling unavailable, which rejects
            // rather than reverting to legacy unjournaled execution.
            _loaded = true;
        }
        catch (DirectoryNotFoundException)
        {
            _loaded = true;
        }
        catch
        {
            // Corrupt protected state fails closed: no command executes until reinstalled.
        }
    }

    /// <summary>
    /// Rejects ids starting with a marker character, which would be read back as a different
    /// record.
    /// </summary>
    private static bool ValidId(string id)
        => id.Length > 0 && id[0] is not ('!' or '+' or '?');

    // The operational in-progress marker is committed before the action can start.
    public FleetLegacyExecution Reserve(string id)
    {
        lock (_lock)
        {
            if (!_loaded || !ValidId(id)) return FleetLegacyExecution.Unavailable;
            // A known id returns its stored outcome, so a replayed command is never reserved
            // twice.
            if (_entries.TryGetValue(id, out Entry existing)) return existing.Outcome;
            var next = new Dictionary<string, Entry>(_entries, StringComparer.Ordinal)
            {
                [id] = new(FleetLegacyExecution.Unknown, false)
            };
            if (next.Count > MaxEntries)
            {
                // Eviction never forgets a command before its outcome has been durably
                // acknowledged: such an entry could otherwise be executed again after a
                // lost result, violating the idempotence guarantee.
                string? oldest = next.FirstOrDefault(item => item.Value.AckConfirmed).Key;
                // When every entry still awaits acknowledgement the log is full and the command is
                // refused.
                if (oldest is null) return FleetLegacyExecution.Unavailable;
                next.Remove(oldest);
            }
            return TryCommit(next) ? FleetLegacyExecution.None : FleetLegacyExecution.Unavailable;
        }
    }

    public FleetLegacyExecution Reserve(string id, out string? cloudFailure)
    {
        lock (_lock)
        {
            var outcome = Reserve(id);
            cloudFailure = outcome == FleetLegacyExecution.Failed && _entries.TryGetValue(id, out Entry entry) ? entry.CloudFailure : null;
            return outcome;
        }
    }

    public bool Complete(string id, bool ok, string? cloudFailure = null)
    {
        lock (_lock)
        {
            // Only a reserved, still unknown entry can be completed, and only once.
            if (!_entries.TryGetValue(id, out Entry pending)
                || pending.Outcome != FleetLegacyExecution.Unknown || pending.AckConfirmed)
                return false;
            var next = new Dictionary<string, Entry>(_entries, StringComparer.Ordinal);
            next[id] = new Entry(ok ? FleetLegacyExecution.Ok : FleetLegacyExecution.Failed, false, ok ? null : cloudFailure);
            return TryCommit(next);
        }
    }

    public void Confirm(string id, FleetLegacyExecution outcome)
    {
        lock (_lock)
        {
            // Ignores a confirmation whose outcome differs from the stored one, or one that was
            // already confirmed.
            if (!_loaded || !_entries.TryGetValue(id, out Entry entry) || entry.Outcome != outcome || entry.AckConfirmed) return;
            var next = new Dictionary<string, Entry>(_entries, StringComparer.Ordinal);
            next[id] = entry with { AckConfirmed = true };
            TryCommit(next);
        }
    }

    private readonly record struct Entry(FleetLegacyExecution Outcome, bool AckConfirmed, string? CloudFailure = null);

    /// <summary>
    /// Writes, flushes to disk and renames before updating memory, so the in-memory state never
    /// gets ahead of the file; on failure neither one changes.
    /// </summary>
    private bool TryCommit(Dictionary<string, Entry> next)
    {
        try
        {
            string? directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var persisted = new List<string>(next.Count);
            foreach (var item in next)
            {
                persisted.Add(item.Value.Outcome == FleetLegacyExecution.Ok ? item.Key : "!" + item.Key);
                if (item.Value.Outcome == FleetLegacyExecution.Unknown)
                    persisted.Add("?" + item.Key);
                if (!item.Value.AckConfirmed) persisted.Add("+" + item.Key);
            }
            string temp = _path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, persisted);
                stream.Flush(flushToDisk: true);
            }
            // Replacing by rename means a reader sees either the old file or the new one, never a
            // partial write.
            File.Move(temp, _path, overwrite: true);
            _entries.Clear();
            foreach (var item in next) _entries.Add(item.Key, item.Value);
            return true;
        }
        catch { return false; }
    }
}
