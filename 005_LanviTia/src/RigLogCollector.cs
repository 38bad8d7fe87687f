/*
 * Gathers recent log lines for a report and packs them into one base64 text. Collect or
 * CollectCombined read the dated daily files that cover the time window and keep timestamped
 * records at or after the cutoff. IncludeCrashDiagnostics can then append the bounded tails of
 * fixed diagnostic files. Each step trims the oldest lines to the raw byte cap. Pack adds a
 * header, tries gzip, and drops older lines until the output fits the character cap.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LanviTia;

internal static class RigLogCollector
{
    internal const int MaxRawBytes = 256 * 1024;
    internal const int MaxPackedChars = 56 * 1024;
    const int MaxDiagnosticTailBytes = 64 * 1024;

    /// <summary>
    /// Adds in-window lines from the end of each diagnostic file, passed through
    /// FaultTextSanitizer.Redact, after the lines already in collected.Lines, sorted by time. It
    /// mutates collected.Lines, and the result is truncated if any file was longer than its tail or
    /// the byte cap removed lines.
    /// </summary>
    internal static (List<string> Lines, bool Truncated) IncludeCrashDiagnostics(
        (List<string> Lines, bool Truncated) collected, string logRoot, string appData, DateTimeOffset now,
        int hours, params string[] privateValues)
    {
        var cutoff = now.AddHours(-hours);
        var diagnostics = new List<(DateTimeOffset Time, string Text)>();
        var truncated = collected.Truncated;
        // Distinct with a case-insensitive comparison keeps a file from being read twice when
        // logRoot and appData point to the same folder.
        foreach (var path in new[]
                 {
                     Path.Combine(logRoot, "torvovo-launcher.log"),
                     Path.Combine(appData, "torvovo-launcher.log"),
                     Path.Combine(appData, "crash.log")
                 }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) continue;
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // Only the last 64 KiB is read, so for a 100 KiB file reading starts at byte
                // 38,400.
                long start = Math.Max(0, stream.Length - MaxDiagnosticTailBytes);
                truncated |= start > 0;
                stream.Position = start;
                {
                    var buffer = new byte[MaxDiagnosticTailBytes];
                    using var reader = new StringReader(Encoding.UTF8.GetString(buffer, 0, stream.ReadAtLeast(buffer, buffer.Length, false)));
                    // Reading can start in the middle of a line or a multi-byte character, so that
                    // fragment is skipped.
                    if (start > 0) reader.ReadLine(); // discard the bounded tail's first partial line
                    // A line with no timestamp takes the time of the last stamped line before it.
                    // Lines before the first stamp stay at MinValue and fall before the cutoff.
                    var recordTime = DateTimeOffset.MinValue;
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        // A timestamp is either the text inside a leading bracket or the first
                        // space-separated token. It must end at index 21 to 40 before parsing is
                        // tried.
                        var terminator = line.StartsWith('[') ? line.IndexOf(']') : line.IndexOf(' ');
                        var offset = line.StartsWith('[') ? 1 : 0;
                        if (terminator is > 20 and <= 40 &&
                            DateTimeOffset.TryParse(line.AsSpan(offset, terminator - offset),
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                            recordTime = parsed;
                        if (recordTime >= cutoff)
                            diagnostics.Add((recordTime, FaultTextSanitizer.Redact(line, privateValues)));
                    }
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        collected.Lines.AddRange(diagnostics.OrderBy(row => row.Time).Select(row => row.Text));
        var limited = LimitRawBytes(collected.Lines);
        return (limited.Lines, truncated || limited.Truncated);
    }

    /// Collects lines from one or more daily log-file families within the window (local time),
    /// merged and ordered by timestamp.
    internal static (List<string> Lines, bool Truncated) CollectCombined(string dir, DateTime nowLocal, int hours,
        params string[] prefixes)
    {
        var cutoff = nowLocal.AddHours(-hours);
        var records = new List<(DateTime Time, long Order, List<string> Lines)>();
        var order = 0L;
        // The loop covers every calendar day the window touches. For example, nowLocal 01:00 with
        // hours 3 gives a cutoff of 22:00, so yesterday's file and today's file are both read.
        for (var day = cutoff.Date; day <= nowLocal.Date; day = day.AddDays(1))
        {
            foreach (var prefix in prefixes.Distinct(StringComparer.Ordinal))
            {
                var path = Path.Combine(dir, $"{prefix}-{day:yyyyMMdd}.log");
                if (!File.Exists(path)) continue;
                List<string>? current = null;
                foreach (var line in ReadAllLinesShared(path))
                {
                    // A stamped line starts a record. Unstamped lines after it stay with that
                    // record, and a record older than the cutoff drops them too.
                    if (TryLineTime(day, line, out var at))
                    {
                        current = at >= cutoff ? [] : null;
                        // The running order counter keeps file and line order for records with the
                        // same time, including records from different prefixes.
                        if (current != null) records.Add((at, order++, current));
                    }
                    current?.Add(line);
                }
            }
        }
        return LimitRawBytes(records.OrderBy(group => group.Time).ThenBy(group => group.Order)
            .SelectMany(group => group.Lines).ToList());
    }

    /// <summary>
    /// Each line is counted as its UTF-8 bytes plus one for the newline. Lines are removed from the
    /// front until the total fits. For example, three 100,000-byte lines total 300,003, and
    /// removing one leaves 200,002. The list is changed in place.
    /// </summary>
    static (List<string> Lines, bool Truncated) LimitRawBytes(List<string> lines)
    {
        var total = lines.Sum(line => Encoding.UTF8.GetByteCount(line) + 1);
        var removed = 0;
        while (total > MaxRawBytes && removed < lines.Count)
            total -= Encoding.UTF8.GetByteCount(lines[removed++]) + 1;
        if (removed > 0) lines.RemoveRange(0, removed);
        return (lines, removed > 0);
    }

    internal static (List<string> Lines, bool Truncated) Collect(string dir, DateTime nowLocal, int hours)
    {
        var cutoff = nowLocal.AddHours(-hours);
        var lines = new List<string>();
        for (var day = cutoff.Date; day <= nowLocal.Date; day = day.AddDays(1))
        {
            var path = Path.Combine(dir, $"torvovo-ui-{day:yyyyMMdd}.log");
            if (!File.Exists(path)) continue;
            // include carries over to unstamped lines, so they are kept or dropped with the
            // stamped line above them.
            var include = false;
            foreach (var line in ReadAllLinesShared(path))
            {
                if (TryLineTime(day, line, out var at)) include = at >= cutoff;
                if (include) lines.Add(line);
            }
        }
        var truncated = false;
        var total = lines.Sum(line => Encoding.UTF8.GetByteCount(line) + 1);
        var removed = 0;
        while (total > MaxRawBytes && removed < lines.Count)
            total -= Encoding.UTF8.GetByteCount(lines[removed++]) + 1;
        if (removed > 0)
        {
            lines.RemoveRange(0, removed);
            truncated = true;
        }
        return (lines, truncated);
    }

    /// <summary>
    /// Each pass rebuilds the header from the current line count, so the stated count matches the
    /// lines sent.
    /// </summary>
    internal static (string Packed, int Lines, bool Truncated, bool Gzip) Pack(
        List<string> lines, bool truncated, DateTime nowLocal, TimeSpan utcOffset, int hours,
        Func<string, string>? gzip = null)
    {
        gzip ??= GzipBase64;
        var first = true;
        var current = new List<string>(lines);
        while (true)
        {
            // The offset is written as a sign followed by its absolute value. A minus five and a
            // half hour offset becomes "-05:30".
            var document = string.Format(CultureInfo.InvariantCulture,
                "# Torvovo UI log | local_now={0:yyyy-MM-dd HH:mm:ss} utc_offset={1}{2:hh\\:mm} | hours={3} lines={4} truncated={5}",
                nowLocal, utcOffset < TimeSpan.Zero ? "-" : "+", utcOffset.Duration(), hours,
                current.Count, truncated ? "yes" : "no") + "\n" + string.Join("\n", current) + "\n";
            string packed;
            if (first)
            {
                // If gzip throws, first becomes false. Later passes then use plain base64 only,
                // and the returned Gzip flag is false.
                try { packed = gzip(document); }
                catch (Exception) { first = false; packed = Convert.ToBase64String(Encoding.UTF8.GetBytes(document)); }
            }
            else packed = Convert.ToBase64String(Encoding.UTF8.GetBytes(document));
            // With no lines left, the header-only result is returned even if it is over the cap,
            // which ends the loop.
            if (packed.Length <= MaxPackedChars || current.Count == 0)
                return (packed, current.Count, truncated, first);
            // The oldest quarter is dropped, with at least one line. For example, 100 lines shrink
            // to 75 and then to 57.
            current.RemoveRange(0, Math.Max(1, current.Count / 4));
            truncated = true;
        }
    }

    internal static string GzipBase64(string text)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps memory readable. Disposing the gzip stream first writes the gzip trailer
        // before ToArray.
        using (var gz = new GZipStream(memory, CompressionLevel.Optimal, true))
        {
            var data = Encoding.UTF8.GetBytes(text);
            gz.Write(data, 0, data.Length);
        }
        return Convert.ToBase64String(memory.ToArray());
    }

    internal static bool TryLineTime(DateTime day, string line, out DateTime at)
    {
        at = default;
        if (line.Length < 10 || line[0] != '[' || line[9] != ']') return false;
        if (!TimeSpan.TryParseExact(line.Substring(1, 8), "hh\\:mm\\:ss", CultureInfo.InvariantCulture,
                out var time))
            return false;
        // Only the time of day is on the line, so the date comes from the file's day. For example,
        // "[14:05:09] x" becomes that day plus 14:05:09.
        at = day.Date + time;
        return true;
    }

    /// <summary>
    /// The file is opened lazily on first enumeration and closed when enumeration ends. The share
    /// flags let the logger keep writing or rotating the file meanwhile.
    /// </summary>
    static IEnumerable<string> ReadAllLinesShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine()) yield return line;
    }
}
