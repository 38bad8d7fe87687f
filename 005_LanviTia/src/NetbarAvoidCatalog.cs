/*
 * Holds the built-in list of games with their executable names, grouped by category, and derives
 * views from it. Categories yields nine distinct names in first-appearance order and is rebuilt on
 * every access. DefaultCheckedExesLower collects the executables of default-checked entries after
 * NetbarPolicy.NormExe; entries in the low-load category are the only ones with DefaultChecked
 * false. Category strings group only when they match exactly, since Distinct uses default string
 * equality, so one header comment in the list covers two separate categories.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

/// <summary>
/// 内置游戏进程字典（按分类）。
/// 可执行名经规范化后比较；默认勾选集合见 <see cref="DefaultCheckedExesLower"/>。
/// </summary>
public static class NetbarAvoidCatalog
{
    /// <summary>
    /// Shorthand for one entry: Custom is left false for every built-in game, and executable names
    /// are stored as passed, not normalized.
    /// </summary>
    private static NetbarGame G(string name, string cat, bool def, params string[] exes)
        => new() { Name = name, Category = cat, DefaultChecked = def, Exes = exes };

    /// <summary>内置游戏分类（保持本表定义顺序）。</summary>
    public static IReadOnlyList<string> Categories
        => BuiltIn.Select(g => g.Category).Distinct().ToList();

    /// <summary>内置默认勾选游戏的进程名（规范化 + 去重）。</summary>
    public static ISet<string> DefaultCheckedExesLower()
    {
        // The set uses the default comparer, so names differing only in case stay separate unless
        // NormExe maps them alike; executables repeated across entries collapse into one.
        var set = new HashSet<string>();
        foreach (var g in BuiltIn.Where(g => g.DefaultChecked))
        {
            foreach (var e in g.Exes)
            {
                // Names are stored as NormExe returns them, so anything looked up in this set must
                // be normalized the same way.
                set.Add(NetbarPolicy.NormExe(e));
            }
        }
        // A new set is built on every call, so a caller can change it without touching the
        // catalog.
        return set;
    }

    /// <summary>内置游戏进程字典。</summary>
    public static readonly IReadOnlyList<NetbarGame> BuiltIn = new List<NetbarGame>
    {
        // ==================== FPS 射击（默认勾选） ====================
        G("CS2 / CSGO", "FPS 射击", true, "cs2.exe", "csgo.exe"),
        G("三角洲行动", "FPS 射击", true, "DeltaForceClient-Win64-Shipping.exe"),
        G("无畏契约", "FPS 射击", true, "VALORANT-Win64-Shipping.exe"),
        G("穿越火线", "FPS 射击", true, "crossfire.exe"),
        G("CF 高清竞技大区", "FPS 射击", true, "CFHD-The10thZone.exe"),
        G("逆战", "FPS 射击", true, "TGame.exe"),
        G("绝地求生", "FPS 射击", true, "TslGame.exe", "TslGame_BE.exe"),
        G("彩虹六号", "FPS 射击", true, "RainbowSix.exe", "RainbowSix_Vulkan.exe", "RainbowSix_BE.exe"),
        G("战地 5/6/2042", "FPS 射击", true, "bfv.exe", "bf6.exe", "BF2042.exe"),
        G("暗区突围:无限", "FPS 射击", true, "UAGame.exe", "ABInfinite-Win64-Shipping.exe"),
        // ==================== MOBA ====================
        G("英雄联盟", "MOBA", true, "League of Legends.exe"),
        G("DOTA2", "MOBA", true, "dota2.exe"),
        // ==================== 武侠 / 动作 ====================
        G("永劫无间", "武侠 / 动作", true, "NarakaBladepoint.exe"),
        G("燕云十六声", "武侠 / 动作", true, "yysls.exe", "wwm.exe", "Where Winds Meet.exe"),
        // ==================== 大型 MMO / 体育竞速 ====================
        G("魔兽世界", "大型 MMO", true, "Wow.exe", "WowClassic.exe"),
        G("剑网 3", "大型 MMO", true, "JX3ClientX64.exe"),
        G("极品飞车", "体育竞速", true, "needforspeedunbound.exe", "needforspeedheat.exe", "needforspeedpayback.exe"),
        // ==================== 米哈游 ====================
        G("原神", "米哈游", true, "YuanShen.exe", "GenshinImpact.exe"),
        G("崩坏:星穹铁道", "米哈游", true, "StarRail.exe"),
        G("绝区零", "米哈游", true, "ZenlessZoneZero.exe"),
        G("鸣潮", "米哈游", true, "Client-Win64-Shipping.exe"),
        // ==================== 单机大作 ====================
        G("GTA5", "单机大作", true, "gta5.exe", "gta5_be.exe", "gta5_enhanced.exe", "gta5_enhanced_be.exe"),
        G("荒野大镖客 2", "单机大作", true, "rdr2.exe"),
        G("求生之路 2", "单机大作", true, "left4dead2.exe"),
        G("森林 / 森林之子", "单机大作", true, "theforest.exe", "sonsoftheforest.exe"),
        G("骑马与砍杀", "单机大作", true, "mb_warband.exe", "bannerlord.exe"),
        G("刺客信条系列", "单机大作", true, "acorigins.exe", "acodyssey.exe", "acvalhalla.exe", "acmirage.exe", "acshadows.exe", "acs.exe", "acu.exe"),
        G("使命召唤系列", "单机大作", true, "cod.exe", "cod23-cod.exe", "cod24-cod.exe", "cod25-cod.exe", "cod26-cod.exe", "sp23-cod.exe", "sp24-cod.exe", "sp25-cod.exe", "sp26-cod.exe"),
        // ==================== 其他 / 补充 ====================
        G("坦克世界 / 战舰世界", "其他 / 补充", true, "WorldOfTanks.exe", "WorldOfWarships.exe"),
        G("Apex 英雄", "其他 / 补充", true, "r5apex.exe", "r5apex_dx12.exe"),
        G("守望先锋 2", "其他 / 补充", true, "Overwatch.exe"),
        G("黑神话:悟空", "其他 / 补充", true, "b1-Win64-Shipping.exe"),
        G("漫威争锋", "其他 / 补充", true, "Marvel-Win64-Shipping.exe"),
        G("逃离塔科夫", "其他 / 补充", true, "EscapeFromTarkov.exe"),
        G("THE FINALS", "其他 / 补充", true, "Discovery.exe"),
        G("解限机", "其他 / 补充", true, "MechaBreak.exe"),
        G("命运方舟", "其他 / 补充", true, "LOSTARK.exe"),
        G("流放之路 1/2", "其他 / 补充", true, "PathOfExile_x64.exe", "PathOfExile.exe", "PathOfExileSteam.exe", "PathOfExile_x64Steam.exe", "PathOfExile_KG.exe"),
        // ==================== 低负载（默认不勾） ====================
        G("地下城与勇士", "低负载(默认不勾)", false, "DNF.exe", "DFO.exe"),
        G("梦幻西游", "低负载(默认不勾)", false, "my.exe"),
        G("大话西游 2", "低负载(默认不勾)", false, "xy2.exe"),
        G("QQ 飞车", "低负载(默认不勾)", false, "GameApp.exe"),
        G("炉石传说", "低负载(默认不勾)", false, "Hearthstone.exe"),
    };
}
