using Torvovo.Control;

namespace LanviTia;

internal static class ResidentUiRuntime
{
    internal const int ReplacePresentationExitCode = 20;

    /// <summary>
    /// A null or non-positive PID means no miner is running. Intended also becomes true when the
    /// RebootPending flag is set.
    /// </summary>
    internal static ControlRuntimeFacts Facts(RuntimeSnapshot state, bool recoveryPending = false) => new(
        MinerRunning: state.MinerPid is > 0,
        Intended: state.Intent is RunIntent.RunRequested or RunIntent.ShutdownPending or RunIntent.RegrabPending || state.RebootPending,
        Idle: state.Intent == RunIntent.Stopped && !state.RebootPending && string.IsNullOrEmpty(state.FaultCode),
        RebootPending: state.Intent == RunIntent.RebootPending,
        Finished: state.Execution == ExecutionState.Completed,
        Expired: state.Execution == ExecutionState.Expired,
        ShutdownPending: state.Intent == RunIntent.ShutdownPending,
        DriverRestartPending: state.MinerPid is > 0 && state.Intent is RunIntent.Stopped or RunIntent.ShutdownPending or RunIntent.RegrabPending or RunIntent.RebootPending,
        RegrabPending: state.Intent == RunIntent.RegrabPending,
        RecoveryPending: recoveryPending);

    internal static ControlRuntimeFacts FromHost(ControlHostSnapshot state) => Facts(state.Runtime) with
    {
        WaitingForServer = state.Runtime.MinerPid is > 0 && state.Mining?.WaitingForServer == true
    };

    /// <summary>
    /// Unlike Idle, a fault code does not matter here, but the miner process must be gone.
    /// </summary>
    internal static bool MiningHasStopped(RuntimeSnapshot state) =>
        state.Intent == RunIntent.Stopped && !state.RebootPending &&
        state.MinerPid is not > 0;

    internal static string StartSource(MiningStartSource source) => source switch
    {
        MiningStartSource.LocalButton => "local",
        MiningStartSource.Remote => "remote",
        _ => "recovery"
    };
}
