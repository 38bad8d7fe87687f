/*
 * Publishes the current device and token allocation to a local backend over loopback HTTP, using a
 * generation number so that stale work is discarded. Set stores new values under Gate and draws a
 * fresh generation when anything changes or a conflict retry is pending, then starts the single
 * background pump. The pump snapshots the state and calls PublishAsync with a check that the
 * generation and the backend process are unchanged. It loops until a publish settles on the latest
 * generation, and its finally block restarts it if Set moved on meanwhile. The remaining helpers
 * settle fan-apply results, apply an action to each device, and commit autostart changes with
 * rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanviTia
{
    internal readonly record struct FanApplyOutcome(bool Applied, bool PerGpu);

    internal static class FanApplyExecution
    {
        /// <summary>
        /// The current check runs before and after the chosen path; if it fails afterwards, the
        /// result is dropped and default (false, false) is returned. PerGpu is true only when the
        /// per-GPU path ran and reported success.
        /// </summary>
        internal static FanApplyOutcome Apply(Func<bool> current, Func<bool>? perGpu, Func<bool> wholeMachine)
        {
            if (!current()) return default;
            if (perGpu is not null)
            {
                bool applied = perGpu();
                return current() ? new(applied, applied) : default;
            }
            bool wholeApplied = wholeMachine();
            return current() ? new(wholeApplied, false) : default;
        }

        /// <summary>
        /// Every device is attempted even after one fails or throws. An empty sequence yields
        /// false, because any stays false.
        /// </summary>
        internal static bool All<T>(IEnumerable<T> devices, Func<T, bool> apply)
        {
            var any = false; var ok = true;
            foreach (var d in devices)
            {
                any = true;
                try { if (!apply(d)) ok = false; }
                catch { ok = false; }
            }
            return any && ok;
        }
    }

    internal static class FleetAllocationSession
    {
        internal const string Protocol = "suballocation-session-local-v1";
        internal const string Path = "/v1/local/suballocation-session";
        private static readonly object Gate = new();
        private static readonly HttpClient Http = LanviTia.LoopbackPeerHttp.CreateClient();
        private static string _device = "", _token = "";
        private static bool _accountControl;
        private static ulong _generation = 1;
        private static readonly FleetAllocationPumpState Pump = new();
        private static readonly FleetAllocationEpochRetry Retry = new();

        /// <summary>
        /// Consume runs on every call, so a pending retry mark is cleared whether or not it is
        /// used. A matching mark forces a new generation even when device, token and flag are
        /// unchanged, so a publish rejected with Conflict is re-sent under a fresh number. TryStart
        /// prevents a second pump while one is running.
        /// </summary>
        internal static void Set(string device, string token, bool accountControl = false) { lock (Gate) { var retry = Retry.Consume(_generation, token.Length > 0); if (_device != device || _token != token || _accountControl != accountControl || retry) { _device = device; _token = token; _accountControl = accountControl; _generation = TrustedBackendProcess.AdvanceAllocationGeneration(); } if (Pump.TryStart()) _ = PumpAsync(); } }
        internal static void Clear() => Set("", "");

        private static async Task PumpAsync()
        {
            ulong observedGeneration;
            // observedGeneration is the last generation this pump handled; the finally block
            // compares it with the latest one.
            lock (Gate) observedGeneration = _generation;
            try {
                while (true)
                {
                    string device, token; ulong generation; bool accountControl;
                    lock (Gate) { device = _device; token = _token; generation = _generation; accountControl = _accountControl; observedGeneration = generation; }
                    var backend = TrustedBackendProcess.Current();
                    if (backend is null) return;
                    // The current delegate captures this snapshot's generation and backend, so a
                    // later Set or a replaced backend makes PublishAsync stop at its next check.
                    // Each attempt gets 3 seconds. Success or failure ends the pump only if the
                    // generation is still the same; otherwise the loop publishes the newer values.
                    // The retry is marked only for an active token on the current generation.
                    try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3)); await PublishAsync(Http, ClientProfile.BackendBase, device, token, generation, () => { lock (Gate) return generation == _generation && ReferenceEquals(backend, TrustedBackendProcess.Current()); }, timeout.Token, () => { lock (Gate) if (generation == _generation && _token.Length > 0 && ReferenceEquals(backend, TrustedBackendProcess.Current())) Retry.Mark(generation); }, accountControl).ConfigureAwait(false); lock (Gate) { if (generation == _generation) return; } }
                    catch { lock (Gate) { if (generation == _generation) return; } }
                }
            } finally { lock (Gate) if (Pump.Finish(observedGeneration, _generation)) _ = PumpAsync(); }
        }

        /// <summary>
        /// Runs a two-step exchange: a GET fetches the backend instance, then a POST sends the
        /// allocation. current is rechecked after each await, so a superseded call returns false.
        /// </summary>
        internal static async Task<bool> PublishAsync(HttpClient http, string backendBase, string device, string token, ulong generation, Func<bool> current, CancellationToken cancellation, Action? staleGeneration = null, bool accountControl = false)
        {
            if (!current()) return false;
            using var status = await http.GetAsync(backendBase + Path, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            var statusBytes = await ReadBoundedAsync(status, cancellation).ConfigureAwait(false);
            if (statusBytes is null || !status.IsSuccessStatusCode || !current()) return false;
            using var document = JsonDocument.Parse(statusBytes);
            var statusRoot = document.RootElement;
            // GetProperty throws when a field is missing, and that exception reaches the caller.
            if (statusRoot.GetProperty("protocol").GetString() != Protocol) return false;
            var instance = statusRoot.GetProperty("instance").GetString();
            if (string.IsNullOrEmpty(instance) || !current()) return false;
            // account_control is sent only when it is true; otherwise the field is omitted.
            var body = accountControl
                ? JsonSerializer.Serialize(new { protocol = Protocol, instance, generation, device, token, account_control = true })
                : JsonSerializer.Serialize(new { protocol = Protocol, instance, generation, device, token });
            using var request = new HttpRequestMessage(HttpMethod.Post, backendBase + Path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
            // A Conflict for an active token invokes staleGeneration. A clearing call with an
            // empty token never triggers a retry.
            if (response.StatusCode == HttpStatusCode.Conflict && current()) { if (token.Length > 0) staleGeneration?.Invoke(); return false; }
            var bytes = await ReadBoundedAsync(response, cancellation).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || bytes is null || !current()) return false;
            using var receipt = JsonDocument.Parse(bytes);
            var receiptRoot = receipt.RootElement;
            // The receipt must echo the protocol, instance and generation. active must be true for
            // a non-empty token and false for a clear.
            return receiptRoot.GetProperty("protocol").GetString() == Protocol && receiptRoot.GetProperty("instance").GetString() == instance && receiptRoot.GetProperty("generation").GetUInt64() == generation && receiptRoot.GetProperty("active").GetBoolean() == (token.Length > 0);
        }
        private static async Task<byte[]?> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellation)
        {
            const int Limit = 4096;
            // Returns null when the declared length exceeds the 4096-byte limit, or when the body
            // grows past it. Each read asks for at most the room left up to 4097 bytes. A
            // 4096-byte body ends on a zero-byte read and is returned; a 4097-byte body exits the
            // loop and yields null.
            if (response.Content.Headers.ContentLength is long e && e > Limit) return null;
            using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[Limit + 1];
            while (output.Length <= Limit)
            {
                var count = await stream.ReadAsync(buffer.AsMemory(0, (int)(Limit + 1 - output.Length)), cancellation).ConfigureAwait(false);
                if (count == 0) return output.ToArray();
                output.Write(buffer, 0, count);
            }
            return null;
        }
    }

    internal sealed class FleetAllocationEpochRetry
    {
        private ulong? _pending;
        internal void Mark(ulong generation) => _pending = generation;
        /// <summary>
        /// Clears the mark every time. It reports a retry only for an active token whose marked
        /// generation equals the given one.
        /// </summary>
        internal bool Consume(ulong generation, bool active)
        {
            var retry = active && _pending == generation;
            _pending = null;
            return retry;
        }
    }

    internal sealed class FleetAllocationPumpState
    {
        private bool _running;
        internal bool TryStart() { if (_running) return false; _running = true; return true; }
        /// <summary>
        /// Running stays true when the generation moved after the pump's last pass, and the caller
        /// then starts a replacement pump. Both callers hold Gate.
        /// </summary>
        internal bool Finish(ulong observedGeneration, ulong latestGeneration) { _running = observedGeneration != latestGeneration; return _running; }
    }

    internal static class FleetAutostartChange
    {
        /// <summary>
        /// Applies startup first and then persists. If either throws, restoreStartup runs and false
        /// is returned; an exception thrown by restoreStartup itself propagates.
        /// </summary>
        internal static bool Commit(Action applyStartup, Action persist, Action restoreStartup)
        {
            try { applyStartup(); }
            catch { restoreStartup(); return false; }
            try { persist(); }
            catch { restoreStartup(); return false; }
            return true;
        }
    }
}
