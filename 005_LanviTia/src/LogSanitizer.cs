using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>
/// Removes secrets from log and fault text before it is shown, stored or sent. Credentials are
/// always masked; outside a private context (text that may leave this machine) wallet-like
/// identifiers, e-mail and IP addresses and the Windows user name in paths are masked as well.
/// </summary>
internal static class LogSanitizer
{
    internal const string Mask = "[redacted]";

    private static readonly (Regex Pattern, string Replacement)[] Secrets =
    [
        // Authorization: Bearer xxx / Basic xxx
        (new(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]{8,}", RegexOptions.Compiled), "$1 " + Mask),
        // key=value / "key": "value" for credential-like keys
        (new(@"(?i)(""?\b(?:password|passwd|pwd|pass|token|access_token|refresh_token|auth_token|session|secret|api_key|apikey|credential|device_credential|cookie|authorization)\b""?\s*[:=]\s*""?)[^\s"",;&]+", RegexOptions.Compiled), "$1" + Mask),
        // user:password@ in URLs
        (new(@"(?i)(\b[a-z][a-z0-9+.-]*://)[^/\s:@]+:[^/\s@]+@", RegexOptions.Compiled), "$1" + Mask + "@"),
        // JSON web tokens
        (new(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\b", RegexOptions.Compiled), Mask),
        // PEM private keys
        (new(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled), Mask),
    ];

    private static readonly Regex Email = new(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled);
    private static readonly Regex IPv4 = new(@"\b(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3}\b", RegexOptions.Compiled);
    // Wallet addresses, keys and other long identifiers: 26+ letters/digits with at least one digit.
    private static readonly Regex LongIdentifier = new(@"\b(?:0x)?(?=[A-Za-z0-9]*\d)(?=[A-Za-z0-9]*[A-Za-z])[A-Za-z0-9]{26,}\b", RegexOptions.Compiled);
    private static readonly Regex UserProfilePath = new(@"(?i)\b([A-Z]:\\(?:Users|Documents and Settings)\\)[^\\/\s""']+", RegexOptions.Compiled);

    // Go's log package prefix: "2006/01/02 15:04:05" with optional microseconds.
    private static readonly Regex GoLogTimestamp = new(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}(?:\.\d{1,9})?\s?", RegexOptions.Compiled);

    internal static string Redact(string? text, bool privateContext = false)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var value = text;
        foreach (var (pattern, replacement) in Secrets)
            value = pattern.Replace(value, replacement);
        if (privateContext) return value;
        value = Email.Replace(value, Mask);
        value = UserProfilePath.Replace(value, m => m.Groups[1].Value + "<user>");
        value = IPv4.Replace(value, m => m.Value.StartsWith("127.", StringComparison.Ordinal) ? m.Value : Mask);
        value = LongIdentifier.Replace(value, Mask);
        return value;
    }

    /// <summary>Drops a leading Go log timestamp; other text comes back unchanged.</summary>
    internal static string StripGoLogTimestamp(string? line)
        => string.IsNullOrEmpty(line) ? "" : GoLogTimestamp.Replace(line, "", 1);
}

/// <summary>Fault text for reports: the caller's private values (such as the wallet) are masked
/// first, then the public-context redaction applies.</summary>
internal static class FaultTextSanitizer
{
    internal static string Redact(string? text, params string[] privateValues)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var value = text;
        foreach (var secret in privateValues ?? [])
        {
            var s = (secret ?? "").Trim();
            if (s.Length >= 3) value = value.Replace(s, LogSanitizer.Mask, StringComparison.OrdinalIgnoreCase);
        }
        return LogSanitizer.Redact(value, false);
    }
}
