using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace LanviTia;

internal static class GpuPowerGate
{
    /// <summary>
    /// 查 nvidia-smi 取所有显卡的 max(draw/limit*100)；查不到返回 null（调用方静默跳过）。
    /// </summary>
    internal static double? ReadMaxPowerPercentOfLimit()
    {
        // Any failure, including a missing tool, becomes null so callers skip silently.
        try
        {
            return MaxPercent(GpuService.QueryPowerDrawAndLimit());
        }
        catch
        {
            return null;
        }
    }

    internal static double? MaxPercent(IReadOnlyList<(double draw, double limit)>? rows)
    {
        // A null list and an empty list both give null, meaning no reading.
        if (rows is null) return null;
        double? max = null;
        foreach (var (draw, limit) in rows)
        {
            // Rows with a non-positive or non-finite limit, or a negative draw, are skipped. This
            // avoids a divide by zero and NaN. If every row is skipped, the result is null.
            if (limit <= 0 || draw < 0 || !double.IsFinite(draw) || !double.IsFinite(limit)) continue;
            var pct = draw / limit * 100.0;
            if (!double.IsFinite(pct)) continue;
            if (max is null || pct > max) max = pct;
        }
        return max;
    }

    internal static List<(double, double)> ParseCsv(string? csv)
    {
        var result = new List<(double, double)>();
        if (string.IsNullOrWhiteSpace(csv)) return result;
        // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF output without
        // producing blank rows.
        foreach (var raw in csv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Split(',');
            // Extra columns are ignored. Lines where either number fails to parse are dropped
            // rather than counted as zero.
            if (p.Length >= 2 &&
                double.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var draw) &&
                double.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var limit))
            {
                result.Add((draw, limit));
            }
        }
        return result;
    }
}
