/*
 * Lays out a title as the first child and a dot as the second, placing the dot right after the
 * title's actual width and centering it vertically on the title's first line. The measure pass
 * reserves the dot's width before measuring the title. Children after the second get zero size.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LanviTia;

public sealed class TitleDotPanel : Panel
{
    /// <summary>
    /// Space between title and dot; it is added to the dot's width in both passes.
    /// </summary>
    private const double Gap = 0;

    /// <summary>标题占去圆点宽度与间距后的剩余宽度，圆点紧随标题之后。</summary>
    protected override Size MeasureOverride(Size available)
    {
        // 第三及之后的子元素按 0 尺寸测量，不占位置。
        if (base.InternalChildren.Count < 2)
        {
            // With fewer than two children, each child gets the full space, and the panel reports
            // the single child's size or zero.
            foreach (UIElement child in base.InternalChildren)
                child.Measure(available);
            return base.InternalChildren.Count == 1
                ? base.InternalChildren[0].DesiredSize
                : default;
        }

        var title = base.InternalChildren[0];
        var dot = base.InternalChildren[1];
        // Measured unconstrained so its full width can be held back from the title.
        dot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double gap = Gap;
        double gw = dot.DesiredSize.Width + gap;
        // e.g. a width of 200 with a 12-wide dot leaves 188 for the title; an infinite width stays
        // infinite.
        var titleWidth = double.IsInfinity(available.Width)
            ? double.PositiveInfinity
            : Math.Max(0, available.Width - gw);
        title.Measure(new Size(titleWidth, available.Height));
        for (int i = 2; i < base.InternalChildren.Count; i++)
            base.InternalChildren[i].Measure(new Size(0, 0));
        return new Size(
            title.DesiredSize.Width + gw,
            Math.Max(title.DesiredSize.Height, dot.DesiredSize.Height));
    }

    /// <summary>
    /// 圆点纵向居中于标题第一行：TextBlock 取 LineHeight（未设时为字号 × 字体行距），
    /// 其他元素取其期望高度；不超过可用高度。
    /// </summary>
    protected override Size ArrangeOverride(Size final)
    {
        if (base.InternalChildren.Count < 2)
        {
            foreach (UIElement child in base.InternalChildren)
                child.Arrange(new Rect(final));
            return final;
        }

        var title = base.InternalChildren[0];
        var dot = base.InternalChildren[1];
        double gap = Gap;
        double gw = dot.DesiredSize.Width + gap;
        // Using the title's desired width keeps the dot next to a short title instead of at the
        // far edge.
        var titleWidth = Math.Min(title.DesiredSize.Width, Math.Max(0, final.Width - gw));
        title.Arrange(new Rect(0, 0, titleWidth, final.Height));
        double h = Math.Min(final.Height, Math.Max(dot.DesiredSize.Height, FirstLineHeight(title)));
        // e.g. a LineHeight of 20 with a 10-high dot gives h of 20 and y of 5.
        double y = Math.Max(0, (h - dot.DesiredSize.Height) / 2);
        dot.Arrange(new Rect(titleWidth + gap, y, dot.DesiredSize.Width, dot.DesiredSize.Height));
        for (int i = 2; i < base.InternalChildren.Count; i++)
            base.InternalChildren[i].Arrange(new Rect(0, 0, 0, 0));
        return final;
    }

    private static double FirstLineHeight(UIElement title)
    {
        if (title is TextBlock textBlock)
        {
            double lh = textBlock.LineHeight;
            if (!double.IsNaN(lh) && lh > 0)
                return lh;
            return textBlock.FontSize * textBlock.FontFamily.LineSpacing;
        }
        return title.DesiredSize.Height;
    }
}
