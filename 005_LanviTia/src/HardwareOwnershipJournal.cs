/*
 * Persists a map of GPU UUIDs to bus numbers as a protected JSON blob. The caller supplies the
 * protect and unprotect transforms and the atomic writer. Read enforces size, version, count and
 * per-entry limits, and throws IOException on anything malformed. A missing file or directory
 * reads as an empty map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LanviTia;

internal sealed class HardwareOwnershipJournal(
    string path,
    Func<byte[], byte[]> protect,
    Func<byte[], byte[]> unprotect,
    Action<string, byte[]> writeAtomic)
{
    private const int MaxBytes = 64 * 1024;
    private const int MaxTargets = 64;

    internal Dictionary<string, int> Read()
    {
        // A relative path is rejected before any I/O, for reads and writes alike.
        if (!Path.IsPathFullyQualified(path)) throw new IOException("Hardware recovery location is unavailable.");
        byte[] protectedBytes;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var length = stream.Length;
            // An empty file or one over 64 KiB is rejected before unprotecting.
            if (length < 1 || length > MaxBytes) throw new IOException("Invalid hardware recovery state size.");
            protectedBytes = new byte[stream.Length];
            stream.ReadExactly(protectedBytes);
        }
        catch (FileNotFoundException) { return new(StringComparer.OrdinalIgnoreCase); }
        catch (DirectoryNotFoundException) { return new(StringComparer.OrdinalIgnoreCase); }
        var state = JsonSerializer.Deserialize<State>(unprotect(protectedBytes));
        if (state == null || state.Version != 1 || state.Targets == null || state.Targets.Count > MaxTargets)
            throw new IOException("Invalid hardware recovery state.");
        var targets = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (uuid, bus) in state.Targets)
        {
            // The deserialized dictionary compares keys case-sensitively, so TryAdd into this
            // case-insensitive map rejects UUIDs that differ only in case.
            if (string.IsNullOrWhiteSpace(uuid) || uuid.Length > 128 || bus is < 0 or > 255
                || !targets.TryAdd(uuid, bus))
                throw new IOException("Invalid hardware recovery target.");
        }
        return targets;
    }

    internal void Save(Dictionary<string, int> targets)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new IOException("Hardware recovery location is unavailable.");
        // Only the count is checked here; entries are written as given.
        if (targets.Count > MaxTargets) throw new IOException("Too many hardware recovery targets.");
        writeAtomic(path, protect(JsonSerializer.SerializeToUtf8Bytes(new State(1, targets))));
    }

    private sealed record State(int Version, Dictionary<string, int> Targets);
}
