/*
 * Saves a checkpoint's intent, revision and launch as JSON bytes through
 * LanviTia.FaultReportQueue.Write on a thread-pool task, checking cancellation before writing.
 */
using System.Text.Json;

namespace Torvovo.Control;

public static class ControlIntentPersistence
{
    public static Task SaveAsync(string path, RuntimeCheckpoint checkpoint, CancellationToken cancellation) =>
        Task.Run(() =>
        {
            cancellation.ThrowIfCancellationRequested();
            LanviTia.FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(
                new { checkpoint.Intent, Revision = checkpoint.Revision, checkpoint.Launch }), true);
        }, cancellation);
}
