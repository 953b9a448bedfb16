/*
 * Lays out three children in a row: the first is pinned to the left edge and the third to the
 * right edge. The second is centred in the full width but clamped between them, with Gap on each
 * side. Measuring gives the side children unlimited width, and the middle child gets only the
 * width that remains. Arranging centres each child vertically.
 */
namespace Brivebex.UI.Controls;

using Avalonia;
using Avalonia.Controls;

/// <summary>
/// Трёхколоночная раскладка для AppBar.
/// Колонки:
///   0 — левый блок (обычно заголовок+описание), измеряется как обычно
///   1 — центральный блок, растягивается во всё оставшееся пространство
///   2 — правый блок, измеряется как обычно
/// Гарантирует, что левый блок не перекрывается центральным.
/// </summary>
public sealed class HeaderPanel : Panel
{
    public double Gap { get; set; } = 20;

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count < 3) return default;

        var open = new Size(double.PositiveInfinity, availableSize.Height);
        Children[0].Measure(open);
        Children[2].Measure(open);

        // If the width is unbounded, the panel falls back to 1440 and reports that width.
        var W = double.IsInfinity(availableSize.Width) ? 1440.0 : availableSize.Width;
        // Example: W 1000, left 200, right 150, Gap 20 leaves 610 for the middle.
        var maxCenter = Math.Max(0, W - Children[0].DesiredSize.Width - Children[2].DesiredSize.Width - 2 * Gap);
        Children[1].Measure(new Size(maxCenter, availableSize.Height));

        var H = Math.Max(Children[0].DesiredSize.Height,
            Math.Max(Children[1].DesiredSize.Height, Children[2].DesiredSize.Height));

        return new Size(W, double.IsInfinity(availableSize.Height) ? H : Math.Max(H, 0));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count < 3) return finalSize;

        var left   = Children[0];
        var center = Children[1];
        var right  = Children[2];

        var lw = left.DesiredSize.Width;
        var rw = right.DesiredSize.Width;

        left.Arrange(new Rect(0, CenterY(left, finalSize), lw, left.DesiredSize.Height));
        right.Arrange(new Rect(finalSize.Width - rw, CenterY(right, finalSize), rw, right.DesiredSize.Height));

        var maxCd = Math.Max(0, finalSize.Width - lw - rw - 2 * Gap);
        var cw = Math.Min(center.DesiredSize.Width, maxCd);
        var cx = (finalSize.Width - cw) / 2;
        // Example: width 1000, lw 300, rw 100, cw 400 gives cx 300, which is raised to 320. The
        // upper clamp is 480, so cx stays 320.
        cx = Math.Max(cx, lw + Gap);
        // The inner Max lets the left bound win when space is short.
        cx = Math.Min(cx, Math.Max(lw + Gap, finalSize.Width - rw - Gap - cw));

        center.Arrange(new Rect(cx, CenterY(center, finalSize), cw, center.DesiredSize.Height));

        return finalSize;
    }

    private static double CenterY(Control c, Size f) => Math.Max(0.0, (f.Height - c.DesiredSize.Height) / 2.0);
}
