/*
 * Reads per-process GPU engine utilization through the Windows Performance Data Helper API. The
 * constructor opens a query on the English GPU Engine counter set. Each Sample call collects data
 * and sums utilization per process for the 3D and VideoDecode engine types. It reports the highest
 * non-dwm process, clamped to 100. Any failure disposes the query handles, and the next Sample
 * reopens them, so callers can keep sampling on a timer without handling errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanviTia;

internal sealed class GpuUsageReader : IDisposable
{
    private const uint PDH_FMT_DOUBLE = 0x00000200;
    private const uint PDH_MORE_DATA = 0x800007D2;
    private const string EngPath = @"\GPU Engine(*)\Utilization Percentage";

    [DllImport("pdh.dll", EntryPoint = "PdhOpenQuery", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string dataSource, IntPtr userData, out IntPtr query);
    [DllImport("pdh.dll", EntryPoint = "PdhAddEnglishCounter", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(IntPtr query, string counterPath, IntPtr userData, out IntPtr counter);
    [DllImport("pdh.dll", EntryPoint = "PdhCollectQueryData")]
    private static extern uint PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll", EntryPoint = "PdhGetFormattedCounterArray", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr itemBuffer);
    [DllImport("pdh.dll", EntryPoint = "PdhCloseQuery")]
    private static extern uint PdhCloseQuery(IntPtr query);

    /// <summary>
    /// Query and counter handles; both zero means closed, and Sample reopens on its next call.
    /// </summary>
    private IntPtr _query = IntPtr.Zero;
    private IntPtr _counter = IntPtr.Zero;

    internal GpuUsageReader() => OpenQuery();

    private void OpenQuery()
    {
        try
        {
            // The trailing collect takes a first sample so that the next Sample's collection has a
            // prior sample to format against; if any step fails, the handles are released.
            if (PdhOpenQuery(null, IntPtr.Zero, out _query) == 0
                && PdhAddEnglishCounter(_query, EngPath, IntPtr.Zero, out _counter) == 0
                && PdhCollectQueryData(_query) == 0)
                return;
        }
        catch { }
        Dispose();
    }

    /// <summary>
    /// A default Result has null collections, so Percent3dOf returns 0 and HasEngineActivity
    /// returns null.
    /// </summary>
    internal readonly struct Result
    {
        public bool Readable { get; init; }
        public double Max3d { get; init; }
        public double MaxVideoDecode { get; init; }
        public int Top3dPid { get; init; }
        public IReadOnlyDictionary<int, double> By3d { get; init; }
        public IReadOnlySet<int> ActiveEnginePids { get; init; }
        public IReadOnlySet<int> UnreadableEnginePids { get; init; }
        public double Percent3dOf(int pid) => By3d != null && By3d.TryGetValue(pid, out var p) ? p : 0d;

        /// <summary>
        /// Returns true for any process seen with positive utilization on any engine, including
        /// excluded processes. Returns false only when the sample was readable and the process had
        /// no unreadable entry; otherwise returns null for unknown.
        /// </summary>
        public bool? HasEngineActivity(int pid)
        {
            if (ActiveEnginePids?.Contains(pid) == true) return true;
            return Readable && ActiveEnginePids != null && UnreadableEnginePids?.Contains(pid) != true
                ? false
                : null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValue
    {
        public uint CStatus;
        public double doubleValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValueItem
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szName;
        public PdhFmtCounterValue value;
    }

    /// <summary>
    /// Counter statuses other than 0 and 1 make the process count as unreadable rather than idle.
    /// </summary>
    internal static bool HasValidCounterData(uint status) => status is 0 or 1;

    internal Result Sample(ISet<int> excludePids)
    {
        // A closed reader gets one reopen attempt per call, and that call reports unreadable.
        if (_query == IntPtr.Zero) { OpenQuery(); return new Result { Readable = false }; }
        try
        {
            if (PdhCollectQueryData(_query) != 0) { Dispose(); return new Result { Readable = false }; }
            uint size = 0, count = 0;
            // The first call with a zero buffer only asks for the required size. Any result other
            // than PDH_MORE_DATA, or an empty size or count, means there is no usable data.
            var probe = PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref size, out count, IntPtr.Zero);
            if (probe != PDH_MORE_DATA || size == 0 || count == 0)
                return new Result { Readable = false };
            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try
            {
                var status = PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref size, out count, buf);
                if (status != 0)
                    return new Result { Readable = false };
                var by3d = new Dictionary<int, double>();
                var byDecode = new Dictionary<int, double>();
                var activeEnginePids = new HashSet<int>();
                var unreadableEnginePids = new HashSet<int>();
                bool online = false;
                // The items sit back to back at the start of the buffer; PtrToStructure copies
                // each name string out before the buffer is freed.
                int stride = Marshal.SizeOf<PdhFmtCounterValueItem>();
                for (int i = 0; i < (int)count; i++)
                {
                    var item = Marshal.PtrToStructure<PdhFmtCounterValueItem>(buf + i * stride);
                    var name = item.szName;
                    if (string.IsNullOrEmpty(name) || !TryParseInstance(name, out int pid, out string eng)) continue;
                    double v = item.value.doubleValue;
                    // Invalid status, NaN, infinity or negative values mark the process unreadable
                    // and add nothing to the sums.
                    if (!HasValidCounterData(item.value.CStatus) || !double.IsFinite(v) || v < 0)
                    {
                        unreadableEnginePids.Add(pid);
                        continue;
                    }
                    // The sample counts as readable once at least one parsed entry has valid data,
                    // even a zero.
                    online = true;
                    if (v > 0) activeEnginePids.Add(pid);
                    // Several engines of one type add up: two 3D entries of 40 and 70 for pid 1234
                    // give by3d[1234] = 110.
                    if (excludePids.Contains(pid) || v == 0) continue;
                    if (eng.Equals("3D", StringComparison.OrdinalIgnoreCase))
                        by3d[pid] = by3d.TryGetValue(pid, out var ex) ? ex + v : v;
                    else if (eng.Equals("VideoDecode", StringComparison.OrdinalIgnoreCase))
                        byDecode[pid] = byDecode.TryGetValue(pid, out var decodeSoFar) ? decodeSoFar + v : v;
                }
                var dwm = MaxExcludingDwm(by3d);
                var d = MaxExcludingDwm(byDecode);
                return new Result {
                    Readable = online,
                    Max3d = dwm.max,
                    Top3dPid = dwm.pid,
                    By3d = by3d,
                    ActiveEnginePids = activeEnginePids,
                    UnreadableEnginePids = unreadableEnginePids,
                    MaxVideoDecode = d.max,
                };
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { Dispose(); return new Result { Readable = false }; }
    }

    /// <summary>
    /// Returns the largest per-process total and its pid, skipping dwm. If nothing exceeds 0, the
    /// result is (0, 0). The total 110 from the example above is reported as 100.
    /// </summary>
    private static (double max, int pid) MaxExcludingDwm(Dictionary<int, double> byPid)
    {
        double max = 0; int pid = 0;
        foreach (var kv in byPid)
        {
            if (IsDwm(kv.Key)) continue;
            if (kv.Value > max) { max = kv.Value; pid = kv.Key; }
        }
        return (max > 100 ? 100 : max, pid);
    }

    /// <summary>
    /// A process that has exited or cannot be opened counts as not dwm.
    /// </summary>
    private static bool IsDwm(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName.Equals("dwm", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// For "pid_1234_luid_x_eng_0_engtype_3D" this yields pid 1234 and engtype "3D". Everything
    /// after "engtype_" is taken, trimmed. It fails when either marker is missing, when no digits
    /// follow "pid_", or when the digits overflow int.
    /// </summary>
    internal static bool TryParseInstance(string name, out int pid, out string engtype)
    {
        pid = 0; engtype = "";
        int pidIdx = name.IndexOf("pid_", StringComparison.Ordinal);
        int engIdx = name.IndexOf("engtype_", StringComparison.Ordinal);
        if (pidIdx < 0 || engIdx < 0) return false;
        int s = pidIdx + 4, e = s;
        while (e < name.Length && char.IsDigit(name[e])) e++;
        if (e == s || !int.TryParse(name.AsSpan(s, e - s), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return false;
        engtype = name[(engIdx + 8)..].Trim();
        return engtype.Length > 0;
    }

    public void Dispose()
    {
        // The fields are cleared before closing, so repeated Dispose calls close the query at most
        // once.
        var q = _query; _query = _counter = IntPtr.Zero;
        if (q != IntPtr.Zero) try { PdhCloseQuery(q); } catch { }
    }
}
