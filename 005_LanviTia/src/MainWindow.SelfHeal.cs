using System.IO;
using System.Text.Json;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Puts back core executables that went missing (an antivirus quarantine, a half-deleted
    /// install) from the verified stash in bin/.restore, keeps the stash in step with the
    /// installed package, and leaves a beacon of what it did for the fleet report.
    /// </summary>
    private sealed class SelfHealOrchestrator(string binDir, string root, Func<string, string> resolveToolPath,
        bool isZh, MainWindow owner, Action<string> log)
    {
        private readonly SemaphoreSlim _gate = new(1, 1);

        internal static string BeaconPath(string root) => Path.Combine(root, "av-heal.json");

        /// <summary>Restores what is missing, then refreshes the stash; returns the files restored.</summary>
        internal async Task<int> RunAsync()
        {
            if (!await _gate.WaitAsync(0)) return 0;
            try
            {
                var missing = CoreBinaryStash.StashedFiles
                    .Where(name => !File.Exists(Path.Combine(binDir, name)) && !File.Exists(resolveToolPath(name)))
                    .ToList();
                var outcomes = missing.Count == 0 ? []
                    : await Task.Run(() => CoreBinaryStash.Restore(binDir,
                        CoreBinaryStash.RestorableFrom(missing, CoreBinaryStash.ReadManifest(binDir))));
                var restored = outcomes.Where(o => o.Ok).Select(o => o.File).ToList();
                var failed = missing.Except(restored, StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var file in restored)
                    log(isZh ? "已从备份恢复缺失的核心文件:" + file : "Restored the missing core file " + file + " from the verified backup.");
                if (failed.Count > 0)
                {
                    var list = string.Join(", ", failed);
                    log(isZh
                        ? "核心文件缺失且无法恢复:" + list + "。可能被杀毒软件隔离,请把 Torvovo 目录加入信任后重新解压安装包。"
                        : "Core files are missing and could not be restored: " + list + ". An antivirus may have quarantined them; trust the Torvovo folder and extract the package again.");
                    owner.RecordClientFault("av-heal", "core_files_missing", list);
                }
                if (missing.Count > 0) WriteBeacon(restored, failed);
                if (failed.Count == 0) await Task.Run(() => CoreBinaryStash.EnsureStash(binDir));
                return restored.Count;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                owner.RecordClientFault("av-heal", "self_heal_failed", error.GetType().Name);
                return 0;
            }
            finally { _gate.Release(); }
        }

        private void WriteBeacon(List<string> restored, List<string> failed)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(new { at = DateTimeOffset.UtcNow, restored, failed });
            FaultReportQueue.Write(BeaconPath(root), json);
        }
    }

    /// <summary>The last self-heal beacon (when and which core files were restored or still missing); null when none.</summary>
    private object? ReadAvHealBeacon()
    {
        try
        {
            var path = SelfHealOrchestrator.BeaconPath(_root);
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
