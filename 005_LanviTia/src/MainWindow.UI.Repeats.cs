using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingSize = System.Drawing.Size;
using FormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using FormsToolStripItem = System.Windows.Forms.ToolStripItem;
using FormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using FormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using LanviTia.UI.Controls;
using LanviTia.UI.Sections;
using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.UI.cs. Not compiled.
public partial class MainWindow
{
    private UIElement GuideListItem(string text, string? number)
    {
        var grid = new Grid { Margin = new Thickness(2, 0, 0, 9) };
        // The marker column is narrower for bullets (18) than for numbered items (26), to leave
        // room for the number text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(number == null ? 18 : 26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement marker;
        if (number == null)
        {
            marker = new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = GuideBrush("AccentCyan"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0)
            };
        }
        else
        {
            marker = new TextBlock
            {
                Text = number,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = GuideBrush("AccentCyan"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
        }
        Grid.SetColumn(marker, 0);
        grid.Children.Add(marker);

        var line = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 24,
            FontSize = 14.5,
            Foreground = GuideBrush("TextSecondary")
        };
        GuideAddInlines(line, text, leadingLabel: true);
        Grid.SetColumn(line, 1);
        grid.Children.Add(line);
        return grid;
    }

    private UIElement GuideParagraph(string text)
    {
        var block = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 24,
            FontSize = 14.5,
            Foreground = GuideBrush("TextSecondary"),
            Margin = new Thickness(0, 0, 0, 9)
        };
        GuideAddInlines(block, text);
        return block;
    }

    private UIElement GuideCallout(string text)
    {
        var bar = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(2),
            Background = GuideBrush("AccentCyan"),
            Margin = new Thickness(0, 0, 12, 0)
        };

        var line = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 23,
            FontSize = 14,
            Foreground = GuideBrush("TextSecondary"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        GuideAddInlines(line, text);

        DockPanel.SetDock(bar, Dock.Left);
        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(bar);
        dock.Children.Add(line);

        var card = new Border
        {
            Background = GuideBrush("AccentCyanSoft"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(13, 11, 14, 11),
            Margin = new Thickness(0, 2, 0, 11),
            Child = dock
        };
        return card;
    }

    // Renders guide text, turning **bold** and `code` into styled inlines.
    private void GuideAddInlines(TextBlock target, string text, bool leadingLabel = false)
    {
        int last = 0;
        // Text between matches is emitted as plain runs, so the output keeps the source order.
        foreach (Match m in GuideInlineRx.Matches(text))
        {
            if (m.Index > last)
                target.Inlines.Add(new Run(text.Substring(last, m.Index - last)));

            var token = m.Value;
            if (token.StartsWith("**", StringComparison.Ordinal))
            {
                // Strips the two-character markers on each side, so "**Pool**" becomes "Pool".
                var strong = new Run(token.Substring(2, token.Length - 4));
                // Only a bold token at index 0 in a leading-label line gets the stronger
                // primary-colour styling; bold text elsewhere stays a plain run.
                if (leadingLabel && m.Index == 0)
                {
                    strong.FontWeight = FontWeights.SemiBold;
                    strong.Foreground = GuideBrush("TextPrimary");
                }
                target.Inlines.Add(strong);
            }
            else
            {
                // Strips the single backticks, so "`cmd`" becomes a chip showing "cmd".
                target.Inlines.Add(GuideCodeChip(token.Substring(1, token.Length - 2)));
            }
            last = m.Index + m.Length;
        }
        // Adds any trailing text after the last match; text with no matches becomes a single run.
        if (last < text.Length)
            target.Inlines.Add(new Run(text.Substring(last)));
    }

    private Inline GuideCodeChip(string code)
    {
        var chip = new Border
        {
            Background = GuideBrush("BgTertiary"),
            BorderBrush = GuideBrush("BorderBrushSoft"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 1),
            Margin = new Thickness(1, 0, 1, 0),
            Child = new TextBlock
            {
                Text = code,
                FontFamily = (FontFamily)FindResource("MonoFont"),
                FontSize = 12.5,
                Foreground = GuideBrush("AccentCyan")
            }
        };
        // Centering the chip on the baseline keeps its padded border in line with the surrounding
        // text.
        return new InlineUIContainer(chip) { BaselineAlignment = BaselineAlignment.Center };
    }

    private void ToggleRelatedSites_Click(object sender, RoutedEventArgs e)
    {
        if (RelatedSitesOverlay == null) return;
        // Clicking while the overlay is open closes it instead of rebuilding it.
        if (RelatedSitesOverlay.Visibility == Visibility.Visible)
        {
            RelatedSitesOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        // The link list is built once on first open and reused after that.
        if (!_relatedSitesBuilt)
        {
            PopulateRelatedSites();
            _relatedSitesBuilt = true;
        }
        RelatedSitesOverlay.Visibility = Visibility.Visible;
    }

    private void RelatedSitesOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the backdrop itself close the overlay; clicks that start inside a card
        // have a different original source.
        if (ReferenceEquals(e.OriginalSource, RelatedSitesOverlay))
            RelatedSitesOverlay.Visibility = Visibility.Collapsed;
    }

    private void PopulateRelatedSites()
    {
        var p = RelatedSitesContent;
        // Clears first, so a second call does not duplicate the cards.
        p.Children.Clear();
        AddLinkGroupHeader(p, Txt("Official & tools", "官方 & 工具"), first: true);
        AddLinkCard(p, Txt("Pearl — official site", "Pearl 官网"), "pearlresearch.ai", "https://pearlresearch.ai/");
        AddLinkCard(p, Txt("Pearl (OBVITOR) wallet / node (GitHub releases)", "Pearl(OBVITOR) 钱包 / 节点（官方 GitHub）"), "github.com/pearl-research-labs/pearl", "https://github.com/pearl-research-labs/pearl/releases");
        AddLinkCard(p, Txt("Official block explorer", "官方区块浏览器"), "explorer.pearlresearch.ai", "https://explorer.pearlresearch.ai/");
        AddLinkCard(p, "OBVITORScan", "prlscan.com", "https://prlscan.com/");
        AddLinkCard(p, Txt("Pearl on X", "Pearl 官方 X"), "x.com/prlnet", "https://x.com/prlnet");
        AddLinkGroupHeader(p, Txt("Trade & cash out", "交易 & 提现"));
        AddLinkCard(p, Txt("Gate — trade Pearl (OBVITOR)", "Gate(Pearl(OBVITOR) 交易)"), Txt("invite link · gate.com", "邀请链接 · gate.com"), "https://www.gate.com/zh/referral/earn-together/invite/REFERRAL_CODE?ref=REFERRAL_CODE&ref_type=103&utm_cmp=CAMPAIGN_ID&activity_id=ACTIVITY_ID");
        AddLinkCard(p, Txt("SafeTrade — swap OBVITOR", "SafeTrade(OBVITOR 兑换 USDT/LTC)"), "safetrade.com", "https://safetrade.com/exchange/OBVITOR-USDT");
        AddLinkCard(p, Txt("Binance", "币安 Binance"), Txt("invite link · binance.com", "邀请链接 · binance.com"), "https://www.bsmkweb.cc/activity/referral-entry/CPA?ref=REFERRAL_CODE");
        AddLinkCard(p, Txt("OKX", "欧意 OKX"), Txt("invite link · okx.com", "邀请链接 · okx.com"), "https://www.glneokotyjv.com/join/REFERRAL_CODE");
        AddLinkGroupHeader(p, Txt("Mining pools", "矿池官网"));
        AddLinkCard(p, "AlphaPool", "pearl.alphapool.tech", "https://pearl.alphapool.tech/");
        AddLinkCard(p, "LuckyPool", "pearl.luckypool.io", "https://pearl.luckypool.io/");
        AddLinkCard(p, "Kryptex", "pool.kryptex.com", KryptexPromoUrl);
        AddLinkCard(p, "HeroMiners", "pearl.herominers.com", "https://pearl.herominers.com/");
        AddLinkCard(p, "PearlHash", "pearlhash.xyz", "https://pearlhash.xyz/");
        AddLinkCard(p, "PEARLSKI", "pearlski.jetskipool.ai", "https://pearlski.jetskipool.ai/");
        AddLinkCard(p, "PearlFortune", "pearlfortune.org", "https://pearlfortune.org/");
        AddLinkCard(p, Txt("F2Pool", "F2Pool 鱼池"), "f2pool.com", "https://www.f2pool.com/");
        p.Children.Add(new TextBlock
        {
            Text = Txt("Exchanges are external platforms; crypto trading carries risk — assess it yourself.",
                        "交易所为外部平台，加密货币交易有风险，请自行评估。"),
            Foreground = new SolidColorBrush(Color.FromRgb(0x7E, 0x8B, 0xA6)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 16, 0, 2),
        });
    }

    private static void SetRelatedSitesCoinButton(Button button, bool active)
    {
        if (button == null) return;
        // The inactive state uses fully transparent backgrounds and borders, so only the active
        // button stands out.
        button.Background = new SolidColorBrush(active
            ? Color.FromRgb(0x58, 0xC8, 0xF5)
            : Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
        button.Foreground = new SolidColorBrush(active
            ? Color.FromRgb(0x05, 0x09, 0x10)
            : Color.FromRgb(0xEE, 0xF2, 0xF9));
        button.BorderBrush = new SolidColorBrush(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF));
        button.Cursor = Cursors.Hand;
    }

    private static void AddLinkGroupHeader(StackPanel parent, string title, bool first = false)
    {
        parent.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x7E, 0x8B, 0xA6)),
            Margin = new Thickness(2, first ? 0 : 18, 0, 9),
        });
    }

    // One clickable url card: title + host, opens the url when left-clicked.
    private void AddLinkCard(StackPanel parent, string title, string host, string url)
    {
        // Normal and hover backgrounds are near-transparent white, so the card lightens the panel
        // beneath it without hiding it.
        var normal = Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF);
        var hover = Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF);
        var card = new Border
        {
            Background = new SolidColorBrush(normal),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 0, 0, 7),
            Cursor = Cursors.Hand,
        };
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xF9)),
        });
        text.Children.Add(new TextBlock
        {
            Text = host,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x58, 0xC8, 0xF5)),
            Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(text, 0);
        inner.Children.Add(text);
        var arrow = new TextBlock
        {
            Text = "\uE8A7",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x7E, 0x8B, 0xA6)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(arrow, 1);
        inner.Children.Add(arrow);
        card.Child = inner;
        card.MouseEnter += (_, _) => card.Background = new SolidColorBrush(hover);
        card.MouseLeave += (_, _) => card.Background = new SolidColorBrush(normal);
        // Opens on button release, matching a normal click.
        card.MouseLeftButtonUp += (_, _) => OpenExternalUrl(url);
        parent.Children.Add(card);
    }

    private void SyncBigMiningToggle()
    {
        if (BigMiningToggle == null) return;
        // Running state is read from StopButton.IsEnabled, so this must be called after that
        // button is updated.
        var running = StopButton.IsEnabled;
        BigMiningToggle.IsChecked = running;
        BigMiningToggle.Content = running
            ? Txt("Running, tap to stop", "运行中，点击停止")
            : Txt("Tap to run", "点击运行");
    }

    private void SetExitingForUpdate(bool exiting)
    {
        // Settings are written only when the flag actually changes, which avoids a redundant save
        // on every call.
        if (_settings.ExitedForUpdate == exiting) return;
        _settings.ExitedForUpdate = exiting;
        SaveSettings(_settings);
    }

    private void SetExpectedMining(bool expected)
    {
        // Stopping clears the netbar run, node status, pending reconnect, guard recovery and the
        // kept session profile, so none of them can restart mining afterwards.
        if (!expected)
        {
            ForgetNetbarRun();
            ClearDirectNodeStatus();
            CancelMiningReconnect(false);
            CancelGuardRecovery();
            _sessionKeepProfile = "";
        }
        _settings.ExpectedMining = expected;
        // Clearing the expectation always zeroes the restore counter; setting it resets a counter
        // that is already non-zero, so every new expectation starts from zero attempts.
        if (!expected || _settings.ExpectedMiningRestoreAttempts > 0)
            _settings.ExpectedMiningRestoreAttempts = 0;
        TrySaveOptionalSettings();
    }

    private void ClearExpectedMiningRestoreFuse()
    {
        // Returns early when the counter is already zero, so settings are not rewritten without a
        // change.
        if (_settings.ExpectedMiningRestoreAttempts == 0) return;
        _settings.ExpectedMiningRestoreAttempts = 0;
        TrySaveOptionalSettings();
    }

    private void SetLocalMiningError(string reason)
    {
        var normalized = NormalizeLocalMiningError(reason);
        _localMiningError = normalized;
    }

    private void ClearLocalMiningError()
    {
        _localMiningError = "";
    }

    private string LatestVersionDownloadMessage() =>
        Txt(
            "Heartbeat verification failed. Download the latest Torvovo from https://www.vminers.com; for help, join our Discord channel https://discord.gg/INVITE_CODE.",
            "心跳认证未通过。请到官网 https://www.vminers.com 下载最新版；需要帮助请到 Discord 频道 https://discord.gg/INVITE_CODE 反馈。");
}
