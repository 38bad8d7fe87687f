/*
 * Turns the bilingual netbar guide text into styled WPF blocks, builds a related-sites overlay of
 * link cards, and updates a few mining-state settings. The guide is markdown-like text that
 * RenderGuideMarkdown reads line by line. Each line goes to one Guide* builder, and all builders
 * take theme brushes from GuideBrush and send inline bold and code markup through GuideAddInlines.
 * The overlay content is built on its first opening and after that is only shown or hidden. The
 * last methods change persisted flags such as expected mining, the restore attempt count and the
 * update-exit marker, and keep a session-only local error string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace LanviTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Txt receives an English and a Chinese version and returns one of them. The guide only
        /// uses forms that RenderGuideMarkdown understands: "## " and "### " headings, numbered
        /// steps split by GuideOrderedRx, "- " bullets, "&gt; " notes and inline **bold**. The CRLF
        /// pair appended before the avoid-list text adds a blank line, so any note still open at
        /// the end of the guide is flushed before that text starts.
        /// </summary>
        private string BuildNetbarGuideText()
            => Txt(
@"## Netbar Mode

Set up one PC, copy it to the master image, then update the master image manually. Three steps.

### Step 1: set up one PC

1. Netbar mode turns off automatic client updates. Turning Netbar mode off does not turn automatic updates back on.

2. Turn on Netbar mode and pick a mode (see Four modes below).

3. Register and sign in to Fleet (top right). Sign in once on the master PC and every cloned PC is listed under your account: see the whole cafe and start / stop it from your phone. Manual mode is woken from Fleet, so signing in is required.

4. Check that this PC mines and yields correctly.

> Run Torvovo as administrator if you want it to control power or overclocking.

### Step 2: copy to the master image

Copy the whole Torvovo folder to the master (or shared) image. Other PCs start from it with identical settings.

Worker name: a fixed prefix plus a random suffix, using only English letters, digits and - (pools reject Chinese and other symbols).

### Step 3: update the master image manually

Automatic updates are unavailable while Netbar mode is enabled. Update the client version in the master disk image manually; alternatively, find the master disk's fixed worker name in the fleet console and click Manual update.

### Four modes

- **Avoid (recommended)**: Checks the entire PC for processes on the avoid list, including those running in the background. Mining resumes after those processes have closed and the PC has been clear for 1 minute.

- **Sensitive**: Yields on keyboard or mouse activity, a running process on the avoid list, or two consecutive checks with another app above 20% GPU 3D usage. Mining resumes after 2 minutes with no triggers and an idle GPU. You can edit the avoid list in Sensitive mode. Both modes ignore exited processes and leftover processes with 30 seconds of zero CPU and GPU activity and no responsive window.

- **Full power**: always mines and never yields. For rigs no one uses. It mines from boot until shutdown or a manual stop.

- **Manual (fleet-woken)**: boots hidden and does not mine until woken from Fleet, or started locally via the hotkey. Once mining it does not yield to games. For cafes that start and stop everything on a schedule.

> Avoid mode: when the cafe installs a new game, add it to the list, or it will not trigger yielding.

### Power and overclocking

Set power, fans, core and memory offsets, and clock locks on the OC page. When yielding, Torvovo restores the hardware defaults for any settings it attempted to apply, even if OC is now off. Settings Torvovo did not touch are left alone. If restoration fails, the warning and recovery record are retained without blocking ordinary mining; only conflicting writes to the same GPU have to wait. You can save new settings while mining is paused. Saved values are kept, and applicable settings are reapplied when mining resumes.

### FAQ

- **A game stutters**: it is probably not on the avoid list; add it.

- **Never mines**: a background app (chat, management tools) is on the avoid list; remove it.

- **Manual mode does not mine at boot**: expected; it waits for a Fleet wake. To mine locally, open it with the hotkey and click Start.

- **Antivirus deletes files**: System Settings, One-click allow Torvovo. With 360 / Huorong, also allowlist the folder there.

- **Window disappeared**: bring it back with the hotkey, or open it from the tray icon."
,
@"## 网吧模式

一台机器设置好，复制到母盘，再手动维护母盘版本。三步完成。

### 第一步：在一台机器上设置好

1. 网吧模式会关闭客户端自动更新。退出网吧模式后，不会自动重新开启自动更新。

2. 打开网吧模式，选一种模式（见下面「四种模式」）。

3. 注册并登录群控（右上角）。在母盘机器上登录一次，克隆出去的每台机器都会自动归到你名下，手机上就能看全场算力、远程开停。手动模式靠群控唤醒，必须登录。

4. 确认这台机器能正常挖矿、让位正常。

> 要让 Torvovo 调功耗或超频，请用管理员身份运行。

### 第二步：复制到母盘

把整个 Torvovo 文件夹复制到母盘（或共享盘），其它机器从这里启动，配置完全一样，不用一台台设。

矿工名用「固定前缀 + 随机后缀」，只能用英文字母、数字和 -，中文或其它符号会被矿池拒绝。

### 第三步：手动更新母盘版本

开启网吧模式后，不支持自动更新。请手动更新母盘镜像中的客户端版本；也可以在群控找到母盘对应的固定矿工名，点击手动更新。

### 四种模式

- **规避（推荐）**：全机范围检查规避名单中的进程，即使它们在后台。名单进程退出并连续空闲 1 分钟后才恢复。

- **灵敏**：检测到键鼠活动、规避名单中的进程正在运行、其他程序的显卡 3D 占用连续两次超过 20%，任一条件满足就让位。三项都未触发且显卡空闲满 2 分钟后恢复。可在灵敏模式下编辑规避名单。 规避和灵敏都会忽略已退出的进程。残留进程连续 30 秒没有 CPU 或显卡活动，且无响应窗口时，也不再触发让位。

- **全力**：一直挖，不让位，适合没人用的纯矿机。开机就挖，直到关机或手动停止。

- **手动（群控唤醒）**：开机隐藏、不挖矿，等群控唤醒才开始挖；本机也可以按快捷键呼出界面点开始。开始后不会给游戏让位。适合整场统一按时段开停。

> 规避模式：网吧上新游戏时，记得把它加进名单，否则不会让位。

### 功耗与超频

功耗、风扇、核心和显存偏移及锁频在「OC超频」页设置。让位时，Torvovo 将它尝试设置的项目恢复为硬件默认值，即使此时 OC 开关已关闭。未由 Torvovo 设置的项目不受影响。恢复失败会保留告警和记录，不阻止普通挖矿；只有同一张卡上可能冲突的写入才会暂缓。让位期间可以保存新设置。保存的参数会保留，恢复挖矿时重新应用符合当前设置的参数。

### 常见问题

- **客人玩游戏卡**：这个游戏多半不在规避名单里，加进去即可。

- **一直不挖**：规避名单里混进了常驻后台的程序（聊天、管理软件等），把它删掉。

- **手动模式开机不挖**：正常，手动模式就是等群控唤醒；要本机挖，按快捷键呼出界面点开始。

- **杀毒软件删文件**：去「系统设置 → 一键放行 Torvovo」；用 360 / 火绒的，还要在那边把文件夹加进白名单。

- **窗口找不到了**：按设置的快捷键呼出；忘了就从托盘图标打开。"
) + "\r\n\r\n" + AvoidListNamesGuideText();

        /// <summary>
        /// Render the curated markdown strings above as native WPF blocks:
        /// subheadings, bulleted and numbered steps, highlighted notes.
        /// </summary>
        private void RenderGuideMarkdown(string markdown, StackPanel host)
        {
            // A null host is ignored, so nothing is cleared or rendered.
            if (host == null)
                return;
            // Existing children are removed first, so a second call replaces the guide instead of
            // appending a copy. Empty or whitespace-only input therefore leaves the host empty.
            host.Children.Clear();
            if (string.IsNullOrWhiteSpace(markdown))
                return;

            // CRLF is replaced before lone CR. If the order were reversed, every "\r\n" would
            // become "\n\n" and add a stray empty line.
            var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Consecutive "> " lines collect here and become one note box, joined with spaces.
            // firstBlock stays true until the first element is added, so the very first heading
            // gets no top margin.
            var callout = new List<string>();
            bool firstBlock = true;
            // Emits the collected note lines as a single callout, then resets the buffer and marks
            // that a block now exists.
            void FlushCallout()
            {
                if (callout.Count == 0)
                    return;
                host.Children.Add(GuideCallout(string.Join(" ", callout)));
                callout.Clear();
                firstBlock = false;
            }

            foreach (var raw in lines)
            {
                // Lines are trimmed, so indentation has no effect. A bare ">" no longer starts
                // with "> " and becomes an ordinary paragraph.
                var line = raw.Trim();
                // A blank line ends any open note. Blank lines themselves add no element.
                if (line.Length == 0)
                {
                    FlushCallout();
                    continue;
                }
                // For example, "> Run Torvovo as administrator..." adds "Run Torvovo as
                // administrator..." to the buffer. The line does not flush, so adjacent quote
                // lines merge into one box.
                if (line.StartsWith("> ", StringComparison.Ordinal))
                {
                    callout.Add(line.Substring(2).Trim());
                    continue;
                }
                // Any other content line closes a pending note first, so the note appears above
                // that line.
                FlushCallout();
                // "### " lines become subheadings. Both "## " and "# " lines become top-level
                // headings.
                if (line.StartsWith("### ", StringComparison.Ordinal))
                {
                    host.Children.Add(GuideSubheading(line.Substring(4).Trim(), firstBlock));
                }
                else if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    host.Children.Add(GuideHeading(line.Substring(3).Trim(), firstBlock));
                }
                else if (line.StartsWith("# ", StringComparison.Ordinal))
                {
                    host.Children.Add(GuideHeading(line.Substring(2).Trim(), firstBlock));
                }
                else
                {
                    // Checks run in this order: numbered step, "- " bullet, a whole-line bold
                    // match (rendered as a subheading), then a plain paragraph. For a numbered
                    // step, group 1 is the number label and group 2 is the text.
                    Match ol;
                    if ((ol = GuideOrderedRx.Match(line)).Success)
                        host.Children.Add(GuideListItem(ol.Groups[2].Value.Trim(), ol.Groups[1].Value));
                    else if (line.StartsWith("- ", StringComparison.Ordinal))
                        host.Children.Add(GuideListItem(line.Substring(2).Trim(), null));
                    else if (GuideBoldLineRx.Match(line) is Match bl && bl.Success)
                        host.Children.Add(GuideSubheading(bl.Groups[1].Value.Trim(), firstBlock));
                    else
                        host.Children.Add(GuideParagraph(line));
                }
                // Set after every content element, including plain paragraphs, so later headings
                // always get their top gap.
                firstBlock = false;
            }
            // Flushes notes that run to the end of the text with no blank line after them.
            FlushCallout();
        }

        /// <summary>
        /// FindResource throws if the key is missing. The resource must be a Brush, or the cast
        /// fails.
        /// </summary>
        private Brush GuideBrush(string key) => (Brush)FindResource(key);

        private UIElement GuideHeading(string text, bool firstBlock)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            // The top margin is 22 unless the heading is the first block in the host.
            stack.Margin = new Thickness(0, firstBlock ? 0 : 22, 0, 10);
            // A 4 by 19 accent bar sits to the left of the heading text and is centred with it.
            stack.Children.Add(new Border
            {
                Width = 4, Height = 19, CornerRadius = new CornerRadius(2),
                Background = GuideBrush("AccentGradient"), Margin = new Thickness(0, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(new TextBlock
            {
                Text = text, FontSize = 16.5, FontWeight = FontWeights.SemiBold,
                Foreground = GuideBrush("AccentGradient"), VerticalAlignment = VerticalAlignment.Center,
            });
            return stack;
        }

        private UIElement GuideSubheading(string text, bool firstBlock)
        {
            // The top margin is 20 unless this is the first block. A 1-pixel rule is drawn 7
            // pixels below the text.
            var stack = new StackPanel { Margin = new Thickness(0, firstBlock ? 0 : 20, 0, 10) };
            stack.Children.Add(new TextBlock { Text = text, FontSize = 15.5, FontWeight = FontWeights.SemiBold, Foreground = GuideBrush("TextPrimary") });
            stack.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 7, 0, 0), Background = GuideBrush("BorderBrushSoft") });
            return stack;
        }

        private UIElement GuideListItem(string text, string number)
        {
            var grid = new Grid { Margin = new Thickness(2, 0, 0, 9) };
            // The first column is 18 wide for a dot bullet and 26 wide when a number label has to
            // fit.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(number == null ? 18 : 26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement bullet;
            if (number == null)
            {
                // The 8-pixel top margin puts the 6-pixel dot's centre at 11. That is close to the
                // middle of the first 24-pixel text line.
                bullet = new Border
                {
                    Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                    Background = GuideBrush("AccentCyan"), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 0, 0),
                };
            }
            else
            {
                bullet = new TextBlock
                {
                    Text = number, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    Foreground = GuideBrush("AccentCyan"), HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                };
            }
            Grid.SetColumn(bullet, 0);
            grid.Children.Add(bullet);

            var body = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, LineHeight = 24, FontSize = 14.5,
                Foreground = GuideBrush("TextSecondary"),
            };
            // leadingLabel lets a bold run at index 0 stand out. For "**Avoid (recommended)**:
            // Checks...", the label becomes semibold in the primary colour and the rest stays
            // secondary.
            GuideAddInlines(body, text, leadingLabel: true);
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
            return grid;
        }

        private UIElement GuideParagraph(string text)
        {
            var body = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, LineHeight = 24, FontSize = 14.5,
                Foreground = GuideBrush("TextSecondary"), Margin = new Thickness(0, 0, 0, 9),
            };
            // Paragraphs do not pass leadingLabel. A **bold** token here loses its asterisks but
            // keeps the paragraph's normal weight and colour.
            GuideAddInlines(body, text);
            return body;
        }

        private UIElement GuideCallout(string text)
        {
            var body = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, LineHeight = 23, FontSize = 14,
                Foreground = GuideBrush("TextSecondary"), VerticalAlignment = VerticalAlignment.Center,
            };
            // Notes use a slightly smaller font and line height (14 and 23) than paragraphs (14.5
            // and 24).
            GuideAddInlines(body, text);

            var bar = new Border
            {
                Width = 3, CornerRadius = new CornerRadius(2),
                Background = GuideBrush("AccentCyan"), Margin = new Thickness(0, 0, 12, 0),
            };
            // The bar is docked left and LastChildFill gives all remaining width to the text.
            DockPanel.SetDock(bar, Dock.Left);

            var dock = new DockPanel { LastChildFill = true };
            dock.Children.Add(bar);
            dock.Children.Add(body);

            return new Border
            {
                Background = GuideBrush("AccentCyanSoft"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(13, 11, 14, 11), Margin = new Thickness(0, 2, 0, 11),
                Child = dock,
            };
        }

        /// <summary>
        /// Text between regex matches becomes plain runs, and each match becomes a styled run or a
        /// code chip. last tracks the end of the previous match, so no text is dropped or
        /// duplicated.
        /// </summary>
        private void GuideAddInlines(TextBlock target, string text, bool leadingLabel = false)
        {
            int last = 0;
            foreach (Match m in GuideInlineRx.Matches(text))
            {
                if (m.Index > last)
                    target.Inlines.Add(new Run(text.Substring(last, m.Index - last)));
                var token = m.Value;
                // The bold branch strips two characters from each side: "**Avoid**" has length 9,
                // and Substring(2, 5) gives "Avoid". This relies on GuideInlineRx matching bold
                // tokens of at least four characters, because a shorter token makes the length
                // negative and Substring throws.
                if (token.StartsWith("**", StringComparison.Ordinal))
                {
                    var bold = new Run(token.Substring(2, token.Length - 4));
                    // Only a bold run at the very start of the text gets the label styling, and
                    // only when leadingLabel is set.
                    if (leadingLabel && m.Index == 0)
                    {
                        bold.FontWeight = FontWeights.SemiBold;
                        bold.Foreground = GuideBrush("TextPrimary");
                    }
                    target.Inlines.Add(bold);
                }
                else
                {
                    // Any match that does not start with "**" is treated as code wrapped in one
                    // delimiter character on each side, so it needs at least two characters.
                    target.Inlines.Add(GuideCodeChip(token.Substring(1, token.Length - 2)));
                }
                last = m.Index + m.Length;
            }
            // Any text after the last match, or the whole string when nothing matched, is added as
            // one plain run.
            if (last < text.Length)
                target.Inlines.Add(new Run(text.Substring(last)));
        }

        private Inline GuideCodeChip(string code)
        {
            var chip = new Border
            {
                Background = GuideBrush("BgTertiary"), BorderBrush = GuideBrush("BorderBrushSoft"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(1, 0, 1, 0),
                Child = new TextBlock
                {
                    Text = code, FontFamily = (FontFamily)FindResource("MonoFont"),
                    FontSize = 12.5, Foreground = GuideBrush("AccentCyan"),
                },
            };
            // Wrapping the bordered TextBlock in an InlineUIContainer lets the chip flow inside
            // the text. Center alignment lines up its middle with the surrounding line.
            var container = new InlineUIContainer(chip);
            container.BaselineAlignment = BaselineAlignment.Center;
            return container;
        }

        private void ToggleRelatedSites_Click(object sender, RoutedEventArgs e)
        {
            if (RelatedSitesOverlay == null)
                return;
            // A second click on the toggle closes an open overlay.
            if (RelatedSitesOverlay.Visibility == Visibility.Visible)
            {
                RelatedSitesOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            // The link list is built only on the first opening. After that the same elements are
            // reused, so text chosen by Txt at that time stays as it was.
            if (!_relatedSitesBuilt)
            {
                PopulateRelatedSites();
                _relatedSitesBuilt = true;
            }
            RelatedSitesOverlay.Visibility = Visibility.Visible;
        }

        private void RelatedSitesOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element clicked. Only a click on the overlay's own
            // backdrop closes it; clicks on cards or content inside it do not.
            if (ReferenceEquals(e.OriginalSource, RelatedSitesOverlay))
                RelatedSitesOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears RelatedSitesContent and then adds three groups in fixed order: official and
        /// tools, trading, and pools. Each group is a header followed by its cards, and a risk
        /// notice comes last.
        /// </summary>
        private void PopulateRelatedSites()
        {
            var stack = RelatedSitesContent;
            stack.Children.Clear();

            // 官方 & 工具
            AddLinkGroupHeader(stack, Txt("Official & tools", "官方 & 工具"), first: true);
            AddLinkCard(stack, Txt("Pearl — official site", "Pearl 官网"),
                "pearlresearch.ai", "https://pearlresearch.ai/");
            AddLinkCard(stack, Txt("Pearl (OBVITOR) wallet / node (GitHub releases)", "Pearl(OBVITOR) 钱包 / 节点（官方 GitHub）"),
                "github.com/pearl-research-labs/pearl", "https://github.com/pearl-research-labs/pearl/releases");
            AddLinkCard(stack, Txt("Official block explorer", "官方区块浏览器"),
                "explorer.pearlresearch.ai", "https://explorer.pearlresearch.ai/");
            AddLinkCard(stack, "OBVITORScan", "prlscan.com", "https://prlscan.com/");
            AddLinkCard(stack, Txt("Pearl on X", "Pearl 官方 X"), "x.com/prlnet", "https://x.com/prlnet");

            // 交易 & 提现
            AddLinkGroupHeader(stack, Txt("Trade & cash out", "交易 & 提现"));
            AddLinkCard(stack, Txt("Gate — trade Pearl (OBVITOR)", "Gate(Pearl(OBVITOR) 交易)"),
                Txt("invite link · gate.com", "邀请链接 · gate.com"),
                "https://www.gate.com/zh/referral/earn-together/invite/REFERRAL_CODE?ref=REFERRAL_CODE&ref_type=103&utm_cmp=CAMPAIGN_ID&activity_id=ACTIVITY_ID");
            AddLinkCard(stack, Txt("SafeTrade — swap OBVITOR", "SafeTrade(OBVITOR 兑换 USDT/LTC)"),
                "safetrade.com", "https://safetrade.com/exchange/OBVITOR-USDT");
            AddLinkCard(stack, Txt("Binance", "币安 Binance"),
                Txt("invite link · binance.com", "邀请链接 · binance.com"),
                "https://www.bsmkweb.cc/activity/referral-entry/CPA?ref=REFERRAL_CODE");
            AddLinkCard(stack, Txt("OKX", "欧意 OKX"),
                Txt("invite link · okx.com", "邀请链接 · okx.com"),
                "https://www.glneokotyjv.com/join/REFERRAL_CODE");

            // 矿池官网
            AddLinkGroupHeader(stack, Txt("Mining pools", "矿池官网"));
            AddLinkCard(stack, "AlphaPool", "pearl.alphapool.tech", "https://pearl.alphapool.tech/");
            AddLinkCard(stack, "LuckyPool", "pearl.luckypool.io", "https://pearl.luckypool.io/");
            // This card's target is a shared constant instead of a literal, while its visible host
            // text stays literal.
            AddLinkCard(stack, "Kryptex", "pool.kryptex.com", KryptexPromoUrl);
            AddLinkCard(stack, "HeroMiners", "pearl.herominers.com", "https://pearl.herominers.com/");
            AddLinkCard(stack, "PearlHash", "pearlhash.xyz", "https://pearlhash.xyz/");
            AddLinkCard(stack, "PearlFortune", "pearlfortune.org", "https://pearlfortune.org/");
            AddLinkCard(stack, Txt("F2Pool", "F2Pool 鱼池"), "f2pool.com", "https://www.f2pool.com/");

            ((Panel)stack).Children.Add(new TextBlock
            {
                Text = Txt(
                    "Exchanges are external platforms; crypto trading carries risk — assess it yourself.",
                    "交易所为外部平台，加密货币交易有风险，请自行评估。"),
                Foreground = new SolidColorBrush(Color.FromRgb(126, 139, 166)),
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 16, 0, 2)
            });
        }

        /// <summary>
        /// A null button is ignored. When active, the button gets a solid accent background and
        /// dark text. When inactive, the background is fully transparent (alpha 0) and the text is
        /// light. The border is transparent in both states.
        /// </summary>
        private static void SetRelatedSitesCoinButton(Button button, bool active)
        {
            if (button == null)
                return;
            button.Background = new SolidColorBrush(active
                ? Color.FromRgb(88, 160, 245)
                : Color.FromArgb(0, 255, 255, 255));
            button.Foreground = new SolidColorBrush(active
                ? Color.FromRgb(5, 9, 16)
                : Color.FromRgb(238, 242, 249));
            button.BorderBrush = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
            button.Cursor = Cursors.Hand;
        }

        private static void AddLinkGroupHeader(StackPanel parent, string title, bool first = false)
        {
            parent.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(126, 139, 166)),
                Margin = new Thickness(2, first ? 0 : 18, 0, 9)
            });
        }

        private void AddLinkCard(StackPanel parent, string title, string host, string url)
        {
            // The normal and hover fills are the same white at alpha 10 and 26, so hovering only
            // brightens the card slightly.
            var normal = Color.FromArgb(10, 255, 255, 255);
            var hover = Color.FromArgb(26, 255, 255, 255);
            var card = new Border
            {
                Background = new SolidColorBrush(normal),
                BorderBrush = new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14, 9, 14, 9),
                Margin = new Thickness(0, 0, 0, 7),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            // The star column holds the title and host and takes all spare width. The auto column
            // keeps the trailing icon at the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            left.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(238, 242, 249))
            });
            left.Children.Add(new TextBlock
            {
                Text = host,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(88, 160, 245)),
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            var arrow = new TextBlock
            {
                Text = "\uE8A7",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(126, 139, 166)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(arrow);

            card.Child = grid;

            // Each event creates a fresh brush. The lambdas capture the two colours, so every card
            // keeps its own hover state.
            card.MouseEnter += (_, __) => card.Background = new SolidColorBrush(hover);
            card.MouseLeave += (_, __) => card.Background = new SolidColorBrush(normal);
            // MouseLeftButtonUp bubbles up from the inner text blocks, so releasing the button
            // anywhere on the card opens the url.
            card.MouseLeftButtonUp += (_, __) => OpenExternalUrl(url);

            parent.Children.Add(card);
        }

        private void SyncBigMiningToggle()
        {
            if (BigMiningToggle == null)
                return;
            // StopButton.IsEnabled is the only signal used for "running". The big toggle's checked
            // state and its label are both derived from it.
            bool running = StopButton.IsEnabled;
            BigMiningToggle.IsChecked = running;
            BigMiningToggle.Content = RuntimeToggleText(CurrentRuntimeFacts(), running);
        }

        private void SetExitingForUpdate(bool exiting)
        {
            // The settings are saved only when the value actually changes, so repeated calls with
            // the same value cause no write.
            if (_settings.ExitedForUpdate == exiting)
                return;
            _settings.ExitedForUpdate = exiting;
            SaveSettings(_settings);
        }

        /// <summary>
        /// Record whether Torvovo is "supposed to be mining". Turning it off also
        /// cancels pending restore, reconnect and recovery work.
        /// </summary>
        private void SetExpectedMining(bool expected)
        {
            // In the control-host UI this returns early, leaving settings and pending work
            // unchanged.
            if (IsControlHostUi)
                return;
            if (!expected)
            {
                // Stopping cancels the restore intent (skipped when _updates is null) and the
                // netbar run record. It also clears node status, stops the reconnect loop without
                // an announcement, stops guard recovery, and empties the session keep profile.
                _updates?.CancelMiningRestoreIntent();
                ForgetNetbarRun();
                ClearDirectNodeStatus();
                CancelMiningReconnect(announce: false);
                CancelGuardRecovery();
                _sessionKeepProfile = "";
            }
            _settings.ExpectedMining = expected;
            // A positive attempt count is reset to zero in both directions, so any explicit change
            // of the flag resets the restore fuse. The settings save is attempted on every call,
            // even when nothing changed.
            if (!expected || _settings.ExpectedMiningRestoreAttempts > 0)
                _settings.ExpectedMiningRestoreAttempts = 0;
            TrySaveOptionalSettings();
        }

        /// <summary>
        /// A successful start proves the mining program launches, so clear a
        /// recorded restore failure. Deliberately not SetExpectedMining: that
        /// path clears the run-flag and cancels the reconnect loop, which must
        /// not happen on a successful launch.
        /// </summary>
        private void ClearExpectedMiningRestoreFuse()
        {
            // Returns early when the count is already zero, so routine successful starts do not
            // rewrite the settings.
            if (_settings.ExpectedMiningRestoreAttempts == 0)
                return;
            _settings.ExpectedMiningRestoreAttempts = 0;
            TrySaveOptionalSettings();
        }

        /// <summary>
        /// Remember the last local client mining startup failure for this session.
        /// It is not persisted.
        /// </summary>
        private void SetLocalMiningError(string reason)
        {
            // The reason is normalised before it is stored, and only the latest value is kept. A
            // new failure overwrites the previous one.
            string cleaned = NormalizeLocalMiningError(reason);
            _localMiningError = cleaned;
        }

        /// <summary>
        /// Resets to an empty string rather than null.
        /// </summary>
        private void ClearLocalMiningError() => _localMiningError = "";

        /// <summary>
        /// Only builds the heartbeat-failure text. Txt picks between the English and Chinese forms,
        /// and the caller decides where to show it.
        /// </summary>
        private string LatestVersionDownloadMessage()
            => Txt("Heartbeat verification failed. Download the latest Torvovo from https://www.client-download.example; for help, join our Discord channel https://discord.gg/INVITE_CODE.",
                "心跳认证未通过。请到官网 https://www.client-download.example 下载最新版；需要帮助请到 Discord 频道 https://discord.gg/INVITE_CODE 反馈。");
    }
}
