/*
 * Builds a list of GPUs by running nvidia-smi with a headerless CSV query for UUID, PCI bus id and
 * name, then parsing each output line. ReadNativeAsync runs Read on a thread-pool task with the
 * real process runner, while Read takes the runner as a delegate. A non-zero exit or an exception
 * returns no cards. A rejected line or an empty list keeps any parsed cards but sets Complete
 * false with an error text.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Text.Json;
using System.Threading.Tasks;

namespace LanviTia;

public sealed record GpuRecoveryInventory(
    bool Complete,
    System.Collections.Generic.IReadOnlyList<LocalGpu> Cards,
    string? Error = null)
{
    public static async Task<GpuRecoveryInventory> ReadNativeAsync()
        => await Task.Run(() => Read((args, timeout) =>
            GpuService.RunProcessCapture(GpuService.ResolveNvidiaSmi(), args, timeout)));

    internal static GpuRecoveryInventory Read(
        Func<System.Collections.Generic.IReadOnlyList<string>, int, GpuService.CommandLine> run)
    {
        try
        {
            var result = run(
                ["--query-gpu=uuid,pci.bus_id,name", "--format=csv,noheader,nounits"],
                7_000);
            if (result.ExitCode != 0)
                return new(false, Array.Empty<LocalGpu>(),
                    JsonSerializer.Serialize(new { result.ExitCode, result.Output, result.Error }));
            var cards = new System.Collections.Generic.List<LocalGpu>();
            bool complete = true;
            foreach (var line in result.Output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            {
                string[]? f = ParseCsv(line);
                // A line with the wrong field count or a UUID that IsPhysicalGpuUuid rejects is
                // skipped and makes the whole inventory incomplete.
                if (f is null || f.Length != 3 || !GpuService.IsPhysicalGpuUuid(f[0]))
                {
                    complete = false;
                    continue;
                }
                int bus = OcHelperClient.BusFromPciId(f[1]);
                // A negative result means the PCI id could not be turned into a bus number.
                if (bus < 0) { complete = false; continue; }
                cards.Add(new(f[0], bus, f[2], ""));
            }
            return new(complete && cards.Count > 0, cards,
                complete && cards.Count > 0 ? null : "incomplete_gpu_inventory");
        }
        catch (Exception ex) { return new(false, Array.Empty<LocalGpu>(), ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Splits one line into trimmed fields, with "" inside quotes as a literal quote. It returns
    /// null for a quote after non-blank text, for non-blank text after a closing quote, or for an
    /// unclosed quote. For example, a, "b""c" ,d gives a, b"c and d.
    /// </summary>
    internal static string[]? ParseCsv(string line)
    {
        var values = new System.Collections.Generic.List<string>();
        var value = new System.Text.StringBuilder();
        bool quoted = false;
        bool quotedField = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { value.Append('"'); i++; }
                else if (c == '"') { quoted = false; quotedField = true; }
                else value.Append(c);
            }
            else if (c == ',')
            {
                values.Add(value.ToString().Trim());
                value.Clear();
                quotedField = false;
            }
            else if (c == '"')
            {
                if (quotedField || value.ToString().Trim().Length != 0) return null;
                value.Clear();
                quoted = true;
            }
            else if (quotedField && !char.IsWhiteSpace(c)) return null;
            else if (!quotedField) value.Append(c);
        }
        if (quoted) return null;
        // The last field is always added, so a trailing comma yields an empty final field.
        values.Add(value.ToString().Trim());
        return values.ToArray();
    }
}
