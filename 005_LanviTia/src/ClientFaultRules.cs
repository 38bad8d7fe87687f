/*
 * Decides whether a raw log line counts as a fault: known benign lines are excused first, then
 * fault words in several languages or an error-level severity from the error catalog mark it.
 */
using System.Text.RegularExpressions;

namespace LanviTia;

internal static class ClientFaultRules
{
    private static readonly Regex AcceptedCounter = new(
        @"^\s*(?:miner(?: err)?:\s*)?pool share accepted gpu=\S+ accepted=\d+ rejected=\d+\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex FaultWords = new(
        @"\b(?:failed|failure|fatal|exception|error|timed out|timeout|corrupted|refused|rejected|access denied|not found|unavailable|could not|unable to|missing|(?:device|gpu) lost|checksum mismatch|out of memory)\b|失败|错误|异常|超时|损坏|无法|被拒|未通过|未能|不成功|缺失|缺少|недоступ|ошибк|échec|erreur|fehler|fehlgeschlagen|fall[oó]|실패|오류|エラー",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static bool IsFaultLog(string raw)
    {
        // Share counter lines are excused first because they contain "rejected", e.g. "pool share
        // accepted gpu=0 accepted=5 rejected=1".
        if (AcceptedCounter.IsMatch(raw)) return false;
        // Without this, "No error" would match the error word.
        if (raw.StartsWith("API: [status-json]", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("No error", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("Update note:", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("更新说明", StringComparison.Ordinal))
            return false;
        return FaultWords.IsMatch(raw) ||
            ErrorCatalog.SeverityOfMessage(raw) is ErrorSeverity.Error or ErrorSeverity.Fatal;
    }
}
