/*
 * Draws a named icon by looking up its list of path parts in a static table, parsing each part's
 * path data into geometry on first use and caching it by string, then filling and/or stroking it
 * with the inherited foreground brush. Render scales the 24-unit grid uniformly to the smaller
 * side of the control's bounds and centres it, so pen widths scale along with the shapes. The only
 * state shared between instances is the two static dictionaries, and the parse cache fills in
 * lazily as icons render. An empty or unknown Kind, or a zero-sized control, draws nothing.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Brivebex.UI.Controls;

/// <summary>
/// The player's icons — vector line art with a round stroke on a 24-unit grid.
/// </summary>
/// <remarks>
/// Each icon is a table of SVG path data, so one composite (a line plus a dot, a pill over a check) stays ONE glyph.
/// Parts with <c>Fill = true</c> take the foreground brush as their fill (the speed head, the
/// channel dots); the rest are stroked.
/// </remarks>
public sealed class PlayerIcon : Control
{
    /// <summary>The icon key — e.g. "back10", "guide", "ambi".</summary>
    public static readonly StyledProperty<string> KindProperty =
        AvaloniaProperty.Register<PlayerIcon, string>(nameof(Kind), "");

    /// <summary>
    /// Kind selects the entry in Parts; the default is the empty string, which has no entry, so a
    /// fresh icon renders blank until Kind is set.
    /// </summary>
    public string Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    // one part of a glyph — ONE stroke: a command (or the run of them joined by repeated M points),
    // a stroke width on the 24-unit grid, an opacity
    private readonly record struct Part(string D, bool Fill, bool Stroke, double Width, double Opacity);

    static PlayerIcon()
    {
        // Changing Kind or the foreground invalidates the visual, so Render runs again with the
        // new glyph or brush. Without this line a restyle or key swap would keep showing the old
        // drawing.
        AffectsRender<PlayerIcon>(KindProperty, TextElement.ForegroundProperty);
    }

    /// <summary>
    /// A plain Control has no content to measure, so it gets a fixed 24 x 24 size, which is one
    /// device-independent unit per grid unit.
    /// </summary>
    public PlayerIcon()
    {
        Width = 24;
        Height = 24;
    }

    /// <summary>
    /// Chains to the default constructor and then overwrites its size. A size of 0 is accepted, and
    /// Render then returns before drawing.
    /// </summary>
    public PlayerIcon(string kind, double size = 24) : this()
    {
        Kind = kind;
        Width = size;
        Height = size;
    }

    // the path data is parsed once per process (it never changes) rather than re-parsed every render
    private static readonly Dictionary<string, Geometry> Parsed = new();

    /// <summary>
    /// Keyed by Kind. Each part is drawn in array order, so later parts paint over earlier ones.
    /// Coordinates stay inside the 0 to 24 grid. Most strokes are 2 units wide; the inner strokes
    /// of back10 and fwd10 use 1.55. Some path strings appear under several keys (the arc in back10
    /// and restart, the shared rounded frame in aspect, pip and subs), and the parse cache stores
    /// each of them only once.
    /// </summary>
    private static readonly Dictionary<string, Part[]> Parts = new()
    {
        ["ambi"] = new Part[]
            {new("M 8.6 8 H 15.4 A 1.6 1.6 0 0 1 17 9.6 V 14.4 A 1.6 1.6 0 0 1 15.4 16 H 8.6 A 1.6 1.6 0 0 1 7 14.4 V 9.6 A 1.6 1.6 0 0 1 8.6 8 Z", false, true, 2, 1),
             new("M 2.8 12 h 1.6", false, true, 2, 1), new("M 19.6 12 h 1.6", false, true, 2, 1),
             new("M 12 2.8 v 1.6", false, true, 2, 1), new("M 12 19.6 v 1.6", false, true, 2, 1),
             new("M 5.5 5.5 l 1.1 1.1", false, true, 2, 1), new("M 18.5 5.5 l -1.1 1.1", false, true, 2, 1),
             new("M 5.5 18.5 l 1.1 -1.1", false, true, 2, 1), new("M 18.5 18.5 l -1.1 -1.1", false, true, 2, 1)},
        ["aspect"] = new Part[]
            {new("M 6.4 5 H 17.6 A 3 3 0 0 1 20.6 8 V 16 A 3 3 0 0 1 17.6 19 H 6.4 A 3 3 0 0 1 3.4 16 V 8 A 3 3 0 0 1 6.4 5 Z", false, true, 2, 1),
             new("M 7.4 11.2 V 9 h 2.6", false, true, 2, 1), new("M 16.6 12.8 V 15 H 14", false, true, 2, 1)},
        ["back"] = new Part[] {new("M 14.6 5.2 L 7.8 12 l 6.8 6.8", false, true, 2, 1)},
        ["back10"] = new Part[]
            {new("M 5 12.4 A 7.2 7.2 0 1 0 7.1 7.2", false, true, 2, 1), new("M 4.6 4.4 v 3.3 h 3.3", false, true, 2, 1),
             new("M 9.7 10.7 l 1.15 -0.9 v 5.3", false, true, 1.55, 1), new("M 12.5 12.45 A 1.55 2.65 0 1 0 15.6 12.45 A 1.55 2.65 0 1 0 12.5 12.45 Z", false, true, 1.55, 1)},
        ["channels"] = new Part[]
            {new("M 9.4 7 h 10.2", false, true, 2, 1), new("M 9.4 12 h 10.2", false, true, 2, 1), new("M 9.4 17 h 10.2", false, true, 2, 1),
             new("M 3.6 7 A 1.4 1.4 0 1 0 6.4 7 A 1.4 1.4 0 1 0 3.6 7 Z", true, false, 0, 1),
             new("M 3.6 12 A 1.4 1.4 0 1 0 6.4 12 A 1.4 1.4 0 1 0 3.6 12 Z", true, false, 0, 1),
             new("M 3.6 17 A 1.4 1.4 0 1 0 6.4 17 A 1.4 1.4 0 1 0 3.6 17 Z", true, false, 0, 1)},
        ["check"] = new Part[] {new("M 5.4 12.6 l 4.2 4.2 9 -9.4", false, true, 2, 1)},
        ["chevr"] = new Part[] {new("M 9.4 5.2 l 6.8 6.8 -6.8 6.8", false, true, 2, 1)},
        ["close"] = new Part[] {new("M 6.4 6.4 l 11.2 11.2", false, true, 2, 1), new("M 17.6 6.4 L 6.4 17.6", false, true, 2, 1)},
        ["episodes"] = new Part[]
            {new("M 7.6 4.4 h 8.8", false, true, 2, 1), new("M 5.4 7.4 h 13.2", false, true, 2, 1),
             new("M 6 10.4 H 18 A 2.6 2.6 0 0 1 20.6 13 V 17.2 A 2.6 2.6 0 0 1 18 19.8 H 6 A 2.6 2.6 0 0 1 3.4 17.2 V 13 A 2.6 2.6 0 0 1 6 10.4 Z", false, true, 2, 1)},
        ["fav"] = new Part[] {new("M 12 3.6 l 2.6 5.3 5.8 0.8 -4.2 4.1 1 5.8 L 12 16.9 l -5.2 2.7 1 -5.8 -4.2 -4.1 5.8 -0.8 z", false, true, 2, 1)},
        ["flag"] = new Part[]
            {new("M 5.6 20.6 V 4.4", false, true, 2, 1), new("M 5.6 5 h 11.2 l -2 3.8 2 3.8 H 5.6", false, true, 2, 1)},
        ["full"] = new Part[]
            {new("M 4.4 9 V 6.4 a 2 2 0 0 1 2 -2 H 9", false, true, 2, 1), new("M 15 4.4 h 2.6 a 2 2 0 0 1 2 2 V 9", false, true, 2, 1),
             new("M 19.6 15 v 2.6 a 2 2 0 0 1 -2 2 H 15", false, true, 2, 1), new("M 9 19.6 H 6.4 a 2 2 0 0 1 -2 -2 V 15", false, true, 2, 1)},
        ["fwd10"] = new Part[]
            {new("M 19 12.4 A 7.2 7.2 0 1 1 16.9 7.2", false, true, 2, 1), new("M 19.4 4.4 v 3.3 h -3.3", false, true, 2, 1),
             new("M 9.7 10.7 l 1.15 -0.9 v 5.3", false, true, 1.55, 1), new("M 12.5 12.45 A 1.55 2.65 0 1 0 15.6 12.45 A 1.55 2.65 0 1 0 12.5 12.45 Z", false, true, 1.55, 1)},
        ["guide"] = new Part[]
            {new("M 6.4 4.8 H 17.6 A 3 3 0 0 1 20.6 7.8 V 17 A 3 3 0 0 1 17.6 20 H 6.4 A 3 3 0 0 1 3.4 17 V 7.8 A 3 3 0 0 1 6.4 4.8 Z", false, true, 2, 1),
             new("M 3.4 9.6 h 17.2", false, true, 2, 1), new("M 8.2 3 v 3.4", false, true, 2, 1), new("M 15.8 3 v 3.4", false, true, 2, 1),
             new("M 7.6 13.4 h 2.6", false, true, 2, 1), new("M 13.8 13.4 h 2.6", false, true, 2, 1), new("M 7.6 16.6 h 2.6", false, true, 2, 1)},
        ["info"] = new Part[]
            {new("M 3.4 12 A 8.6 8.6 0 1 0 20.6 12 A 8.6 8.6 0 1 0 3.4 12 Z", false, true, 2, 1), new("M 12 11 v 5.2", false, true, 2, 1),
             new("M 10.9 7.9 A 1.1 1.1 0 1 0 13.1 7.9 A 1.1 1.1 0 1 0 10.9 7.9 Z", true, false, 0, 1)},
        ["more"] = new Part[]
            {new("M 4 12 A 1.8 1.8 0 1 0 7.6 12 A 1.8 1.8 0 1 0 4 12 Z", true, false, 0, 1),
             new("M 10.2 12 A 1.8 1.8 0 1 0 13.8 12 A 1.8 1.8 0 1 0 10.2 12 Z", true, false, 0, 1),
             new("M 16.4 12 A 1.8 1.8 0 1 0 20 12 A 1.8 1.8 0 1 0 16.4 12 Z", true, false, 0, 1)},
        ["mute"] = new Part[]
            {new("M 4.6 9.3 h 2.9 l 4.2 -3.6 v 12.6 l -4.2 -3.6 H 4.6 a 1 1 0 0 1 -1 -1 V 10.3 a 1 1 0 0 1 1 -1 z", false, true, 2, 1),
             new("M 15.6 9.6 l 4.6 4.8", false, true, 2, 1), new("M 20.2 9.6 l -4.6 4.8", false, true, 2, 1)},
        ["next"] = new Part[]
            {new("M 17.6 5.2 H 17.8 A 1.2 1.2 0 0 1 19 6.4 V 17.6 A 1.2 1.2 0 0 1 17.8 18.8 H 17.6 A 1.2 1.2 0 0 1 16.4 17.6 V 6.4 A 1.2 1.2 0 0 1 17.6 5.2 Z", true, false, 0, 1),
             new("M 5.4 6.9 v 10.2 c 0 0.9 1 1.4 1.7 0.9 l 7.4 -5.1 c 0.6 -0.4 0.6 -1.4 0 -1.8 L 7.1 6 c -0.7 -0.5 -1.7 0 -1.7 0.9 z", true, false, 0, 1)},
        ["party"] = new Part[]
            {new("M 5.6 8.2 A 3.4 3.4 0 1 0 12.4 8.2 A 3.4 3.4 0 1 0 5.6 8.2 Z", false, true, 2, 1),
             new("M 2.8 19.8 c 0.8 -3.4 3.3 -5.3 6.2 -5.3 s 5.4 1.9 6.2 5.3", false, true, 2, 1),
             new("M 14.7 9.2 A 2.5 2.5 0 1 0 19.7 9.2 A 2.5 2.5 0 1 0 14.7 9.2 Z", false, true, 2, 1), new("M 16.8 14.6 c 2.3 0.3 3.8 1.9 4.4 4.6", false, true, 2, 1)},
        ["pause"] = new Part[]
            {new("M 7.7 4.8 H 8.8 A 1.5 1.5 0 0 1 10.3 6.3 V 17.7 A 1.5 1.5 0 0 1 8.8 19.2 H 7.7 A 1.5 1.5 0 0 1 6.2 17.7 V 6.3 A 1.5 1.5 0 0 1 7.7 4.8 Z", true, false, 0, 1),
             new("M 15.2 4.8 H 16.3 A 1.5 1.5 0 0 1 17.8 6.3 V 17.7 A 1.5 1.5 0 0 1 16.3 19.2 H 15.2 A 1.5 1.5 0 0 1 13.7 17.7 V 6.3 A 1.5 1.5 0 0 1 15.2 4.8 Z", true, false, 0, 1)},
        ["pip"] = new Part[]
            {new("M 6.4 5 H 17.6 A 3 3 0 0 1 20.6 8 V 16 A 3 3 0 0 1 17.6 19 H 6.4 A 3 3 0 0 1 3.4 16 V 8 A 3 3 0 0 1 6.4 5 Z", false, true, 2, 1),
             new("M 13.2 11.6 H 16.4 A 1.2 1.2 0 0 1 17.6 12.8 V 14.8 A 1.2 1.2 0 0 1 16.4 16 H 13.2 A 1.2 1.2 0 0 1 12 14.8 V 12.8 A 1.2 1.2 0 0 1 13.2 11.6 Z", true, true, 2, 1)},
        ["play"] = new Part[] {new("M 8 5.9 v 12.2 c 0 1 1.1 1.6 1.9 1 l 9.2 -6.1 c 0.7 -0.5 0.7 -1.5 0 -2 L 9.9 4.9 C 9.1 4.3 8 4.9 8 5.9 z", true, false, 0, 1)},
        ["prev"] = new Part[]
            {new("M 6.2 5.2 H 6.4 A 1.2 1.2 0 0 1 7.6 6.4 V 17.6 A 1.2 1.2 0 0 1 6.4 18.8 H 6.2 A 1.2 1.2 0 0 1 5 17.6 V 6.4 A 1.2 1.2 0 0 1 6.2 5.2 Z", true, false, 0, 1),
             new("M 18.6 6.9 v 10.2 c 0 0.9 -1 1.4 -1.7 0.9 l -7.4 -5.1 c -0.6 -0.4 -0.6 -1.4 0 -1.8 l 7.4 -5.1 c 0.7 -0.5 1.7 0 1.7 0.9 z", true, false, 0, 1)},
        ["quality"] = new Part[]
            {new("M 6.4 5.5 H 17.6 A 3 3 0 0 1 20.6 8.5 V 15.5 A 3 3 0 0 1 17.6 18.5 H 6.4 A 3 3 0 0 1 3.4 15.5 V 8.5 A 3 3 0 0 1 6.4 5.5 Z", false, true, 2, 1),
             new("M 7.4 9.4 v 5.2", false, true, 2, 1), new("M 10.9 9.4 v 5.2", false, true, 2, 1), new("M 7.4 12 h 3.5", false, true, 2, 1),
             new("M 13.6 9.4 v 5.2 h 1.5 a 2.6 2.6 0 0 0 0 -5.2 z", false, true, 2, 1)},
        ["restart"] = new Part[]
            {new("M 5 12.4 A 7.2 7.2 0 1 0 7.1 7.2", false, true, 2, 1), new("M 4.6 4.4 v 3.3 h 3.3", false, true, 2, 1),
             new("M 10.6 9.4 v 5.4 l 4.1 -2.7 z", true, true, 2, 1)},
        ["settings"] = new Part[]
            {new("M 4 7.5 h 8.6", false, true, 2, 1), new("M 17.2 7.5 H 20", false, true, 2, 1), new("M 12.6 7.5 A 2.3 2.3 0 1 0 17.2 7.5 A 2.3 2.3 0 1 0 12.6 7.5 Z", false, true, 2, 1),
             new("M 4 16.5 h 2.8", false, true, 2, 1), new("M 11.4 16.5 H 20", false, true, 2, 1), new("M 6.8 16.5 A 2.3 2.3 0 1 0 11.4 16.5 A 2.3 2.3 0 1 0 6.8 16.5 Z", false, true, 2, 1)},
        ["skip"] = new Part[] {new("M 5.6 6.6 l 5.4 5.4 -5.4 5.4", false, true, 2, 1), new("M 12.6 6.6 l 5.4 5.4 -5.4 5.4", false, true, 2, 1)},
        ["sound"] = new Part[]
            {new("M 4.6 10.2 v 3.6", false, true, 2, 1), new("M 8.3 7.2 v 9.6", false, true, 2, 1), new("M 12 4.4 v 15.2", false, true, 2, 1),
             new("M 15.7 8.2 v 7.6", false, true, 2, 1), new("M 19.4 10.4 v 3.2", false, true, 2, 1)},
        ["source"] = new Part[]
            {new("M 12 3.6 l 8.4 4.3 -8.4 4.3 -8.4 -4.3 z", false, true, 2, 1), new("M 3.6 12.1 l 8.4 4.3 8.4 -4.3", false, true, 2, 1),
             new("M 3.6 16.2 l 8.4 4.3 8.4 -4.3", false, true, 2, 1)},
        ["speed"] = new Part[]
            {new("M 4.3 17.6 a 8.6 8.6 0 1 1 15.4 0", false, true, 2, 1), new("M 12 13.4 l 3.6 -4.2", false, true, 2, 1),
             new("M 10.7 13.6 A 1.3 1.3 0 1 0 13.3 13.6 A 1.3 1.3 0 1 0 10.7 13.6 Z", true, true, 2, 1)},
        ["stats"] = new Part[]
            {new("M 5.6 18.6 v -5", false, true, 2, 1), new("M 10 18.6 V 6.4", false, true, 2, 1),
             new("M 14.4 18.6 v -8.4", false, true, 2, 1), new("M 18.8 18.6 v -3.4", false, true, 2, 1)},
        ["subs"] = new Part[]
            {new("M 6.4 5 H 17.6 A 3 3 0 0 1 20.6 8 V 16 A 3 3 0 0 1 17.6 19 H 6.4 A 3 3 0 0 1 3.4 16 V 8 A 3 3 0 0 1 6.4 5 Z", false, true, 2, 1),
             new("M 7.2 12.4 h 5.2", false, true, 2, 1), new("M 15 12.4 h 1.8", false, true, 2, 1), new("M 7.2 15.6 h 2.2", false, true, 2, 1), new("M 12 15.6 h 4.8", false, true, 2, 1)},
        ["timer"] = new Part[]
            {new("M 19.4 14.4 A 7.6 7.6 0 0 1 9.6 4.6 a 7.8 7.8 0 1 0 9.8 9.8 z", false, true, 2, 1)},
        ["voice"] = new Part[]
            {new("M 12 3.4 H 12 A 3 3 0 0 1 15 6.4 V 11.4 A 3 3 0 0 1 12 14.4 H 12 A 3 3 0 0 1 9 11.4 V 6.4 A 3 3 0 0 1 12 3.4 Z", false, true, 2, 1),
             new("M 5.8 11.2 a 6.2 6.2 0 0 0 12.4 0", false, true, 2, 1), new("M 12 17.4 v 3.2", false, true, 2, 1)},
        ["volume"] = new Part[]
            {new("M 4.6 9.3 h 2.9 l 4.2 -3.6 v 12.6 l -4.2 -3.6 H 4.6 a 1 1 0 0 1 -1 -1 V 10.3 a 1 1 0 0 1 1 -1 z", false, true, 2, 1),
             new("M 15.4 9.2 a 4 4 0 0 1 0 5.6", false, true, 2, 1), new("M 17.9 6.6 a 7.6 7.6 0 0 1 0 10.8", false, true, 2, 1)},
    };

    public override void Render(DrawingContext ctx)
    {
        // A null Kind is treated as empty, and a key with no table entry returns silently rather
        // than throwing, so a mistyped key shows as blank space.
        if (!Parts.TryGetValue(Kind ?? "", out var parts))
        {
            return;
        }
        // The foreground is the inherited text foreground, so the icon takes the colour of
        // whatever text context contains it; white is used only when no brush resolves.
        var brush = GetValue(TextElement.ForegroundProperty) ?? Brushes.White;
        // Uses the smaller side so the square grid fits without distortion. For example, bounds of
        // 48 x 32 give a scale of 32 / 24 ≈ 1.333 and a drawn square of 32 x 32.
        var scale = System.Math.Min(Bounds.Width, Bounds.Height) / 24;
        // Zero or negative bounds, such as before the first layout pass, would collapse the
        // transform, so nothing is drawn.
        if (scale <= 0)
        {
            return;
        }
        // Centres the scaled square in the leftover space. Continuing the 48 x 32 case, ox = (48 -
        // 32) / 2 = 8 and oy = 0.
        double ox = (Bounds.Width - 24 * scale) / 2, oy = (Bounds.Height - 24 * scale) / 2;
        // The scale comes first and the translation second, so the offsets are in device units and
        // are not scaled again. Stroke widths are given in grid units and scale with the glyph: a
        // width of 2 becomes about 2.67 at the 1.333 scale.
        using var _ = ctx.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(ox, oy));
        foreach (var part in parts)
        {
            // The cache is keyed by the path string itself, so identical strings under different
            // keys share one parsed geometry.
            if (!Parsed.TryGetValue(part.D, out var geometry))
            {
                // Parsing happens only on the first render that needs a given string. Each later
                // render reuses the stored geometry.
                Parsed[part.D] = geometry = StreamGeometry.Parse(part.D);
            }
            // Opacity is pushed per part and popped at the end of each iteration, so one part's
            // opacity never carries over to the next. Every part in the table uses 1.
            using var __ = ctx.PushOpacity(part.Opacity);
            // A part may be both filled and stroked, as the inner shapes of pip, restart and speed
            // are. The fill goes down first so the stroke lies on top of its edge.
            if (part.Fill)
            {
                ctx.DrawGeometry(brush, null, geometry);
            }
            if (part.Stroke)
            {
                // A new pen is built for each stroked part on every render. The round caps and
                // joins give the line-art ends and corners. With round joins the miter limit of 10
                // has no effect.
                ctx.DrawGeometry(null, new Pen(brush, part.Width, null, PenLineCap.Round, PenLineJoin.Round, 10), geometry);
            }
        }
    }
}
