using System.Globalization;
using System.Runtime.InteropServices;

namespace LanviTia;

/// <summary>
/// Usage dos motores GPU por processo via PDH (contador "GPU Engine").
/// Agrega os motores 3D e VideoDecode por PID, ignora o DWM e os PIDs
/// excluídos, e devolve um snapshot da amostra.
/// </summary>
internal sealed class GpuUsageReader : IDisposable
{
    /// <summary>
    /// Layout must match PDH_FMT_COUNTERVALUE as returned for PDH_FMT_DOUBLE; sequential packing
    /// pads the double to offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PdhFmtCounterValue
    {
        public uint CStatus;
        public double doubleValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PdhFmtCounterValueItem
    {
        /// <summary>
        /// PDH writes the name strings inside the same buffer, so each item's name is only readable
        /// until the buffer is freed.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string szName;
        public PdhFmtCounterValue value;
    }

    private const uint PDH_FMT_DOUBLE = 0x00000200;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(
        nint counter, uint format, ref uint bufferSize, out uint itemCount, nint itemBuffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    private nint _query = nint.Zero;
    private nint _counter = nint.Zero;
    /// <summary>
    /// Set on the first successful Sample; nothing else reads or changes it later.
    /// </summary>
    private bool _primed;
    /// <summary>
    /// Once set, every Sample returns Readable = false without touching PDH again.
    /// </summary>
    private bool _broken;

    private const string EngPath = @"\GPU Engine(*)\Utilization Percentage";

    internal GpuUsageReader()
    {
        try
        {
            // A non-zero PDH status means failure, and the reader then stays broken for its whole
            // lifetime.
            if (PdhOpenQuery(null, nint.Zero, out _query) != 0)
            {
                _broken = true;
                return;
            }
            // AddEnglishCounter (US) em vez do nome localizado, para funcionar
            // também em Windows com idioma diferente do inglês.
            if (PdhAddEnglishCounter(_query, EngPath, nint.Zero, out _counter) != 0)
            {
                _broken = true;
                return;
            }
            // Primeira coleta "dispara" o contador (são precisas duas coletas com o
            // mesmo query para calcular taxa). A leitura válida vem em Sample().
            PdhCollectQueryData(_query);
        }
        catch
        {
            _broken = true;
        }
    }

    /// <summary>
    /// <paramref name="excludePids"/>: PIDs ignorados na amostra.
    /// </summary>
    internal Result Sample(ISet<int> excludePids)
    {
        if (_broken) return new Result { Readable = false };

        try
        {
            if (PdhCollectQueryData(_query) != 0) return new Result { Readable = false };
            if (!_primed)
            {
                _primed = true;
            }

            uint bufSize = 0, itemCount = 0;
            // The first call passes a null buffer only to learn the required size; its status is
            // ignored on purpose, and a zero size or count means no GPU engine instances right
            // now.
            PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref bufSize, out itemCount, nint.Zero);
            if (bufSize == 0 || itemCount == 0)
                return new Result { Readable = true, Max3d = 0, MaxVideoDecode = 0 };

            // bufSize is in bytes and also covers the name strings placed after the item array.
            nint buffer = Marshal.AllocHGlobal((int)bufSize);
            try
            {
                // The size is re-read through ref, so the second call works against the same
                // buffer length.
                if (PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref bufSize, out itemCount, buffer) != 0)
                    return new Result { Readable = false };

                var by3d = new Dictionary<int, double>();
                var byVd = new Dictionary<int, double>();
                int itemSize = Marshal.SizeOf<PdhFmtCounterValueItem>();

                for (int i = 0; i < itemCount; i++)
                {
                    var item = Marshal.PtrToStructure<PdhFmtCounterValueItem>(buffer + i * itemSize);
                    string name = item.szName;
                    // A non-zero CStatus marks an invalid sample for that instance; skipping it
                    // keeps a bad value out of the sum.
                    if (string.IsNullOrEmpty(name) || item.value.CStatus != 0) continue;
                    if (!TryParseInstance(name, out int pid, out string engtype)) continue;
                    if (excludePids.Contains(pid)) continue;

                    double v = item.value.doubleValue;
                    // NaN ou valor não positivo: ignorar.
                    if (double.IsNaN(v) || v <= 0) continue;

                    // Só 3D e VideoDecode entram na conta; os demais engines
                    // (Copy, VideoProcessing, VideoEncode...) são ignorados.
                    if (engtype.Equals("3D", StringComparison.OrdinalIgnoreCase))
                        by3d[pid] = by3d.TryGetValue(pid, out var x3) ? x3 + v : v;
                    else if (engtype.Equals("VideoDecode", StringComparison.OrdinalIgnoreCase))
                        byVd[pid] = byVd.TryGetValue(pid, out var xv) ? xv + v : v;
                }

                // Only the 3D top PID is kept; the VideoDecode PID is thrown away.
                var (max3d, top3dPid) = MaxExcludingDwm(by3d);
                var (maxVd, _) = MaxExcludingDwm(byVd);

                return new Result
                {
                    Readable = _primed,
                    Max3d = max3d,
                    MaxVideoDecode = maxVd,
                    Top3dPid = top3dPid,
                    By3d = by3d
                };
            }
            finally
            {
                // Freed on every path, including the early return when the second read fails.
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch
        {
            return new Result { Readable = false };
        }
    }

    /// <summary>
    /// Maior valor por PID, ignorando o DWM (compositor do Windows).
    /// Sem nenhum outro processo, devolve 0 e PID 0.
    /// </summary>
    private static (double max, int pid) MaxExcludingDwm(Dictionary<int, double> byPid)
    {
        double max = 0; int pid = 0;
        foreach (var (p, v) in byPid)
        {
            if (IsDwm(p)) continue;
            // A strictly greater comparison means the first PID seen wins a tie, and zero values
            // never set a PID.
            if (v > max) { max = v; pid = p; }
        }
        // a soma dos engines pode passar de 100 - limita em 100
        return (max > 100 ? 100 : max, pid);
    }

    private static bool IsDwm(int pid)
    {
        try
        {
            // Looks up the process on every call, so a PID that has exited or been reused can be
            // misjudged; any failure counts as not DWM.
            using var proc = System.Diagnostics.Process.GetProcessById(pid);
            return proc.ProcessName.Equals("dwm", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Formato esperado: "pid_8864_luid_0x00000000_0x0000EC0E_phys_0_eng_0_engtype_3D".
    /// </summary>
    internal static bool TryParseInstance(string name, out int pid, out string engtype)
    {
        pid = 0; engtype = "";
        // Ordinal search, so the prefixes must match exactly in case.
        int p1 = name.IndexOf("pid_", StringComparison.Ordinal);
        int p2 = name.IndexOf("engtype_", StringComparison.Ordinal);
        if (p1 < 0 || p2 < 0) return false;
        int start = p1 + "pid_".Length, end = start;
        while (end < name.Length && char.IsDigit(name[end])) end++;
        if (end == start || !int.TryParse(name.AsSpan(start, end - start), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
            return false;
        // Everything after "engtype_" becomes the type, for example "3D" or "VideoDecode".
        engtype = name[(p2 + "engtype_".Length)..].Trim();
        return engtype.Length > 0;
    }

    public void Dispose()
    {
        try { if (_query != nint.Zero) { PdhCloseQuery(_query); _query = nint.Zero; } }
        catch { }
    }

    internal readonly struct Result
    {
        public bool Readable { get; init; }
        public double Max3d { get; init; }
        public double MaxVideoDecode { get; init; }
        public int Top3dPid { get; init; }
        /// <summary>Percentual 3D por processo (snapshot inteiro, PIDs excluídos já fora).
        /// Ausência de entrada = engine zero para este PID.</summary>
        public IReadOnlyDictionary<int, double>? By3d { get; init; }
        /// <summary>
        /// A PID with no entry, or a Result with no map, reports 0.
        /// </summary>
        public double Percent3dOf(int pid) => By3d is not null && By3d.TryGetValue(pid, out var v) ? v : 0;
    }
}
