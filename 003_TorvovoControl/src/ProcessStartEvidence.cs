using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Torvovo.Control;

/// <summary>What a fault report tells about a process that could not be started.</summary>
public sealed record ProcessStartDiagnostic(
    string File,
    int? NativeError,
    string HResult,
    bool Collected,
    bool? Exists = null,
    long? Length = null,
    DateTimeOffset? LastWriteUtc = null,
    string? Sha256 = null);

/// <summary>
/// Remembers which program a failed start tried to run, so a later fault report can describe the
/// file (present, size, digest) alongside the system error.
/// </summary>
public sealed class ProcessStartEvidence
{
    private static readonly ConditionalWeakTable<Exception, ProcessStartEvidence> Failures = new();
    private readonly string _path;

    private ProcessStartEvidence(string path, Exception error)
    {
        _path = path;
        NativeError = (error as Win32Exception)?.NativeErrorCode;
        HResult = error.HResult;
    }

    public int? NativeError { get; }
    public int HResult { get; }

    /// <summary>Starts the process as Process.Start does; a failure carries its evidence.</summary>
    public static bool Start(Process process)
    {
        try { return process.Start(); }
        catch (Exception error)
        {
            Failures.AddOrUpdate(error, new ProcessStartEvidence(process.StartInfo.FileName, error));
            throw;
        }
    }

    /// <summary>The evidence a failed Start attached to this error or one it wraps.</summary>
    public static ProcessStartEvidence? From(Exception? error)
    {
        for (var current = error; current is not null; current = current.InnerException)
            if (Failures.TryGetValue(current, out var evidence)) return evidence;
        return null;
    }

    public async Task<ProcessStartDiagnostic> CollectAsync(CancellationToken cancellation)
    {
        var file = new FileInfo(_path);
        if (!file.Exists) return Unavailable() with { Collected = true, Exists = false };
        await using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));
        return Unavailable() with { Collected = true, Exists = true, Length = file.Length, LastWriteUtc = file.LastWriteTimeUtc, Sha256 = digest };
    }

    /// <summary>The system error alone, for when the file cannot be examined.</summary>
    public ProcessStartDiagnostic Unavailable() =>
        new(Path.GetFileName(_path), NativeError, $"0x{HResult:X8}", false);
}
