using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvovo.Control;

/// <summary>
/// Carries out the request files under component-update-requests/: the candidate package named by
/// the verified update source ({url, sha256, size, version}) is fetched and checked (prefetch), and
/// the updater (norrerex) applies it to the install (apply). Each request ends in a receipt under
/// component-update-receipts/ and the current picture in component-update-status.json.
/// </summary>
public sealed partial class HostComponentUpdateService
{
    /// <summary>The verified source's read: its update element (null when none is offered) or its error code.</summary>
    public Func<CancellationToken, Task<HostBaseUpdateSourceSnapshot>>? Candidate { get; init; }
    /// <summary>The live install the updater replaces (it holds Torvovo.exe).</summary>
    public string? InstallRoot { get; init; }
    /// <summary>The updater program: $TORVOVO_UPDATER, else norrerex from PATH.</summary>
    public string Updater { get; init; } = Environment.GetEnvironmentVariable("TORVOVO_UPDATER") is { Length: > 0 } updater
        ? updater : OperatingSystem.IsWindows() ? "norrerex.exe" : "norrerex";

    private CancellationTokenSource? _worker;
    private Task _working = Task.CompletedTask;
    private string Cache => Path.Combine(stateDirectory, "component-update-cache");
    private string StatusPath => Path.Combine(stateDirectory, "component-update-status.json");

    private Task StartWorker(CancellationToken lifetime)
    {
        if (_worker is not null) return Task.CompletedTask;
        _worker = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _working = WorkAsync(_worker.Token);
        return Task.CompletedTask;
    }

    private async ValueTask StopWorkerAsync()
    {
        _worker?.Cancel();
        try { await _working; } catch (OperationCanceledException) { }
        _worker?.Dispose();
    }

    private async Task WorkAsync(CancellationToken cancellation)
    {
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await ProcessRequestsAsync(cancellation);
                await Task.Delay(250, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    /// <summary>Settles every waiting request once, oldest first.</summary>
    public async Task ProcessRequestsAsync(CancellationToken cancellation)
    {
        if (!Directory.Exists(_requests)) return;
        foreach (var file in Directory.GetFiles(_requests, "*.json").OrderBy(File.GetLastWriteTimeUtc))
        {
            UpdateRequestFile? request;
            try { request = JsonSerializer.Deserialize<UpdateRequestFile>(File.ReadAllBytes(file)); }
            catch (Exception error) when (error is IOException or JsonException) { continue; }
            if (request is null || !Guid.TryParseExact(request.Id, "N", out _)
                || Path.GetFileNameWithoutExtension(file) != request.Id) continue;
            HostComponentUpdateSnapshot result;
            try { result = await SettleAsync(request, cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                result = new("failed", request.Id, Error: "component_update_failed");
                events.Publish("update", "failed", LanviTia.LogSanitizer.Redact(error.Message, false), true);
            }
            var receipts = Path.Combine(stateDirectory, "component-update-receipts");
            Directory.CreateDirectory(receipts);
            // The receipt names the request it settles, so a reader can match it field by field.
            LanviTia.FaultReportQueue.Write(Path.Combine(receipts, request.Id + ".json"), JsonSerializer.SerializeToUtf8Bytes(new
            {
                RequestId = request.Id, request.Operation, request.ExpectedDigest, request.ExpectedRevision,
                result.Phase, result.Generation, result.Error, result.Available,
                result.CurrentDigest, result.CandidateDigest, result.ReadyDigest
            }), true);
            File.Delete(file);
            events.Publish("update", result.Phase, result.Error, result.Phase == "failed",
                JsonSerializer.SerializeToElement(new { id = request.Id, operation = request.Operation }));
        }
    }

    private async Task<HostComponentUpdateSnapshot> SettleAsync(UpdateRequestFile request, CancellationToken cancellation)
    {
        var status = Read(StatusPath);
        var current = status.CurrentDigest;
        // Restarting the control host belongs to the program that started it.
        if (request.Operation is not ("apply" or "prefetch"))
            return new("failed", request.Id, Error: "update_operation_unsupported", CurrentDigest: current);
        var read = Candidate is null ? null : await Candidate(cancellation);
        // A failed read of the source settles as failed with the source's code.
        if (read?.Error is { } sourceError)
            return SaveStatus(new("failed", request.Id, Error: sourceError, CurrentDigest: current));
        var offered = read?.Update;
        if (offered is not { ValueKind: JsonValueKind.Object } update
            || !update.TryGetProperty("url", out var urlValue) || urlValue.GetString() is not { Length: > 0 } url
            || !update.TryGetProperty("sha256", out var shaValue) || shaValue.GetString()?.ToLowerInvariant() is not { Length: 64 } digest)
            return SaveStatus(new("current", request.Id, CurrentDigest: current));
        if (request.ExpectedDigest is not null && request.ExpectedDigest != digest)
            return new("failed", request.Id, Error: "update_target_mismatch", Available: true, CurrentDigest: current, CandidateDigest: digest);
        if (digest == current)
            return SaveStatus(new("current", request.Id, CurrentDigest: current, CandidateDigest: digest));
        var package = Path.Combine(Cache, digest + ".zip");
        if (!File.Exists(package) || !Matches(package, digest))
        {
            Directory.CreateDirectory(Cache);
            var part = package + ".part";
            await using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
                {
                    using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false });
                    await using var source = await http.GetStreamAsync(uri, cancellation);
                    await source.CopyToAsync(target, cancellation);
                }
                else
                {
                    await using var source = File.OpenRead(uri is { IsFile: true } ? uri.LocalPath : url);
                    await source.CopyToAsync(target, cancellation);
                }
            }
            if (!Matches(part, digest))
            {
                File.Delete(part);
                return SaveStatus(new("failed", request.Id, Error: "update_digest_mismatch", Available: true, CurrentDigest: current, CandidateDigest: digest));
            }
            File.Move(part, package, true);
        }
        if (request.Operation == "prefetch")
            return SaveStatus(new("prepared", request.Id, Available: true, CurrentDigest: current, CandidateDigest: digest, ReadyDigest: digest));
        if (string.IsNullOrEmpty(InstallRoot))
            return new("failed", request.Id, Error: "update_install_unknown", Available: true, CurrentDigest: current, CandidateDigest: digest, ReadyDigest: digest);
        var start = new ProcessStartInfo(Updater) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--package", package, "--sha256", digest, "--install-root", InstallRoot,
                     "--pending", Path.Combine(Cache, "update-pending.json") })
            start.ArgumentList.Add(argument);
        File.WriteAllText(Path.Combine(Cache, "update-pending.json"), JsonSerializer.Serialize(new { request.Id, digest }));
        using var updater = Process.Start(start) ?? throw new IOException("updater_not_started");
        var output = updater.StandardOutput.ReadToEndAsync(cancellation);
        var errors = updater.StandardError.ReadToEndAsync(cancellation);
        await updater.WaitForExitAsync(cancellation);
        await Task.WhenAll(output, errors);
        if (updater.ExitCode != 0)
            return SaveStatus(new("failed", request.Id, Error: "component_update_failed", Available: true, CurrentDigest: current, CandidateDigest: digest, ReadyDigest: digest));
        return SaveStatus(new("applied", request.Id, CurrentDigest: digest, CandidateDigest: digest));
    }

    private static bool Matches(string file, string digest)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() == digest;
    }

    private HostComponentUpdateSnapshot SaveStatus(HostComponentUpdateSnapshot status)
    {
        LanviTia.FaultReportQueue.Write(StatusPath, JsonSerializer.SerializeToUtf8Bytes(status), true);
        return status;
    }

    private sealed record UpdateRequestFile(string Id, string Operation, DateTimeOffset RequestedAt,
        long? ExpectedRevision, string? ExpectedDigest);
}
