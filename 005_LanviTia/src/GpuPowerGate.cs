namespace LanviTia;

using System.Globalization;

/// <summary>
/// Power-draw sanity signal: nvidia-smi `power.draw` measured against the card's own
/// `power.limit`. Parsing is pure and separate from the nvidia-smi invocation so it is testable.
/// </summary>
internal static class GpuPowerGate
{
    /// <summary>
    /// (power.draw, power.limit) as a percentage of that card's own limit; the busiest
    /// card wins. Null when nothing valid was reported or the query failed.
    /// </summary>
    internal static double? ReadMaxPowerPercentOfLimit()
    {
        try
        {
            // Any failure of the query or the parse yields null instead of an exception.
            return MaxPercent(GpuService.QueryPowerDrawAndLimit());
        }
        catch
        {
            return null;
        }
    }

    internal static double? MaxPercent(IReadOnlyList<(double Draw, double Limit)>? rows)
    {
        if (rows is null)
        {
            return null;
        }

        double? max = null;
        foreach (var (draw, limit) in rows)
        {
            // Skips rows whose limit is zero, negative or non-finite, and rows whose draw is
            // negative or non-finite. The IsFinite checks catch NaN, which the comparisons let
            // through.
            if (limit <= 0 || draw < 0 || !double.IsFinite(draw) || !double.IsFinite(limit))
            {
                continue;
            }

            // A draw of 180 W on a 240 W limit gives 75.
            var pct = draw / limit * 100.0;
            // A tiny limit can push the quotient to infinity, so the result is checked again.
            if (double.IsFinite(pct) && (max is null || pct > max.Value))
            {
                max = pct;
            }
        }

        return max;
    }

    /// <summary>
    /// Tolerant parse of nvidia-smi csv output (noheader, nounits): a row whose draw or limit
    /// is not a usable number is dropped. When a third field is present, the larger of it and
    /// the limit is taken as the limit.
    /// </summary>
    internal static List<(double Draw, double Limit)> ParseCsv(string? csv)
    {
        var rows = new List<(double Draw, double Limit)>();
        if (string.IsNullOrWhiteSpace(csv))
        {
            return rows;
        }

        // Handles both CRLF and LF line endings, and blank lines are dropped.
        foreach (var line in csv.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var f = line.Split(',');
            // The invariant culture keeps "." as the decimal point whatever the machine locale.
            // Draw is not range-checked here, and MaxPercent drops unusable draws.
            if (f.Length < 2
                || !double.TryParse(f[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var draw))
            {
                continue;
            }

            var limit = ParseLimit(f[1]);
            if (limit == 0)
            {
                continue;
            }

            // For "150.2, 200.00, 250.00" the limit becomes 250. An unusable third field parses as
            // 0, so the second field stays.
            if (f.Length >= 3)
            {
                limit = Math.Max(limit, ParseLimit(f[2]));
            }

            rows.Add((draw, limit));
        }

        return rows;
    }

    /// <summary>A finite positive limit, or zero meaning "no reading".</summary>
    private static double ParseLimit(string field)
        => double.TryParse(field.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var limit)
            && double.IsFinite(limit)
            && limit > 0
                ? limit
                : 0;
}
