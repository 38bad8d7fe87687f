/*
 * Collects client faults from several sources and stores each as a JSON report under the fault
 * queue root. The sources are failed wrapper runs, fault-looking log lines, short mining
 * connections, unhandled exceptions and updater recovery state. RecordClientFault is the common
 * sink: it snapshots state on the caller, then a scheduled task redacts the text and writes a file
 * into the "local" folder, keeping the 20 newest. EnsureFaultHeartbeat launches an external
 * wrapper process once HasCommonFaultReports finds queued work. KickFaultUpload sends reports from
 * the per-account folder to the fleet service in parts, oldest first, then backs off.
 * _faultQueueLock serializes the writes, reads, renames and deletes across these paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Torvovo.Control;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Starts the fault wrapper when none is running, at most once per 30 seconds and only after
    /// HasCommonFaultReports finds queued work; being async void, every exception is caught below
    /// and recorded as a delivery_pending fault rather than escaping.
    /// </summary>
    async void EnsureFaultHeartbeat()
    {
        if (IsControlHostUi)
            return;
        // _faultHeartbeatStarting covers the await below, so a call made while the queue check is
        // in flight returns instead of launching a second process.
        if (_allowExit || _faultHeartbeatStarting)
            return;
        try
        {
            if (_faultHeartbeatProcess is { HasExited: false })
                return;
            // An exited process is handled once: exit 0 clears the last failure so that reason can
            // be reported again later, and any other code is reported with the captured output,
            // e.g. exit 3 gives reason "exit-3".
            if (_faultHeartbeatProcess is not null)
            {
                var code = _faultHeartbeatProcess.ExitCode;
                if (code == 0)
                    _lastFaultHeartbeatFailure = null;
                else
                    RecordFaultHeartbeatFailure("exit-" + code, code, _faultHeartbeatOutput?.Snapshot());
                StopFaultHeartbeat();
            }
            // The start time is stamped only after queued work is found, so an empty queue does
            // not push back the next attempt.
            if (DateTime.UtcNow - _lastFaultHeartbeatStartUtc < TimeSpan.FromSeconds(30))
                return;
            _faultHeartbeatStarting = true;
            // StopFaultHeartbeat increments the generation; the comparison after the await drops
            // this start if a stop happened meanwhile.
            var generation = _faultHeartbeatGeneration;
            var queueRoot = ClientProfile.FaultQueueRoot;
            var hasFaultWork =
                await Task.Run(() => HasCommonFaultReports(queueRoot));
            if (!hasFaultWork || _allowExit ||
                generation != _faultHeartbeatGeneration)
                return;
            _lastFaultHeartbeatStartUtc = DateTime.UtcNow;
            var wrapperPath = ResolveToolPath("obvitor-wrapper.exe");
            if (!File.Exists(wrapperPath))
            {
                RecordFaultHeartbeatFailure("component_missing");
                return;
            }
            var process = new Process { StartInfo = BuildFaultHeartbeatStart(wrapperPath, _root, queueRoot, _settings) };
            // A fresh buffer per process; the handlers close over this local, so late lines from
            // an older process cannot land in it.
            var output = new FaultTransportOutput();
            _faultHeartbeatOutput = output;
            process.OutputDataReceived += (_, ev) => { if (ev.Data is not null) output.Append("stdout", ev.Data); };
            process.ErrorDataReceived += (_, ev) => { if (ev.Data is not null) output.Append("stderr", ev.Data); };
            try
            {
                process.Start();
                // The field and pid are published only after Start succeeds; Volatile.Write makes
                // the pid visible to other threads.
                _faultHeartbeatProcess = process;
                Volatile.Write(ref _faultHeartbeatPid, process.Id);
                try
                {
                    // The job object is best effort: if creating or assigning it throws, the
                    // wrapper keeps running without one and the job is disposed.
                    var job = new JobObjectGuard();
                    try
                    {
                        job.AssignProcess(process);
                        _faultHeartbeatJob = job;
                    }
                    catch
                    {
                        job.Dispose();
                    }
                }
                catch
                {
                }
                // Asynchronous reads begin only after the handlers are attached and the process
                // has started, as BeginOutputReadLine requires.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch
            {
                // Tears down whatever fields were already published and rethrows, so the outer
                // catch records the exception type name as the reason, e.g. "Win32Exception".
                StopFaultHeartbeat();
                process.Dispose();
                throw;
            }
        }
        catch (Exception error)
        {
            var reason = error.GetType().Name;
            var detail = error.ToString();
            RecordFaultHeartbeatFailure(reason, null, detail);
        }
        finally
        {
            // Runs on every exit path, including the early returns after the flag was set.
            _faultHeartbeatStarting = false;
        }
    }
    /// <summary>
    /// Reports a wrapper failure as a fault-upload/delivery_pending fault with reason and detail
    /// joined by a newline.
    /// </summary>
    void RecordFaultHeartbeatFailure(
        string reason, int? exitCode = null, string? detail = null)
    {
        // Consecutive identical reasons are suppressed; the stored reason resets only on a clean
        // exit, so a wrapper repeatedly ending with exit-1 yields one report until it exits 0
        // once.
        if (_lastFaultHeartbeatFailure == reason ||
            _allowExit)
            return;
        _lastFaultHeartbeatFailure = reason;
        RecordClientFault(
            "fault-upload", "delivery_pending",
            reason + (string.IsNullOrWhiteSpace(detail)
                ? ""
                : "\n" + detail), exitCode);
    }
    /// <summary>
    /// Clears the fields before disposing, so callers see no running wrapper even if Dispose or
    /// Kill throws; every teardown error is swallowed.
    /// </summary>
    void StopFaultHeartbeat()
    {
        // Invalidates any EnsureFaultHeartbeat call that is between capturing the generation and
        // starting its process.
        _faultHeartbeatGeneration++;
        var process = _faultHeartbeatProcess;
        var job = _faultHeartbeatJob;
        _faultHeartbeatProcess = null;
        _faultHeartbeatJob = null;
        Volatile.Write(ref _faultHeartbeatPid, 0);
        try { job?.Dispose(); }
        catch { }
        try
        {
            // Killing the whole tree also ends any children the wrapper spawned.
            if (process is not null && !process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch { }
        finally
        {
            try { process?.Dispose(); }
            catch { }
        }
    }
    internal static bool IsFaultLog(string? raw)
        => ClientFaultRules.IsFaultLog(raw);
    /// <summary>
    /// Turns log lines that ClientFaultRules recognises into client-log faults, suppressing quick
    /// repeats of the same line.
    /// </summary>
    void ReportLoggedFault(string raw)
    {
        if (IsControlHostUi && _presentingResidentEvent)
            return;
        if (!IsFaultLog(raw))
            return;
        // The timestamp is stripped first so one message logged at two moments maps to one dedupe
        // key.
        var line = LogSanitizer.StripGoLogTimestamp(raw);
        var now = DateTimeOffset.UtcNow;
        // Keep a short exact-line guard; repetitions after the
        // guard window are preserved.
        if (_loggedFaults.TryGetValue(line, out var seen) &&
            now - seen < TimeSpan.FromSeconds(30))
            return;
        // Bounds the dedupe map: at 256 entries the 32 with the oldest last-seen time are dropped,
        // leaving 224 plus the new line.
        if (_loggedFaults.Count >= 256)
        {
            foreach (var key in _loggedFaults
                .OrderBy(entry => entry.Value)
                .Take(32)
                .Select(entry => entry.Key)
                .ToArray())
                _loggedFaults.Remove(key);
        }
        _loggedFaults[line] = now;
        // Classification reads the raw line, while the stored detail is the stripped one.
        var code = MiningFailureClassifier.TryClassify(
            raw, out var failure) ? failure.Code : "reported_error";
        // A code outside 1 to 80 letters, digits, underscores or hyphens falls back to
        // reported_error.
        if (!Regex.IsMatch(code, "^[A-Za-z0-9_-]{1,80}$"))
            code = "reported_error";
        RecordClientFault("client-log", code, line);
    }
    /// <summary>
    /// Parsed short_mining_connection event; KernelRunning is null when the event omits
    /// kernel_running.
    /// </summary>
    internal readonly record struct ShortMiningFault(
        string Side, string Reason, string Transport, int ElapsedMs,
        bool? KernelRunning);
    internal static bool TryReadShortMiningFault(
        string line, out ShortMiningFault fault)
    {
        fault = default;
        // Lines over 1024 characters are rejected before any parsing.
        if (line.Length > 1024 || !line.StartsWith("@ev ", StringComparison.Ordinal))
            return false;
        try
        {
            using var document = JsonDocument.Parse(line[4..]);
            if (document.RootElement.ValueKind is not JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("ev", out var eventName) ||
                eventName.ValueKind is not JsonValueKind.String ||
                eventName.GetString() != "short_mining_connection" ||
                !document.RootElement.TryGetProperty("short_connection",
                    out var metadata) ||
                metadata.ValueKind is not JsonValueKind.Object)
                return false;
            var side = ReadString(metadata, "side");
            var reason = ReadString(metadata, "reason");
            var transport = ReadString(metadata, "transport");
            var elapsedMs = 0;
            // Each string must be one of a closed set, and elapsed_ms must be a 32-bit integer
            // from 0 to 5000, so 5001 or 12.5 rejects the line.
            var valid = (side is "miner" or "upstream") &&
                (reason is "eof" or "timeout" or "socket_error") &&
                (transport is "direct" or "relay" or "cf") &&
                metadata.TryGetProperty("elapsed_ms", out var elapsed) &&
                elapsed.ValueKind is JsonValueKind.Number &&
                elapsed.TryGetInt32(out elapsedMs) &&
                elapsedMs is >= 0 and <= 5000;
            if (!valid)
                return false;
            bool? kernelRunning = null;
            // kernel_running is optional, but when present it must be a JSON boolean; the string
            // "true" rejects the whole event.
            if (metadata.TryGetProperty("kernel_running", out var miningState))
            {
                if (miningState.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    return false;
                kernelRunning = miningState.GetBoolean();
            }
            fault = new(side, reason, transport, elapsedMs, kernelRunning);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
    /// <summary>
    /// Aggregates short connections by side, reason, transport and kernel state instead of
    /// reporting each one; a single 30 second timer flushes them.
    /// </summary>
    void ReportShortMiningFault(ShortMiningFault fault)
    {
        // Drops seen while exiting, after a user stop or during a silent pause are not counted.
        if (_allowExit || _userRequestedStop ||
            _silentPauseInProgress || _silentPausedByActivity)
            return;
        var key = (fault.Side, fault.Reason, fault.Transport,
            fault.KernelRunning);
        var elapsed = fault.ElapsedMs;
        var now = DateTimeOffset.UtcNow;
        if (_shortMiningFaults.TryGetValue(key, out var seen))
        {
            // Keeps count, shortest, longest, first and latest time; e.g. eof closes of 120, 40
            // and 900 ms give count 3, minimum 40, maximum 900.
            _shortMiningFaults[key] = (
                seen.Count + 1, Math.Min(elapsed, seen.Minimum),
                Math.Max(elapsed, seen.Maximum), seen.First, now);
        }
        else
        {
            _shortMiningFaults[key] = (1, elapsed, elapsed, now, now);
        }
        if (_shortMiningFaultTimer is null)
        {
            _shortMiningFaultTimer = new DispatcherTimer {
                Interval = TimeSpan.FromSeconds(30)
            };
            _shortMiningFaultTimer.Tick += (_, _) => FlushShortMiningFaults();
        }
        // The timer starts only when idle, so later faults do not delay the flush; the first fault
        // of a batch fixes when the batch is reported.
        if (!_shortMiningFaultTimer.IsEnabled)
            _shortMiningFaultTimer.Start();
    }
    /// <summary>
    /// Emits one closed_before_mining_data fault per key, stamped with its first occurrence, then
    /// empties the map; the timer is stopped first so the next fault opens a new 30 second window.
    /// </summary>
    void FlushShortMiningFaults()
    {
        _shortMiningFaultTimer?.Stop();
        foreach (var (key, seen) in _shortMiningFaults)
        {
            var kernel = key.KernelRunning switch
            {
                true => "running",
                false => "not_running",
                null => "unknown"
            };
            // InvariantCulture keeps the numbers and the round-trip "O" timestamp independent of
            // the user's locale.
            RecordClientFault(
                "mining-connect", "closed_before_mining_data",
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"side={key.Side}; reason={key.Reason}; transport={key.Transport}; " +
                    $"occurrences={seen.Count}; shortest_ms={seen.Minimum}; " +
                    $"longest_ms={seen.Maximum}; kernel_state={kernel}; " +
                    $"last_at={seen.Last:O}"),
                occurredAt: seen.First);
        }
        _shortMiningFaults.Clear();
    }
    static string EarlyFaultQueuePath() =>
        Path.Combine(ClientProfile.FaultQueueRoot, "startup");
    /// <summary>
    /// Writes an unhandled exception synchronously to the startup queue using only static state, so
    /// it can run from a crash handler.
    /// </summary>
    internal static void PersistAppFault(string source, Exception error)
    {
        var occurredAt = DateTimeOffset.UtcNow;
        var directory = EarlyFaultQueuePath();
        Directory.CreateDirectory(directory);
        // The name starts with a millisecond UTC timestamp so ordinal name order is time order,
        // and the GUID separates two crashes in the same millisecond.
        var path = Path.Combine(directory,
            occurredAt.ToString("yyyyMMddHHmmssfff") + "-" +
            Guid.NewGuid().ToString("N") + ".json");
        // The startup path cannot depend on backend configuration or a running
        // backend being reachable. Do not network from the crash callback itself.
        var detail = error.ToString();
        // Detail is cut to its first 262,144 characters (256 × 1024), counted as UTF-16 chars, not
        // bytes, and the truncated flag records the cut.
        var truncated = detail.Length > 256 * 1024;
        // The relaxed encoder leaves non-ASCII and characters such as < and & unescaped in the
        // stored JSON.
        FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(
            new {
                occurredAt,
                appVersion = typeof(App).Assembly.GetName().Version?.ToString(),
                source = "app-" + source,
                code = "unhandled_exception",
                truncated,
                processId = Environment.ProcessId,
                exceptionType = error.GetType().FullName,
                hresult = $"0x{error.HResult:X8}",
                exceptionName = error.GetType().Name,
                detail = RedactFaultOutput(truncated
                    ? detail[..(256 * 1024)] : detail)
            }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        TrimLocalFaults(directory);
    }
    /// <summary>
    /// Keeps the 20 newest reports by name: names sort descending, the first 20 are skipped and the
    /// rest deleted, so 23 files lose their 3 oldest; only *.json files count, leaving the
    /// updater.last marker alone.
    /// </summary>
    static void TrimLocalFaults(string directory)
    {
        foreach (var old in Directory.EnumerateFiles(directory, "*.json")
            .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .Skip(20))
            File.Delete(old);
    }
    /// <summary>
    /// Converts the updater's recovery state into one update_apply_failed report, at most once per
    /// distinct state content.
    /// </summary>
    static void ImportUpdaterFault(string directory)
    {
        var source = SeamlessUpdateController.FaultLogCacheRoot();
        var statePath = Path.Combine(source, "update-recovery.json");
        if (!File.Exists(statePath) || new FileInfo(statePath).Length > 64 * 1024)
            return;
        var rawState = File.ReadAllBytes(statePath);
        // The lowercase SHA-256 of the state bytes identifies it; when updater.last already holds
        // that digest, nothing is imported.
        var digest = Convert.ToHexString(SHA256.HashData(rawState))
            .ToLowerInvariant();
        var markerPath = Path.Combine(directory, "updater.last");
        if (File.Exists(markerPath) && File.ReadAllText(markerPath) == digest)
            return;
        // Parse errors propagate to the caller; a state lacking a parseable writtenAt string or a
        // reason string is skipped without writing the marker, so it is checked again next time.
        using var state = JsonDocument.Parse(rawState);
        if (state.RootElement.ValueKind is not JsonValueKind.Object ||
            !state.RootElement.TryGetProperty("writtenAt",
                out var written) || written.ValueKind is not JsonValueKind.String ||
            !DateTimeOffset.TryParse(written.GetString(), out var occurredAt))
            return;
        if (!state.RootElement.TryGetProperty("reason", out var phase) ||
            phase.ValueKind is not JsonValueKind.String)
            return;
        var log = Path.Combine(source, "obvitor-updater.log");
        var logTail = "";
        var logTruncated = false;
        if (File.Exists(log))
        {
            // FileShare.ReadWrite lets the read succeed while another process still holds the log
            // open for writing.
            using var stream = new FileStream(
                log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            logTruncated = stream.Length > 256 * 1024;
            // Seeks to the last 256 KiB, or to the start of a shorter log, e.g. a 300 KiB log is
            // read from offset 44 KiB; ReadAtLeast with throwOnEndOfStream false returns the count
            // actually read.
            stream.Position = Math.Max(0,
                stream.Length - 256 * 1024);
            var buffer = new byte[256 * 1024];
            logTail = Encoding.UTF8.GetString(buffer, 0,
                stream.ReadAtLeast(buffer, buffer.Length, false));
        }
        Directory.CreateDirectory(directory);
        // The name combines writtenAt in UTC with the first 32 hex characters of the digest, so
        // one state always maps to one file and the existence check prevents a second copy.
        var path = Path.Combine(directory,
            occurredAt.UtcDateTime.ToString("yyyyMMddHHmmssfff") + "-" + digest[..32] + ".json");
        if (!File.Exists(path))
            FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(new {
                occurredAt,
                appVersion = CurrentAppVersion,
                source = "updater",
                code = "update_apply_failed",
                detail = RedactFaultOutput(phase.GetString() ?? ""),
                logTail = RedactFaultOutput(logTail),
                logTruncated
            }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        // The marker is written only after the report, so an interruption between them can only
        // repeat the import, which the existing-file check absorbs.
        FaultReportQueue.Write(markerPath, Encoding.UTF8.GetBytes(digest), durable: true);
        TrimLocalFaults(directory);
    }
    void ResetFaultProcessOutput()
    {
        _faultProcessOutput.Clear();
        _faultOutputBytes = 0;
        _faultOutputTruncated = false;
    }
    /// <summary>
    /// Buffers wrapper output up to MaxFaultOutputBytes; once a line does not fit, capture stops
    /// until ResetFaultProcessOutput, even for shorter later lines.
    /// </summary>
    void CaptureFaultProcessOutput(string line, bool stderr)
    {
        if (_faultOutputTruncated)
            return;
        // The 9 extra bytes are the 8-byte "stdout: " or "stderr: " prefix plus the newline, so a
        // 40-byte line costs 49.
        var cost = Encoding.UTF8.GetByteCount(line) + (stderr ? 9 : 9);
        // Comparing with the remaining room instead of adding to the running total keeps the check
        // free of integer overflow.
        if (cost > MaxFaultOutputBytes - _faultOutputBytes)
        {
            _faultOutputTruncated = true;
            return;
        }
        _faultOutputBytes += cost;
        _faultProcessOutput.Append(stderr ? "stderr: " : "stdout: ").Append(line).Append('\n');
    }
    internal static string RedactFaultOutput(string output, params string[] privateValues) =>
        FaultTextSanitizer.Redact(output, privateValues);
    /// <summary>
    /// Gives the per-account queue folder only for an account-control session whose DeviceUuid
    /// equals the device; the name is uppercase hex SHA-256 of the upper-cased username, a newline
    /// and the device, so usernames differing only in case share a folder; otherwise null, which
    /// blocks uploads.
    /// </summary>
    string? FaultQueuePath(FleetSessionData? session, string? device)
    {
        var account = session is { AccountControl: true }
            && !string.IsNullOrWhiteSpace(device)
            && string.Equals(session.DeviceUuid, device, StringComparison.Ordinal)
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session.Username.ToUpperInvariant() + "\n" + device)))
                  : null;
        return account is null ? null : Path.Combine(ClientProfile.FaultQueueRoot, account);
    }
    /// <summary>
    /// Session, device, wallet and the process-output snapshot are taken now on the calling thread;
    /// redaction and the file write happen later in Persist, handed to _faultWrites.
    /// </summary>
    void RecordClientFault(string stage, string code, string? detail = null,
        int? exitCode = null, bool includeProcessOutput = false,
        FleetPollFault? fleetFault = null, DateTimeOffset? occurredAt = null)
    {
        var session = _fleetSession;
        var device = Volatile.Read(ref _accountFleetDeviceId) ?? session?.DeviceUuid;
        // Reports always go to the shared "local" folder, not the per-account folder that
        // KickFaultUpload reads.
        var directory = Path.Combine(ClientProfile.FaultQueueRoot, "local");
        var wallet = _settings.Wallet;
        var processOutput = includeProcessOutput
            ? _faultProcessOutput.ToString() : "";
        var outputTruncated = includeProcessOutput && _faultOutputTruncated;
        // When capture hit its limit, the last 25 lines of _wrapperRawTail are appended so the end
        // of the run is still visible.
        if (outputTruncated)
            processOutput += "\n[output limit reached; last lines follow]\n" +
                string.Join("\n", _wrapperRawTail.TakeLast(25));
        var now = occurredAt ?? DateTimeOffset.UtcNow;
        var reportId = Guid.NewGuid().ToString("N");
        async Task Persist()
        {
            // Reports carrying exit code 61 or 62 are written 5 seconds later.
            if (exitCode is 61 or 62)
                await Task.Delay(5000).ConfigureAwait(false);
            var output = (processOutput + (fleetFault is null ? "" : "\nremote: " + RedactFaultOutput(fleetFault.Detail) + (fleetFault.RetryAfter is null ? "" : " retryAfter=" + fleetFault.RetryAfter))).Trim();
            // Session, device and wallet values are replaced by "[private]" before the general
            // redaction pass.
            foreach (var known in PrivateFaultValues(session, device, wallet))
                output = output.Replace(known, "[private]", StringComparison.Ordinal);
            output = RedactFaultOutput(output);
            var detailBytes = Encoding.UTF8.GetByteCount(detail ?? "");
            // Detail and output share one FaultPartSize part: a 300-byte detail leaves
            // FaultPartSize − 300 bytes for output; if detail alone fills the part, the output is
            // appended to detail instead and clientOutput stays empty.
            var outputPart = detailBytes >= FaultPartSize
                ? []
                : Encoding.UTF8.GetBytes(output)
                    .Take(FaultPartSize - detailBytes).ToArray();
            var output2 = output;
            var longDetail = (detail ?? "") + (outputPart.Length == 0 && !string.IsNullOrEmpty(output2) ? "\n" + RedactFaultOutput(output2) : "");
            // The lock keeps this write and trim from interleaving with the updater import or an
            // upload reading the same folders.
            await _faultQueueLock.WaitAsync();
            try
            {
                Directory.CreateDirectory(directory);
                // The timestamp prefix gives trimming and the oldest-first upload their order, and
                // the hyphen-free reportId becomes the id KickFaultUpload derives from the name.
                var path = Path.Combine(directory, now.ToString("yyyyMMddHHmmssfff") + "-" + reportId + ".json");
                FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(
                    new {
                        occurredAt = now, appVersion = CurrentAppVersion, source = "panel",
                        code, exitCode, detail = longDetail,
                        clientOutput = Convert.ToBase64String(outputPart),
                        clientOutputTruncated = outputTruncated || output.Length != output2.Length
                    }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                TrimLocalFaults(directory);
            }
            finally { _faultQueueLock.Release(); }
        }
        _faultWrites.Schedule(Persist);
    }
    /// <summary>
    /// Limits local_service_unavailable to one fault per 2 minutes; the window moves only when a
    /// fault is recorded.
    /// </summary>
    void ReportLocalStartupServiceUnavailable()
    {
        if (DateTimeOffset.UtcNow < _nextLocalServiceFault)
            return;
        _nextLocalServiceFault = DateTimeOffset.UtcNow.AddMinutes(2);
        RecordClientFault("mining-start", "local_service_unavailable",
            BackendStartupFailureDetail());
    }
    /// <summary>
    /// Runs ImportUpdaterFault on the thread pool into the "local" folder under the queue lock; the
    /// Interlocked flag lets one import run at a time and makes overlapping calls return at once.
    /// </summary>
    void ImportUpdaterFaultForHeartbeat()
    {
        if (_allowExit || Interlocked.Exchange(
            ref _updaterFaultImportRunning, 1) != 0)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    var directory = Path.Combine(
                        ClientProfile.FaultQueueRoot, "local");
                    ImportUpdaterFault(directory);
                }
                finally { _faultQueueLock.Release(); }
            }
            catch (Exception)
            {
                // Updater recovery evidence is opportunistic. Absence must not
                // interrupt the fault heartbeat or the panel.
            }
            finally
            {
                // Released in finally so a thrown import does not block later imports.
                Volatile.Write(ref _updaterFaultImportRunning, 0);
            }
        });
    }
    /// <summary>
    /// Uploads at most one delivered report per call from the account's queue folder, splitting it
    /// into FaultPartSize chunks.
    /// </summary>
    void KickFaultUpload()
    {
        if (IsControlHostUi)
            return;
        // The panel may be closed when an updater transaction fails. Keep this
        // import independent of the fleet checks below, or the previous
        // installation's report is stranded.
        ImportUpdaterFaultForHeartbeat();
        var session = _fleetSession;
        var device = Volatile.Read(ref _accountFleetDeviceId);
        var directory = FaultQueuePath(session, device);
        // The Interlocked flag is taken last, so it is only set when every other check passes; the
        // task below then owns releasing it.
        if (!_fleetFaultReportsSupported || directory is null || session is null ||
            device is null || _allowExit || DateTimeOffset.UtcNow < _faultUploadAfter ||
            Interlocked.Exchange(ref _faultUploadRunning, 1) != 0)
            return;
        // The client is read here on the calling thread, and the task uses only this captured
        // instance.
        var fleet = Fleet;
        _ = Task.Run(async () =>
        {
            var sent = false;
            var attempted = false;
            try
            {
                if (!Directory.Exists(directory))
                    return;
                // Ordinal name order sends the oldest report first.
                foreach (var path in Directory.EnumerateFiles(directory, "*.json")
                    .OrderBy(Path.GetFileName, StringComparer.Ordinal))
                {
                    // Any replacement of _fleetSession ends the pass, so no part is sent with the
                    // old session's token.
                    if (!ReferenceEquals(Volatile.Read(ref _fleetSession), session))
                        return;
                    // The file is read under the lock, but uploading runs without it so fault
                    // writers are not held up by the network.
                    await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                    byte[] bytes;
                    try
                    {
                        if (!File.Exists(path))
                            continue;
                        bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                    }
                    finally { _faultQueueLock.Release(); }
                    // The id is the last hyphen-separated piece of the name: the reportId for
                    // panel reports, the digest prefix for updater reports.
                    var id = Path.GetFileNameWithoutExtension(path).Split('-').Last();
                    // Ceiling division: bytes worth 2.5 parts need 3; an empty file gives 0 and a
                    // file needing over 128 parts is skipped and left in place.
                    var parts = (bytes.Length + FaultPartSize - 1) / FaultPartSize;
                    if (parts is < 1 or > 128)
                        continue;
                    var rejected = false;
                    for (var part = 0; part < parts; part++)
                    {
                        if (!ReferenceEquals(Volatile.Read(ref _fleetSession), session))
                            return;
                        var offset = part * FaultPartSize;
                        var chunk = bytes.AsSpan(offset, Math.Min(FaultPartSize, bytes.Length - offset)).ToArray();
                        attempted = true;
                        var response = await fleet.UploadFaultPartAsync(session.Token, device, id, part, parts, chunk).ConfigureAwait(false);
                        // A 400 naming the report or part invalid marks the file rejected; any
                        // other non-ok response ends the pass and leaves the file for a later
                        // call.
                        if (response.Status == 400 && response.ErrorText() is "invalid fault report" or "invalid fault part")
                        { rejected = true; break; }
                        if (!response.IsOk || !response.GetBool("ok"))
                            return;
                        // A part sent without "complete" resets sent, so a file whose parts all go
                        // out without completion ends the pass undeleted.
                        if (response.GetBool("complete")) { sent = true; break; }
                        sent = false;
                    }
                    if (rejected)
                    {
                        await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // Rejected reports are renamed rather than deleted, only the 20 newest
                            // .rejected files are kept, and the loop moves on to the next report.
                            if (File.Exists(path)) File.Move(path, path + ".rejected", true);
                            foreach (var old in Directory.EnumerateFiles(directory, "*.rejected")
                                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                                .Skip(20))
                                File.Delete(old);
                            continue;
                        }
                        finally { _faultQueueLock.Release(); }
                    }
                    if (!sent)
                        return;
                    await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                    // After one completed report the file is deleted and the pass ends; the
                    // remaining reports wait for the next call.
                    try { File.Delete(path); return; }
                    finally { _faultQueueLock.Release(); }
                }
            }
            catch (Exception) { }
            finally
            {
                if (!Dispatcher.HasShutdownStarted)
                    await Dispatcher.InvokeAsync(() => {
                        // Backoff before the next call: 5 seconds after a delivery, 60 after an
                        // attempt without one (including a rejection), none if no part was sent;
                        // the running flag is cleared here on the dispatcher thread.
                        _faultUploadAfter = DateTimeOffset.UtcNow.AddSeconds(sent ? 5 : attempted ? 60 : 0);
                        Volatile.Write(ref _faultUploadRunning, 0);
                    });
            }
        });
    }
    /// <summary>
    /// Test builds point at the public API base; other builds use the fixed console address.
    /// </summary>
    internal static string FleetConsoleUrl => ClientProfile.IsTestBuild
        ? ClientProfile.PublicApiBase + "/"
        : "https://console.fleet.example/";
    /// <summary>
    /// The device UUID goes in the heartbeat body only when the version parses and is at least
    /// 0.3.36.
    /// Account control from 0.3.36 on, the version from which FleetRouting starts the backend with the account flag.
    /// </summary>
    FleetClient Fleet => _fleetClient ??= new(
        BackendBase, connectionTrace: new FleetConnectionTrace(
            Path.Combine(ClientProfile.LocalData, "Torvovo", "fleet-diagnostics")),
        accountControl: FleetRouting.AccountFleet,
        heartbeatDeviceUuidInBody: Version.TryParse(CurrentAppVersion, out var version) &&
            version >= new Version(0, 3, 36));
}
