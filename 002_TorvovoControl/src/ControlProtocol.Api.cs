namespace Torvovo.ControlProtocol;

public static class ControlProtocol
{
    /// <summary>
    /// Compiled into callers as a const; changing it means rebuilding both sides.
    /// </summary>
    public const int Api = 1;
}
