/*
 * Repeats stopAndRestore while current() stays true, awaiting delay between tries. An exception
 * counts as a failed try; returns true on the first success and false once current() turns false.
 */
namespace LanviTia;

using System.Threading.Tasks;

internal static class ExitHardwareCleanup
{
    internal static async Task<bool> RunAsync(Func<Task<bool>> stopAndRestore, Func<bool> current, Func<Task> delay)
    {
        while (current())
        {
            try
            {
                if (await stopAndRestore()) return true;
            }
            catch
            {
            }

            if (!current()) break;
            await delay();
        }
        return false;
    }
}
