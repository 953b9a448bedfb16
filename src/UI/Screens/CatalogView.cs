using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

namespace Brivebex.UI.Screens;

/// <summary>
/// Каталог: фильтры (вид, сортировка, жанр, страна, годы, платформа) и сетка с подгрузкой по скроллу.
/// Данные — каталог сервера (/capi/catalog); сервер без каталога — прежний CatalogClassicView.
/// </summary>
public sealed class CatalogView : UserControl, IScreen, ISection
{
    public string Section => "catalog";

    /// <summary>
    /// Set after the first 404 from /capi/catalog and kept for the app's lifetime, so later catalogs
    /// go straight to the classic one and PlatformsView stops offering the filtered catalog.
    /// </summary>
    public static bool ServerMissing { get; set; }

    static readonly (string Label, string? Value)[] Kinds = { ("Фильмы", "movie"), ("Сериалы", "tv") };
    static readonly (string Label, string? Value)[] Sorts = { ("Популярные", "pop"), ("Новинки", "new"), ("Высокий рейтинг", "rating") };
    static readonly (string Label, string? Value)[] MovieGenres = G("Все жанры", (28, "Боевик"), (35, "Комедия"), (18, "Драма"),
        (878, "Фантастика"), (53, "Триллер"), (27, "Ужасы"), (10749, "Мелодрама"), (12, "Приключения"), (80, "Криминал"),
        (9648, "Детектив"), (14, "Фэнтези"), (16, "Мультфильм"), (10751, "Семейный"), (99, "Документальный"), (36, "История"),
        (10752, "Военный"), (10402, "Музыка"), (37, "Вестерн"), (10770, "Телефильм"));
    static readonly (string Label, string? Value)[] TvGenres = G("Все жанры", (18, "Драма"), (35, "Комедия"), (80, "Криминал"),
        (10765, "Фантастика и фэнтези"), (10759, "Боевик и приключения"), (9648, "Детектив"), (16, "Мультфильм"), (10751, "Семейный"),
        (10762, "Детский"), (99, "Документальный"), (10764, "Реалити"), (10767, "Ток-шоу"), (10768, "Война и политика"),
        (10766, "Мыльная опера"), (10763, "Новости"), (37, "Вестерн"));
    static readonly (string Label, string? Value)[] CountryOpts = new (string, string?)[] { ("Все страны", null) }
        .Concat(new[] { "RU", "SU", "US", "GB", "FR", "DE", "IT", "ES", "KR", "JP", "CN", "IN", "TR" }
            .Select(c => (Countries.Name(c), (string?)c))).ToArray();
    static readonly (string Label, string? Value)[] Years = { ("Все годы", null), ("2020-е", "2020-2029"), ("2010-е", "2010-2019"),
        ("2000-е", "2000-2009"), ("1990-е", "1990-1999"), ("1980-е", "1980-1989"), ("Раньше", "1900-1979") };
    static readonly (string Label, string? Value)[] PlatformOpts = new (string, string?)[] { ("Все платформы", null) }
        .Concat(Platforms.All.Select(p => (p.Name, (string?)p.Id))).ToArray();

    static (string, string?)[] G(string all, params (int Id, string Name)[] g) =>
        new (string, string?)[] { (all, null) }.Concat(g.Select(x => (x.Name, (string?)x.Id.ToString()))).ToArray();

    /// <summary>The request as the server gets it; pills only set or remove keys in it.</summary>
    readonly Dictionary<string, string> _q = new();
    readonly string? _studioName;
    /// <summary>
    /// An entry with ready TMDB filters (a genre or studio chip) can be served by Tmdb discover when
    /// the server has no catalog; _local is that mode.
    /// </summary>
    readonly bool _canLocal;
    bool _local, _classic, _loaded, _busy, _echoed;
    int _page = 1, _total = 1, _gen;
    string? _title;
    readonly List<(string Key, StackPanel Row, (string Label, string? Value)[] Opts)> _rows = new();
    readonly StackPanel _filters = new() { Margin = new Avalonia.Thickness(56, 0, 56, 8), Spacing = 8 };
    readonly WrapPanel _chips = new();
    readonly WrapPanel _grid = new() { Margin = new Avalonia.Thickness(56, 8, 42, 40) };
    readonly TextBlock _status = new() { Classes = { "muted" }, FontSize = 16, Margin = new Avalonia.Thickness(56, 8, 56, 0), IsVisible = false };
    readonly ScrollViewer _sv = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

    public CatalogView() : this(null) { }

    /// <summary>Каталог сразу с запросом: подборка главной, чип жанра или студии, ряд платформы.</summary>
    public CatalogView(CatalogPhrase.Entry? entry)
    {
        if (entry is null) { _q["kind"] = "movie"; _q["sort"] = "pop"; }
        else
        {
            foreach (var (k, v) in entry.Query) _q[k] = v;
            if (entry.Kind is { Length: > 0 } kind) _q["kind"] = kind;
            if (entry.GenreId > 0) _q["genre"] = entry.GenreId.ToString();
            // A network is a TV channel or platform, so its catalog is of series.
            if (entry.StudioId > 0) _q[entry.StudioNet ? "network" : "studio"] = entry.StudioId.ToString();
            if (entry.StudioNet && !_q.ContainsKey("kind")) _q["kind"] = "tv";
            _studioName = entry.StudioName;
            _canLocal = entry.GenreId > 0 || entry.StudioId > 0;
        }

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Каталог", Classes = { "h1" }, Margin = new Avalonia.Thickness(56, 44, 56, 16) });
        panel.Children.Add(_filters);
        panel.Children.Add(_status);
        panel.Children.Add(_grid);
        _sv.Content = panel;
        // Loading starts within 600 px of the bottom; the busy check absorbs repeated scroll events.
        _sv.ScrollChanged += (_, _) => { if (_sv.Viewport.Height > 0 && _sv.Offset.Y > _sv.Extent.Height - _sv.Viewport.Height - 600) _ = LoadMore(); };
        Content = _sv;
        BuildFilters();
    }

    public void OnShown()
    {
        // Returning to the screen keeps the grid and scroll; the classic catalog handles itself.
        if (_loaded || _classic) return;
        _loaded = true;
        if (ServerMissing && !_canLocal) { ToClassic(); return; }
        if (ServerMissing) { _local = true; BuildFilters(); }
        Reload();
    }

    /// <summary>Прежний каталог, когда сервер не знает /capi/catalog.</summary>
    void ToClassic()
    {
        ServerMissing = true;
        _classic = true;
        _gen++;
        var classic = new CatalogClassicView();
        Content = classic;
        classic.OnShown();
    }

    void BuildFilters()
    {
        _filters.Children.Clear();
        _rows.Clear();
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        top.Children.Add(PillRow("kind", Kinds));
        top.Children.Add(new Border { Width = 18 });
        top.Children.Add(PillRow("sort", Sorts));
        _filters.Children.Add(top);
        _filters.Children.Add(Scroll(PillRow("genre", _q.GetValueOrDefault("kind") == "tv" ? TvGenres : MovieGenres)));
        _filters.Children.Add(Scroll(PillRow("country", CountryOpts)));
        _filters.Children.Add(Scroll(PillRow("year", Years)));
        // Platforms are the server's knowledge; Tmdb discover alone has no such filter.
        if (!_local) _filters.Children.Add(Scroll(PillRow("platform", PlatformOpts)));
        _filters.Children.Add(_chips);
        Mark();
    }

    static ScrollViewer Scroll(Control c) => new()
    {
        Content = c, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    StackPanel PillRow(string key, (string Label, string? Value)[] opts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (label, value) in opts)
        {
            var b = new Button { Classes = { "pill" }, Content = label };
            b.Click += (_, _) => Set(key, value);
            row.Children.Add(b);
        }
        _rows.Add((key, row, opts));
        return row;
    }

    void Set(string key, string? value)
    {
        if (value is null) _q.Remove(key); else _q[key] = value;
        // Genre ids differ between films and series, so a change of kind drops the genre.
        if (key == "kind") { _q.Remove("genre"); BuildFilters(); }
        Reload();
    }

    /// <summary>Lights the pill of each row's current value, "all" when the key is absent.</summary>
    void Mark()
    {
        foreach (var (key, row, opts) in _rows)
        {
            var cur = _q.GetValueOrDefault(key);
            for (var i = 0; i < opts.Length; i++) row.Children[i].Classes.Set("selected", opts[i].Value == cur);
        }
        // Filters without a pill (studio, network, phrase) show as chips that remove them.
        _chips.Children.Clear();
        void Chip(string text, params string[] keys)
        {
            var b = new Button { Classes = { "pill", "selected" }, Content = text + "  ✕", Margin = new Avalonia.Thickness(0, 0, 6, 0) };
            b.Click += (_, _) => { foreach (var k in keys) _q.Remove(k); _title = null; Reload(); };
            _chips.Children.Add(b);
        }
        if (_q.ContainsKey("studio") || _q.ContainsKey("network"))
            Chip((_q.ContainsKey("network") ? "Канал: " : "Студия: ") + (_studioName ?? "выбрана"), "studio", "network");
        if (_q.TryGetValue("phrase", out var ph)) Chip(_title ?? ph, "phrase");
    }

    void Reload()
    {
        // A new generation makes requests still in flight drop their results.
        _gen++;
        _page = 1;
        _total = 1;
        _grid.Children.Clear();
        _status.IsVisible = false;
        Mark();
        _ = LoadMore();
    }

    async Task LoadMore()
    {
        if (_busy || _classic || _page > _total) return;
        _busy = true;
        var gen = _gen;
        try
        {
            var shown = 0;
            var fetched = 0;
            do
            {
                var (items, pages) = _local ? await Discover(_page) : await Server(_page);
                if (gen != _gen) return;
                _total = pages;
                _page++;
                fetched++;
                foreach (var it in Family.Filter(items))
                {
                    var tile = Cards.Poster(it, i => Nav.Push(new DetailsView(i.Type, i.Id)));
                    tile.Margin = new Avalonia.Thickness(0, 0, 14, 18);
                    _grid.Children.Add(tile);
                    shown++;
                }
                // The kids filter can empty whole pages, so up to 5 pages are fetched at a time.
            } while (Family.KidsOnly && shown < 12 && fetched < 5 && _page <= _total);
            if (_grid.Children.Count == 0) Status("Ничего не нашлось — попробуйте убрать часть фильтров");
        }
        catch (HttpError e) when (e.Status == 404 && !_local && _page == 1)
        {
            Diag.Log("catalog", "сервер без /capi/catalog (404) — прежний каталог");
            ServerMissing = true;
            if (!_canLocal) ToClassic();
            else { _local = true; BuildFilters(); Reload(); }
        }
        catch (Exception e)
        {
            if (gen != _gen) return;
            // Paging stops until the next reload, so a short page does not retry in a loop.
            _total = 0;
            Diag.Log("catalog", e.Message);
            if (_grid.Children.Count == 0) Status("Не удалось загрузить каталог: " + e.Message);
            else MainWindow.Instance?.ShowToast("Каталог: " + e.Message, 3000);
        }
        finally
        {
            _busy = false;
            if (gen != _gen) _ = LoadMore();
            // A page shorter than the window leaves nothing to scroll, so the next one is asked for at once.
            else Dispatcher.UIThread.Post(() =>
            {
                if (gen == _gen && _sv.Viewport.Height > 0 && _sv.Extent.Height <= _sv.Viewport.Height + 600) _ = LoadMore();
            }, DispatcherPriority.Background);
        }
    }

    void Status(string text) { _status.Text = text; _status.IsVisible = true; }

    async Task<(List<CatalogItem>, int)> Server(int page)
    {
        var res = await Capi.Instance.GetCatalog(_q, page);
        // The first answer tells how the server read a phrase; its filters light the pills. Taken
        // once, so later picks are not overwritten; the phrase itself stays until its chip is removed.
        if (!_echoed && _q.ContainsKey("phrase"))
        {
            _echoed = true;
            _title = res.Title;
            foreach (var (k, v) in res.Query) if (k != "phrase" && v != "") _q[k] = v;
            if (res.Query.ContainsKey("kind")) BuildFilters(); else Mark();
        }
        return (res.Items, Math.Max(1, res.Pages));
    }

    /// <summary>Тот же запрос напрямую в TMDB discover; конец — первая пустая страница.</summary>
    async Task<(List<CatalogItem>, int)> Discover(int page)
    {
        var type = _q.GetValueOrDefault("kind") == "tv" ? "tv" : "movie";
        var date = type == "tv" ? "first_air_date" : "primary_release_date";
        var a = new Dictionary<string, string>
        {
            ["page"] = page.ToString(),
            ["sort_by"] = _q.GetValueOrDefault("sort") switch { "new" => date + ".desc", "rating" => "vote_average.desc", _ => "popularity.desc" },
        };
        if (_q.TryGetValue("genre", out var g)) a["with_genres"] = g;
        if (_q.TryGetValue("country", out var c)) a["with_origin_country"] = c;
        if (_q.TryGetValue("studio", out var s)) a["with_companies"] = s;
        if (_q.TryGetValue("network", out var n)) a["with_networks"] = n;
        if (_q.TryGetValue("year", out var y) && y.Split('-') is [var from, var to])
        {
            a[date + ".gte"] = from + "-01-01";
            a[date + ".lte"] = to + "-12-31";
        }
        // Newest and best are taken among released titles with some votes, as in Platforms.RowParams.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        if (_q.GetValueOrDefault("sort") is "new" or "rating")
        {
            if (string.CompareOrdinal(a.GetValueOrDefault(date + ".lte", today), today) >= 0) a[date + ".lte"] = today;
            a["vote_count.gte"] = _q.GetValueOrDefault("sort") == "rating" ? "100" : "5";
        }
        var items = await Tmdb.DiscoverRaw(type, a);
        return (items, items.Count == 0 ? page - 1 : page + 1);
    }
}
