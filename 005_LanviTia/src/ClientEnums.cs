namespace LanviTia;

/// <summary>Severity of an ErrorCatalog entry ("fatal", "error", "warn", "info", "hidden").</summary>
internal enum ErrorSeverity
{
    Info,
    Warn,
    Error,
    Fatal,
    Hidden,
}

/// <summary>How a public runtime message affects the run (PublicRuntimeMessages.Classify).</summary>
internal enum PublicRuntimeClass
{
    Unknown,
    Normal,
    TransientNetwork,
    PermanentFailure,
}

/// <summary>What the periodic-rest policy asks for.</summary>
public enum RestAction
{
    None,
    StartRest,
    EndRest,
}

/// <summary>Which layer a required executable belongs to (StartupSelfCheck).</summary>
internal enum TorvovoComponentLayer
{
    Wrapper,
    Server,
    Kernel,
}

/// <summary>Who asked for mining to start.</summary>
internal enum MiningStartSource
{
    Background,
    LocalButton,
    Remote,
    GuardRecovery,
    DriverRecovery,
}

/// <summary>How a miner exit is classified from its output tail; Unknown is the default.</summary>
internal enum MiningExitKind
{
    Unknown,
    TransientNetwork,
    PermanentFailure,
    MalformedStartupInput,
}

/// <summary>State of a legacy fleet command in the executed log.</summary>
internal enum FleetLegacyExecution
{
    /// <summary>Not seen before; reserved now and may run.</summary>
    None,
    /// <summary>Reserved but its outcome was not recorded.</summary>
    Unknown,
    Ok,
    Failed,
    /// <summary>The log cannot record it; the command must not run.</summary>
    Unavailable,
}

/// <summary>Result class of one fleet poll.</summary>
internal enum FleetPollStatus
{
    Ok,
    Unauthorized,
    Forbidden,
    Unreachable,
    ServerError,
}

/// <summary>Category of a fleet fault reported by the control host.</summary>
internal enum ResidentFleetFaultCategory
{
    BadRequest,
    Response,
    Timeout,
    Authentication,
    Endpoint,
    NetworkTransport,
    SignIn = Authentication,
    Service = Endpoint,
    Network = NetworkTransport,
}
