/*
 * Builds an HttpClient for loopback peer requests that bypasses any proxy, does not follow
 * redirects, and closes pooled connections idle for 20 seconds.
 */
using System;
using System.Net.Http;

namespace LanviTia
{
    /// <summary>
    /// Фабрика <see cref="HttpClient"/> для запросов к пиру через loopback.
    /// </summary>
    internal static class LoopbackPeerHttp
    {
        internal static HttpClient CreateClient()
        {
            HttpClient client = new HttpClient(
                new SocketsHttpHandler
                {
                    UseProxy = false,
                    AllowAutoRedirect = false,
                    PooledConnectionIdleTimeout = TimeSpan.FromSeconds(20),
                });
            // With no client-wide timeout, a request can wait indefinitely unless the caller
            // passes a cancellation token.
            client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            return client;
        }
    }
}
