/*
 * Gives display labels and search matching for the games that the netbar feature avoids, and
 * localizes the category headings. Built-in games are looked up by their Chinese name, which is
 * the key of one static table. DisplayName and Matches both use that table. Custom games bypass it
 * and show their own name. Chinese UI text is used directly, and any other language passes the
 * English text through ClientI18n.Tr.
 */
namespace LanviTia;

/// <summary>网吧避让游戏的显示标签。</summary>
internal static class NetbarAvoidLabels
{
    /// <summary>
    /// Short is always part of a labelled display name; English is only shown after ClientI18n.Tr,
    /// and Chinese only when the current language is "zh".
    /// </summary>
    private sealed record Label(string Short, string English, string Chinese);

    private static Label N(string shortName, string english, string chinese) => new(shortName, english, chinese);

    /// <summary>
    /// Keyed by the Chinese text with ordinal comparison, so game.Name must match it exactly,
    /// spaces included; a repeated Chinese entry would make ToDictionary throw when the type is
    /// first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Label> Names = new[]
    {
        N("CS2 / CSGO","Counter-Strike 2 / Global Offensive","CS2 / CSGO"),
        N("DF","Delta Force","三角洲行动"),
        N("VALORANT","Valorant","无畏契约"),
        N("CF","CrossFire","穿越火线"),
        N("CFHD","CrossFire HD","CF 高清竞技大区"),
        N("NZ","Nizhan","逆战"),
        N("PUBG","PUBG: Battlegrounds","绝地求生"),
        N("R6","Rainbow Six Siege","彩虹六号"),
        N("BF","Battlefield 5 / 6 / 2042","战地 5/6/2042"),
        N("ABI","Arena Breakout: Infinite","暗区突围:无限"),
        N("LOL","League of Legends","英雄联盟"),
        N("DOTA2","Dota 2","DOTA2"),
        N("NARAKA","Naraka: Bladepoint","永劫无间"),
        N("WWM","Where Winds Meet","燕云十六声"),
        N("WOW","World of Warcraft","魔兽世界"),
        N("JX3","JX3 Online","剑网 3"),
        N("NFS","Need for Speed","极品飞车"),
        N("GI","Genshin Impact","原神"),
        N("HSR","Honkai: Star Rail","崩坏:星穹铁道"),
        N("ZZZ","Zenless Zone Zero","绝区零"),
        N("WuWa","Wuthering Waves","鸣潮"),
        N("GTA5","Grand Theft Auto V","GTA5"),
        N("RDR2","Red Dead Redemption 2","荒野大镖客 2"),
        N("L4D2","Left 4 Dead 2","求生之路 2"),
        N("TF / SOTF","The Forest / Sons of the Forest","森林 / 森林之子"),
        N("M&B","Mount & Blade","骑马与砍杀"),
        N("AC","Assassin's Creed series","刺客信条系列"),
        N("COD","Call of Duty series","使命召唤系列"),
        N("WOT / WOWS","World of Tanks / World of Warships","坦克世界 / 战舰世界"),
        N("APEX","Apex Legends","Apex 英雄"),
        N("OW2","Overwatch 2","守望先锋 2"),
        N("BMW","Black Myth: Wukong","黑神话:悟空"),
        N("MR","Marvel Rivals","漫威争锋"),
        N("EFT","Escape from Tarkov","逃离塔科夫"),
        N("THE FINALS","The Finals","THE FINALS"),
        N("MB","Mecha Break","解限机"),
        N("LA","Lost Ark","命运方舟"),
        N("POE","Path of Exile 1 / 2","流放之路 1/2"),
        N("DNF","Dungeon & Fighter","地下城与勇士"),
        N("FWJ","Fantasy Westward Journey","梦幻西游"),
        N("XY2","Westward Journey Online II","大话西游 2"),
        N("QQ Speed","QQ Speed","QQ 飞车"),
        N("HS","Hearthstone","炉石传说"),
    }.ToDictionary(n => n.Chinese, StringComparer.Ordinal);

    /// <summary>
    /// This is an exact ordinal key lookup, so a name that differs only in spacing or width from
    /// the table has no label.
    /// </summary>
    internal static bool HasLabel(NetbarGame game) => Names.ContainsKey(game.Name);

    internal static string DisplayName(NetbarGame game)
    {
        // Whitespace is dropped before comparing, so a label whose short form equals its
        // translation shows only once: "THE FINALS" against English "The Finals" ignores case and
        // gives "THE FINALS", while "APEX" against "Apex Legends" gives "APEX/Apex Legends" when
        // Tr returns the text unchanged.
        static string Fold(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

        // Custom entries are shown exactly as the user named them, without the table or the exe
        // list.
        if (game.Custom) return game.Name;
        // A built-in name missing from the table falls back to its executables, e.g.
        // ["a.exe","b.exe"] gives "a.exe / b.exe", and no executables give an empty string.
        if (!Names.TryGetValue(game.Name, out var label)) return string.Join(" / ", game.Exes);

        var translated = ClientI18n.Current == "zh" ? label.Chinese : ClientI18n.Tr(label.English);
        return Fold(label.Short).Equals(Fold(translated), StringComparison.OrdinalIgnoreCase)
            ? label.Short
            : $"{label.Short}/{translated}";
    }

    internal static bool Matches(NetbarGame game, string query)
    {
        // An empty or blank query keeps every game visible in the list.
        if (string.IsNullOrWhiteSpace(query)) return true;
        query = query.Trim();
        // The raw name, the localized display name and each executable name are each tried
        // case-insensitively against the trimmed query.
        if (game.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || DisplayName(game).Contains(query, StringComparison.OrdinalIgnoreCase)
            || game.Exes.Any(e => e.Contains(query, StringComparison.OrdinalIgnoreCase))) return true;
        // The English and short labels still match when the UI does not show them; e.g. "League"
        // finds 英雄联盟 in a Chinese UI where the display is "LOL/英雄联盟".
        return Names.TryGetValue(game.Name, out var label)
            && (label.English.Contains(query, StringComparison.OrdinalIgnoreCase)
                || label.Short.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private static string Pick(string english, string chinese) => ClientI18n.Current == "zh" ? chinese : ClientI18n.Tr(english);

    /// <summary>分类标题保留资源中的原文作为语言无关识别键。</summary>
    internal static string Category(string original) => original switch
    {
        "FPS 射击" => Pick("FPS / Shooters", "FPS 射击"),
        "MOBA" => "MOBA",
        "武侠 / 动作" => Pick("Martial arts / Action", "武侠 / 动作"),
        "大型 MMO" => Pick("MMO games", "大型 MMO"),
        "体育竞速" => Pick("Sports / Racing", "体育竞速"),
        "米哈游" => Pick("HoYoverse and similar games", "米哈游及同类游戏"),
        "单机大作" => Pick("Single-player games", "单机大作"),
        "其他 / 补充" => Pick("Other games", "其他 / 补充"),
        "低负载(默认不勾)" => Pick("Lightweight games (unchecked by default)", "低负载（默认不勾）"),
        _ => original,
    };
}
