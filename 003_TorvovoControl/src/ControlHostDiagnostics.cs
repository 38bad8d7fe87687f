/*
 * Collects host faults and program output, turns them into redacted JSON fault reports, and runs a
 * child "carrier" process while report files are waiting. Output lines go through RetainOutput
 * into a 1 MiB buffer and a 25-line tail, which reports may attach. Report, Record and UiFault
 * publish a fault event and enqueue a Fault on a bounded channel. One background loop drains that
 * channel into dated files under the queue root's "local" folder and appends to a size-rotated
 * journal. StartCarrier polls the queue folders, and DisposeAsync stops the writer and the carrier
 * with short timeouts.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using LanviTia;

namespace Torvovo.Control;

public sealed class ControlHostDiagnostics : IAsyncDisposable
{
    /// <summary>
    /// Byte budget for retained output; once a line would exceed it, lines are no longer appended
    /// and reports switch to the tail.
    /// </summary>
    private const int OutputLimit = 1024 * 1024;
    private readonly ControlEventJournal _events;
    private readonly string _queueRoot;
    private readonly string _journal;
    private readonly Func<Settings> _settings;
    private readonly Func<string?> _device;
    private readonly string _productVersion;
    private readonly string _componentVersion;
    /// <summary>
    /// Holds up to 64 pending faults for the single writer loop; Enqueue uses TryWrite, so a full
    /// channel rejects the fault instead of waiting.
    /// </summary>
    private readonly Channel<Fault> _queue = Channel.CreateBounded<Fault>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _writer;
    /// <summary>
    /// Starts completed so the first StartCarrier call can launch the polling loop.
    /// </summary>
    private Task _carrier = Task.CompletedTask;
    /// <summary>
    /// Guards _output, _tail, _outputBytes and _truncated, which output callbacks and fault
    /// enqueuing touch from different threads.
    /// </summary>
    private readonly object _outputGate = new();
    private readonly StringBuilder _output = new();
    private readonly Queue<string> _tail = new();
    private int _outputBytes;
    /// <summary>
    /// Faults rejected by the full channel since the last written report; the writer reads and
    /// zeroes it into droppedBeforeThis.
    /// </summary>
    private int _dropped;
    private bool _truncated;
    /// <summary>
    /// 0 while live, 1 once DisposeAsync has begun; set with Interlocked so disposal runs once.
    /// </summary>
    private int _disposed;
    private Process? _carrierProcess;
    private JobObjectGuard? _carrierJob;
    public ControlHostDiagnostics(ControlEventJournal events, string queueRoot, string journalPath,
        Func<Settings> settings, Func<string?>? device = null, string? productVersion = null,
        string? componentVersion = null)
    {
        _productVersion = productVersion!;
        _componentVersion = componentVersion!;
        (_events, _queueRoot, _journal, _settings, _device) =
            (events, Path.GetFullPath(queueRoot), Path.GetFullPath(journalPath), settings, device ?? (() => null));
        // The writer loop starts immediately and runs until the channel is completed in
        // DisposeAsync.
        _writer = Task.Run(WriteLoopAsync);
    }
    public int? CarrierPid
    {
        get
        {
            // Any failure while reading the process state yields null, the same result as having
            // no carrier or one that has exited.
            try { var process = _carrierProcess; return process is { HasExited: false } ? _carrierProcess.Id : null; }
            catch { return null; }
        }
    }
    /// <summary>
    /// Static so it can run before an instance exists; it writes straight to disk instead of the
    /// channel and swallows every failure.
    /// </summary>
    public static void RecordEarlyStartupFault(string stage, Exception error,
        string? productVersion, string? componentVersion)
    {
        try
        {
            var at = DateTimeOffset.UtcNow;
            // The environment variable, when set and not blank, overrides the profile's default
            // root; StartCarrier sets this same variable for its child process.
            var configured = Environment.GetEnvironmentVariable("TORVOVO_FAULT_QUEUE_ROOT");
            var startupRoot = Path.Combine(
                string.IsNullOrWhiteSpace(configured) ? ClientProfile.FaultQueueRoot : configured, "startup");
            // The millisecond UTC timestamp prefix makes ordinal filename order follow time, which
            // the pruning below depends on.
            var fileName = at.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json";
            var path = Path.Combine(startupRoot, fileName);
            FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(new
            {
                at, productVersion, componentVersion, stage,
                code = error.GetType().Name, hResult = $"0x{error.HResult:X8}",
                nativeError = (error as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                operatingSystem = Environment.OSVersion.Version.ToString(),
                // Why: only the leading frames are retained, without their file locations,
                // after redaction; profile paths and long call chains are not emitted.
                stackTrace = error.StackTrace is { } stack
                    ? FaultTextSanitizer.Redact(string.Join("\n",
                        stack.Split('\n').Select(line => line.Split(" in ")[0]).Take(12)))
                    : ""
            }, new JsonSerializerOptions()), overwrite: false);
            // Keeps the 20 newest startup reports by filename and deletes the rest, including the
            // one just written if its name sorts lower.
            foreach (var obsolete in Directory.EnumerateFiles(startupRoot, "*.json")
                         .OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(20))
                File.Delete(obsolete);
        }
        catch { }
    }
    public void ResetOutput()
    {
        // Why: each start captures only its own backend stream; earlier output
        // could otherwise be reported as this attempt's latest error.
        lock (_outputGate) { _output.Clear(); _tail.Clear(); _outputBytes = 0; _truncated = false; }
    }
    /// <summary>
    /// The line is published with the wallet redacted, retained unredacted for later reports, and
    /// checked for fault patterns.
    /// </summary>
    public void Output(string line, bool error)
    {
        // Why: this counter is frequent UI state and already reaches the service
        // as progress. It is intentionally kept out of the published output stream.
        if (!MiningLogPresentation.IsShareCountSummary(line))
            _events.Publish("output", error ? "stderr" : "stdout",
                FaultTextSanitizer.Redact(line, [_settings().Wallet]), error);
        RetainOutput(line, error);
        // Lines starting with "@ev " are never treated as fault logs; other fault lines are
        // recorded under the classifier's code, or "reported_error" when it does not match.
        if (!line.StartsWith("@ev ", StringComparison.Ordinal) && ClientFaultRules.IsFaultLog(line))
            Record("client-log", MiningFailureClassifier.TryClassify(line, out var f) ? f!.Code : "reported_error", line);
    }
    public void BackendOutput(string line, bool error)
    {
        // Backend lines carry a "backend: " prefix in the shared buffer and are not published as
        // output events.
        RetainOutput("backend: " + line, error);
        if (line.Contains("fleet proxy:", StringComparison.OrdinalIgnoreCase) || ClientFaultRules.IsFaultLog(line))
            Record("backend-output", "backend_request_failed", line, true);
    }
    private void RetainOutput(string line, bool error)
    {
        lock (_outputGate)
        {
            _tail.Enqueue(line);
            while (_tail.Count > 25) _tail.Dequeue();
            // The extra 9 bytes are the 8-character "stdout: "/"stderr: " prefix plus the newline,
            // so "abc" costs 12. The subtraction form avoids adding to _outputBytes before the
            // check.
            int bytes = Encoding.UTF8.GetByteCount(line) + 9;
            if (bytes <= OutputLimit - _outputBytes)
            {
                _output.Append(error ? "stderr: " : "stdout: ").Append(line).Append('\n');
                _outputBytes += bytes;
            }
            else _truncated = true;
        }
    }
    public void Report(string stage, Exception error) => Report(stage, error, commandId: null);
    internal void Report(string stage, Exception error, string? commandId)
    {
        // Poll failures serialize their structured report; other errors use the full exception
        // text.
        var output = error is HostFleetPollException poll ? JsonSerializer.Serialize(poll.Report) : error.ToString();
        // Only a 32-digit hex GUID is accepted as a command id; it is rewritten in canonical form
        // as the first output line.
        if (Guid.TryParseExact(commandId, "N", out var id)) output = "command_id=" + id.ToString("N") + "\n" + output;
        Enqueue(stage, error.GetType().Name, output, true, ProcessStartEvidence.From(error));
    }
    public void UiFault(ControlUiFault fault) => Record(fault.Stage, fault.Code, fault.Detail + (string.IsNullOrEmpty(fault.Output) ? "" : "\n" + fault.Output), true);
    public void Record(string stage, string code, string detail, bool includeOutput = false)
    {
        Enqueue(stage, code, detail, includeOutput, null);
    }
    private void Enqueue(string stage, string code, string detail, bool includeOutput, ProcessStartEvidence? processStart)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        string output = "";
        bool exact = false;
        // When the buffer overflowed, the report gets the buffer plus a marker and the last 25
        // lines, so the newest output is still present.
        if (includeOutput) lock (_outputGate) { output = _output.ToString(); exact = _truncated; if (exact) output += "\n[output limit reached; last lines follow]\n" + string.Join("\n", _tail); }
        stage = Label(stage); code = Label(code);
        // The fault event is published even if the channel later rejects the fault.
        _events.Publish("fault", code, null, true, payload: JsonSerializer.SerializeToElement(new { stage }));
        if (!_queue.Writer.TryWrite(new(DateTimeOffset.UtcNow, stage, code, detail, output, exact, processStart))) Interlocked.Increment(ref _dropped);
    }
    /// <summary>
    /// Makes a safe file and event label: disallowed characters become underscores and the result
    /// is capped at 64 characters. "disk full!" becomes "disk_full_"; null or empty gives
    /// "host_error".
    /// </summary>
    private static string Label(string text)
    {
        var label = Regex.Replace(text ?? "", @"[^A-Za-z0-9_-]", "_");
        return label.Length == 0 ? "host_error" : label[..Math.Min(label.Length, 64)];
    }
    private async Task WriteLoopAsync()
    {
        // Runs until DisposeAsync completes the channel. Any faults still buffered are written
        // first unless the two-second wait expires.
        await foreach (var fault in _queue.Reader.ReadAllAsync())
        {
            try
            {
                // Settings are read per fault, so the current wallet value is the one redacted.
                var settings = _settings();
                var detail = FaultTextSanitizer.Redact(fault.Detail, [settings.Wallet]);
                var output = FaultTextSanitizer.Redact(fault.Output, [settings.Wallet]);
                var device = _device();
                ProcessStartDiagnostic? processStart = null;
                // Collection is cancelled by the stop token on disposal, and any failure falls
                // back to an unavailable marker so the report is still written.
                if (fault.ProcessStart is { } evidence)
                    try { processStart = await evidence.CollectAsync(_stop.Token); }
                    catch (Exception) { processStart = evidence.Unavailable(); }
                var content = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    schemaVersion = 2,
                    at = fault.At, productVersion = _productVersion,
                    componentVersion = _componentVersion, stage = fault.Stage, code = fault.Code,
                    detail, output, truncated = fault.Truncated,
                    deviceToken = "", deviceTokenPresent = !string.IsNullOrWhiteSpace(device),
                    processStart,
                    droppedBeforeThis = Interlocked.Exchange(ref _dropped, 0)
                }, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                // Files for the carrier go under "local". They are capped at the 20 newest by the
                // same timestamp-name ordering as startup reports.
                var local = Path.Combine(_queueRoot, "local");
                var fileName = fault.At.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json";
                FaultReportQueue.Write(Path.Combine(local, fileName), content, overwrite: false);
                foreach (var obsolete in Directory.EnumerateFiles(local, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(20))
                    File.Delete(obsolete);
                Directory.CreateDirectory(Path.GetDirectoryName(_journal)!);
                // The journal is rotated after it passes 2 MiB, replacing any earlier ".previous"
                // copy, so at most two files exist.
                if (File.Exists(_journal) && new FileInfo(_journal).Length > 2 * 1024 * 1024)
                    File.Move(_journal, _journal + ".previous", true);
                // The journal line omits the captured output and holds only redacted detail.
                await File.AppendAllTextAsync(_journal, JsonSerializer.Serialize(new { fault.At, fault.Stage, fault.Code, detail, processStart }) + "\n");
            }
            catch (Exception error)
            {
                // Why: a failed queue or journal write must not end the loop;
                // publish that failure structurally instead.
                _events.Publish("fault", "fault_queue_write_failed", null, true,
                    payload: JsonSerializer.SerializeToElement(new { errorKind = error.GetType().Name }));
            }
        }
    }
    /// <summary>
    /// Each pass, the polling loop handles an exited carrier, maybe starts a new one, then waits
    /// two seconds until the stop token is cancelled.
    /// </summary>
    public void StartCarrier(string wrapper, string root)
    {
        // Why: only one carrier loop runs at a time.
        if (!_carrier.IsCompleted) return;
        _carrier = Task.Run(async () =>
        {
            DateTime next = DateTime.MinValue;
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // A nonzero exit publishes a pending-delivery event and writes the failure
                    // marker. Any exited carrier is then released so a new one may start.
                    if (_carrierProcess is { HasExited: true }) { if (_carrierProcess.ExitCode != 0) { _events.Publish("fault-delivery", "delivery_pending", null, true, payload: JsonSerializer.SerializeToElement(new { exitCode = _carrierProcess.ExitCode })); RecordCarrierFailure("carrier_exited", _carrierProcess.ExitCode, null); } StopCarrier(); }
                    // Why: the queue is checked every two seconds, but a carrier is started
                    // at most every 30 seconds and only while queued files exist.
                    if (_carrierProcess is null
                        & new[] { "local", "startup" }.Any(part => Directory.Exists(Path.Combine(_queueRoot, part)) && Directory.EnumerateFiles(Path.Combine(_queueRoot, part), "*.json").Any())
                        && DateTime.UtcNow >= next)
                    {
                        // The next start time is set before launching, so a failed start also
                        // waits 30 seconds before the next try.
                        next = DateTime.UtcNow.AddSeconds(30);
                        var start = new ProcessStartInfo(wrapper) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                        foreach (var argument in new[] { "--root", root, "--policy-url", ClientProfile.BackendBase + "/v1/policy", "--fault-heartbeat" }) start.ArgumentList.Add(argument);
                        ToolEnv.DisableProxyForChildProcess(start, _settings());
                        // Points the carrier at the same queue root this host writes its reports
                        // to.
                        start.Environment["TORVOVO_FAULT_QUEUE_ROOT"] = _queueRoot;
                        var process = new Process { StartInfo = start };
                        // Why: the redirected streams are drained so the child never blocks on a full pipe.
                        process.OutputDataReceived += (_, _) => { };
                        process.ErrorDataReceived += (_, _) => { };
                        try
                        {
                            // A false result or an exception disposes the unstarted process and
                            // falls into the outer catch.
                            if (!ProcessStartEvidence.Start(process)) throw new IOException("fault_carrier_start_failed");
                            _carrierProcess = process;
                        }
                        catch { process.Dispose(); throw; }
                        // Why: best-effort job containment so the carrier ends with this host.
                        try { var job = new JobObjectGuard(); if (job.AssignProcess(process)) _carrierJob = job; else job.Dispose(); }
                        catch { }
                        // Reading begins only after job assignment, and only for a process that
                        // started.
                        process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    }
                }
                catch (Exception error)
                {
                    // Why: a failed start is published and recorded; the loop retries on a later pass.
                    _events.Publish("fault", "fault_delivery_pending", null, true, payload: JsonSerializer.SerializeToElement(new { errorKind = error.GetType().Name }));
                    // The marker file is overwritten each time, so only the latest carrier failure
                    // is kept.
                    RecordCarrierFailure("carrier_unavailable", null, error);
                }
                try { await Task.Delay(TimeSpan.FromSeconds(2), _stop.Token); }
                catch (OperationCanceledException) { }
            }
            // Cancellation exits the loop, and any running carrier is killed before the task
            // completes.
            StopCarrier();
        });
    }
    /// <summary>
    /// Writes a single overwritten marker with the exit code, in decimal and hex, or the start
    /// error's kind, HResult and native error.
    /// </summary>
    private void RecordCarrierFailure(string stage, int? exitCode, Exception? error)
    {
        try
        {
            var path = Path.Combine(_queueRoot, "fault-delivery-last.json");
            FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(new
            {
                at = DateTimeOffset.UtcNow, stage, exitCode,
                exitCodeHex = exitCode is { } code ? $"0x{code:X8}" : null,
                errorKind = error?.GetType().Name,
                hResult = error is null ? null : $"0x{error.HResult:X8}",
                nativeError = ProcessStartEvidence.From(error)?.NativeError
            }), overwrite: true);
        }
        catch { /* this marker is best-effort; the command's original failure remains actionable */ }
    }
    /// <summary>
    /// The field is cleared before cleanup so later passes see no carrier. The job is disposed
    /// before the process tree is killed and the Process object is released.
    /// </summary>
    private void StopCarrier()
    {
        var carrier = _carrierProcess;
        _carrierProcess = null;
        try { _carrierJob?.Dispose(); }
        catch { }
        finally { _carrierJob = null; }
        try
        {
            // Why: a still-running carrier and its child processes end with this host.
            if (carrier is { HasExited: false }) carrier.Kill(true);
        }
        catch { }
        finally { carrier?.Dispose(); }
    }
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Why: a close/log-off must not wait indefinitely for the writer or the carrier;
        // queued report files remain on disk.
        _queue.Writer.TryComplete();
        _stop.Cancel();
        try { await _writer.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException) { }
        try { await _carrier.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException) { }
        // Called again in case the carrier loop did not finish within its timeout.
        StopCarrier();
        _stop.Dispose();
    }
    /// <summary>
    /// One queued fault. Output is the unredacted buffer snapshot; Truncated marks that the
    /// overflow tail was appended; ProcessStart is set only for errors that carry start evidence.
    /// </summary>
    private sealed record Fault(DateTimeOffset At, string Stage, string Code, string Detail, string Output, bool Truncated, ProcessStartEvidence? ProcessStart);
}
