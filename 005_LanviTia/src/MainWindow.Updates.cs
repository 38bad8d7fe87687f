using System.IO;
using System.Net.Http;
using System.Windows;

namespace LanviTia;

public partial class MainWindow
{
    private static readonly HttpClient UpdateHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Standalone: the update controller, and the outcome of an update this start follows.</summary>
    private void InitUpdates()
    {
        var launcher = ClientSettingsPaths.ResolveLauncherPath();
        _updates = new SeamlessUpdateController(Path.GetDirectoryName(launcher) ?? AppContext.BaseDirectory, launcher,
            CurrentAppVersion, UpdateHttp, () => _settings.ExpectedMining || _isMining, s => AppendLog(s), ExitForUpdateAsync);
        var outcome = _updates.ReadBackAfterRestart();
        if (outcome != null) AppendLog(outcome);
    }

    /// <summary>
    /// An update offered in a control answer (a remote one only when signed). With automatic
    /// updates on it is applied right away; netbar machines update through their master image.
    /// </summary>
    private void ObserveUpdateOffer(ServerControlResponse? control, string source)
    {
        if (_updates is null || control is null || (source == "remote" && !control.SignatureVerified)) return;
        if (_updates.ObserveControl(control) && _settings.AutoApplyUpdates && !_settings.SingleBackgroundSilent)
            _ = _updates.RequestUpdateNowAsync();
    }

    /// <summary>A public API peer's control endpoint; HostHeader is set only when the peer is reached by another name.</summary>
    private sealed record RemoteControlEndpoint(string ControlUrl, string? HostHeader);

    /// <summary>The /v1/control endpoints of the public API peers, in their configured order.</summary>
    private static IReadOnlyList<RemoteControlEndpoint> LoadRemoteControlEndpoints() =>
        ClientProfile.PublicApiPeers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(peer => Uri.TryCreate(peer, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(peer => new RemoteControlEndpoint(peer.TrimEnd('/') + "/v1/control", null))
            .ToList();

    /// <summary>One client per attempt: no redirects, so the answer comes from the endpoint asked.</summary>
    private static HttpClient CreateEndpointHttpClient(RemoteControlEndpoint endpoint) =>
        new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(5) })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

    /// <summary>The updater is running: stop the miner, save, and exit so it can replace the install.</summary>
    private Task ExitForUpdateAsync() => Dispatcher.InvokeAsync(ShutdownWindow).Task;
}
