/*
 * Finds the paths of three managed helper executables. In component mode it asks the control host
 * through "components.paths", and for other names or outside component mode it defers to the
 * legacy delegate. Any host failure, missing answer or path that is not fully qualified yields an
 * empty string.
 */
using Torvovo.Control;

namespace LanviTia;

internal static class ResidentToolPathResolver
{
    internal static bool Managed(string name) =>
        name.Equals("obvitor-wrapper.exe", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("obvitor-server.exe", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("obvitor-oc-helper.exe", StringComparison.OrdinalIgnoreCase);

    internal static string Resolve(
        bool componentMode,
        string name,
        ControlHostUiConnection? connection,
        Func<string> legacy,
        Action<Exception>? fault = null,
        TimeSpan? timeout = null)
    {
        if (!componentMode || !Managed(name))
            return legacy();
        // Only fully-qualified paths supplied by the control host are usable.
        if (connection is null)
            return "";
        try
        {
            // The calling thread blocks until the host replies or the timeout cancels the request,
            // which is one second by default.
            using var cancellation = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(1));
            var paths = ReadAsync(connection, cancellation.Token).ConfigureAwait(false).GetAwaiter().GetResult();
            // Because of the Managed check, only obvitor-oc-helper.exe reaches the Helper branch.
            var candidate = name.Equals("obvitor-wrapper.exe", StringComparison.OrdinalIgnoreCase) ? paths?.Mining :
                name.Equals("obvitor-server.exe", StringComparison.OrdinalIgnoreCase) ? paths?.Backend : paths?.Helper;
            // An empty or relative path from the host becomes "", not the legacy path.
            return candidate is { Length: > 0 } && Path.IsPathFullyQualified(candidate) ? candidate : "";
        }
        catch (Exception exception)
        {
            // Any exception, including cancellation on timeout, is passed to the fault callback,
            // and an exception from that callback is swallowed, so the result is still "".
            try
            {
                fault?.Invoke(exception);
            }
            catch
            {
            }
            return "";
        }
    }

    private static async Task<ControlToolPaths?> ReadAsync(
        ControlHostUiConnection connection,
        CancellationToken cancellation)
    {
        var response = await connection.SendAsync("components.paths", null, cancellation).ConfigureAwait(false);
        // With no payload the result is null, and Resolve then returns "".
        return response.Payload is null
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<ControlToolPaths>(response.Payload.Value);
    }
}
