namespace Torvovo.Control;

/// <summary>Netbar decisions the host makes while it watches the machine's processes.</summary>
public static class NetbarRuntimePolicy
{
    /// <summary>
    /// A process that could not be read is harmless only when it has exited in the meantime; one
    /// that is still there, or whose state cannot be read either, may be a customer's game.
    /// </summary>
    public static bool ProcessReadFailureIsBenign(Func<bool> hasExited)
    {
        try { return hasExited(); }
        catch { return false; }
    }
}
