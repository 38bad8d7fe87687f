/*
 * Probes a local health endpoint once and turns the outcome into a readiness value that says
 * whether the backend is up and whether a failure is worth retrying.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace LanviTia;

internal static class BackendReadinessProbe
{
    internal static async Task<BackendReadiness> CheckAsync(Uri health, TimeSpan timeout)
    {
        if (health.Scheme != "http" || health.Host != "127.0.0.1" ||
            health.UserInfo.Length != 0 || health.AbsolutePath != "/healthz" ||
            health.Query.Length != 0 || health.Fragment.Length != 0)
        {
            return new BackendReadiness(
                false, false, new BackendFailure("health-uri", "invalid_local_health_uri"));
        }

        try
        {
            using var cancellation = new CancellationTokenSource(timeout);
            using var client = LoopbackPeerHttp.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, health);
            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token)
                .ConfigureAwait(false);
            // If the timeout fired as headers arrived, this throws into the cancellation handler
            // so the result is still reported as a timeout.
            cancellation.Token.ThrowIfCancellationRequested();
            if (response.IsSuccessStatusCode)
                return new BackendReadiness(true, false, null);

            // Server errors (500 and up), 408 and 429 count as transient; a 404, for example,
            // returns not ready and not transient.
            bool transient = (int)response.StatusCode >= 500 ||
                (int)response.StatusCode is 408 or 429;
            return new BackendReadiness(
                false, transient,
                new BackendFailure("health-http", "health_http_status", (int)response.StatusCode));
        }
        catch (OperationCanceledException error)
        {
            return new BackendReadiness(false, true,
                BackendFailure.FromException("health-http", "health_timeout", error));
        }
        catch (Exception error)
        {
            return new BackendReadiness(
                false, MiningNetworkRecoveryPolicy.IsTransientFailure(error),
                BackendFailure.FromException("health-http", "health_transport_error", error));
        }
    }
}
