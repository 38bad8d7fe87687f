/*
 * Keeps retrying an injected stop-and-confirm step while current() stays true. It reports
 * non-cancellation exceptions and awaits retryDelay between tries. Cancellation from either await
 * ends it with false.
 */
using System;
using System.Threading.Tasks;

namespace LanviTia;

internal static class StartupMiningRecovery
{
    internal static async Task<bool> ConfirmAsync(
        Func<Task<bool>> stopAndConfirm,
        Func<bool> current,
        Func<Task> retryDelay,
        Action<Exception> report)
    {
        while (current())
        {
            try
            {
                // A confirmed stop still returns current() rechecked afterwards, so the outcome
                // reflects the condition at that moment.
                if (await stopAndConfirm())
                    return current();
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                report(ex);
            }
            if (!current())
                return false;
            try
            {
                await retryDelay();
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return false;
    }
}
