/*
 * Builds a home screen with a large hero banner on top and horizontally scrolling rails of catalog
 * cards below it. On first display, Load fetches the "continue watching" list and every rail's
 * first page in parallel, then fills the hero and rails from the results. The rail set depends on
 * Family.KidsOnly: kids mode uses discover queries built by KidsRails and Args. Each added card is
 * remembered in _catalog with its badge key. While the screen is attached, QualityBadges changes
 * are debounced into ApplyCamFilter, which hides CAM cards, empty rails and a CAM hero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;

namespace Brivebex.UI.Screens;

/// <summary>Главная: полноэкранный hero (backdrop) + горизонтальные dock-ряды под ним.
/// Ряды грузятся параллельно; «Продолжить просмотр» первым.</summary>
public sealed class HomeClassicView : UserControl, IScreen, ISection
{
    public string Section => "home";
    /// <summary>
    /// Holds the spinner until Load finishes, then the rails in display order.
    /// </summary>
    private readonly StackPanel _rows = new();
    private readonly Grid _hero = new() { Height = 520 };
    /// <summary>
    /// Set by OnShown so Load runs at most once per instance.
    /// </summary>
    private bool _loaded;

    public HomeClassicView()
    {
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var stack = new StackPanel();
        stack.Children.Add(_hero);
        stack.Children.Add(_rows);
        scroll.Content = stack;
        Content = scroll;
        _rows.Children.Add(Cards.Spinner());
        _rows.Margin = new Avalonia.Thickness(0, 8, 0, 40);

        // Each badge change restarts this timer, so ApplyCamFilter runs once, 400 ms after the
        // last change.
        _camTimer.Tick += (_, _) => { _camTimer.Stop(); ApplyCamFilter(); };
        _onBadges = _ => Dispatcher.UIThread.Post(() =>
        {
            // With HideCam off, badge changes are ignored here and the filter is not recomputed.
            if (!QualityBadges.HideCam) return;
            _camTimer.Stop();
            _camTimer.Start();
        });
        // Подписка только пока экран в визуальном дереве.
        AttachedToVisualTree += (_, _) => QualityBadges.Changed += _onBadges;
        // Stopping the timer on detach means no filter pass runs on a screen that has left the
        // tree; re-attaching subscribes the same delegate instance again, so -= always removes it.
        DetachedFromVisualTree += (_, _) => { QualityBadges.Changed -= _onBadges; _camTimer.Stop(); };
    }

    // Ряды с карточками и ключами бэджей — для скрытия CAM при включённом тогле.
    private readonly List<(Control Card, List<(Control Poster, string? Key)> Posters)> _catalog = new();
    /// <summary>
    /// Items of the first loaded rail; PickHero searches only these.
    /// </summary>
    private List<CatalogItem> _heroPool = new();
    /// <summary>
    /// The item shown in the hero, or null when the hero is hidden; ApplyCamFilter checks it to
    /// decide on a replacement.
    /// </summary>
    private CatalogItem? _heroItem;
    /// <summary>
    /// Upper-cased after the "СЕРИАЛ"/"ФИЛЬМ" label in the hero.
    /// </summary>
    private string _heroKicker = "";

    // Бэджи приезжают разными порциями — пересчёт скрытия с debounce.
    private readonly DispatcherTimer _camTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly Action<IReadOnlySet<string>> _onBadges;

    public void OnShown()
    {
        // The returned task is discarded, so exceptions from Load are not observed here.
        if (!_loaded) { _loaded = true; _ = Load(); }
    }

    /// <summary>
    /// Loads one page of a rail; several general fetchers ignore the page number, and only the
    /// anime one passes it on to Discover.
    /// </summary>
    internal delegate Task<List<CatalogItem>> Fetch(int page);

    /// <summary>Ряды общего каталога.</summary>
    private static List<(string Title, string? Sub, Fetch Get)> GeneralRails() => new()
    {
        ("В тренде",             "за неделю", _ => Tmdb.Trending("all")),
        ("Популярные фильмы",    null,        _ => Tmdb.Popular("movie")),
        ("Популярные сериалы",   null,        _ => Tmdb.Popular("tv")),
        ("Сейчас в кино",        null,        _ => Tmdb.NowPlaying()),
        ("Высокий рейтинг",      null,        _ => Tmdb.TopRated("movie")),
        ("Аниме",                null,        async p => (await Tmdb.Discover("tv", 16, "popularity.desc", p)).Item1),
    };

    // Детский план: мультяшность через жанры, взрослое убираем сертификатом PG и вычетом жанров.
    internal static List<(string Title, string? Sub, Fetch Get)> KidsRails()
    {
        // The first of January of the previous year, used as the lower release-date bound for the
        // "new cartoons" rail.
        var lastYear = $"{DateTime.Now.Year - 1}-01-01";
        return new()
        {
            ("Популярные мультфильмы", null, p => Tmdb.DiscoverRaw("movie", Args(p, true, ("with_genres", "16"),
                ("without_genres", "27,53,80,10752,9648,10749"), ("sort_by", "popularity.desc")))),
            ("Детские сериалы",        null, p => Tmdb.DiscoverRaw("tv", Args(p, false, ("with_genres", "10762"),
                ("without_genres", "80,9648,10768"), ("sort_by", "popularity.desc")))),
            ("Новые мультфильмы",      null, p => Tmdb.DiscoverRaw("movie", Args(p, true, ("with_genres", "16"),
                ("without_genres", "27,53,80,10752,9648,10749"), ("primary_release_date.gte", lastYear), ("sort_by", "popularity.desc")))),
            ("Для всей семьи",         null, p => Tmdb.DiscoverRaw("movie", Args(p, true, ("with_genres", "10751"),
                ("without_genres", "27,53,80,10752,9648,10749"), ("sort_by", "popularity.desc")))),
            ("Мультсериалы",           null, p => Tmdb.DiscoverRaw("tv", Args(p, false, ("with_genres", "16,10751"),
                ("without_genres", "80,9648,10768"), ("sort_by", "popularity.desc")))),
            ("Русские мультфильмы",    null, p => Tmdb.DiscoverRaw("movie", Args(p, false, ("with_genres", "16"), ("with_original_language", "ru"),
                ("without_genres", "27,53,80,10752,9648,10749"), ("sort_by", "popularity.desc")))),
            ("Русские мультсериалы",   null, p => Tmdb.DiscoverRaw("tv", Args(p, false, ("with_genres", "16"), ("with_original_language", "ru"),
                ("without_genres", "80,9648,10768"), ("sort_by", "popularity.desc")))),
            ("Лучшие мультфильмы",     null, p => Tmdb.DiscoverRaw("movie", Args(p, true, ("with_genres", "16"),
                ("without_genres", "27,53,80,10752,9648,10749"), ("vote_count.gte", "1000"), ("sort_by", "vote_average.desc")))),
            ("Семейные сериалы",       null, p => Tmdb.DiscoverRaw("tv", Args(p, false, ("with_genres", "10751"),
                ("without_genres", "80,9648,10768"), ("sort_by", "popularity.desc")))),
        };
    }

    /// <summary>Параметры discover-запроса: пары ключ/значение, сертификат PG (US) и номер страницы.</summary>
    internal static Dictionary<string, string> Args(int page, bool cert, params (string Key, string Value)[] kv)
    {
        // ToDictionary throws if kv repeats a key, but certification or page keys passed in kv are
        // overwritten below. Example: Args(2, true, ("with_genres", "16")) gives with_genres,
        // certification_country=US, certification.lte=PG and page=2.
        var args = kv.ToDictionary(x => x.Key, x => x.Value);
        if (cert)
        {
            args["certification_country"] = "US";
            args["certification.lte"] = "PG";
        }
        // Page 1 adds no page parameter.
        if (page > 1) args["page"] = page.ToString();
        return args;
    }

    private async Task Load()
    {
        var kids = Family.KidsOnly;
        // «Продолжить просмотр» — из Capi, без аккаунта TMDB.
        var tContinue = HomeView.Safe(() => Capi.Instance.GetContinue(20));
        var rails = kids ? KidsRails() : GeneralRails();
        var tRails = rails.Select(r => HomeView.Safe(() => r.Get(1))).ToList();
        // Waits for every rail and the continue list, so each Result read afterwards is already
        // complete.
        await Task.WhenAll(tRails.Cast<Task>().Append(tContinue));
        // Removes the spinner added in the constructor.
        _rows.Children.Clear();

        // A null rail result becomes an empty list, and Family.Filter runs on every rail. loaded
        // has one entry per rail definition, so it is never empty.
        var loaded = rails.Select((r, i) => (r.Title, r.Sub, Items: Family.Filter(tRails[i].Result ?? new()))).ToList();
        _heroPool = loaded.Count > 0 ? loaded[0].Items : new();
        // In general mode the literal matches the first general rail's title, since that rail
        // feeds the hero pool.
        _heroKicker = kids ? loaded[0].Title : "В тренде";
        var heroItem = PickHero();
        if (heroItem != null) BuildHero(heroItem);

        // «Продолжить просмотр» первым, с прогресс-полоской.
        var cont = tContinue.Result ?? new();
        // Added before the catalog rails so it shows first; non-resumable items get progress 0.
        if (cont.Count > 0)
            _rows.Children.Add(Cards.Rail("Продолжить просмотр",
                cont.Select(c => Cards.Landscape(c.Poster, c.Title, c.EpisodeLabel,
                    c.Resume ? c.Progress : 0, () => OpenContinue(c), 300, 168)).ToList()));

        foreach (var (title, sub, items) in loaded)
            Add(title, items, sub);
        // Only reached when the continue list and every rail came back empty.
        if (_rows.Children.Count == 0)
            _rows.Children.Add(Cards.Empty(kids ? "Детские подборки недоступны — проверьте соединение" : "Каталог недоступен — проверьте соединение"));

        // Запросить бэджи для всех карточек и сразу пересчитать скрытие.
        if (QualityBadges.HideCam)
        {
            // Each distinct non-null key is requested once, even when the same title appears in
            // several rails.
            foreach (var key in _catalog.SelectMany(r => r.Posters).Select(c => c.Key).OfType<string>().Distinct())
                QualityBadges.Request(key, true);
            // Applied right away so badges already known hide cards without waiting for the
            // debounce timer.
            ApplyCamFilter();
        }
    }

    private void Add(string title, List<CatalogItem> items, string? subtitle)
    {
        // Empty rails are never created, so _catalog holds only rails with cards.
        if (items.Count == 0) return;
        // The key can be null; such cards are never hidden as CAM.
        var posters = items.Select(it => (Card: Card(it), Key: QualityBadges.Key(it))).ToList();
        var rail = Cards.Rail(title, posters.Select(p => p.Card).ToList(), subtitle);
        _rows.Children.Add(rail);
        _catalog.Add((rail, posters));
    }

    private static bool Cam(CatalogItem it)
    {
        if (!QualityBadges.HideCam) return false;
        var tag = QualityBadges.Key(it);
        // False when HideCam is off or the item has no key.
        return tag != null && QualityBadges.IsCam(tag);
    }

    /// <summary>
    /// Returns null when no item has a backdrop or every item with one is CAM.
    /// </summary>
    private CatalogItem? PickHero() => _heroPool.FirstOrDefault(t => t.Backdrop != null && !Cam(t));

    /// <summary>Пересчёт скрытия CAM после прихода бэджей: карточки и ряды прячутся или
    /// показываются, текущий hero заменяется.</summary>
    private void ApplyCamFilter()
    {
        // Turning HideCam off and re-running this shows every card and rail again.
        var hide = QualityBadges.HideCam;
        foreach (var (rail, posters) in _catalog)
        {
            var anyShown = false;
            foreach (var (p, key) in posters)
            {
                // Факт неизвестен — карточку не прячем.
                var show = !hide || key == null || !QualityBadges.IsCam(key);
                // A card with a null or non-CAM key is shown even when hiding is on.
                p.IsVisible = show;
                anyShown |= show;
            }
            // A rail is hidden exactly when all of its cards are hidden.
            rail.IsVisible = anyShown;   // в «Сейчас в кино» после скрытия могут остаться только CAM
        }

        // The hero changes only when its current item is CAM; otherwise it stays even if a better
        // candidate appears.
        if (_heroItem != null && Cam(_heroItem))
        {
            var next = PickHero();
            if (next != null) BuildHero(next);
            else { _hero.Children.Clear(); _hero.IsVisible = false; _heroItem = null; }
        }
    }

    /// <summary>
    /// Poster cards are 168×252; clicking opens details without autoplay.
    /// </summary>
    private static Control Card(CatalogItem it) =>
        Cards.Poster(it, i => Nav.Push(new DetailsView(i.Type, i.Id)), 168, 252);
    // клик — всегда страница деталей

    /// <summary>Тап по «Продолжить просмотр»: страница деталей с сохранённой позицией.</summary>
    private static void OpenContinue(ContinueItem c) =>
        Nav.Push(new DetailsView(c.Type, c.TmdbId, autoPlay: c));
    private void BuildHero(CatalogItem it)
    {
        // Recorded before building so ApplyCamFilter can later check this item.
        _heroItem = it;
        _hero.IsVisible = true;
        _hero.Children.Clear();
        // Backdrop в оригинальном размере; UniformToFill кропает под соотношение hero.
        _hero.Children.Add(new AsyncImage { Url = it.Backdrop?.Replace("/w1280", "/original"), Stretch = Stretch.UniformToFill, DecodeWidth = 1920, Opacity = 0.9 });
        // Grid children share one cell and are drawn in order, so this vertical gradient lies over
        // the image and under the text.
        _hero.Children.Add(new Avalonia.Controls.Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#330B0C10"), 0), new GradientStop(Color.Parse("#000B0C10"), 0.45), new GradientStop(Color.Parse("#FF0B0C10"), 1) },
            },
        });
        // A horizontal gradient from the left edge behind the text column.
        _hero.Children.Add(new Avalonia.Controls.Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#E60B0C10"), 0), new GradientStop(Color.Parse("#000B0C10"), 0.7) },
            },
        });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Avalonia.Thickness(56, 0, 56, 36), Spacing = 10, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        // For example a film under the trending kicker reads "ФИЛЬМ  ·  В ТРЕНДЕ".
        left.Children.Add(new TextBlock { Text = (it.IsTv ? "СЕРИАЛ" : "ФИЛЬМ") + "  ·  " + _heroKicker.ToUpperInvariant(), Classes = { "caps" } });
        left.Children.Add(new TextBlock { Text = it.Title, Classes = { "h1" }, TextWrapping = TextWrapping.Wrap, FontSize = 46 });
        left.Children.Add(new TextBlock { Text = it.Subtitle, Classes = { "muted" }, FontSize = 16 });
        // The overview line is omitted when the text is null or empty.
        if (!string.IsNullOrEmpty(it.Overview))
            left.Children.Add(new TextBlock { Text = it.Overview, TextWrapping = TextWrapping.Wrap, MaxLines = 3, FontSize = 15,
                Foreground = Cards.Brush("#CFD3E0"), MaxWidth = 640 });
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var play = new Button { Classes = { "primary" }, Content = "▶   Смотреть", MinWidth = 160 };
        // "Смотреть" opens details with autoStart, while "Подробнее" opens the same page without
        // it.
        play.Click += (_, _) => Nav.Push(new DetailsView(it.Type, it.Id, autoStart: true));
        var info = new Button { Content = "Подробнее" };
        info.Click += (_, _) => Nav.Push(new DetailsView(it.Type, it.Id));
        btns.Children.Add(play); btns.Children.Add(info);
        left.Children.Add(btns);
        _hero.Children.Add(left);
    }
}
