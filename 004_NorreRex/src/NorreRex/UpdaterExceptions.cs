namespace NorreRex;

/// <summary>
/// A refusal or failed step of the update. It derives from neither IOException nor
/// ArgumentException, so the handlers that swallow those never hide it.
/// </summary>
internal sealed class UpdaterFailException : Exception
{
    internal UpdaterFailException(string message) : base(message) { }
}

/// <summary>
/// Another updater holds the install mutex.
/// </summary>
internal sealed class UpdaterBusyException : Exception
{
    internal UpdaterBusyException(string message) : base(message) { }
}
