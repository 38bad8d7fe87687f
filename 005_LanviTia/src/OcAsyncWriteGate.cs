using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanviTia;

// Serializes one OBVITOR card's entire live write operation.  `current` is evaluated before the
// wait and again immediately before the invocation; an already-pending write whose
// user-selected card has since become inactive returns "cancelled" without writing.
internal static class OcAsyncWriteGate
{
    internal static async Task<string> RunAsync(
        SemaphoreSlim gate,
        Func<bool> current,
        Func<Task<string>> action)
    {
        // Checking before waiting lets a stale request return without ever queueing behind the
        // semaphore.
        if (!current()) return "cancelled";
        await gate.WaitAsync();
        try
        {
            // The selection may have changed during the wait, so it is checked again while the
            // gate is held.
            if (!current()) return "cancelled";
            return await action();
        }
        finally
        {
            // Released in finally so a cancelled or throwing action never leaves the card's gate
            // held.
            gate.Release();
        }
    }
}
