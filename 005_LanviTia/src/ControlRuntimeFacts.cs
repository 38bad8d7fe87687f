/*
 * Derives a miner controller's reported status from a snapshot of independent boolean flags.
 * Exiting, user stop and yielding suppress the other derived conditions, and State returns one
 * label from a fixed priority order.
 */
namespace LanviTia;

internal sealed record ControlRuntimeFacts(
    bool ProcessRunning,
    bool ExpectedMining,
    bool UserStopped,
    bool Exiting,
    bool Starting,
    bool Reconnecting,
    bool YieldRequested,
    bool StopPending,
    bool Resting,
    bool RecoveryPending,
    bool WaitingForServer = false)
{
    /// <summary>
    /// A yield request only counts while the user has not stopped mining and the app is not
    /// exiting.
    /// </summary>
    public bool Yielding => YieldRequested && !UserStopped && !Exiting;
    public bool Mining => ProcessRunning && !WaitingForServer && !Yielding
                          && !Resting && !Exiting && !UserStopped;
    public bool Recovering => !Yielding && !Resting && !UserStopped && !Exiting &&
                              (WaitingForServer ||
                               (!ProcessRunning && (Starting || Reconnecting)));
    public bool StoppedByUser => !ProcessRunning && !Yielding && !Resting &&
                                 (UserStopped || !ExpectedMining);
    /// <summary>
    /// The first matching test wins, so Exiting overrides every other flag. For example,
    /// UserStopped with ProcessRunning gives "stopping", and Yielding with the process down and no
    /// pending stop gives "yielded".
    /// </summary>
    public string State => Exiting ? "exiting" :
                           UserStopped ? (ProcessRunning ? "stopping" : "stopped") :
                           Yielding ? (!ProcessRunning && !StopPending ? "yielded" : "yielding") :
                           StopPending ? "stopping" :
                           Resting ? "resting" :
                           WaitingForServer ? "starting" :
                           !ProcessRunning && Starting ? "starting" :
                           !ProcessRunning && Reconnecting ? "recovering" :
                           ProcessRunning ? "running" :
                           ExpectedMining ? "waiting" : "idle";
    /// <summary>
    /// A pending stop blocks every hardware action, while yielding blocks them only when
    /// restoringDefaults is false.
    /// </summary>
    public string? HardwareActionError(bool restoringDefaults = false) =>
        StopPending ? "hardware_recovery_pending" :
        !restoringDefaults && Yielding ? "netbar_hardware_paused" : null;
    /// <summary>
    /// WaitingForServer is not reported as its own field, but it still shapes state, mining and
    /// recovering.
    /// </summary>
    public object Report() => new
    {
        schemaVersion = 1, state = State, processRunning = ProcessRunning,
        expectedMining = ExpectedMining, userStopped = UserStopped, exiting = Exiting,
        starting = Starting, reconnecting = Reconnecting, yielding = Yielding,
        stopPending = StopPending, resting = Resting,
        recoveryPending = RecoveryPending, mining = Mining, recovering = Recovering,
        stoppedByUser = StoppedByUser
    };
}
