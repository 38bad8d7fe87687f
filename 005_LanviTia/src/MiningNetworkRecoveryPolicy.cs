/*
 * Sorts miner output lines, tails of lines read at exit, and exceptions into permanent failures
 * that stop the retry loop and transient network failures that may be retried. IsPermanentFailure
 * checks the shared public-message classifier, then the Permanent pattern, then the structured
 * failure classifier with a few carve-outs. IsTransientFailure needs a transport signal and no
 * permanent match, so a line matching both counts as permanent. ClassifyExit folds a tail of lines
 * into one exit kind, and the exception overloads walk inner and aggregate exceptions using the
 * same text rules.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;

namespace LanviTia;

internal static class MiningNetworkRecoveryPolicy
{
    // Only explicit configuration/authentication/audited quality failures stop
    // the saved lifetime. A live heartbeat network error is transient and must not
    // script-disable the PC or invalidate the account key.
    private static readonly Regex Permanent = new(
        @"authorization (?:rejected|denied)|authentication (?:rejected|denied)|invalid password|invalid login|unauthorized worker|invalid wallet|wallet.{0,20}(?:invalid|rejected)|invalid credentials|heartbeat (?:service|credential) is required|credential is required|attestation.{0,40}(?:failed|mismatch|rejected)|pin mismatch|x509:|failed to verify certificate|tls: bad certificate|certificate.{0,40}(?:mismatch|verify failed|expired|unknown authority|not valid|invalid|untrusted)|certificate chain.{0,40}not trusted|RemoteCertificate|invalid signature|signature verification failed|no such file|file not found|missing (?:core|component|executable)|unsupported gpu|no gpu|no devices|cuda[_ ]error|cuda error|out of memory|illegal memory|device lost|gpu hung|driver failed|bad ?params|bad parameters|invalid (?:params|configuration|config)|invalid parameters?|unknown argument|unrecognized option|not compatible|not allowed to use|(?:HTTP|status(?: code)?)[ :=]+(?:400|401|403|404|422)\b|拒绝登录|钱包地址无效|显卡不兼容|文件不存在|参数错误",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Covers timeouts, resets, refused connections, DNS errors and HTTP 408, 429 and 5xx status
    /// text. It is only consulted through HasTransportSignal, which IsTransientFailure calls after
    /// the permanent checks.
    /// </summary>
    private static readonly Regex Transport = new(
        @"i/o timeout|timed? out|context deadline exceeded|connection (?:reset|refused|closed|aborted)|forcibly closed|actively refused|connectex|no such host|name or service not known|dns lookup failed|network (?:is )?unreachable|network unavailable|temporary failure in name resolution|could not connect|failed to connect|dial (?:tcp|udp)|TLS handshake timeout|(?:HTTP|status(?: code)?)[ :=]+(?:408|429|500|502|503|504)\b|网络超时|连接超时|连接被重置|网络不可达|无法解析",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Uses the kind's name unless the kind is the default value. Otherwise, for example, exit code
    /// -1 gives "exit_code_-1"; invariant culture keeps the digits and sign the same on every
    /// locale.
    /// </summary>
    internal static string ExitFaultCode(MiningExitKind kind, int exitCode) =>
        kind != default(MiningExitKind)
            ? kind.ToString()
            : $"exit_code_{exitCode.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Checks run in a fixed order: public message class, the Permanent pattern, then the
    /// structured classifier.
    /// </summary>
    internal static bool IsPermanentFailure(string line)
    {
        if (PublicRuntimeMessages.Classify(line) == PublicRuntimeClass.PermanentFailure)
            return true;
        if (Permanent.IsMatch(line)) return true;
        // Lines the structured classifier cannot classify, or reports as non-fatal, are not
        // permanent.
        if (!MiningFailureClassifier.TryClassify(line, out var failure) || !failure.Fatal)
            return false;
        // All transient startup/network connection stages are retryable; only
        // their permanent outcomes matched above abort the loop.
        if (failure.Code is "heartbeat-network-start" or "miner-download")
            return false;
        // A pool-login failure caused only by an unresponsive live-health
        // connection is transient. Everything else remains permanent.
        return failure.Code != "pool-login" || !HasTransportSignal(line);
    }

    /// <summary>
    /// Any one of four sources is enough. A bare EOF only counts when the same line also names a
    /// network term such as tcp, pool or socket.
    /// </summary>
    private static bool HasTransportSignal(string line) =>
        PublicRuntimeMessages.Classify(line) == PublicRuntimeClass.TransientNetwork ||
        Transport.IsMatch(line) ||
        (MiningFailureClassifier.TryClassify(line, out var failure)
         && (failure.Code.StartsWith("pool-network", StringComparison.Ordinal)
             || failure.Code is "dns" or "heartbeat-network-start" or "heartbeat-network"))
        || Regex.IsMatch(line, @"\b(?:unexpected\s+)?EOF\b", RegexOptions.IgnoreCase) &&
           Regex.IsMatch(line, @"tcp|tls|dial|handshake|http|read|connection|transport|relay|pool|stratum|socket|heartbeat", RegexOptions.IgnoreCase);

    /// <summary>
    /// A line that says mining continues or that the heartbeat will retry is never transient, even
    /// if it mentions a timeout.
    /// </summary>
    internal static bool IsTransientFailure(string line) =>
        !string.IsNullOrWhiteSpace(line)
        && !IsPermanentFailure(line)
        && !line.Contains("mining continues", StringComparison.OrdinalIgnoreCase)
        && !line.Contains("heartbeat will retry", StringComparison.OrdinalIgnoreCase)
        && HasTransportSignal(line);

    /// <summary>
    /// Lines are folded in order and a permanent result is sticky. A hashing line or an accepted
    /// share resets an earlier transient or malformed state, so only failures after the last good
    /// output count. For example, "connection reset" followed by a line with a hashrate above zero
    /// gives Unknown, while the reverse order gives TransientNetwork.
    /// </summary>
    internal static MiningExitKind ClassifyExit(IEnumerable<string> originalTail)
    {
        var kind = MiningExitKind.Unknown;
        var malformed = false;
        var verifiedTransport = false;
        foreach (var line in originalTail)
        {
            if (line.Contains(
                "invalid character '\\x00' looking for beginning of value",
                StringComparison.Ordinal))
            {
                // Flags the decode error produced when a null byte starts the expected JSON value.
                malformed = true;
            }
            // Any permanent line other than the two client-verification messages sets this flag.
            // The flag stops a null-byte error from hiding a real permanent failure.
            if (IsPermanentFailure(line) &&
                !line.Contains("Client verification failed. Update the client or check your connection.", StringComparison.Ordinal) &&
                !line.Contains("客户端验证未通过，请更新客户端或检查网络。", StringComparison.Ordinal))
            {
                verifiedTransport = true;
            }
            if (IsPermanentFailure(line))
                kind = MiningExitKind.PermanentFailure;
            else if (IsActivelyHashing(line) ||
                     line.Contains("share accepted", StringComparison.OrdinalIgnoreCase))
            {
                malformed = false;
                if (kind != MiningExitKind.PermanentFailure)
                    kind = MiningExitKind.Unknown;
            }
            else if (kind != MiningExitKind.PermanentFailure && IsTransientFailure(line))
                kind = MiningExitKind.TransientNetwork;
        }
        // The malformed-input kind is returned only when no such other permanent line was seen;
        // otherwise the folded kind stands.
        return malformed && !verifiedTransport
            ? MiningExitKind.MalformedStartupInput
            : kind;
    }

    /// <summary>
    /// Treats an exception chain as permanent if any of these hold: a listed exception type, an
    /// HTTP 4xx status, or message text matching the permanent rules. It recurses through every
    /// aggregate inner exception and down the InnerException chain.
    /// </summary>
    private static bool HasPermanentException(Exception error)
    {
        if (error is ArgumentException or InvalidOperationException or FileNotFoundException
            or DirectoryNotFoundException or UnauthorizedAccessException or NotSupportedException
            or AuthenticationException)
        {
            return true;
        }
        // For example, 404 is permanent, but 408 and 429 are left to the transient checks.
        if (error is HttpRequestException { StatusCode: { } status } && status is >= (HttpStatusCode)400 and < (HttpStatusCode)500
            && status is not HttpStatusCode.RequestTimeout and not HttpStatusCode.TooManyRequests)
        {
            return true;
        }
        if (IsPermanentFailure(error.Message))
            return true;
        if (error is AggregateException aggregate && aggregate.InnerExceptions.Any(HasPermanentException))
            return true;
        return error.InnerException is not null && HasPermanentException(error.InnerException);
    }

    /// <summary>
    /// The permanent check runs over the whole chain first, so a transient outer exception that
    /// wraps a permanent inner one is not transient.
    /// </summary>
    internal static bool IsTransientFailure(Exception error)
    {
        if (HasPermanentException(error))
            return false;
        // When a status code is present, it alone decides: 408, 429 or 500 and above are
        // transient, and any other code returns false without reading the message.
        if (error is HttpRequestException { StatusCode: { } status })
        {
            return status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                   || (int)status >= 500;
        }
        if (error is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError
            or HttpRequestError.ConnectionError or HttpRequestError.ResponseEnded })
        {
            return true;
        }
        // An aggregate is transient if any inner exception is; its own message is not checked.
        if (error is AggregateException aggregate)
            return aggregate.InnerExceptions.Any(IsTransientFailure);
        if (error is SocketException or TimeoutException)
            return true;
        // As a last resort, the message is tested with the line rules, then each inner exception
        // in turn.
        return IsTransientFailure(error.Message)
               || error.InnerException is not null && IsTransientFailure(error.InnerException);
    }

    /// <summary>A miner line that reports a hashrate above zero.</summary>
    internal static bool IsActivelyHashing(string line)
        => Regex.IsMatch(line, @"(?i)hashrate|speed|\b[kmgtpe]?h/s\b|\b[km]?g/s\b")
           && MiningHashrate.ParseHashrateValue(line).Value > 0;
}
