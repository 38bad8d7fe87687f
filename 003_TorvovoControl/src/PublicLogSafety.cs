using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Torvovo.Control;

/// <summary>
/// Makes already-redacted text safe to write as one log field: terminal escape sequences and
/// invisible format characters (such as direction overrides) are dropped, and control characters
/// become spaces. A private context keeps line breaks and tabs.
/// </summary>
public static class PublicLogSafety
{
    private static readonly Regex TerminalEscape = new(@"\x1B(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])", RegexOptions.Compiled);

    public static string Clean(string? text, bool privateContext)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var value = TerminalEscape.Replace(text, "");
        var clean = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
            if (char.IsControl(c)) clean.Append(privateContext && c is '\n' or '\t' ? c : ' ');
            else clean.Append(c);
        }
        return clean.ToString().Trim();
    }
}
