namespace LanviTia;

/// <summary>
/// The health timing of a running overclock trial: zero-hashrate trackers and the count of
/// ticks the driver could not be read. A new or ended trial starts it over.
/// </summary>
public sealed class OcTrialWatch
{
    public PartialZeroTracker PartialZero { get; } = new();
    public ZeroAtHighPowerTracker ZeroAtHighPower { get; } = new();
    public int DriverFailStreak;

    public void Reset()
    {
        PartialZero.Reset();
        ZeroAtHighPower.Reset();
        DriverFailStreak = 0;
    }
}
