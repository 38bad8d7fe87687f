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
    /// <summary>Seconds mined while the trial ran; a gap between ticks counts at most <see cref="MaxTickGap"/>.</summary>
    public double MinedSeconds { get; private set; }
    private DateTime? _lastUtc;

    public static readonly TimeSpan MaxTickGap = TimeSpan.FromMinutes(2);

    public void Tick(bool mining, DateTime nowUtc)
    {
        if (mining && _lastUtc is { } last && nowUtc > last)
            MinedSeconds += Math.Min((nowUtc - last).TotalSeconds, MaxTickGap.TotalSeconds);
        _lastUtc = mining ? nowUtc : null;
    }

    public void Reset()
    {
        PartialZero.Reset();
        ZeroAtHighPower.Reset();
        DriverFailStreak = 0;
        MinedSeconds = 0;
        _lastUtc = null;
    }
}
