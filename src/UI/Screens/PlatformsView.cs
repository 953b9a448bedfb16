/*
 * Shows a rail of platform tiles and, below it, rows of catalog items for the selected platform.
 * Tile builds each tile and records its wrapper and frame in _tiles, which UpdateTiles restyles to
 * mark the selection. Select loads every applicable row concurrently and replaces the row panel
 * only if no newer selection began meanwhile, tracked by _seq. Keyboard or remote focus selects a
 * tile after a 500 ms dwell, while a click selects at once. The selected id is static, so a new
 * instance starts from the last platform chosen.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Concurrent;
using Brivebex.UI.Controls;
using static Brivebex.UI.Controls.ControlAlso;
using Brivebex.Core;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Brivebex.UI.Screens;

public sealed class PlatformsView : UserControl, IScreen, ISection
{
    readonly StackPanel _rows = new();
    readonly TextBlock _status = new() { FontSize = 18, FontWeight = FontWeight.Medium,
        Foreground = Tv.Muted, Margin = new(56, 18, 56, 0), IsVisible = false };
    /// <summary>
    /// Keyed by platform id and filled by Tile during construction; UpdateTiles skips ids with no
    /// entry.
    /// </summary>
    readonly Dictionary<string, (Border, Border)> _tiles = new();   // обёртка, рамка
    /// <summary>
    /// Delay before a focused tile is selected, so moving focus quickly across several tiles loads
    /// only the one where focus rests.
    /// </summary>
    readonly Avalonia.Threading.DispatcherTimer _dwell = new() { Interval = TimeSpan.FromMilliseconds(500) };
    Platforms.Def? _dwellP;
    /// <summary>
    /// Id whose rows are actually displayed; set only after a load completes, whereas _selId
    /// changes as soon as Select starts.
    /// </summary>
    string _shownId = "";
    /// <summary>
    /// Static, so the choice survives leaving the screen and building a new view.
    /// </summary>
    static string _selId = Platforms.All[0].Id;
    /// <summary>
    /// Incremented on every Select; a finished load compares its captured value with this to detect
    /// that it was superseded.
    /// </summary>
    int _seq;
    bool _loaded;
    ScrollViewer _tileScroll = null!;
    public string Section => "platforms";

    public PlatformsView()
    {
        // The timer stops itself, so each dwell selects the focused platform once.
        _dwell.Tick += (_, _) => { _dwell.Stop(); if (_dwellP != null) Select(_dwellP); };
        // Stopping on detach keeps a pending dwell from starting a load after the view has left
        // the screen.
        DetachedFromVisualTree += (_, _) => _dwell.Stop();

        var root = new StackPanel { Margin = new(0, 44, 0, 40) };
        root.Children.Add(new TextBlock { Text = "Платформы", FontSize = 34,
            FontWeight = FontWeight.ExtraBold, LetterSpacing = -0.8,
            Foreground = Tv.White, Margin = new(56, 0, 56, 8) });

        var r = Cards.RailWith(null,
            Platforms.All.Select(Tile), 84, 12);
        _tileScroll = r.Scroll;
        root.Children.Add(r.Root);

        root.Children.Add(_status);
        _rows.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty,
            Duration = TimeSpan.FromMilliseconds(200) }];
        root.Children.Add(_rows);
        var scroll = new ScrollViewer { Content = root,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Content = scroll;
    }

    // Вернулись с карточки — восстанавливаем выделенный тайл, иначе фокус лезет на фильмы.
    public void OnShown()
    {
        if (_loaded) return;                  // вернулись — состояние держим
        _loaded = true;
        // Falls back to the first platform if the stored id is not in Platforms.All.
        var p = Platforms.All.FirstOrDefault(x => x.Id == _selId) ?? Platforms.All[0];
        UpdateTiles(p.Id);
        Select(p, true);
        // Posted at Loaded priority so the tile has been laid out before BringIntoView scrolls the
        // rail to it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_tiles.TryGetValue(p.Id, out var t)) t.Item1.BringIntoView();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    Control Tile(Platforms.Def p)
    {
        // Стекло поверх лого: верхний блик — читаемость тёмных лого, не затеняя цвет.
        var card = new Grid();
        card.Children.Add(new Border { Background = new RadialGradientBrush
        {
            Center = new(0.18, 0, RelativeUnit.Relative),
            GradientOrigin = new(0.18, 0, RelativeUnit.Relative),
            RadiusX = new(1.2, RelativeUnit.Relative),
            RadiusY = new(0.9, RelativeUnit.Relative),
            GradientStops = [new(Color.FromArgb(0x29, 255, 255, 255), 0), new(Color.FromArgb(0, 255, 255, 255), 0.58)],
        } });
        var logo = Tmdb.ImgUrl(p.Logo, "w300");
        if (logo is not null)
            card.Children.Add(new Border { Padding = new Thickness(18, 14),
                Child = new BrandLogo(logo, p.Ink) { MaxHeight = 56 } });
        else card.Children.Add(new TextBlock { Text = p.Name, FontSize = 15,
            FontWeight = FontWeight.ExtraBold, Foreground = Tv.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center });
        var frame = new Border { CornerRadius = new(14), BorderThickness = new(2),
            BorderBrush = Brushes.Transparent, IsHitTestVisible = false };
        card.Children.Add(frame);
        card.Children.Add(Tv.Ring(14).Also(x => x.ZIndex = 100));
        var border = new Border { Width = 148, Height = 84, CornerRadius = new(14),
            ClipToBounds = true, Child = card,
            Background = new LinearGradientBrush
            {
                StartPoint = new(0.33, 0.03, RelativeUnit.Relative),
                EndPoint = new(0.67, 0.97, RelativeUnit.Relative),
                GradientStops = [new(Color.Parse(p.C1), 0), new(Color.Parse(p.C2), 1)],
            } };
        var c = new Border { CornerRadius = new(14), Child = border,
            BoxShadow = Shadow(p, false) };
        // The wrapper carries the selection glow and the frame the selection border; UpdateTiles
        // restyles both.
        _tiles[p.Id] = (c, frame);
        var btn = new Button { Classes = { "cardbtn", "tile" }, Content = c, Margin = new(0) };
        ToolTip.SetTip(btn, p.Name);
        btn.Click += (_, _) => Select(p);
        btn.GotFocus += (_, e) =>
        {
            // Only non-pointer focus starts the dwell; pointer selection goes through Click.
            // Restarting the timer resets the 500 ms countdown on each focus move.
            if (e.NavigationMethod != NavigationMethod.Pointer) { _dwellP = p; _dwell.Stop(); _dwell.Start(); }
        };
        return btn;
    }

    // Выбранной платформе — её брендовое свечение (R,G,B); иначе мягкая тень на фоне.
    static BoxShadows Shadow(Platforms.Def p, bool selected)
    {
        // A dark drop shadow is always present; the second layer is tinted with the platform's
        // Glow, alpha 0x61 when selected versus 0x24 otherwise.
        var (r, g, b) = p.Glow;
        return new BoxShadows(
            new BoxShadow { OffsetY = 4, Blur = 12, Color = Color.FromArgb(0x61, 0, 0, 0) },
            [new BoxShadow { OffsetY = 3, Blur = 10,
                Color = Color.FromArgb(selected ? (byte)0x61 : (byte)0x24, r, g, b) }]);
    }

    void UpdateTiles(string id)
    {
        foreach (var p in Platforms.All)
        {
            if (!_tiles.TryGetValue(p.Id, out var t)) continue;
            bool on = p.Id == id;
            // Only the matching tile gets the white frame and stronger glow; every other
            // registered tile is reset.
            t.Item2.BorderBrush = on ? Cards.Brush("#D9FFFFFF") : Brushes.Transparent;
            t.Item1.BoxShadow = Shadow(p, on);
        }
    }

    async Task Select(Platforms.Def p, bool force = false)
    {
        // Skips reloading when the platform is both selected and already displayed, such as a
        // repeat click or a dwell landing on the current tile.
        if (!force && p.Id == _shownId && _selId == p.Id) return;
        _selId = p.Id; UpdateTiles(p.Id);
        var my = ++_seq;
        // With rows already visible they are dimmed, through the 200 ms opacity transition, rather
        // than replaced by the loading text.
        if (_rows.Children.Count > 0) _rows.Opacity = 0.55;
        else { _status.Text = "Загрузка…"; _status.IsVisible = true; }
        // Keeps only rows for which RowParams returns non-null; this list and results are indexed
        // in parallel below.
        var defs = Platforms.Rows.Where(r => Platforms.RowParams(p, r.Item2, r.Item3) is not null).ToList();
        // Task.WhenAll returns results in the order of defs, which the loop below relies on.
        var results = await Task.WhenAll(defs.Select(r => Platforms.Row(p, r.Item2, r.Item3)));
        if (my != _seq) return;   // перебили другой платформой
        _shownId = p.Id; _rows.Children.Clear(); _rows.Opacity = 1;
        for (int i = 0; i < defs.Count; i++)
            if (results[i].Count > 0) _rows.Children.Add(Row(p, defs[i].Item1, defs[i].Item2, defs[i].Item3, results[i]));
        _status.IsVisible = _rows.Children.Count == 0;
        if (_status.IsVisible) _status.Text = $"Для «{p.Name}» ничего не нашлось";
    }

    Control Row(Platforms.Def p, string title, string type, bool fresh,
        List<CatalogItem> items)
    {
        var header = (StackPanel)Tv.RowHeader(title, p.Name);
        var all = new Button { Classes = { "link" }, Margin = new(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom,
            Content = Tv.T("Все ›", 15, FontWeight.SemiBold, Tv.Text2) };
        all.Click += (_, _) => OpenAll(p, type, fresh);
        header.Children.Add(all);
        var posters = items.Select<CatalogItem, Control>(it =>
        {
            var c = Cards.Poster(it, i => Nav.Push(new DetailsView(i.Type, i.Id)), 150);
            c.Margin = new(0);
            return c;
        });
        var rail = Cards.RailWith(header, posters, 225, 14, 56);
        rail.Root.Margin = new(0, 14, 0, 6);
        return rail.Root;
    }

    static void OpenAll(Platforms.Def p, string type, bool fresh)
    {
        // With the server available, opens the full catalog filtered by kind and platform, sorted
        // "new" when fresh and "pop" otherwise.
        if (!CatalogView.ServerMissing)
        {
            Nav.Push(new CatalogView(new CatalogPhrase.Entry { Query = new() { ["kind"] = type,
                ["platform"] = p.Id, ["sort"] = fresh ? "new" : "pop" } }));
            return;
        }
        // Fallback collection: page 1 repeats the same Row query and every later page is empty, so
        // it shows a single page.
        Nav.Push(new CollectionView((type == "tv" ? "Сериалы — " : "Фильмы — ") + p.Name,
            page => page == 1 ? Platforms.Row(p, type, fresh)
                              : Task.FromResult(new List<CatalogItem>())));
    }
}
