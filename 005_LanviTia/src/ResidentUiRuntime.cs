/*
 * Derives the ControlRuntimeFacts flags from the fields of a runtime snapshot and maps start
 * sources to short text. The members are pure expressions over the snapshot.
 */
using Torvovo.Control;

namespace LanviTia;

internal static class ResidentUiRuntime
{
    internal const int ReplacePresentationExitCode = 20;

    /// <summary>
    /// A pending reboot counts as expected mining and as starting, and together with a live process
    /// it also means a stop is pending; UserStopped additionally requires that no fault code is
    /// set.
    /// </summary>
    internal static ControlRuntimeFacts Facts(RuntimeSnapshot state, bool recoveryPending = false) => new(
        ProcessRunning: state.MinerPid is > 0,
        ExpectedMining: state.Intent is RunIntent.Running or RunIntent.Yielded or RunIntent.Resting || state.RebootPending,
        UserStopped: state.Intent == RunIntent.Stopped && !state.RebootPending && string.IsNullOrEmpty(state.FaultCode),
        Starting: state.RebootPending || state.Execution == ExecutionState.Starting,
        Exiting: state.Execution == ExecutionState.Exited || state.Intent == RunIntent.Exiting,
        Reconnecting: state.Execution == ExecutionState.Recovering,
        YieldRequested: state.Intent == RunIntent.Yielded,
        StopPending: state.MinerPid is > 0 && (state.Intent is RunIntent.Stopped or RunIntent.Yielded or RunIntent.Resting || state.RebootPending),
        Resting: state.Intent == RunIntent.Resting,
        RecoveryPending: recoveryPending);

    /// <summary>
    /// WaitingForServer is reported only while a miner process id above zero exists.
    /// </summary>
    internal static ControlRuntimeFacts FromHost(ControlHostSnapshot state) => Facts(state.Runtime) with
    {
        WaitingForServer = state.Runtime.MinerPid is > 0 && state.Mining?.WaitingForServer == true
    };

    /// <summary>
    /// Mining has stopped only when the intent is Stopped, no reboot is pending and there is no
    /// process id above zero, so a null pid also qualifies.
    /// </summary>
    internal static bool MiningHasStopped(RuntimeSnapshot state) =>
        state.Intent == RunIntent.Stopped && !state.RebootPending &&
        state.MinerPid is not > 0;

    /// <summary>
    /// Any source other than LocalButton or Remote, including unlisted values, maps to "recovery".
    /// </summary>
    internal static string StartSource(MiningStartSource source) => source switch
    {
        MiningStartSource.LocalButton => "local",
        MiningStartSource.Remote => "remote",
        _ => "recovery"
    };
}
