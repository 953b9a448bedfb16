using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Brivebex.UI.Controls;

/// Text rendered as one geometry and drawn with a stroke only, so the
/// stroke thickness sets how heavy the outline is.
public sealed class OutlineText : Control
{
    private readonly string _text;
    private readonly double _size;
    private readonly Pen _pen;
    private Geometry _geo;
    private Rect _bounds;

    public OutlineText(string text, double size, IBrush stroke, double thickness)
    {
        _text   = text;
        _size   = size;
        _pen    = new Pen(stroke, thickness, lineJoin: PenLineJoin.Round);
        IsHitTestVisible = false;
    }

    private void Build()
    {
        // Geometry is built once and reused by measure and render; the text, size and pen never
        // change after construction.
        if (_geo != null) return;
        var ft = new FormattedText(_text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(TextElement.GetFontFamily(this), weight: FontWeight.ExtraBold),
            _size, Brushes.White);
        // Set in by half the stroke, so the stroke's outer half stays inside on the left and top too.
        _geo    = ft.BuildGeometry(new Point(_pen.Thickness / 2, _pen.Thickness / 2));
        // Empty text can yield no geometry, leaving zero bounds.
        _bounds = _geo?.Bounds ?? default;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        Build();
        // The geometry already sits half a stroke in; the other half hangs off the right and bottom.
        return new Size(_bounds.Right + _pen.Thickness / 2,     // advance + half the stroke hanging off the right
                        _bounds.Bottom + _pen.Thickness / 2);
    }

    public override void Render(DrawingContext context)
    {
        Build();
        // Only the stroke is drawn, so the glyph interiors stay transparent.
        if (_geo != null) context.DrawGeometry(null, _pen, _geo);
    }
}
