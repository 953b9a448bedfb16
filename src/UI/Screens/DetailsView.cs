/*
 * Builds the details screen for one title and keeps it in step with the player and subscriptions.
 * The constructor creates the layout containers, shows a spinner and recalls cached title info.
 * While the view is attached to the visual tree, it listens for the player closing and for
 * subscription changes. The first OnShown starts loading, and later calls only resync the header's
 * scrolled state. Once details arrive, Build lays out the backdrop layers and the scrolling page;
 * OnScroll dims the backdrop and FirstScreen sizes the hero, both driven by viewport and scroll
 * events. PickStartEpisode picks the opening season and episode by a fixed order of priority.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Tv = Brivebex.UI.Controls.Tv;

namespace Brivebex.UI.Screens;

/// <summary>
/// Карточка тайтла: герой с динамическим бэкдропом, под ним в одну колонку —
/// оценки, синопсис, «Смотреть/Трейлер/В Избранное», подбор, актёры, блоки
/// жанр/студия/сеттинг, рекомендации. У сериалов под героем — эпизоды.
/// </summary>
public sealed partial class DetailsView : UserControl, IScreen, IFullBleed
{
    private readonly string _type;
    private readonly int _id;
    private readonly bool _autoStart;
    private readonly ContinueItem? _autoPlay;
    /// <summary>
    /// Both must be positive for PickStartEpisode to use them; either one at 0 means no explicit
    /// episode was requested.
    /// </summary>
    private readonly int _askSeason, _askEpisode;
    public string? DevAction { get; init; }

    private readonly Grid _root;
    private bool _loaded;
    private MediaDetails? _d;
    private TitleInfo? _title;
    private HistoryItem? _hist;
    private HashSet<string> _watched = new();

    // выбор
    private int _season = 1, _selEp = 1;
    private bool _fav, _bm, _seen;
    private AggregatedStreams _streams = new();
    private VoiceOption? _voice;
    private string _quality = "";
    private string? _stickyId;
    private string? _stickyName;
    private List<string> _voiceMissed = new();
    private bool _voiceMissToasted;
    private int _resolveSeq;
    private bool _resolving;
    private bool _resolveFailed;
    private bool _playing;
    private bool _playWhenReady;
    private int _pendingEp;
    private List<Review> _reviews = new();
    private string _reviewSource = "";
    private double _myShows10;
    private List<Award> _awards = new();
    private int _awardWins, _awardNoms;
    private bool _awardsAll;
    private List<CatalogItem> _collab = new();
    private readonly HashSet<string> _revOpen = new();

    // разметка: бэкдроп-слои
    private readonly Grid _bdLayer;
    private readonly AsyncImage _bdImg;
    private readonly Border _bdDeep;

    private readonly ScrollViewer _sv;
    private readonly StackPanel _page;
    private readonly Panel _heroSlot;
    private readonly StackPanel _hero, _acts, _sections;
    private Control? _epsSection;
    private StackPanel? _epsHead;
    private Border? _seasonCap;
    private StackPanel? _epsRailHost;
    private ScrollViewer? _epsScroll;
    private int _actsFit;                   // уровень ужатия ряда действий: 0 — полный, 3 — одни значки
    private readonly double[] _fitNeed;     // ширина ряда, измеренная на каждом уровне ужатия; 0 — ещё не мерили
    private bool _deep;
    private bool _synOpen;

    private readonly Action _onPlayerClosed;
    private readonly Action _onSubs;
    private bool _subBusy;
    private StackPanel? _sheetBody;
    private bool _voicesExpanded;

    public DetailsView(string type, int id, bool autoStart = false,
        ContinueItem? autoPlay = null, int season = 0, int episode = 0)
    {
        _type = type; _id = id; _autoStart = autoStart; _autoPlay = autoPlay;
        _askSeason = season; _askEpisode = episode;
        // оболочка: бэкдроп под контентом, прокрут по всей высоте
        Content = _root = new Grid { Background = Tv.Bg, ClipToBounds = true };
        // Not hit-testable, so the backdrop never takes pointer input meant for the scroller above
        // it.
        _bdLayer = new Grid { IsHitTestVisible = false };
        _bdImg = new AsyncImage { Stretch = Stretch.UniformToFill, DecodeWidth = 1920 };
        _bdDeep = new Border { Opacity = 0 };
        _sv = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _page = new StackPanel();
        _heroSlot = new Panel();
        _hero = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(56, 112, 56, 46), MaxWidth = 1000 };
        _acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 11, Margin = new Thickness(0, 20, 0, 0) };
        _sections = new StackPanel();
        // One slot per shrink level of _actsFit, levels 0 to 3.
        _fitNeed = new double[4];

        _root.Children.Add(_bdLayer);
        // The spinner stays until Build or ShowKidsBlocked clears the root's children.
        _root.Children.Add(Cards.Spinner());

        // Cached title info is read synchronously, so the hero can show it before any server data
        // arrives.
        _title = TitleInfo.Recall(type, id);

        // окно вернулось из плеера: тихое обновление истории,
        // чтобы «Смотреть» стало «Продолжить»
        _onPlayerClosed = () =>
        {
            // The 1.5 s delay runs in a task continuation that may not be on the UI thread, so the
            // history refresh is posted back to the dispatcher.
            _ = Task.Delay(1500).ContinueWith(_ => Dispatcher.UIThread.Post(() => _ = RefreshHistory()));
        };
        // подписки обновлены: герой перестраивается без перезапуска
        _onSubs = () => Dispatcher.UIThread.Post(() => { if (_d != null) RebuildHero(); });

        // подписки живут ровно пока экран на экране: иначе каждая открытая карточка
        // копила бы обработчик (в том числе закрытого плеера) за остальным приложением
        AttachedToVisualTree += (_, _) =>
        {
            // Attach and detach check the same window instance, so a handler is only removed if it
            // could have been added.
            if (MainWindow.Instance != null)
                MainWindow.Instance.PlayerClosed += _onPlayerClosed;
            Notify.SubsChanged += _onSubs;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (MainWindow.Instance != null)
                MainWindow.Instance.PlayerClosed -= _onPlayerClosed;
            Notify.SubsChanged -= _onSubs;
        };
    }

    public void OnShown()
    {
        // The first show starts loading. Later shows only re-sync the header state, at Background
        // priority, and only if this screen is still the current one.
        if (_loaded) Dispatcher.UIThread.Post(() =>
        { if (Equals(Nav.Current, this)) MainWindow.Instance?.SetHeaderScrolled(_sv.Offset.Y > 4); }, DispatcherPriority.Background);
        else { _loaded = true; _ = LoadDetails(); }
    }

    /// <summary>
    /// Before details load, the type string decides, so "tv" counts as a series.
    /// </summary>
    private bool IsTv => _d?.IsTv ?? _type == "tv";

    private void PickStartEpisode()
    {
        // Requires loaded details; films keep the default season and episode.
        MediaDetails d = _d!;
        if (!d.IsTv) return;
        // явно пришли «Продолжить» – берём ровно ту серию, не пересчитывая
        if (_askSeason > 0 && _askEpisode > 0)
        {
            _season = _askSeason; _selEp = _askEpisode;
            return;
        }
        // открыли с готового адреса «Смотреть» из страницы продолжения:
        // Resume – стоять на той серии, NextEpisode (конец сезона) – на первой
        // серии следующего, без перепроверки уже просмотренного
        if (_autoPlay != null)
        {
            if (_autoPlay.Resume && _autoPlay.Season > 0)
            {
                _season = _autoPlay.Season;
                _selEp = Math.Max(1, _autoPlay.Episode);
                return;
            }
            if (_autoPlay.NextSeason > 0)
            {
                _season = _autoPlay.NextSeason;
                _selEp = Math.Max(1, _autoPlay.NextEpisode);
                return;
            }
        }
        // Without an explicit request or autoPlay, history is used if it names a season.
        if (_hist is { Season: > 0 } h)
        {
            // серия из истории досмотрена – открываем следующую
            if (h.Progress >= 0.95 &&
                NextEpisodeOf(h.Season, h.Episode) is (int ns, int ne))
            { _season = ns; _selEp = ne; return; }
            _season = h.Season;
            _selEp = Math.Max(1, h.Episode);
            return;
        }
        // With no seasons listed, it falls back to season 1, episode 1.
        _season = d.Seasons.FirstOrDefault()?.Number ?? 1;
        _selEp = 1;
    }

    // следующая серия после (s,e): конец сезона переносит на начало следующего
    private (int S, int E)? NextEpisodeOf(int season, int episode)
    {
        MediaDetails d = _d!;
        // Seasons are sorted by number, so "next season" follows numbering, not the list order.
        List<Season> ss = d.Seasons.OrderBy(x => x.Number).ToList();
        int i = ss.FindIndex(x => x.Number == season);
        if (i < 0) return null;
        Season sc = ss[i];
        // The last episode is the highest listed number. With no episodes listed, EpisodeCount is
        // used; for example, EpisodeCount 8 at episode 8 moves on to the next season.
        int last = sc.Episodes.Count > 0 ? sc.Episodes.Max(x => x.Number) : sc.EpisodeCount;
        if (episode < last) return (season, episode + 1);
        if (i + 1 < ss.Count) return (ss[i + 1].Number, 1);
        // Returns null for an unknown season or the final episode of the final season.
        return null;
    }

    private void ShowKidsBlocked(string? rating)
    {
        // Removes everything, including the spinner and the backdrop layer, leaving only the
        // message.
        _root.Children.Clear();
        _root.Children.Add(new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = Family.KidsProfile ? "Недоступно в детском профиле" : "Недоступно в детском режиме",
                    Classes = { "h2" }, TextAlignment = TextAlignment.Center },
                new TextBlock { Text = rating != null ? "Возрастной рейтинг " + rating : "Здесь только мультфильмы, семейное и детское",
                    Classes = { "muted" }, TextAlignment = TextAlignment.Center },
            },
        });
    }

    // данные тайтла с сервера поверх быстрого заголовка: страница не ждёт их.
    // fresh – повторная загрузка, когда первая вернула неполные данные
    private async Task RefreshTitle(bool fresh)
    {
        // If the load returns null, the quick title recalled in the constructor stays.
        TitleInfo? loaded = await TitleInfo.Load(_type, _id, fresh);
        if (loaded == null) return;
        _title = loaded;
        // Before details exist, there is nothing to rebuild; Build will use _title when it runs.
        if (_d != null) { RebuildHero(); RebuildSections(); }
        // неполные данные запрашиваются ещё раз через паузу
        if (loaded.Partial && !fresh)
        {
            await Task.Delay(3000);
            // The retry passes fresh = true, so partial data is re-requested at most once.
            await RefreshTitle(true);
        }
    }

    // ---------------- каркас ----------------

    private void Build()
    {
        MediaDetails d = _d!;
        // Clears the spinner and any earlier layout, so the layers below are added to empty
        // panels.
        _root.Children.Clear();
        _bdLayer.Children.Clear();
        // бэкдроп: полноэкранный под контентом, поверх – вуаль по основному цвету
        _bdImg.Url = d.Backdrop;
        _bdLayer.Children.Add(_bdImg);
        _bdLayer.Children.Add(new Border
        {
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Tv.A(1), 0), new GradientStop(Tv.A(0.9), 0.3), new GradientStop(Tv.A(0.42), 0.58), new GradientStop(Tv.A(0.06), 1) } },
        });
        _bdLayer.Children.Add(new Border
        {
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Tv.A(0.8), 0), new GradientStop(Tv.A(0), 0.18), new GradientStop(Tv.A(0), 0.58), new GradientStop(Tv.A(1), 0.95) } },
        });
        _bdLayer.Children.Add(_bdDeep);
        _bdDeep.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Tv.A(0.45), 0), new GradientStop(Tv.A(1), 0.45) },
        };
        // Transitions make the opacity flips in OnScroll fade over 350 ms instead of jumping.
        _bdDeep.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(350) }];
        _bdImg.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(350) }];

        // Added first, so it is drawn beneath the scroller added after it.
        _root.Children.Add(_bdLayer);

        _heroSlot.Children.Clear();
        _heroSlot.Children.Add(_hero);
        _page.Children.Clear();
        _page.Children.Add(_heroSlot);
        _page.Children.Add(_sections);
        // A 120 px spacer keeps the last section clear of the bottom edge.
        _page.Children.Add(new Border { Height = 120 });
        _sv.Content = _page;
        _root.Children.Add(_sv);
        _sv.ScrollChanged += (_, _) => OnScroll();
        // первый экран герою, его нижний край – низ области: блоков ниже видно только после прокрута
        _sv.SizeChanged += (_, _) => { FirstScreen(); FitActs(); };

        // Hero and sections are built after the page is assembled, so FirstScreen can measure them
        // on the first size change.
        RebuildHero();
        RebuildSections();
    }

    // прокрутка ниже героя приглушает бэкдроп
    private void OnScroll()
    {
        // The header switches to its scrolled look after more than 4 px of scroll.
        MainWindow.Instance?.SetHeaderScrolled(_sv.Offset.Y > 4);
        // Example: with a hero 800 px tall, deep mode starts past 360 px of scroll.
        bool deep = _sv.Offset.Y > _heroSlot.Bounds.Height * 0.45;
        // Opacity is set only when the threshold is crossed, so scrolling within either range does
        // not restart the transitions.
        if (deep == _deep) return;
        _deep = deep;
        _bdImg.Opacity = deep ? 0.35 : 1;
        _bdDeep.Opacity = deep ? 1 : 0;
    }

    // высота первого экрана: герой занимает область, оставляя место
    // под первый блок ниже него
    private void FirstScreen()
    {
        double vp = _sv.Viewport.Height;
        // Nothing is computed until the viewport has a height and details are loaded.
        if (vp <= 0 || _d == null) return;
        double next = 0;
        // Measuring with infinite height gives the block's natural height at the viewport's width.
        Size m = new(_sv.Viewport.Width, double.PositiveInfinity);
        // у сериалов под героем помещается блок эпизодов целиком
        if (IsTv && _epsSection != null)
        { _epsSection.Measure(m); next = _epsSection.DesiredSize.Height; }
        else if (_sections.Children.FirstOrDefault() is StackPanel block && block.Children.Count > 0)
        { block.Children[0].Measure(m); next = block.Children[0].DesiredSize.Height + block.Margin.Top; }
        // Example: a 1080 px viewport with a 300 px episode block gives the hero a minimum height
        // of 780 px; a block taller than the viewport clamps it to 0.
        _heroSlot.MinHeight = Math.Max(0, vp - next);
    }
}
