namespace Torvovo.Control;

/// <summary>A capability the dispatcher routes pipe actions to.</summary>
public interface IControlDomain : IAsyncDisposable
{
    bool CanHandle(string action);
    Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation);
    Task StartAsync(CancellationToken hostLifetime);
}
