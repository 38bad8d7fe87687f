/*
 * Maps raw miner and runtime log lines onto a fixed table of public messages, either rendering
 * them in English or Chinese or classifying them into a runtime class. Both Localize and Classify
 * first pass the text through NormalizeRaw, which peels off repeated wrappers such as Go log
 * timestamps, bracketed clock times and source prefixes. They then look for an exact ordinal match
 * in the table. Localize matches only the first English column and keeps any leading bracketed
 * clock time from the raw line, while Classify accepts any of the three text columns and falls
 * back to Unknown.
 */
using System.Text.RegularExpressions;

namespace LanviTia;

internal static class PublicRuntimeMessages
{
    /// <summary>
    /// Only the certificate row has different English columns: the first is the text a line must
    /// equal for Localize to match, and the second is the text handed to ClientI18n.Tr for display.
    /// </summary>
    private static readonly (string EnglishGpu, string EnglishMiner, string Chinese, PublicRuntimeClass Class)[] Rows =
    [("Not enough memory.", "Not enough memory.", "内存不足。", PublicRuntimeClass.PermanentFailure),
      ("Connecting to the pool.", "Connecting to the pool.", "正在连接矿池。", PublicRuntimeClass.Normal),
      ("Connection timed out. Retrying automatically.", "Connection timed out. Retrying automatically.", "连接超时，正在自动重试。", PublicRuntimeClass.TransientNetwork),
      ("Connection was refused. Retrying automatically.", "Connection was refused. Retrying automatically.", "连接被拒绝，正在自动重试。", PublicRuntimeClass.TransientNetwork),
      ("Unable to connect. Retrying automatically.", "Unable to connect. Retrying automatically.", "暂时无法连接，正在自动重试。", PublicRuntimeClass.TransientNetwork),
      ("Certificate validation failed. Check your system time and connection.", "Connection validation failed. Check your system time and connection.", "连接验证未通过，请检查系统时间和网络。", PublicRuntimeClass.PermanentFailure),
      ("The pool rejected the configured wallet or username.", "The pool rejected the configured wallet or username.", "矿池拒绝了当前钱包或用户名，请核对后重试。", PublicRuntimeClass.PermanentFailure),
      ("Proxy credentials were rejected. Check your proxy settings.", "Proxy credentials were rejected. Check your proxy settings.", "代理登录信息被拒绝，请检查自己的代理设置。", PublicRuntimeClass.PermanentFailure),
      ("Client verification failed. Update the client or check your connection.", "Client verification failed. Update the client or check your connection.", "客户端验证未通过，请更新客户端或检查网络。", PublicRuntimeClass.PermanentFailure),
      ("Required program files could not be verified. Check the installed files.", "Required program files could not be verified. Check the installed files.", "必需程序文件未通过检查，请检查安装文件。", PublicRuntimeClass.PermanentFailure),
      ("Mining could not start. Retrying automatically.", "Mining could not start. Retrying automatically.", "挖矿暂未启动，正在自动重试。", PublicRuntimeClass.Normal),
      ("Unable to check the mining kernel; using the installed version.", "Unable to check the mining kernel; using the installed version.", "暂时无法检查挖矿内核，继续使用已安装的版本。", PublicRuntimeClass.Normal),
      ("GPU initialization failed. Check your GPU driver and settings.", "GPU initialization failed. Check your GPU driver and settings.", "显卡初始化失败，请检查显卡驱动和设置。", PublicRuntimeClass.PermanentFailure),
      ("Not enough GPU memory.", "Not enough GPU memory.", "显存不足，请检查内核或显卡设置。", PublicRuntimeClass.PermanentFailure),
      ("The LAN sharing check did not complete; downloads will continue.", "The LAN sharing check did not complete; downloads will continue.", "局域网共享检查暂未完成，下载将继续。", PublicRuntimeClass.Normal),
      ("System time is incorrect. Correct the date and time and retry.", "System time is incorrect. Correct the date and time and retry.", "系统时间不正确，请校准日期和时间后重试。", PublicRuntimeClass.PermanentFailure)];

    internal static string? Localize(string? raw, bool zh)
    {
        // Only the first English column is compared, so a line that is already in the display
        // English form or in Chinese yields null here.
        string normalized = NormalizeRaw(raw!);
        foreach (var row in Rows)
            if (string.Equals(normalized, row.EnglishGpu, StringComparison.Ordinal))
                return System.Text.RegularExpressions.Regex.Match(raw!, @"^\[\d{2}:\d{2}:\d{2}\]\s*").Value + (zh ? row.Chinese : ClientI18n.Tr(row.EnglishMiner));
        return null;
    }

    private static string NormalizeRaw(string raw)
    {
        var value = raw.Trim();
        // Wrappers can nest in any order, as in "[12:00:00] miner err: API: Connecting to the
        // pool.", so stripping repeats until a pass changes nothing, for at most eight passes.
        for (int pass = 0; pass < 8; pass++)
        {
            var previous = value;
            value = LogSanitizer.StripGoLogTimestamp(value).Trim();
            value = System.Text.RegularExpressions.Regex.Replace(value, @"^\[\d{2}:\d{2}:\d{2}\]\s*", "");
            // Prefixes match regardless of case, and the Chinese ones accept either an ASCII or a
            // full-width colon.
            value = System.Text.RegularExpressions.Regex.Replace(value, @"^(?:API:|miner err:|miner output:|miner:|Miner log:|程序输出[:：]|挖矿日志[:：]|program output:)\s*", "", RegexOptions.IgnoreCase);
            if (value == previous)
                break;
        }
        return value;
    }

    internal static PublicRuntimeClass Classify(string? raw)
    {
        // Unlike Localize, text already in the display English or Chinese form still gets its
        // row's class.
        var value = NormalizeRaw(raw!);
        foreach (var row in Rows)
            if (string.Equals(value, row.EnglishGpu, StringComparison.Ordinal) ||
                string.Equals(value, row.EnglishMiner, StringComparison.Ordinal) ||
                string.Equals(value, row.Chinese, StringComparison.Ordinal))
                return row.Class;
        return PublicRuntimeClass.Unknown;
    }
}
