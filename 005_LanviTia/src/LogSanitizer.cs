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

/// <summary>Fault text for reports; the body is RedactFaultOutput of
/// MainWindow.2.2.cs, moved unchanged.</summary>
internal static class FaultTextSanitizer
{
    // 启发式脱敏:隐藏给定的私密值、密钥块、认证头、URL 凭据和各类口令/令牌/钱包字段。
    internal static string Redact(string output, params string[] privateValues)
    {
        foreach (string value in privateValues)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // Caller-supplied secrets are replaced first and case-insensitively, before
                // the patterns below can break them apart. Blank values are skipped, since an
                // empty search string cannot be replaced and whitespace would hide ordinary
                // spacing.
                output = output.Replace(value, "[hidden]", StringComparison.OrdinalIgnoreCase);
            }
        }
        // A key block with no END line is hidden up to the end of the text (\z).
        output = Regex.Replace(output, @"(?is)-----BEGIN [^-\r\n]+-----.*?(?:-----END [^-\r\n]+-----|\z)", "[hidden]");
        output = Regex.Replace(output, @"(?im)\b(?:authorization|proxy-authorization|set-cookie|cookie)\s*:\s*[^\r\n]*", "[hidden]");
        output = Regex.Replace(output, @"(?i)\b([a-z][a-z0-9+.-]*://)[^/\s@]+@", "$1[hidden]@");
        // The key, the separator and the value are all replaced. Quoted values are taken
        // whole, and unquoted ones run up to whitespace, ',' or ';'.
        output = Regex.Replace(output, @"(?im)\b(?:password|passwd|pwd|cookie|session|api[_-]?key|[a-z0-9_-]*token|device[_-]?key|private[_-]?key|wallet|username|user)""?\s*[:=]\s*(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s,;]+)", "[hidden]");
        // Long hex (40 or more characters) or base64-like runs (64 or more characters) are
        // hidden as likely keys or hashes.
        output = Regex.Replace(output, @"(?i)\b(?:[a-f0-9]{40,}|[a-z0-9_+/=-]{64,})\b", "[hidden]");
        // Control characters are removed except tab, LF and CR, so the line split below still
        // works.
        output = Regex.Replace(output, @"[\x00-\x08\x0b\x0c\x0e-\x1f]", "");
        // Each line is run through LogSanitizer separately, after the whole-text patterns
        // above.
        return string.Join("\n", output.Split('\n').Select(line => LogSanitizer.Redact(line, false)));
    }
}
