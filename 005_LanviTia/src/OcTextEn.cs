using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>
/// English forms of the Chinese overclock failure texts (GpuClockLock, the clock-lock and reset
/// paths). Text it does not know passes through unchanged.
/// </summary>
public static class OcTextEn
{
    private static readonly (string Zh, string En)[] Phrases =
    [
        ("需要以管理员身份运行 Torvovo", "Run Torvovo as administrator"),
        ("驱动没接受(", "the driver refused ("),
        ("nvidia-smi 里找不到这张卡", "the card is not listed by nvidia-smi"),
        ("未能核对显卡身份，频率设置未更改。", "could not verify the card's identity; clocks unchanged."),
        ("部分显卡频率没能回到出厂", "some clocks did not return to factory"),
        (")读不到可锁的核心频率范围", "): no lockable core clock range"),
        (")核心频率只能锁在 ", "): the core clock can only lock at "),
        (")读不到可锁的显存档位", "): no lockable memory clocks"),
        (")显存频率只能锁在这几档:", "): the memory clock can only lock at: "),
        ("锁频失败", "lock failed"),
        ("(总线 ", " (bus "),
        ("总线 ", "bus "),
        ("：", ": "),
        ("，", ", "),
        ("。", "."),
    ];

    public static string Translate(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var result = text;
        foreach (var (zh, en) in Phrases) result = result.Replace(zh, en, StringComparison.Ordinal);
        return Regex.Replace(result, "([:;])(?=[^ \\d])", "$1 ");
    }

    public static string JoinEn(IEnumerable<string> reasons) => string.Join("; ", reasons.Select(Translate));
}
