/*
 * Gathers host-side evidence of a display-driver crash and of whether a customer is using the
 * machine. Driver evidence first looks for recent System event 4101 entries through PowerShell. If
 * none qualifies, it compares a fresh video-adapter listing with the caller's baseline, and
 * DriverCrashPolicy judges both sources. Presence combines last-input idle time, a scan for
 * processes on the policy's avoid list, the foreground full-screen window and a GPU 3D sample that
 * excludes the processes from ownedPids. Presence calls share a lazily built GPU reader and a
 * primed flag under a one-slot semaphore.
 */
namespace Torvovo.Control
{
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text.Json;
    using LanviTia;

    /// <summary>
    /// Found carries the verdict; the English and Chinese texts stay empty when nothing was found.
    /// </summary>
    public sealed record HostDriverEvidence(bool Found, string En = "", string Zh = "");

    public sealed record HostCustomerPresence(bool Present, string En = "", string Zh = "");

    /// <summary>
    /// Windows-only: it calls user32 and launches powershell.exe.
    /// </summary>
    public sealed class NativeHostDriverCrashEvidence : IHostDriverCrashEvidence, IDisposable
    {
        /// <summary>
        /// Mirrors LASTINPUTINFO: the structure size, then the tick count of the last keyboard or
        /// mouse input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInput
        {
            public uint Size;
            public uint Stamp;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetLastInputInfo(ref LastInput input);

        /// <summary>
        /// Evaluated on every presence read, so the exempt set reflects the processes owned at that
        /// moment.
        /// </summary>
        private readonly Func<IReadOnlyCollection<int>> ownedPids;
        private readonly Action<string, string>? privateFault;
        private readonly SemaphoreSlim _presence = new(1, 1);
        private LanviTia.GpuUsageReader? _gpu;
        /// <summary>
        /// Set by the first presence call that reaches the GPU sample; that call reports presence
        /// whatever the sample says.
        /// </summary>
        private bool _primed;

        public NativeHostDriverCrashEvidence(Func<IReadOnlyCollection<int>> ownedPids, Action<string, string>? privateFault = null)
        {
            this.ownedPids = ownedPids;
            this.privateFault = privateFault;
        }

        // Failure to report a fault must never affect the decision it is observing.
        private void Fault(string code, string detail)
        {
            try { privateFault?.Invoke(code, LogSanitizer.Redact(detail, false)); } catch { }
        }

        /// <summary>
        /// The token only cancels the task before it starts; once running, the child process is
        /// bounded by the 15000 limit passed to RunProcessCapture.
        /// </summary>
        private static async Task<(int ExitCode, string Output, string Error)> PowerShell(string script, CancellationToken cancellation)
        {
            LanviTia.GpuService.CommandLine result = await Task.Run(() => LanviTia.GpuService.RunProcessCapture(
                "powershell.exe", ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script], 15000), cancellation);
            return (result.ExitCode, result.Output, result.Error);
        }

        public async Task<LanviTia.DriverCrashPolicy.AdapterSnapshot> ReadAdaptersAsync(CancellationToken cancellation)
        {
            (int ExitCode, string Output, string Error) adapters = await PowerShell(
                "Get-CimInstance Win32_VideoController | ForEach-Object { '{0}|{1}|{2}' -f $_.Name,$_.PNPDeviceID,$_.ConfigManagerErrorCode }", cancellation);
            // Output is one line per adapter as Name|PNPDeviceID|ConfigManagerErrorCode; a nonzero
            // exit is logged and returned as AdapterSnapshot.Failed instead of being parsed.
            if (adapters.ExitCode != 0)
            {
                Fault("driver_adapter_read_failed", adapters.Output + "\n" + adapters.Error);
                return DriverCrashPolicy.AdapterSnapshot.Failed;
            }
            return DriverCrashPolicy.ParseAdapters(adapters.Output);
        }

        public async Task<HostDriverEvidence> ReadEvidenceAsync(
            DateTime nowUtc,
            DateTime zeroSinceUtc,
            LanviTia.DriverCrashPolicy.AdapterBaseline baseline,
            CancellationToken cancellation)
        {
            // Event evidence is read newest-first in one bounded query. A read failure
            // is not proof of a fault; adapter evidence is checked independently
            // because an event reader outage could otherwise miss a fatal driver
            // transition.
            try
            {
                (int ExitCode, string Output, string Error) events = await PowerShell(
                    "$items=@(Get-WinEvent -FilterHashtable @{LogName='System';Id=4101;StartTime=(Get-Date).AddMinutes(-30)} -MaxEvents 50 -ErrorAction SilentlyContinue | ForEach-Object { $text=($_.Properties | ForEach-Object { [string]$_.Value }) -join ' '; try { $text+=' '+$_.Message } catch {} ; [pscustomobject]@{ id=$_.Id; provider=$_.ProviderName; at=$_.TimeCreated.ToUniversalTime().ToString('o'); text=$text } }); ConvertTo-Json -InputObject $items -Compress",
                    cancellation);
                // Blank output is treated as no matching events without logging a fault; only a
                // nonzero exit is reported.
                if (events.ExitCode == 0 && !string.IsNullOrWhiteSpace(events.Output))
                {
                    using JsonDocument payload = JsonDocument.Parse(events.Output);
                    // The first entry with a parseable "at" time that passes both policy checks
                    // returns Found. A missing id, provider or text property throws, and the catch
                    // below logs it as a read failure before falling through to the adapter check.
                    foreach (JsonElement entry in payload.RootElement.EnumerateArray())
                        if (entry.TryGetProperty("at", out JsonElement atValue) &&
                            DateTime.TryParse(atValue.GetString(), null, DateTimeStyles.RoundtripKind, out DateTime timeCreated) &&
                            DriverCrashPolicy.IsDriverCrashEvent(entry.GetProperty("id").GetInt32(), entry.GetProperty("provider").GetString(), entry.GetProperty("text").GetString()) &&
                            DriverCrashPolicy.EventTimeCounts(timeCreated.ToUniversalTime(), nowUtc, zeroSinceUtc))
                            return new HostDriverEvidence(true, "Windows logged a display-driver reset (event 4101)", "Windows 记录了显示驱动停止响应（事件4101）");
                }
                else if (events.ExitCode != 0)
                    Fault("driver_event_read_failed", events.Output + "\n" + events.Error);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                // JSON and other read errors end up here; only cancellation requested by the
                // caller escapes.
                Fault("driver_event_read_failed", exception.GetType().Name + ": " + exception.Message);
            }

            // Reached whenever no qualifying event was found, whether the event read succeeded or
            // failed.
            DriverCrashPolicy.AdapterSnapshot adapters = await ReadAdaptersAsync(cancellation);
            return DriverCrashPolicy.AdapterEvidence(baseline, adapters, out string adapterEn, out string adapterZh)
                ? new HostDriverEvidence(true, adapterEn, adapterZh) : new HostDriverEvidence(false);
        }

        public async Task<HostCustomerPresence> ReadPresenceAsync(Settings settings, CancellationToken cancellation)
        {
            // Presence checks are serialized so that concurrent callers never
            // interleave their samples.
            await _presence.WaitAsync(cancellation);
            try
            {
                // A failed idle read returns 0, which counts as recent input and so reports
                // presence.
                double idleSeconds = IdleSeconds();
                double idleThreshold = TimeSpan.FromMinutes(1).TotalSeconds;
                // With a 60-second threshold, 45 s of idle time returns present at once, skipping
                // the process scan and GPU sample.
                if (idleSeconds < idleThreshold)
                {
                    return new HostCustomerPresence(true, "keyboard/mouse in use", "键盘鼠标有人在用");
                }

                // Activity backstop: AVOID-app process, foreground full-screen app and
                // GPU 3D yield. The foreground signal is exempt for OUR processes only
                // (an owned game window is the fleet's own work).
                NetbarPolicySettings policy = HostNetbarRestService.BuildPolicy(settings);
                // The current process is always treated as owned, both for the foreground
                // exemption and for the GPU sample.
                var owned = new HashSet<int>(ownedPids()) { Environment.ProcessId };
                bool avoidPresent = false;
                try
                {
                    // Any avoid-list match stops the scan. A process whose name cannot be read
                    // counts as present unless its read failure is judged benign, and a failure to
                    // enumerate counts as present.
                    foreach (Process process in Process.GetProcesses())
                    {
                        // Disposes each Process handle, including the one held when the loop
                        // breaks.
                        using (process)
                        {
                            try
                            {
                                // ProcessName has no extension, so ".exe" is appended and
                                // normalized through NormExe before the lookup.
                                if (policy.AvoidExeLower.Contains(NetbarPolicy.NormExe(process.ProcessName + ".exe"))) { avoidPresent = true; break; }
                            }
                            catch
                            {
                                if (!NetbarRuntimePolicy.ProcessReadFailureIsBenign(() => process.HasExited)) { avoidPresent = true; break; }
                            }
                        }
                    }
                }
                catch { avoidPresent = true; }

                ForegroundAppReader.Result foreground = ForegroundAppReader.Read();
                // Built once and reused across calls so consecutive samples come from the same
                // reader; Dispose releases it.
                _gpu ??= new GpuUsageReader();
                GpuUsageReader.Result gpu = _gpu.Sample(owned);
                if (!_primed)
                {
                    _primed = true;
                    return new HostCustomerPresence(true, "checking GPU usage", "正在查显卡占用");
                }
                string situationEn;
                string situationZh;
                // The foreground signal counts only if the read succeeded, the window is
                // full-screen and its pid is not in the owned set.
                return new HostCustomerPresence(
                    DriverCrashPolicy.NetbarSomeoneUsing(
                        idleSeconds,
                        idleThreshold,
                        avoidPresent,
                        foreground.Ok && foreground.Fullscreen && !owned.Contains(foreground.Pid),
                        gpu.Readable,
                        gpu.Max3d,
                        policy.D3dYieldPercent,
                        out situationEn,
                        out situationZh),
                    situationEn,
                    situationZh);
            }
            finally
            {
                // Released in finally so an exception in any check cannot block later presence
                // callers.
                _presence.Release();
            }
        }

        private static double IdleSeconds()
        {
            try
            {
                var input = new LastInput { Size = (uint)Marshal.SizeOf<LastInput>() };
                if (GetLastInputInfo(ref input))
                {
                    // TickCount wraps, and unsigned subtraction absorbs the wrap: now 5 with stamp
                    // 4294967291 gives 10 ticks, that is 0.01 s.
                    return ((uint)Environment.TickCount - input.Stamp) / 1000.0;
                }
            }
            catch { }
            return 0;
        }

        public void Dispose()
        {
            _gpu?.Dispose();
            _presence.Dispose();
        }
    }
}
