using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Brivebex.Core;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using Path = Avalonia.Controls.Shapes.Path;
namespace Brivebex.UI.Controls;

/// <summary>The BRIVEBEX 10-foot design language, as one class: colour tokens, text,
/// kickers, icons, pills, circles, chips, progress rails, avatars and rail headers.</summary>
public static partial class Tv
{
    /// <summary>
    /// Horizontal gutter. RowHeader uses it as the default left margin and as its right margin, so
    /// rails line up with the edges of the screen.
    /// </summary>
    public const double Gut = 56;
    public const double HeaderH = 72;

    #region Tokens

    public static readonly Color BgColor = Color.Parse("#07080D");
    public static readonly IBrush Bg = new SolidColorBrush(BgColor);
    public static readonly IBrush White = Brushes.White;
    public static readonly IBrush Text2 = Cards.Brush("#C9CEDC");
    public static readonly IBrush Muted = Cards.Brush("#9298AD");
    public static readonly IBrush Muted2 = Cards.Brush("#A3A9BF");
    public static readonly IBrush Hint = Cards.Brush("#7D8398");
    public static readonly IBrush Ink = Cards.Brush("#0B0D14"); // ink on a light surface
    public static readonly IBrush Gold = Cards.Brush("#F6C453");
    public static readonly IBrush Amber = Cards.Brush("#FFB86B");
    public static readonly IBrush Green = Cards.Brush("#4CD38C");
    public static readonly IBrush LiveRed = Cards.Brush("#FF5A5F");
    public static readonly IBrush LiveText = Cards.Brush("#FF8C8F");

    public static readonly IBrush Glass08 = Cards.Brush("#14FFFFFF");
    public static readonly IBrush Glass10 = Cards.Brush("#1AFFFFFF");
    public static readonly IBrush Glass12 = Cards.Brush("#1FFFFFFF");
    public static readonly IBrush Glass16 = Cards.Brush("#29FFFFFF");
    public static readonly IBrush Glass18 = Cards.Brush("#2EFFFFFF");

    #endregion

    /// <summary>Icon geometry: path data on a 24-unit grid, drawn as strokes or fills.</summary>
    public static class Ic
    {
        public const string Play = "M7 4.5 V19.5 L19.5 12 Z";
        public const string Heart = "M12 20.3 S4.4 15.8 4.4 10.2 A4.3 4.3 0 0 1 12 7.5 A4.3 4.3 0 0 1 19.6 10.2 C19.6 15.8 12 20.3 12 20.3 Z";
        public const string Bookmark = "M6.5 3.5 H17.5 V20.5 L12 16.5 L6.5 20.5 Z";
        public const string Bell = "M12 3 A6 6 0 0 0 6 9 C6 13 4 14 4 14 H20 S18 13 18 9 A6 6 0 0 0 12 3 Z M10.5 20 A1.8 1.8 0 0 0 13.5 20";
        public const string Check = "M5 12.5 L9.5 17 L19 7.5";
        public const string Restart = "M4.5 12 A7.5 7.5 0 1 0 6.7 6.7 M4.5 4.5 V8.5 H8.5";
        public const string ChevronDown = "M6 9.5 L12 15.5 L18 9.5";
        public const string ChevronRight = "M9 5 L16 12 L9 19";
        public const string Magnet = "M6.5 3.5 V11.5 A5.5 5.5 0 0 0 17.5 11.5 V3.5 M6.5 8 H9.7 M14.3 8 H17.5";
        public const string TrailerRing = "M3.5 12 A8.5 8.5 0 1 0 20.5 12 A8.5 8.5 0 1 0 3.5 12 Z";
        public const string TrailerPlay = "M10.2 8.6 V15.4 L15.8 12 Z";
        public const string Next = "M5 5.5 V18.5 L14 12 Z M16 5 H19 V19 H16 Z";
        public const string Search = "M4 10.5 A6.5 6.5 0 1 0 17 10.5 A6.5 6.5 0 1 0 4 10.5 Z M15.5 15.5 L21 21";
        public const string Studio = "M5 9 H19 A1.5 1.5 0 0 1 20.5 10.5 V18.5 A1.5 1.5 0 0 1 19 20 H5 A1.5 1.5 0 0 1 3.5 18.5 V10.5 A1.5 1.5 0 0 1 5 9 Z M3.5 9 L5.7 4.4 L9.3 6.1 L7.1 10.7 M9.3 6.1 L12.9 7.8 M13 7.8 L16.6 9.5";
        public const string Dice = "M7.5 3.5 H16.5 A4 4 0 0 1 20.5 7.5 V16.5 A4 4 0 0 1 16.5 20.5 H7.5 A4 4 0 0 1 3.5 16.5 V7.5 A4 4 0 0 1 7.5 3.5 Z";
        public const string DiceDots = "M7.2 8.5 A1.3 1.3 0 1 0 9.8 8.5 A1.3 1.3 0 1 0 7.2 8.5 Z M14.2 15.5 A1.3 1.3 0 1 0 16.8 15.5 A1.3 1.3 0 1 0 14.2 15.5 Z M10.7 12 A1.3 1.3 0 1 0 13.3 12 A1.3 1.3 0 1 0 10.7 12 Z";
        public const string Star = "M12 3.5 L14.6 8.9 L20.5 9.7 L16.2 13.8 L17.2 19.7 L12 17 L6.8 19.7 L7.8 13.8 L3.5 9.7 L9.4 8.9 Z";
        public const string Screen = "M5.5 5 H18.5 A3 3 0 0 1 21.5 8 V16 A3 3 0 0 1 18.5 19 H5.5 A3 3 0 0 1 2.5 16 V8 A3 3 0 0 1 5.5 5 Z";
        public const string ScreenPlay = "M10 9.2 V14.8 L14.8 12 Z";
        public const string SoonBell = "M6 8 A6 6 0 1 1 18 8 C18 15 21 17 21 17 H3 S6 15 6 8 Z M10.3 21 A1.94 1.94 0 0 0 13.7 21";
        public const string SoonCheck = "M20 6 L9 17 L4 12";
    }

    #region Text

    /// <summary>A text block with the app-wide defaults.
    /// This is not a convenience wrapper: Avalonia defaults TextTrimming to None, so a
    /// bare TextBlock with a long genre list simply widens its card.</summary>
    public static TextBlock T(string text, double size, FontWeight weight = FontWeight.Normal,
                              IBrush fg = null, double spacing = 0, int maxLines = 1, double lineHeight = double.NaN)
    {
        // A null text becomes an empty string. Trimming with an ellipsis keeps long text from
        // widening its parent.
        var t = new TextBlock
        {
            Text = text ?? "",
            FontSize = size,
            FontWeight = weight,
            Foreground = fg ?? White,
            LetterSpacing = spacing,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = maxLines,
            TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        // NaN means "not given", so the TextBlock keeps its own default line height.
        if (!double.IsNaN(lineHeight)) t.LineHeight = lineHeight;
        return t;
    }

    /// <summary>Letter-spaced upper-case, the spacing scaled with the type size.</summary>
    public static TextBlock Caps(string text, double size, IBrush fg)
        => T(text.ToUpperInvariant(), size, FontWeight.Bold, fg, spacing: size * 0.14);

    /// <summary>Section kicker: upper-case, letter-spaced. tone "gold" adds a dot,
    /// "live" a pulsing red dot, anything else is plain muted text.</summary>
    public static Control Kicker(string text, string tone, double size = 14)
    {
        // The text must not be null, because Caps upper-cases it before T can replace null.
        var host = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // The dot is half the type size, for example a 7 unit dot beside 14 unit text. The tone
        // match is exact and case-sensitive.
        if (tone == "gold") host.Children.Add(Dot(size * 0.5, Gold, false));
        else if (tone == "live") host.Children.Add(Dot(size * 0.5, LiveRed, true));
        var lab = Caps(text, size, tone == "gold" ? Gold : tone == "live" ? LiveText : Text2);
        lab.VerticalAlignment = VerticalAlignment.Center;
        host.Children.Add(lab);
        return host;
    }

    /// <summary>A plain dot; pulse adds the pulse class.</summary>
    public static Control Dot(double size, IBrush fill, bool pulse = false)
    {
        var e = new Ellipse { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };
        // The pulse class only tags the ellipse. The animation must come from a style that targets
        // that class.
        if (pulse) e.Classes.Add("pulse");
        return e;
    }
    #endregion

    #region Icons

    /// <summary>One icon, one visual rhythm for every transport control in the app.
    /// Icons draw as a Path, stroked or filled, always via Viewbox.</summary>
    public static Control Icon(string data, double size, IBrush brush, bool fill = false, double stroke = 2)
        => new Viewbox
        {
            Width = size, Height = size, Stretch = Stretch.Uniform, IsHitTestVisible = false,
            Child = new Canvas
            {
                Width = 24, Height = 24,
                Children =
                {
                    new Path
                    {
                        // The Canvas is 24 by 24 to match the grid the Ic path data is drawn on,
                        // so the Viewbox scales the whole grid to the requested size.
                        Data = StreamGeometry.Parse(data),
                        Stroke = fill ? null : brush, StrokeThickness = fill ? 0 : stroke,
                        Fill = fill ? brush : null, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                    },
                },
            },
        };

    /// <summary>Two-path icon: a stroke layer plus a fill layer. Still one rhythm and one 24-unit grid.</summary>
    public static Control Icon2(string strokeData, string fillData, double size, IBrush brush)
        => new Viewbox
        {
            Width = size, Height = size, Stretch = Stretch.Uniform, IsHitTestVisible = false,
            Child = new Canvas
            {
                Width = 24, Height = 24,
                Children =
                {
                    new Path
                    {
                        // The stroke layer always uses a width of 2 in grid units. The fill layer
                        // has no stroke, so the two shapes in a pair like TrailerRing and
                        // TrailerPlay stay visually separate.
                        Data = StreamGeometry.Parse(strokeData), Stroke = brush, StrokeThickness = 2,
                        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
                    },
                    new Path { Data = StreamGeometry.Parse(fillData), Fill = brush },
                },
            },
        };
    #endregion

    /// <summary>A glass or white pill button with an optional leading glyph.</summary>
    public static Button Pill(string text, bool white, Control icon = null, double h = 46, double font = 17)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null) row.Children.Add(icon);
        var lab = T(text, font, white ? FontWeight.Bold : FontWeight.SemiBold, white ? Ink : White);
        lab.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(lab);
        // The corner radius is half the height, which gives a full pill. Horizontal padding grows
        // with the height, for example h 46 gives 23 radius and about 22 padding.
        return new Button
        {
            Content = row, Height = h, CornerRadius = new CornerRadius(h / 2), Padding = new Thickness(h * 0.48, 0),
            Classes = { white ? "primary" : "glass" },
        };
    }

    /// <summary>The label TextBlock inside a pill made with Pill(). Play, Watch, the install
    /// buttons and Exit all need to set its text and the list is not worth repeating five lines.</summary>
    public static TextBlock PillText(Button b) => (b.Content as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault();

    /// <summary>A round glass button: watchlist, heart, rate, dots, studio.
    /// On renders with an ink glyph.</summary>
    public static Button Circle(string icon, double size, string tip, bool on = false, bool closed = false)
    {
        var b = new Button { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Padding = new Thickness(0), Classes = { "glass" } };
        ToolTip.SetTip(b, tip);
        SetCircle(b, icon, on, closed, size);
        return b;
    }

    /// <summary>Swap a circle's glyph, colour and fill after construction.</summary>
    public static void SetCircle(Button b, string icon, bool on, bool fill, double size = 0)
    {
        // A size of 0 falls back to the button's Width, so a call made after construction keeps
        // the glyph in proportion.
        size = size > 0 ? size : b.Width;
        b.Classes.Set("on", on);
        // The glyph is 42% of the circle, for example 56 gives about 23.5. It is filled only when
        // both fill and on are set, so an off circle always draws an outline in White.
        b.Content = Icon(icon, size * 0.42, on ? Ink : White, fill && on, 2);
    }

    /// <summary>A pill badge with its own background and text colour.</summary>
    public static Border Chip(string text, IBrush bg, IBrush fg, double size = 12, FontWeight? w = null, double padX = 9, double padY = 3, double radius = 99)
        => new Border
        {
            Background = bg, CornerRadius = new CornerRadius(radius),
            Padding = new Thickness(padX, padY), Child = T(text, size, w ?? FontWeight.Bold, fg),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>Progress rail: dim track, bright fill. The fill is a fraction 0-1.</summary>
    public static Control Progress(double fraction, double h = 4, IBrush fill = null, IBrush track = null, double width = double.NaN)
    {
        // Fractions outside 0 to 1 are clamped, so 1.4 draws a full rail and -0.2 an empty one.
        double f = Math.Clamp(fraction, 0, 1);
        // One Grid, two columns: the fill fraction and its remainder.
        var grid = new Grid { Height = h };
        // Star widths split the rail by the fraction, so 0.25 gives columns of 0.25* and 0.75*.
        // The floor of 0.0001 keeps each weight positive at 0 and 1, which makes the fill collapse
        // to almost nothing rather than a zero-star column.
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(f, 0.0001), GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(Math.Max(1 - f, 0.0001), GridUnitType.Star)));
        // A NaN width leaves the rail to stretch in its parent.
        if (!double.IsNaN(width)) grid.Width = width;
        // The track spans both columns so it draws the whole length under the fill. It is added
        // first, so the fill sits on top.
        grid.Children.Add(new Border
        {
            Background = track ?? Cards.Brush("#38FFFFFF"),
            CornerRadius = new CornerRadius(h / 2),
        }.Also(b => Grid.SetColumnSpan(b, 2)));
        // The fill has no column set, so it sits in column 0 and is exactly the fraction wide.
        grid.Children.Add(new Border { Background = fill ?? White, CornerRadius = new CornerRadius(h / 2) });
        return grid;
    }

    /// <summary>Focus ring: an outer border with the fring class around an inner fcont border.
    /// The default radius is a card's (14); the dark fcont contour is drawn only over posters.</summary>
    public static Border Ring(double radius = 14, bool always = false, bool poster = true)
    {
        var b = new Border { CornerRadius = new CornerRadius(radius) };
        // The inner radius is 4 less than the outer one, clamped at 0, so the ring and content
        // corners stay concentric.
        if (poster) b.Child = new Border { Classes = { "fcont" }, CornerRadius = new CornerRadius(Math.Max(0, radius - 4)) };
        b.Classes.Add("fring");
        if (always) b.Classes.Add("frd");   // always-on ring for tiles the other axis is pointing at
        return b;
    }

    /// <summary>The profile colour's gradient as a brush.</summary>
    public static IBrush ProfileBrush(string color)
    {
        var (c1, c2) = ProfileLook.Gradient(color);
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse(c1), 0), new GradientStop(Color.Parse(c2), 1) },
        };
    }

    /// <summary>A profile's mark: its glyph on its gradient, the photo over both when set.
    /// radius defaults to size/2 for a circle.</summary>
    public static Border ProfileAvatar(Profile p, double size, double? radius = null)
    {
        bool emoji = ProfileLook.IsEmoji(p);
        var grid = new Grid();
        grid.Children.Add(Look.Fixed(new TextBlock
        {
            Text = ProfileLook.Glyph(p),
            FontSize = size * (emoji ? 0.50 : 0.38),
            FontWeight = FontWeight.Bold,
            Foreground = White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }));
        // When there is an image, it is added after the glyph and covers it. The glyph and
        // gradient remain visible until the image loads, or if it fails.
        var url = ProfileLook.ImageUrl(p.Avatar);
        if (url != null)
            grid.Children.Add(new AsyncImage { Url = url, Stretch = Stretch.UniformToFill, DecodeWidth = (int)Math.Max(96, size * 2) });
        return new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(radius ?? size / 2),
            ClipToBounds = true,
            Background = ProfileBrush(p.Color),
            Child = grid,
        };
    }

    /// <summary>Sets a top margin and returns the control, for builder chains.</summary>
    public static T Mt<T>(this T c, double top) where T : Control { c.Margin = new Thickness(0, top, 0, 0); return c; }

    /// <summary>The page background colour at the given opacity, for scrims and fades.</summary>
    public static Color A(double alpha) => Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), BgColor.R, BgColor.G, BgColor.B);

    /// <summary>The bottom shade behind on-video chrome.</summary>
    public static Border BottomShade(double fromAlpha = 0, double toAlpha = 0.9, double h = double.NaN)
        => new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = h,
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(A(fromAlpha), 0), new GradientStop(A(toAlpha), 1) },
            },
        };

    #region Rail furniture: row header, rail, hover rhythm

    /// <summary>A rail's bold title with an optional sub-line beside it:
    /// the live count, a section subtitle, an act label.</summary>
    public static Control RowHeader(string title, string sub, bool live = false, double left = Gut)
    {
        var col = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(left, 0, Gut, 10) };
        col.Children.Add(T(title, 22.5, FontWeight.Bold, White, spacing: -0.2));
        if (!string.IsNullOrEmpty(sub))
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3) };
            if (live) sp.Children.Add(Dot(8, LiveRed, true));
            // A live line that starts with a count shows the count bold in front of the rest.
            var m = live ? Regex.Match(sub, @"^(\d[\d\u00A0 ]*)(\s.*)$") : Match.Empty;
            if (m.Success)
                sp.Children.Add(new TextBlock { FontSize = 15, Foreground = Text2, VerticalAlignment = VerticalAlignment.Bottom }.Also(t =>
                    t.Inlines = new InlineCollection { new Run(m.Groups[1].Value.Trim()) { FontWeight = FontWeight.Bold, Foreground = White }, new Run(m.Groups[2].Value) }));
            else
                sp.Children.Add(T(sub, 15, FontWeight.Medium, Text2));
            col.Children.Add(sp);
        }
        return col;
    }

    /// <summary>A rail of cards under a header, laid out by Cards.RailWith.</summary>
    public static Cards.RailParts Rail(Control header, IEnumerable<Control> items, double cardH, double spacing = 16, double left = Gut)
        => Cards.RailWith(header, items, cardH, spacing, left);

    /// <summary>A card is selected on hover after a 140ms dwell, and on keyboard or d-pad focus.</summary>
    static DispatcherTimer _dwell;
    static Action _dwellAct;
    public static void Hover(Control c, Action select)
    {
        c.PointerEntered += (_, _) =>
        {
            _dwellAct = select;
            _dwell ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
            // Removing the handler before adding it keeps exactly one FireDwell subscription on
            // the shared timer, however many cards are entered.
            _dwell.Tick -= FireDwell; _dwell.Tick += FireDwell;
            _dwell.Stop(); _dwell.Start();
        };
        c.PointerExited += (_, _) =>
        {
            // The dwell is cancelled only if the pending action is this card's. This way, leaving
            // a card that was already superseded does not cancel the newer card's dwell.
            if (ReferenceEquals(_dwellAct, select)) { _dwell?.Stop(); _dwellAct = null; }
        };
        // Only keyboard and d-pad focus earns the select: a click is already that.
        c.GotFocus += (_, e) => { if (e.NavigationMethod != NavigationMethod.Pointer) select(); };
    }
    static void FireDwell(object _, EventArgs __)
    {
        _dwell.Stop();
        // The action is cleared before it is invoked, so it runs at most once per dwell, even if
        // the action itself moves the pointer or starts a new hover.
        var a = _dwellAct; _dwellAct = null; a?.Invoke();
    }
    #endregion
}

internal static class ControlAlso
{
    /// <summary>
    /// Runs an action on the object and returns the same object, so a setup step such as
    /// Grid.SetColumnSpan can sit inside an initializer expression.
    /// </summary>
    public static T Also<T>(this T c, Action<T> act) { act(c); return c; }
}
