/*
 * Normalizes settings after loading. Installs below network schema 1 are moved once to the relay
 * default, transport is reduced to "relay" or "direct", the relay URL is forced from the client
 * profile outside test builds, and null lists become empty. The remaining helpers derive the UI
 * mode and proxy from the same normalized transport.
 */
namespace LanviTia;

internal static class MiningNetworkSettings
{
    public static Settings AfterLoad(Settings settings)
    {
        if (settings.NetworkModeSchema < 1)
        {
            // Existing DirectTLS installations gain only the new Relay default.
            // Their configured direct and relay addresses remain untouched for manual switching.
            settings.Transport = "relay"; settings.NetworkModeSchema = 1;
        }
        // Any value other than "relay", including null and "direct-tls", becomes "direct"; TLS is
        // carried separately by DirectTls, as UiMode shows.
        settings.Transport = NormalizeTransport(settings.Transport);
        if (!ClientProfile.IsTestBuild)
            settings.CfRelayUrl = ClientProfile.CfRelayUrl;
        settings.CustomPoolNodes ??= [];
        settings.CustomKernels ??= [];
        settings.CustomKernelEnabled ??= [];
        return settings;
    }

    public static string NormalizeTransport(string? value) =>
        string.Equals(value?.Trim(), "relay", StringComparison.OrdinalIgnoreCase) ? "relay" : "direct";

    public static bool IsTlsSelection(string? value) =>
        string.Equals(value?.Trim(), "direct-tls", StringComparison.OrdinalIgnoreCase);

    public static string UiMode(Settings settings) =>
        NormalizeTransport(settings.Transport) == "relay" ? "relay"
            : settings.DirectTls ? "direct-tls" : "direct";

    /// <summary>
    /// A proxy applies only in direct mode; relay mode always yields an empty string.
    /// </summary>
    public static string EffectiveProxy(Settings settings) =>
        NormalizeTransport(settings.Transport) == "direct" ? settings.DirectProxyAddr?.Trim() ?? "" : "";

    public static bool HasCfEndpoint(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == "wss" && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
    }
}
