/*
 * Stores a map of UUID strings to bus numbers as version-1 JSON, passed through caller-supplied
 * protect and unprotect delegates and written by a caller-supplied atomic writer. Read checks the
 * path, size, version, count and every entry, and throws IOException on any violation, while a
 * missing file or directory means no targets.
 */
namespace LanviTia;

using System.Text.Json;

internal sealed class HardwareOwnershipJournal
{
    private sealed record State(int Version, Dictionary<string, int> Targets);
    readonly string _path;
    readonly Func<byte[], byte[]> _protect;
    readonly Func<byte[], byte[]> _unprotect;
    readonly Action<string, byte[]> _writeAtomic;
    private const int MaxBytes = 64 * 1024;
    private const int MaxTargets = 64;
    public HardwareOwnershipJournal(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect, Action<string, byte[]> writeAtomic) { _path = path; _protect = protect; _unprotect = unprotect; _writeAtomic = writeAtomic; }
    internal Dictionary<string, int> Read()
    {
        if (!Path.IsPathFullyQualified(_path)) throw new IOException("Hardware recovery location is unavailable."); byte[] protectedBytes; try
        {
            // A file under 1 byte or over 64 KiB is rejected before the buffer is allocated, so an
            // empty file is an error, not an empty map.
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read); long size = stream.Length; if (size < 1 || size > MaxBytes) throw new IOException("Invalid hardware recovery state size."); protectedBytes = new byte[stream.Length]; stream.ReadExactly(protectedBytes);
        }
        catch (FileNotFoundException) { return new(StringComparer.OrdinalIgnoreCase); } catch (DirectoryNotFoundException) { return new(StringComparer.OrdinalIgnoreCase); }
        var state = JsonSerializer.Deserialize<State>(_unprotect(protectedBytes)); if (state is null || state.Version != 1 || state.Targets is null || state.Targets.Count > MaxTargets) throw new IOException("Invalid hardware recovery state."); var targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Deserialized keys are case-sensitive, so "abc" and "ABC" can both appear; TryAdd into
        // the case-insensitive map rejects the second as a duplicate.
        foreach (var (uuid, bus) in state.Targets) { if (string.IsNullOrWhiteSpace(uuid) || uuid.Length > 128 || bus is < 0 or > 255 || !targets.TryAdd(uuid, bus)) throw new IOException("Invalid hardware recovery target."); }
        return targets;
    }
    /// <summary>
    /// Version is always written as 1, the only version Read accepts.
    /// </summary>
    internal void Save(Dictionary<string, int> targets) { if (!Path.IsPathFullyQualified(_path)) throw new IOException("Hardware recovery location is unavailable."); if (targets.Count > MaxTargets) throw new IOException("Too many hardware recovery targets."); _writeAtomic(_path, _protect(JsonSerializer.SerializeToUtf8Bytes(new State(1, targets)))); }
}
