namespace LanviTia;

/// <summary>Outcome of a compatibility test run: a status code, the exit code and the output line that shows it.</summary>
internal sealed record TestResult(string Status, int ExitCode, string Evidence);

/// <summary>Outcome of one enrolment-core command: whether it ran, whether completion was
/// confirmed, and the reported status ("ok", "failed", "unknown", "unavailable").</summary>
internal sealed record FleetCoreExecution(bool Executed, bool Confirmed, string Status);

/// <summary>A wallet/pool check result with its message in both languages.</summary>
internal sealed record MiningValidationResult(bool IsValid, string English, string Chinese)
{
    internal static readonly MiningValidationResult Valid = new(true, "", "");

    internal string Message(bool zh) => zh ? Chinese : English;
}

/// <summary>A custom direct-node list that cannot be launched; Code names the limit.</summary>
internal sealed class DirectNodeConfigurationException(string code) : Exception(code)
{
    internal string Code { get; } = code;
}

/// <summary>The control request was written but its reply did not arrive in time.</summary>
internal sealed class ControlUiReplyPendingException() : IOException("control_reply_pending");

/// <summary>A process the netbar service watches (a live process, or a test double).</summary>
internal interface INetbarObservedProcess : IDisposable
{
    int Id { get; }
    string Name { get; }
    string Path { get; }
    bool HasExited { get; }
    void Pin();
    void Kill();
}

/// <summary>Fleet actions that can update the client's components under a command id.</summary>
internal interface IFleetComponentUpdateActions
{
    Task<(string? Error, string Detail)> UpdateAsync(string commandId, string operation, string? expectedDigest, bool resumeOnly);
}
