/*
 * Builds the Avalonia controls for browse screens: seeded-gradient picture tiles, poster and
 * landscape cards, person tiles, horizontally scrolling rails, and spinner and empty-state
 * placeholders. Each card is a layered Grid: a picture at the bottom, optional overlays such as a
 * progress bar, a badge or a quality pill, and the Tv.Ring element raised to ZIndex 100 so it
 * draws above its siblings. Poster cards are linked to QualityBadges: they subscribe to its
 * Changed event while attached to the visual tree and request a probe on each attach. RailWith
 * puts any list of cards into a ScrollViewer with wheel, drag and chevron scrolling, and Rail is a
 * titled wrapper over it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Brivebex.Core;

namespace Brivebex.UI.Controls;

/// <summary>Tile shapes: Cover is a portrait cover with small corners.</summary>
public enum CardShape { Cover }

/// <summary>What fills a tile behind its picture: PersonSeed is a gradient seeded by the person's initials.</summary>
public enum BackdropSlot { PersonSeed }

/// <summary>Poster/landscape cards and person tiles.</summary>
public static class Cards
{
    /// <summary>A picture tile: the first url that loads over a seeded backdrop with initials, and a focus ring.</summary>
    public static Control Tile(double w, double h, CardShape shape, string initials, BackdropSlot slot, string[]? urls)
    {
        const double radius = 6;
        // Hashes the initials into a stable seed that wraps on overflow. For "AB": 17*31+65=592,
        // then 592*31+66=18418. Empty initials leave the seed at 17.
        var seed = initials.Aggregate(17, (a, ch) => a * 31 + ch);
        // Masking clears the sign bit, so the modulo stays in 0..359 even after the hash wraps
        // negative. For the seed 18418 the hue is 18418-51*360=58.
        var hue = (seed & 0x7FFFFFFF) % 360;
        var grid = new Grid { Width = w, Height = h };
        // Backdrop layer: a diagonal gradient from the seeded hue to a darker colour 40 degrees
        // further round the wheel (wrapped by %360). The initials sit on top, with a font size of
        // 28% of the tile width.
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(HsvColor.ToRgb(hue, 0.45, 0.42), 0), new GradientStop(HsvColor.ToRgb((hue + 40) % 360, 0.55, 0.22), 1) },
            },
            Child = new TextBlock { Text = initials, FontSize = w * 0.28, FontWeight = FontWeight.Bold, Foreground = Brush("#CCFFFFFF"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        // The first non-null, non-empty url is used. A null array, or one whose entries are all
        // empty, adds no image, so only the backdrop and initials show. The image is decoded at
        // twice the tile width.
        if (urls?.FirstOrDefault(u => !string.IsNullOrEmpty(u)) is { } url)
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(radius), ClipToBounds = true,
                Child = new AsyncImage { Url = url, Stretch = Stretch.UniformToFill, DecodeWidth = (int)(w * 2) } });
        // Added last with ZIndex 100, so it sits above both the backdrop and the image.
        grid.Children.Add(Tv.Ring(radius, poster: false).Also(x => x.ZIndex = 100));
        return grid;
    }

    /// <summary>
    /// Default poster size (2:3). Rail also uses PosterH as the card height for its chevron and
    /// overdraw maths.
    /// </summary>
    public const double PosterW = 168, PosterH = 252;

    /// <summary>
    /// Returns a Button whose content is the card, then the title, then the subtitle. Clicking
    /// passes the same item back to onClick.
    /// </summary>
    public static Control Poster(CatalogItem it, Action<CatalogItem> onClick, double w = PosterW, double h = PosterH)
    {
        var grid = new Grid();
        grid.Children.Add(new AsyncImage { Url = it.Poster, Stretch = Stretch.UniformToFill, DecodeWidth = 400 });
        // Progress is a 0..1 fraction shown as a percent. Only values strictly between 0.01 and
        // 0.98 get a bar, so 0 (unstarted) and 1 (finished) show none, and 0.5 shows 50.
        if (it.Progress > 0.01 && it.Progress < 0.98)
            grid.Children.Add(new ProgressBar { Value = it.Progress * 100, Maximum = 100,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 10, 10) });
        if (!string.IsNullOrEmpty(it.Badge))
            grid.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#CC0B0C10")), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 3), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8),
                Child = new TextBlock { Text = it.Badge, FontSize = 11, FontWeight = FontWeight.SemiBold }
            });
        // Added after the badge and image, with ZIndex 100 so it stays above them.
        grid.Children.Add(Tv.Ring().Also(x => x.ZIndex = 100));
        var card = new Border { Classes = { "card" }, Width = w, Height = h, Child = grid };

        // MaxWidth keeps a long title inside the card width. The subtitle is bounded by the column
        // Width instead.
        var title = new TextBlock { Text = it.Title, FontSize = 13, FontWeight = FontWeight.Medium,
            Margin = new Thickness(2, 8, 2, 0), MaxWidth = w };
        var sub = new TextBlock { Text = it.Subtitle, FontSize = 12, Classes = { "muted" },
            Margin = new Thickness(2, 2, 2, 0) };
        var col = new StackPanel { Children = { card, title, sub }, Width = w };

        var btn = new Button { Classes = { "cardbtn" }, Content = col };
        btn.Click += (_, _) => onClick(it);
        // The pill goes into the card's inner grid, but attach and detach are tracked on the
        // button that is returned.
        AddQualityBadge(btn, grid, it);
        return btn;
    }

    /// Resolution/codec pill on a card.
    /// The request runs only on attach so recycled rows don't fan out probes;
    /// the pill appears when the probe lands.
    static void AddQualityBadge(Control card, Panel overlay, CatalogItem it)
    {
        // A null key means the item has nothing to probe. No pill is made and no handlers are
        // hooked up.
        var key = QualityBadges.Key(it);
        if (key is null) return;  // theme previews etc
        Border? pill = null;
        // Creates the pill lazily on the first non-null label. Later calls only change its text
        // and visibility, so a pill is never removed and at most one exists per card.
        void Update()
        {
            // While QualityBadges is disabled the label is forced to null, which hides any
            // existing pill.
            var label = QualityBadges.Enabled ? QualityBadges.Peek(key) : null;
            if (pill is null)
            {
                if (label is null) return;
                pill = new Border
                {
                    Background = Brush("#8C000000"), BorderBrush = Brush("#33FFFFFF"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 3), Margin = new Thickness(8),
                    IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold, LetterSpacing = 0.5 }
                };
                overlay.Children.Add(pill);
            }
            if (pill.Child is TextBlock t) t.Text = label;
            // The early return above guarantees pill is set here whenever this line is reached.
            pill!.IsVisible = label is not null;
        }
        Action<IReadOnlySet<string>?>? onChanged = null;
        // Any non-null key set that lacks this card's key is ignored, so a burst of probe results
        // refreshes only the matching cards.
        onChanged = keys =>
        {
            // keys==null is a wholesale toggle (probing enabled or disabled) - refresh all
            if (keys is not null && !keys.Contains(key)) return;
            // Update touches controls, so it is queued on the UI thread whichever thread raises
            // Changed.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Update();
                if (keys is null) QualityBadges.Request(key);  // probing enabled: kick pending
            });
        };  // one pill refreshes itself, not every card in the process
        // Every attach subscribes, refreshes from the cache and requests a probe. A card that is
        // detached and attached again therefore subscribes again and asks again.
        card.AttachedToVisualTree += (_, _) =>
        {
            QualityBadges.Changed += onChanged;
            Update();
            QualityBadges.Request(key);  // background probe
        };
        // Removes the same delegate instance that was added, so a detached card gets no more
        // refreshes.
        card.DetachedFromVisualTree += (_, _) => QualityBadges.Changed -= onChanged;
        // Shows an already cached label right away, before the card is attached.
        Update();
    }

    public static Control Landscape(string? image, string title, string subtitle, double progress,
        Action onClick, double w = 300, double h = 168)
    {
        var grid = new Grid();
        grid.Children.Add(new AsyncImage { Url = image, Stretch = Stretch.UniformToFill, DecodeWidth = 600 });
        // A 90px bottom gradient from transparent to nearly opaque, so the title text drawn over
        // it stands out from the image.
        grid.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Bottom, Height = 90,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#000B0C10"), 0),
                                  new GradientStop(Color.Parse("#E60B0C10"), 1) }
            } } );
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 12, 12),
            Children =
            {
                new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold }
            } };
        if (!string.IsNullOrEmpty(subtitle))
            texts.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Classes = { "muted" } });
        grid.Children.Add(texts);
        // Unlike Poster, there is only a lower cutoff, so a finished item (1.0) still shows a full
        // bar. The bar spans the full width with square corners.
        if (progress > 0.005)
            grid.Children.Add(new ProgressBar { Value = progress * 100, Maximum = 100,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0),
                CornerRadius = new CornerRadius(0) });
        // Radius 14 here, against 6 in Tile and 48 in Person.
        grid.Children.Add(Tv.Ring(radius: 14, poster: false).Also(x => x.ZIndex = 100));
        var card = new Border { Classes = { "card" }, Width = w, Height = h, Child = grid };
        var btn = new Button { Classes = { "cardbtn" }, Content = card };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// The photo is clipped to a circle, because CornerRadius 48 is half of the 96px face. The name
    /// wraps within the 120px column.
    /// </summary>
    public static Control Person(CastMember c, Action<CastMember>? onClick = null)
    {
        var photo = new AsyncImage { Url = c.Photo, Stretch = Stretch.UniformToFill, DecodeWidth = 300 };
        var face = new Border { Width = 96, Height = 96, CornerRadius = new CornerRadius(48),
            ClipToBounds = true, Background = Brush("#1AFFFFFF"),
            Child = new Grid { Children = { photo, Tv.Ring(48, poster: false) } } };
        var col = new StackPanel { Width = 120, Children =
        {
            face,
            new TextBlock { Text = c.Name, FontSize = 13, FontWeight = FontWeight.Medium, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap }
        } };
        // The role line is added only when present.
        if (!string.IsNullOrEmpty(c.Role))
            col.Children.Add(new TextBlock { Text = c.Role, FontSize = 12, Classes = { "muted" },
                TextAlignment = TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var btn = new Button { Classes = { "cardbtn", "person" }, Content = col,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        // With no onClick the Button still builds but has no Click handler.
        if (onClick is not null)
            btn.Click += (_, _) => onClick(c);
        return btn;
    }

    /// <summary>Titled rail of poster cards.</summary>
    public static Control Rail(string title, IEnumerable<Control> items, string? subtitle = null)
    {
        // The header's 56px side margins line up with the 56px strip padding that Rail passes
        // below.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            Margin = new Thickness(56, 0, 56, 12) };
        header.Children.Add(new TextBlock { Text = title, Classes = { "h2" } });
        if (subtitle is not null)
            header.Children.Add(new TextBlock { Text = subtitle, Classes = { "muted" },
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3) });
        // Only Root is returned. Callers that need the scroller or the item panel call RailWith
        // directly.
        return RailWith(header, items, PosterH, 0, 56, new Thickness(56, 4, 56, 8)).Root;
    }

    /// <summary>
    /// Root holds the header and the strip. Scroll and Items let callers scroll the rail or add
    /// cards after it is built.
    /// </summary>
    public sealed record RailParts(StackPanel Root, ScrollViewer Scroll, StackPanel Items);

    /// <summary>Horizontal row of cards with chevrons when there's overflow. The header (if any)
    /// sits above the strip inside Root, so both scroll together with the page.</summary>
    public static RailParts RailWith(Control? header, IEnumerable<Control> items, double cardH, double spacing = 0,
        double left = 56, Thickness? pad = null)
    {
        // Room above and below the strip so cards zoomed by Look.CardZoom are not clipped.
        var overdraw = Math.Max(0, (Look.CardZoom - 1) * (cardH + 50) / 2 + 2);
        // Worked example for Rail with CardZoom 1.05 and cardH 252: overdraw=0.05*302/2+2=9.55, so
        // the top margin becomes max(4,9.55) and the bottom max(8,13.55). At CardZoom 1 the
        // overdraw is 2.
        var pad2 = pad ?? new Thickness(left, 10, left, 14);
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing,
            Margin = new Thickness(pad2.Left, System.Math.Max(pad2.Top, overdraw), pad2.Right, System.Math.Max(pad2.Bottom, overdraw + 4)) };
        foreach (var it in items) strip.Children.Add(it);
        var sv = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = strip };
        // Shift+wheel and a horizontal tilt scroll the rail sideways; a plain vertical wheel
        // is left to the outer page.
        sv.PointerWheelChanged += (s, e) =>
        {
            // With no Shift and a vertical-dominant delta the event is left unhandled, so it
            // bubbles to the page's own scroller.
            if (!e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)
                && Math.Abs(e.Delta.X) <= Math.Abs(e.Delta.Y)) return;  // let the outer page handle true vertical
            // Uses the X delta when there is one, or else Y (Shift+wheel). Each unit moves 120px,
            // and a positive delta moves the content toward its start.
            sv.Offset = sv.Offset.WithX(sv.Offset.X - (e.Delta.X != 0 ? e.Delta.X : e.Delta.Y) * 120);
            e.Handled = true;
        };
        // Drag = content follows the pointer; a press that moves less than 6px stays a click on the card.
        double? dragX = null; double dragStart = 0; bool dragged = false;
        // These are tunnel handlers, so the ScrollViewer sees the press before the card Button
        // inside it. Only the left button starts a drag.
        sv.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (s, e) =>
        {
            if (!e.GetCurrentPoint(sv).Properties.IsLeftButtonPressed) return;
            dragX = e.GetPosition(sv).X; dragStart = sv.Offset.X; dragged = false;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, false);
        sv.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (s, e) =>
        {
            if (dragX is null) return;
            var dx = e.GetPosition(sv).X - dragX.Value;
            // Moves under 6px are ignored until the threshold is first crossed. After that dragged
            // stays true until the next press.
            if (!dragged && Math.Abs(dx) < 6) return;
            dragged = true;
            // Absolute from the press point: dragging the pointer 50px right sets the offset 50
            // below where it started.
            sv.Offset = sv.Offset.WithX(dragStart - dx);
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, false);
        sv.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (s, e) =>
        {
            // Marking the release handled after a drag stops it reaching the card Button, so a
            // drag does not also click the card.
            if (dragged) e.Handled = true;
            dragX = null;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, false);
        var grid = new Grid();
        grid.Children.Add(sv);
        // Centres the 88px chevron on the card area below the strip's top margin. For cardH 252
        // that is the margin plus 82.
        var top = strip.Margin.Top + System.Math.Max(0, (cardH - 88) / 2);
        // Chevrons start invisible and not hit-testable. Sync decides both.
        Button Chev(bool left)
        {
            var b = new Button { Classes = { "icon" }, Content = left ? "‹" : "›", FontSize = 26,
                Width = 44, Height = 88,
                CornerRadius = new CornerRadius(14), Background = Brush("#CC161922"),
                HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(left ? 8 : 0, top, left ? 0 : 8, 0), Opacity = 0,
                IsHitTestVisible = false };
            b.Click += (_, _) =>
            {
                const double step = 300;
                // Pages by the viewport width minus 200, but by at least 300. A 1200px viewport
                // moves 1000px, and the result is clamped to the scrollable range.
                var delta = Math.Max(step, sv.Viewport.Width - 200);
                sv.Offset = sv.Offset.WithX(Math.Clamp(sv.Offset.X + (left ? -delta : delta), 0, Math.Max(0, sv.Extent.Width - sv.Viewport.Width)));
            };
            // Opacity changes fade over 150ms instead of snapping.
            b.Transitions = new Avalonia.Animation.Transitions
                { new Avalonia.Animation.DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150) } };
            return b;
        }
        var lb = Chev(true); var rb = Chev(false);
        // The 1px tolerance treats offsets within a pixel of either end as the end. Hit testing
        // follows only whether there is overflow on that side, while showing also needs the
        // pointer over the rail.
        void Sync()
        {
            var hasL = sv.Offset.X > 1;
            var hasR = sv.Offset.X < sv.Extent.Width - sv.Viewport.Width - 1;
            lb.Opacity = grid.IsPointerOver && hasL ? 1 : 0; lb.IsHitTestVisible = hasL;
            rb.Opacity = grid.IsPointerOver && hasR ? 1 : 0; rb.IsHitTestVisible = hasR;
        }
        grid.Children.Add(lb); grid.Children.Add(rb);
        // Sync is re-run on pointer enter and exit and on every scroll change.
        grid.PointerEntered += (_, _) => Sync();
        grid.PointerExited += (_, _) => Sync();
        sv.ScrollChanged += (_, _) => Sync();
        // A 20px gap below each rail separates it from the next.
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        if (header is not null) stack.Children.Add(header);
        stack.Children.Add(grid);
        return new RailParts(stack, sv, strip);
    }

    /// <summary>
    /// Wraps ParseColor, so an empty or unparsable hex gives a brush of the fallback colour.
    /// </summary>
    public static IBrush Brush(string hex, string fallback = "#7C5CFF") => new SolidColorBrush(ParseColor(hex, fallback));

    /// Parsed hex with a fallback colour for empty or invalid input.
    public static Color ParseColor(string hex, string fallback = "#7C5CFF")
        => string.IsNullOrWhiteSpace(hex) || !Color.TryParse(hex, out var c) ? Color.Parse(fallback) : c;

    /// <summary>
    /// A centred indeterminate bar, with a muted caption only when text is given.
    /// </summary>
    public static Control Spinner(string? text = null)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Children =
            {
                new ProgressBar { IsIndeterminate = true, Width = 160, Height = 4 }
            }
        };
        if (text is not null)
            panel.Children.Add(new TextBlock { Text = text, Classes = { "muted" }, TextAlignment = TextAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Centred muted text for a section that has nothing to show.
    /// </summary>
    public static Control Empty(string text) => new TextBlock
    {
        Text = text, Classes = { "muted" }, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, FontSize = 16
    };
}
