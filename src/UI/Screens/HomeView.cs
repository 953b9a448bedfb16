/*
 * Builds the remote-driven home screen: a full-width hero on top and horizontal rows of cards
 * below it, drawn from the server feed plus lists gathered on the device. Start shows a cached
 * feed at once or calls Load. Load parses the response, merges it into _resp, caches it per
 * profile and calls Apply. Apply and Rebuild run BuildModel, which turns _resp, _forYou, _favs,
 * the pinned channels and the kids shelves into ordered Row models; RowControl then renders each
 * row into a slot. Focusing or clicking a card calls Select, which builds a HeroView through
 * HeroOf and draws it with ShowHero; clicks and menu items then go through Act, Primary or
 * Secondary. A 30-second timer refreshes the live and on-air rows, a 400 ms timer debounces badge
 * changes into one rebuild, and _gen drops responses from superseded loads.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;
using HF = Brivebex.Core.HomeFeed;

namespace Brivebex.UI.Screens;

/// <summary>
/// Главная под пульт: герой на всю ширину и ряды карточек под ним.
/// «Продолжить», «Сейчас смотрят», «Популярное», «Сериалы» и подборки приходят с сервера (/capi/home);
/// «В эфире», «Для вас» и «Избранное» собираются на устройстве. «Сейчас смотрят» и «В эфире» обновляются каждые 30 с.
/// </summary>
public sealed class HomeView : UserControl, IScreen, ISection, IFullBleed
{
    public string Section => "home";

    readonly Grid _root;
    readonly Backdrop _bd;
    readonly Grid _body;
    readonly Panel _heroBox;
    readonly StackPanel _hero;
    readonly ScrollViewer _sv;
    readonly StackPanel _rows;
    readonly Panel _state;
    /// <summary>
    /// Sentinel key for the trailing "All" card. It is appended to a row's Keys so the card takes
    /// part in selection like any other card, and CardMenu, Act, Primary and HeroOf each branch on
    /// it before looking for a real item.
    /// </summary>
    const string All = "__all";
    /// <summary>
    /// Being static, the flag outlives this instance, so every HomeView created later goes straight
    /// to the classic page from Start.
    /// </summary>
    static bool _missing;           // сервер без /capi/home — раз в жизни приложения
    /// <summary>
    /// Last merged server response. It is null until a cache recall or a load succeeds, and
    /// Rebuild, PollLive and LoadAir do nothing until it is set.
    /// </summary>
    HF.Resp? _resp;
    /// <summary>
    /// Time the current _resp was obtained. OnShown and the player-closed handler reload once it is
    /// older than 30 s, and resetting it to default forces that reload on the next return.
    /// </summary>
    DateTime _loadedAt;
    bool _started;
    /// <summary>
    /// Ensures only one delayed follow-up reload is scheduled per view for a partial response.
    /// </summary>
    bool _partialAsked;
    bool _classic;
    /// <summary>
    /// Incremented by each Load. A response or error is handled only if no newer Load has started
    /// since, so overlapping loads cannot overwrite fresher data.
    /// </summary>
    int _gen;
    List<CatalogItem> _forYou = new();
    List<CatalogItem> _favs = new();
    /// <summary>
    /// Full favourites count from the server, while _favs keeps at most 40. When the total exceeds
    /// what is shown, the favourites row gets an "All" card.
    /// </summary>
    int _favTotal;
    /// <summary>
    /// Filled one entry at a time by LoadKidsRows. Fetch is kept so the "All" card can page through
    /// the same shelf in a CollectionView.
    /// </summary>
    readonly List<(string Id, string Title, List<CatalogItem> Items, HomeClassicView.Fetch Fetch)> _kidsRows = new();
    /// <summary>
    /// Keys removed from "Continue" on this device. BuildModel filters them out even while the
    /// server still returns them.
    /// </summary>
    readonly HashSet<string> _removed = new();
    /// <summary>
    /// Rows currently on screen, in display order. Keys, Select, HeroPress and RebuildRow all look
    /// rows up here by Id.
    /// </summary>
    List<Row> _model = new();
    /// <summary>
    /// Maps a row id to the ContentControl holding it and its rail parts. This lets RebuildRow swap
    /// one row in place and restore its horizontal scroll. Rows without a rail (hint, explore)
    /// store null.
    /// </summary>
    readonly Dictionary<string, (ContentControl Slot, Cards.RailParts? Rail)> _slots = new();
    /// <summary>
    /// _selRow and _selKey hold the current selection. _heroId is the identity of the hero drawn;
    /// setting it to "" makes the next ShowHero redraw even for an identical hero.
    /// </summary>
    string _selRow = "", _selKey = "", _heroId = "", _profile = "";
    /// <summary>
    /// Started by Start and on re-attach, stopped on detach and by ToClassic. Each tick refreshes
    /// both "Now watching" and "On air".
    /// </summary>
    readonly DispatcherTimer _live = new() { Interval = TimeSpan.FromSeconds(30) };
    List<TvChannel> _airChs = new();
    Dictionary<string, (EpgProgram? Now, EpgProgram? Next)> _airEpg = new();
    /// <summary>
    /// Time of the last EPG fetch. Its default value makes the first LoadAir always fetch.
    /// </summary>
    DateTime _airAt;
    /// <summary>
    /// _airOff is set by a 401/403 and is not cleared anywhere in this class. _airBusy blocks a
    /// second fetch while one is awaiting.
    /// </summary>
    bool _airOff, _airBusy;
    /// <summary>
    /// Debounce for quality-badge changes. Each change restarts it, so a burst of changes produces
    /// one rebuild 400 ms after the last one.
    /// </summary>
    readonly DispatcherTimer _cam = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Handlers are stored in fields so the exact same delegates can be unsubscribed when the view
    /// leaves the visual tree.
    /// </summary>
    readonly Action<IReadOnlySet<string>> _onBadges;
    readonly Action _onPlayerClosed;

    /// <summary>Строка ряда. Kind — как его рисовать; общее — ключи карточек по порядку, заголовок и действия вторичного.</summary>
    sealed class Row
    {
        public string Id = "", Title = "", Sub = "";
        /// <summary>
        /// Navigable card order for the row; selection, fallbacks and PollLive's position keeping
        /// all work on it. Poster rows with a More action end with the All sentinel.
        /// </summary>
        public List<string> Keys = new();
        public Kind Kind;
        public List<HF.Card> Cards = new();
        public List<HF.Viewed> Views = new();
        public bool Live;
        /// <summary>
        /// Passed to the live kicker when building the hero for a "Now watching" card. It keeps
        /// "now" unless the server's live block supplies another value.
        /// </summary>
        public string Window = "now";
        public List<HF.Show> Shows = new();
        public List<CatalogItem> Items = new();
        public List<HF.Phrase> Phrases = new();
        public List<HomeAir.Item> Air = new();
        public string MoreLabel = "";
        public Action? More;
    }

    /// <summary>Что показывает герой для выбранной карточки.</summary>
    sealed record HeroView(string Id, string Greet, string Kicker, string Tone, string Title, string Meta, string Text,
        string? Backdrop, double Progress, string Primary, string Secondary, bool PlayIcon);

    /// <summary>
    /// Hint rows have no keys, and Apply and Rebuild skip them when choosing a card to select.
    /// </summary>
    enum Kind { Continue, Live, Popular, Air, Series, Poster, Explore, Hint }

    public HomeView()
    {
        _root = new Grid { Background = Tv.Bg, ClipToBounds = true };
        _bd = new Backdrop();
        // Row 0 is the hero area and row 1 holds the scrolling rows. The 420 height lasts only
        // until the first SizeChanged replaces it.
        _body = new Grid { RowDefinitions = new RowDefinitions("420,*") };
        _heroBox = new Panel { ClipToBounds = true };
        _hero = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(56, 0, 56, 18),
            MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left,
        };
        _sv = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _rows = new StackPanel { Margin = new Thickness(0, 14, 0, 40) };
        _state = new Panel();
        _root.Children.Add(_bd);
        _heroBox.Children.Add(_hero);
        _body.Children.Add(_heroBox);
        // The mask fades the first 26 px of the scroller from transparent to opaque, in absolute
        // units, so cards scrolling up disappear softly under the hero instead of being cut off.
        _sv.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(0, 26, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop(Colors.Transparent, 0),
                new GradientStop(Colors.Black, 1),
            },
        };
        _sv.Content = _rows;
        Grid.SetRow(_sv, 1);
        _body.Children.Add(_sv);
        _root.Children.Add(_body);
        // The state panel is added last so a loading, error or empty message draws above the body
        // in the same grid cell.
        _root.Children.Add(_state);
        Content = _root;
        // Stays visible until Apply clears _state, or until a failed first load replaces it with
        // the retry message.
        ShowState("Загружаем главную…", false);

        // герой можно выключить в настройках — тогда сверху остаётся узкая полоса
        bool hero = HomePrefs.Hero;
        _bd.IsVisible = _heroBox.IsVisible = hero;
        // The hero row takes 56% of the view height, clamped to 360–640. For example 1080 → 604.8,
        // 720 → 403.2, and 500 → 280, which is raised to 360. With the hero off, a fixed 78 px
        // strip remains.
        _root.SizeChanged += (_, e) => _body.RowDefinitions[0].Height = new GridLength(
            hero ? Math.Clamp(e.NewSize.Height * 0.56, 360, 640) : 78);

        // Both tasks are fire-and-forget. Each method returns early on its own guards (no data,
        // player open, detached, fetch in flight).
        _live.Tick += (_, _) => { _ = PollLive(); _ = LoadAir(); };
        // One-shot: the timer stops itself, so a single full rebuild follows a burst of badge
        // changes.
        _cam.Tick += (_, _) => { _cam.Stop(); Rebuild(); };
        // The change is posted to the UI thread before touching the timer. It only matters while
        // cam copies are hidden, because only then does BuildModel filter by badge.
        _onBadges = _ => Dispatcher.UIThread.Post(() =>
        {
            if (!QualityBadges.HideCam) return;
            _cam.Stop(); _cam.Start();
        });
        // After playback the "Continue" progress may have changed. The feed is reloaded, but only
        // if it is older than 30 s.
        _onPlayerClosed = () =>
        {
            if (_resp is not null && (DateTime.UtcNow - _loadedAt).TotalMilliseconds > 30000) _ = Load(true);
        };
        // Subscriptions are added on attach and removed on detach in pairs. The live timer resumes
        // only for a started view that has not switched to the classic page.
        AttachedToVisualTree += (_, _) =>
        {
            QualityBadges.Changed += _onBadges;
            if (MainWindow.Instance is { } mw) mw.PlayerClosed += _onPlayerClosed;
            if (_started && !_classic) _live.Start();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            QualityBadges.Changed -= _onBadges;
            if (MainWindow.Instance is { } mw) mw.PlayerClosed -= _onPlayerClosed;
            _live.Stop(); _cam.Stop();
        };
    }

    /// <summary>Сбой одного запроса глотаем с записью в лог — страница рисует то, что пришло, а не отказывает целиком.</summary>
    public static async Task<T?> Safe<T>(Func<Task<T>> f) where T : class
    {
        try { return await f(); }
        catch (Exception e) { Diag.Log("home", e.Message); return null; }
    }

    /// <summary>Вход на страницу: первый раз — запуск; при возврате — обновление, если ответ старше 30 с, и свежее избранное.</summary>
    public void OnShown()
    {
        // After ToClassic this view only hosts HomeClassicView, which handled its own first
        // OnShown.
        if (_classic) return;
        // The first show runs Start and returns, so the load Start kicks off is not doubled by the
        // staleness check below.
        if (!_started) { _started = true; Start(); return; }
        if (_resp is not null && (DateTime.UtcNow - _loadedAt).TotalMilliseconds > 30000) _ = Load(true);
        LoadFavs();                                                         // избранное — свежее при возврате
    }

    void Start()
    {
        // Once any instance has seen the 404, later views skip the server feed entirely.
        if (_missing) { ToClassic(); return; }
        _profile = Brivebex.Core.Capi.Instance.ProfileId;
        _live.Start();
        // A cached feed for this profile is shown immediately as a first load. Without one,
        // Load(false) runs and the loading message stays until it returns.
        if (HomeFeed.Recall(_profile) is (var resp, var cachedAt))
        {
            _resp = resp; _loadedAt = cachedAt;
            // с кеша страница рисуется сразу, сеть догоняет, если кеш старше 30 с
            Apply(true);
            if ((DateTime.UtcNow - cachedAt).TotalMilliseconds > 30000) _ = Load(true);
        }
        else _ = Load(false);
        LoadClient();
        // Runs beside the main load; its rows appear in BuildModel only in kids-only mode.
        if (Family.KidsOnly) _ = LoadKidsRows();                            // детский режим: свои ряды
    }

    /// <summary>Детские ряды — полки каталога, отфильтрованные родительским контролем; ряд появляется, как только в нём что-то нашлось.</summary>
    async Task LoadKidsRows()
    {
        // Shelves are fetched one after another, page 1 each. A failed fetch becomes an empty list
        // and is skipped. Each non-empty shelf triggers a Rebuild; that Rebuild does nothing while
        // _resp is null, so shelves found early appear with the first Apply.
        foreach (var (title, sub, fetch) in HomeClassicView.KidsRails())
        {
            var items = await Safe(() => fetch(1)) ?? new();
            items = Family.Filter(items);
            // The "kids:" prefix keeps these ids apart from server row ids, for _slots and
            // HomePrefs.
            if (items.Count > 0) { _kidsRows.Add(("kids:" + title, title, items, fetch)); Rebuild(); }
        }
    }

    /// <summary>Прежняя главная, когда сервер не знает /capi/home.</summary>
    void ToClassic()
    {
        // Sets the static flag so every later HomeView also starts in classic mode.
        _missing = true;
        _classic = true;
        _live.Stop();
        var home = new HomeClassicView();
        Content = home;
        home.OnShown();
    }

    async Task Load(bool fresh)
    {
        int gen = ++_gen;
        try
        {
            // The raw response is parsed here; the fresh flag from the caller is passed on to
            // GetHome.
            var resp = HomeFeed.Parse(await Brivebex.Core.Capi.Instance.GetHome(fresh));
            // A newer Load started while this one was awaiting, so this result is dropped.
            if (gen != _gen) return;
            // first is true only when nothing was shown yet, which makes Apply pick the initial
            // selection from scratch.
            bool first = _resp is null;
            // The previous response, null on the first load, is passed to HomeFeed.Fill together
            // with the new one, and the result replaces _resp.
            _resp = HomeFeed.Fill(resp, _resp);
            _loadedAt = DateTime.UtcNow;
            // Cached per profile so the next Start can draw at once.
            HomeFeed.Remember(_profile, _resp);
            Apply(first);
            // A partial response gets one follow-up reload 3 s later for the lifetime of this
            // view.
            if (resp.Partial && !_partialAsked)
            {
                _partialAsked = true;
                // ContinueWith runs off the UI thread, so the reload is posted back to the
                // dispatcher before touching view state. A view left meanwhile does not reload;
                // its data is marked stale so OnShown reloads it on return.
                _ = Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
                {
                    if (VisualRoot is not null && _resp is not null) _ = Load(true);
                    else _loadedAt = default;
                }));
            }
        }
        catch (HttpError e) when (e.Status == 404 && _resp is null) { Diag.Log("home", "сервер без /capi/home (404) — прежняя главная"); ToClassic(); }
        catch (Exception e)
        {
            // Errors from a superseded load are ignored. With data already on screen a failure is
            // only logged; the retry message appears only when the page is empty.
            if (gen != _gen) return;
            Diag.Log("home", "load: " + e.Message);
            if (_resp is not null) return;
            ShowState("Не удалось загрузить главную. Проверьте соединение.", true);
        }
    }

    /// <summary>Ряды с устройства: «В эфире», «Для вас» (по истории просмотров) и избранное.</summary>
    void LoadClient()
    {
        _ = LoadAir();
        // In fixture mode the demo "For you" list is used and the history request is skipped.
        if (DevFixtures.On) { _forYou = DevFixtures.ForYouDemo(); LoadFavs(); return; }
        // History is fetched and "For you" built off the UI thread. The result is posted back
        // before touching view state. A failure at either step leaves _forYou unchanged.
        _ = Task.Run(async () =>
        {
            if (await Safe(() => Capi.Instance.GetHistoryItems()) is not { } hist) return;
            if (await Safe(() => ForYou.Build(_profile, hist)) is { } fy)
                Dispatcher.UIThread.Post(() => { _forYou = fy; Rebuild(); });
        });
        LoadFavs();
    }

    /// <summary>Избранное — до 40 карточек; страница перестраивается, только если набор (Type+Id) изменился.</summary>
    void LoadFavs()
    {
        _ = Task.Run(async () =>
        {
            if (await Safe(() => Capi.Instance.GetFavorites()) is not { } favs) return;
            // The list is applied on the UI thread, since Rebuild touches controls.
            Dispatcher.UIThread.Post(() =>
            {
                // The total is updated before the comparison, so it changes even when no rebuild
                // follows.
                _favTotal = favs.Count;
                var top = favs.Take(40).ToList();
                // The keys are compared as ordered Type+Id strings, so the same favourites in a
                // new order also rebuild. An identical first 40 skips the rebuild entirely.
                if (top.Select(x => x.Type + x.Id).SequenceEqual(_favs.Select(x => x.Type + x.Id))) return;
                _favs = top;
                Rebuild();
            });
        });
    }

    /// <summary>«В эфире» — закреплённые каналы и их текущая программа. Программу запрашиваем не чаще раза в минуту
    /// или при смене набора каналов; 401/403 выключает ряд. Перестраивается только этот ряд.</summary>
    async Task LoadAir()
    {
        // Skipped after an auth failure, while a fetch is in flight, or when the "tv" section is
        // hidden in navigation.
        if (_airOff || _airBusy || NavPrefs.Hidden().Contains("tv")) return;
        var chs = HomeAir.Channels(Family.KidsOnly);
        // A comma-joined list of channel ids, order included. Comparing it with the previous set
        // detects added, removed or reordered channels.
        string key = string.Join(",", chs.Select(c => c.Id));
        if (chs.Count == 0)
        {
            // All pins are gone. The row is rebuilt, and so removed, only if channels were shown
            // before.
            if (_airChs.Count > 0) { _airChs = new(); RebuildRow("air"); }
            return;
        }
        // Fetch when the channel set changed or 60 s have passed. Because the live timer ticks
        // every 30 s, an unchanged set refetches the programme about every second tick.
        bool due = key != string.Join(",", _airChs.Select(c => c.Id)) || (DateTime.UtcNow - _airAt).TotalSeconds >= 60;
        // Assigned before the await, so the row built during the fetch already uses the new
        // channel list.
        _airChs = chs;
        if (due)
        {
            _airBusy = true;
            try
            {
                _airEpg = await HomeAir.Epg(chs);
                _airAt = DateTime.UtcNow;
            }
            catch (HttpError e) when (e.Status is 401 or 403) { _airOff = true; _airChs = new(); }
            catch (Exception e) { Diag.Log("home", "в эфире: " + e.Message); }
            finally { _airBusy = false; }
        }
        if (_resp is null) return;                                          // ещё нечего перестраивать
        // The selected on-air key is kept so the hero can be redrawn with the new programme.
        // _heroId is cleared because progress is not part of the hero identity and would not
        // redraw otherwise.
        string selAir = _selRow == "air" ? _selKey : "";
        // If the row did not exist yet it must be inserted in order, so the whole page is rebuilt.
        if (_model.Any(r => r.Id == "air")) RebuildRow("air"); else Rebuild();
        if (selAir != "") { _heroId = ""; Select("air", selAir, force: true); }
    }

    /// <summary>
    /// Computed with the current UTC time at each call, so each rebuild shows the programme airing
    /// at that moment.
    /// </summary>
    List<HomeAir.Item> AirItems() => HomeAir.Items(_airChs, _airEpg, DateTime.UtcNow);
    /// <summary>
    /// The "ch:" prefix keeps channel keys apart from title keys in the same selection state.
    /// </summary>
    static string AirKey(TvChannel c) => "ch:" + c.Id;

    /// <summary>Запуск канала; каналы стенда на фикстурах не играют.</summary>
    void PlayAir(TvChannel ch)
    {
        // Fixture channels carry the "dev-" id prefix and cannot play, so a toast explains this
        // instead.
        if (ch.Id.StartsWith("dev-")) { MainWindow.Instance?.ShowToast("Стенд на фикстурах: эфир играет только после входа", 3000); return; }
        PlayerView.OpenLive(ch, _airChs);
    }

    /// <summary>Карточка канала: логотип (или имя), текущая программа, время и полоска прогресса.</summary>
    Control AirCard(Row row, HomeAir.Item it)
    {
        // One timestamp is used for the progress of this card.
        DateTime now = DateTime.UtcNow;
        var g = new Grid();
        // Without a logo the channel name is shown as text in the logo box.
        var pic = string.IsNullOrEmpty(it.Ch.Logo) ? (Control)Tv.T(it.Ch.Name, 16, FontWeight.Bold, Tv.White, 0, 2) :
            new AsyncImage { Url = it.Ch.Logo, Stretch = Stretch.Uniform, DecodeWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        g.Children.Add(new Border
        {
            Width = 90, Height = 54, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(16, 13, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = pic,
        });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 0, 16, 18), Spacing = 3 };
        info.Children.Add(Tv.T(it.Now?.Title ?? it.Ch.Name, 14.5, FontWeight.SemiBold, Tv.White));
        info.Children.Add(Tv.T(it.Now is null ? "программы нет" : HomeAir.Span(it.Now), 12.5, FontWeight.Medium, Tv.Muted));
        g.Children.Add(info);
        if (it.Now is not null)
            g.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Bottom,
                Child = Tv.Progress(HomeAir.Progress(it.Now, now), 4, Tv.LiveRed, Cards.Brush("#24FFFFFF")) });
        g.Children.Add(Tv.Ring(13.5).Also(x => x.ZIndex = 100));
        // 240×142 matches the Air row height passed to Tv.Rail in RowControl.
        var frame = new Border { Width = 240, Height = 142, CornerRadius = new CornerRadius(13.5), ClipToBounds = true, Background = Cards.Brush("#11131C"), Child = g };
        return CardButton(row, AirKey(it.Ch), frame);
    }

    /// <summary>Обновление ряда «Сейчас смотрят»: новый снимок сливается с известным, перестраивается только этот ряд,
    /// выбор остаётся на той же карточке (или на той же позиции). Пока открыт плеер — не ходим.</summary>
    async Task PollLive()
    {
        // Not polled without data, while the player is visible, or when detached from the visual
        // tree.
        if (_resp is null || (MainWindow.Instance?.IsPlayerVisible ?? false) || VisualRoot is null) return;
        try
        {
            var raw = await Brivebex.Core.Capi.Instance.GetHomeLive();
            var row = HF.ParseViewedRow(raw, "Сейчас смотрят");
            // Checked again because the await may have let other code run.
            if (_resp is null) return;
            // The new snapshot is passed to HF.MergeLive together with HF.KnownViewed(_resp), and
            // the result is stored and cached per profile.
            _resp.Live = HF.MergeLive(row, HF.KnownViewed(_resp));
            HF.RememberLive(_profile, _resp.Live);
            // Keeps the selected key and its index before the rebuild, or ("", -1) when the
            // selection is elsewhere. A selected key no longer in the row also yields -1 and is
            // not restored.
            var selLive = _selRow == "nowwatching" ? (_selKey, Keys("nowwatching").IndexOf(_selKey)) : ("", -1);
            RebuildRow("nowwatching");
            if (selLive.Item2 >= 0)
            {
                var keys = Keys("nowwatching");
                // The same card stays selected if it is still present. Otherwise the card at the
                // old index is used, clamped to the end. For example, a key at index 4 that
                // vanished from a 3-card row gives keys[2]. An empty row gives "", and nothing is
                // selected.
                string next = keys.Contains(selLive.Item1) ? selLive.Item1 : keys.Count > 0 ? keys[Math.Min(selLive.Item2, keys.Count - 1)] : "";
                _heroId = "";
                if (next != "") Select("nowwatching", next, force: true);
            }
        }
        catch (Exception e) { Diag.Log("home", "live: " + e.Message); }
    }

    /// <summary>
    /// Returns a fresh empty list for an unknown row, so callers can call Contains or IndexOf
    /// without null checks.
    /// </summary>
    List<string> Keys(string rowId) => _model.FirstOrDefault(r => r.Id == rowId)?.Keys ?? new();

    /// <summary>Карточка скрыта, если включено скрытие экранок и она помечена как экранка.</summary>
    static bool CamOut(string key) => QualityBadges.HideCam && QualityBadges.IsCam(key);

    /// <summary>Собирает ряды страницы по порядку и с учётом скрытых в настройках.</summary>
    List<Row> BuildModel()
    {
        // Relies on _resp being set.
        var resp = _resp!;
        bool kids = Family.KidsOnly;
        var list = new List<Row>();
        // ----- «Продолжить» -----
        var cont = resp.Continue.Where(c => !HF.Blocked(c) && !_removed.Contains(c.Key)).ToList();
        if (cont.Count > 0)
            list.Add(new Row { Id = "continue", Kind = Kind.Continue, Title = resp.ContinueTitle, Sub = resp.ContinueSub,
                Cards = cont, Keys = cont.Select(c => c.Key).ToList() });
        // ----- «Сейчас смотрят» и «Популярное» — не в детском режиме -----
        if (!kids)
        {
            // With cam hiding on, badge info is requested for every live and popular key with
            // force. When badges change, _onBadges schedules a debounced rebuild that applies
            // CamOut again.
            if (QualityBadges.HideCam) foreach (var act in resp.Live.Items.Concat(resp.Popular.Items)) QualityBadges.Request(act.Key, force: true);
            var live = resp.Live.Items.Where(v => !HF.Blocked(v) && !CamOut(v.Key)).ToList();
            if (live.Count > 0)
                list.Add(new Row { Id = "nowwatching", Kind = Kind.Live, Title = resp.Live.Title, Sub = resp.Live.Sub,
                    Live = true, Window = resp.Live.Window, Views = live, Keys = live.Select(v => v.Key).ToList() });
            var week = resp.Popular.Items.Where(v => !HF.Blocked(v) && !CamOut(v.Key)).ToList();
            if (week.Count > 0)
                list.Add(new Row { Id = "weektop", Kind = Kind.Popular, Title = resp.Popular.Title, Sub = resp.Popular.Sub,
                    Views = week, Keys = week.Select(v => v.Key).ToList() });
        }
        // ----- «В эфире» -----
        var air = AirItems();
        if (air.Count > 0)
            list.Add(new Row { Id = "air", Kind = Kind.Air, Title = "В эфире", Sub = "ваши каналы — что идёт прямо сейчас",
                Air = air, Keys = air.Select(a => AirKey(a.Ch)).ToList() });
        // ----- «Сериалы» -----
        var shows = resp.Series.Where(s => !HF.Blocked(s)).ToList();
        if (shows.Count > 0)
            list.Add(new Row { Id = "series", Kind = Kind.Series, Title = resp.SeriesTitle, Sub = resp.SeriesSub,
                Shows = shows, Keys = shows.Select(s => s.Key).ToList() });
        // ----- «Для вас» -----
        var forYou = Unique(Family.Filter(_forYou));
        if (forYou.Count > 0)
            list.Add(new Row { Id = "foryou", Kind = Kind.Poster, Title = "Для вас", Sub = "по вашим просмотрам",
                Items = forYou, Keys = forYou.Select(ItKey).ToList() });
        // ----- «Избранное» -----
        var favs = Unique(Family.Filter(_favs));
        if (favs.Count > 0)
        {
            var row = new Row { Id = "favorites", Kind = Kind.Poster, Title = "Избранное",
                Items = favs, Keys = favs.Select(ItKey).ToList() };
            // The "All" card appears only when the server holds more favourites than are shown.
            // For example, 55 favourites → 40 shown → an All key is appended, so the card can be
            // navigated to.
            if (_favTotal > favs.Count)
            {
                row.MoreLabel = "Всё избранное";
                row.More = () => Nav.Push(new MyView("favorites", addOnly: false));
                row.Keys.Add(All);
            }
            list.Add(row);
        }
        // ----- подборки каталога -----
        if (!kids && resp.Explore.Count > 0)
            list.Add(new Row { Id = "explore", Kind = Kind.Explore, Title = resp.ExploreTitle, Phrases = resp.Explore,
                Keys = resp.Explore.Select(p => p.Key).ToList() });
        // ----- детские ряды -----
        if (kids)
            foreach (var (id, title, items, fetch) in _kidsRows)
            {
                var group = Unique(items);
                if (group.Count == 0) continue;
                list.Add(new Row { Id = id, Kind = Kind.Poster, Title = title, Items = group,
                    Keys = group.Select(ItKey).Append(All).ToList(), MoreLabel = "Все", More = () => Nav.Push(new CollectionView(title, page => fetch(page))) });
            }
        // ----- порядок и скрытое из настроек; без «Продолжить» и «Сериалов» — подсказка после «Популярного» -----
        var hidden = HomePrefs.Hidden();
        // Rows the user hid are dropped by id, then HomePrefs.Sort orders the rest by id.
        list = HomePrefs.Sort(list.Where(x => !hidden.Contains(x.Id)), x => x.Id).ToList();
        // The counts come from before hiding, so a hidden but non-empty "Continue" still
        // suppresses the hint. Example: [nowwatching, weektop, air] → hint at index 2. Without
        // weektop it goes to the end.
        if (!kids && cont.Count == 0 && shows.Count == 0 && list.Count > 0)
        {
            int ins = list.FindIndex(x => x.Id == "weektop");
            list.Insert(ins >= 0 ? ins + 1 : list.Count, new Row { Id = "hint", Kind = Kind.Hint });
        }
        return list;
    }

    /// <summary>
    /// Example: Type "tv" and Id 42 give "tv:42", the key used by poster rows, Unique and lookups.
    /// </summary>
    static string ItKey(CatalogItem it) => it.Type + ":" + it.Id;
    static List<CatalogItem> Unique(IEnumerable<CatalogItem> list)
    {
        var seen = new HashSet<string>();
        // HashSet.Add returns false for a key already seen, so later duplicates drop out and the
        // first order is kept.
        return list.Where(i => seen.Add(ItKey(i))).ToList();
    }

    // ============================= сборка страницы =============================

    /// <summary>Новый ответ: перестроить ряды и выбрать карточку — героя сервера, иначе первую; пустая страница — подсказка.</summary>
    void Apply(bool first)
    {
        // Removes the loading or error overlay now that data exists.
        _state.Children.Clear();
        Rebuild();
        // A new selection is chosen on the first load, when nothing is selected, or when the
        // selected key vanished. Otherwise the current card is reselected with force so its hero
        // shows the new data.
        if (first || _selRow == "" || !Keys(_selRow).Contains(_selKey))
        {
            var h = _resp?.Hero;
            // Prefers the row whose first key is the server hero's key, so the hero and selection
            // agree. Otherwise the first row that has keys and is not the hint. With no rows the
            // server hero is shown alone.
            var start = (h is not null ? _model.FirstOrDefault(r => r.Keys.Count > 0 && r.Keys[0] == h.Key) : null)
                ?? _model.FirstOrDefault(r => r.Keys.Count > 0 && r.Kind != Kind.Hint);
            _heroId = "";
            if (start is not null) Select(start.Id, start.Keys[0], force: true);
            else ShowHero(ServerHero());
        }
        else
        {
            _heroId = "";
            Select(_selRow, _selKey, force: true);
        }
        // The empty message shows only when no row has keys and there is no server hero. rowsOnly
        // places it low so the hero area above stays clear.
        if (_model.All(r => r.Keys.Count == 0) && _resp?.Hero is null)
            ShowState("Здесь появится то, что вы смотрите\nНайдите что посмотреть в Каталоге — начатое и новые серии будут ждать вас здесь", false, rowsOnly: true);
    }

    /// <summary>Перестройка всех рядов с сохранением прокрутки страницы и каждого ряда.</summary>
    void Rebuild()
    {
        if (_resp is null) return;
        // Horizontal offsets per row id and the page's vertical offset are saved before the
        // controls are discarded.
        var offsets = _slots.ToDictionary(kv => kv.Key, kv => kv.Value.Rail?.Scroll.Offset ?? default(Vector));
        var vy = _sv.Offset;
        _model = BuildModel();
        _rows.Children.Clear();
        _slots.Clear();
        foreach (var row in _model)
        {
            var ctl = RowControl(row, out var rail);
            var slot = new ContentControl { Content = ctl };
            _slots[row.Id] = (slot, rail);
            _rows.Children.Add(slot);
        }
        // Restored at Background priority so it runs after layout has given the new rails their
        // extent.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var (id, (_, rail)) in _slots)
                if (rail is not null && offsets.TryGetValue(id, out var off)) rail.Scroll.Offset = off;
            _sv.Offset = vy;
        }, DispatcherPriority.Background);
        // If the selected card vanished, the first card of the same row is selected, else the
        // first card of any row that is not the hint.
        if (_selRow != "" && !Keys(_selRow).Contains(_selKey))
        {
            var next = _model.FirstOrDefault(r => r.Id == _selRow && r.Keys.Count > 0)
                ?? _model.FirstOrDefault(r => r.Keys.Count > 0 && r.Kind != Kind.Hint);
            _heroId = "";
            if (next is not null) Select(next.Id, next.Keys[0], force: true);
        }
    }

    /// <summary>Перестройка одного ряда на его месте; если ряда раньше не было — всей страницы.</summary>
    void RebuildRow(string id)
    {
        // Whether the row was on screen before the model is rebuilt.
        int at = _model.FindIndex(r => r.Id == id);
        _model = BuildModel();
        var row = _model.FirstOrDefault(r => r.Id == id);
        // A row that is new, gone, or has no slot falls back to a full rebuild, which also places
        // it in order.
        if (at < 0 || row is null || !_slots.TryGetValue(id, out var slot)) { Rebuild(); return; }
        var off = slot.Rail?.Scroll.Offset ?? default(Vector);
        // Swapping the slot's content keeps the row's position in the page without touching its
        // neighbours.
        slot.Slot.Content = RowControl(row, out var rail);
        _slots[id] = (slot.Slot, rail);
        if (rail is not null)
            Dispatcher.UIThread.Post(() => rail.Scroll.Offset = off, DispatcherPriority.Background);
    }

    Control RowControl(Row row, out Cards.RailParts? rail)
    {
        rail = null;
        if (row.Kind == Kind.Hint)
        {
            var hint = new TextBlock
            {
                FontSize = 16, Foreground = Tv.Text2, TextWrapping = TextWrapping.Wrap,
                MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(56, 0, 56, 26),
            };
            var inl = new InlineCollection
            {
                new Run("Смотрите сериалы? ") { FontWeight = FontWeight.Bold, Foreground = Tv.White },
                new Run("Включите колокольчик «Уведомить о выходе» в карточке сериала — новые серии будут ждать вас здесь, а не в календаре."),
            };
            hint.Inlines = inl;
            return hint;
        }
        var header = Tv.RowHeader(row.Title, row.Sub, row.Live);
        if (row.Kind == Kind.Explore)
        {
            var wrap = new WrapPanel { Margin = new Thickness(48, 4, 56, 20) };
            foreach (var p in row.Phrases) wrap.Children.Add(PhraseWord(row, p));
            return new StackPanel { Children = { header, wrap } };
        }
        // The default arm covers Poster rows. Hint and Explore have already returned above.
        IEnumerable<Control> cards = row.Kind switch
        {
            Kind.Continue => row.Cards.Select(c => ContinueCard(row, c)),
            Kind.Live => row.Views.Select(v => LiveCard(row, v)),
            Kind.Popular => row.Views.Select(v => PopularCard(row, v)),
            Kind.Series => row.Shows.Select(s => ShowCard(row, s)),
            Kind.Air => row.Air.Select(a => AirCard(row, a)),
            _ => row.Items.Select(i => PosterCard(row, i))
                .Concat(row.More is not null ? new[] { AllCard(row) } : Array.Empty<Control>()),
        };
        // Heights match the card frames: 162 for "Continue", 142 for channels, 225 for posters.
        // "Popular" gets spacing 6 because its rank numbers overlap the gap.
        int height = row.Kind switch { Kind.Continue => 162, Kind.Air => 142, _ => 225 };
        rail = Tv.Rail(header, cards, height, row.Kind == Kind.Popular ? 6 : 16);
        return rail.Root;
    }

    // ============================= карточки =============================

    Control ContinueCard(Row row, HF.Card c)
    {
        // The image falls back from Image to Backdrop to Poster, and is decoded at width 600 for a
        // 288 px frame.
        var img = Frame(288, 162, 12, HF.Img(c.Image ?? c.Backdrop ?? c.Poster, "w780"), 600);
        // The cast holds because Frame always builds a Grid as the border's child.
        var g = (Grid)img.Child!;
        g.Children.Add(Tv.BottomShade(0, 0.92, 96));                        // затемнение под подписью
        if (c.Badge != "")
            g.Children.Add(new Border { Background = Tv.Gold, CornerRadius = new CornerRadius(7), Padding = new Thickness(8, 3),
                Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = Tv.T(c.Badge.ToUpperInvariant(), 11, FontWeight.ExtraBold, Tv.Ink, 0.9) });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 12, 12), Spacing = 1 };
        info.Children.Add(Tv.T(c.Title, 17, FontWeight.Bold, Tv.White));
        var meta = new TextBlock { FontSize = 13, Foreground = Tv.Text2, TextTrimming = TextTrimming.CharacterEllipsis };
        var inl = new InlineCollection();
        if (c.Line != "") inl.Add(new Run(c.Line));
        // The separator is added only when both parts are present.
        if (c.Line != "" && c.Note != "") inl.Add(new Run(" · "));
        if (c.Note != "") inl.Add(new Run(c.Note) { Foreground = c.Gold ? Tv.Gold : Tv.Text2 });
        meta.Inlines = inl;
        info.Children.Add(meta);
        g.Children.Add(info);
        // The progress bar is added only when there is progress.
        if (c.Progress > 0)
            g.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Bottom, Child = Tv.Progress(c.Progress, 4, Tv.White, Cards.Brush("#38FFFFFF")) });
        return CardButton(row, c.Key, img);
    }

    Control LiveCard(Row row, HF.Viewed v)
    {
        var img = Frame(150, 225, 10, HF.Img(v.Poster, "w342"), 300);
        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
            Children = { Tv.Dot(6, Tv.LiveRed, true), Tv.T(v.Viewers.ToString(), 12, FontWeight.Bold, Tv.White) } };
        ((Grid)img.Child!).Children.Add(new Border
        {
            Background = Cards.Brush("#C707080D"), CornerRadius = new CornerRadius(99), Padding = new Thickness(7, 3),
            Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Child = badge,
        });
        var c = new StackPanel { Width = 150, Spacing = 6, Children = { img, Tv.T(v.Title, 14, FontWeight.SemiBold, Tv.White) } };
        return CardButton(row, v.Key, c);
    }

    Control PopularCard(Row row, HF.Viewed v)
    {
        var img = Frame(150, 225, 10, HF.Img(v.Poster, "w342"), 300);
        var c = new StackPanel { Width = 150, Spacing = 6, Children = { img,
            Tv.T(HF.ViewersText(v.Viewers), 12, FontWeight.Medium, Tv.Muted) } };
        // крупный номер места слева от постера
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto") };
        // The rank is drawn only for positive ranks. The negative right margin of -14 pulls the
        // poster column over the number.
        if (v.Rank > 0)
            grid.Children.Add(new OutlineText(v.Rank.ToString(), 112, Cards.Brush("#8CFFFFFF"), thickness: 2)
                { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -14, 38) });
        Grid.SetColumn(c, 1);
        grid.Children.Add(c);
        return CardButton(row, v.Key, grid);
    }

    Control ShowCard(Row row, HF.Show s)
    {
        var img = Frame(150, 225, 10, HF.Img(s.Poster, "w342"), 300);
        var c = new StackPanel { Width = 150, Spacing = 4, Children = { img,
            Tv.T(s.Title, 14, FontWeight.SemiBold, Tv.White) } };
        if (s.Status != "")
            c.Children.Add(Tv.T(s.Status, 12, FontWeight.Medium, s.Tone == "new" ? Tv.Gold : s.Tone == "soon" ? Tv.Text2 : Tv.Muted));
        return CardButton(row, s.Key, c);
    }

    Control PosterCard(Row row, CatalogItem it)
    {
        var img = Frame(150, 225, 10, it.Poster, 300);
        var c = new StackPanel { Width = 150, Spacing = 6, Children = { img, Tv.T(it.Title, 14, FontWeight.SemiBold, Tv.White) } };
        return CardButton(row, ItKey(it), c);
    }

    /// <summary>Крайняя ячейка ряда — «Все» с подписью ряда; без контекстного меню.</summary>
    Control AllCard(Row row)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children = { Tv.T("Все", 17, FontWeight.Bold, Tv.White), Tv.Icon("M9 5 L16 12 L9 19", 18, Tv.White, false, 2.4) } };
        var door = new Border { Width = 150, Height = 225, CornerRadius = new CornerRadius(10), Background = Tv.Glass10, Child = inner };
        var c = new StackPanel { Width = 150, Spacing = 6, Children = { door, Tv.T(row.MoreLabel, 14, FontWeight.SemiBold, Tv.Text2) } };
        // The All card has no context menu; CardMenu would return null for it anyway.
        return CardButton(row, All, c, menu: false);
    }

    /// <summary>Слово подборки: крупный текст с подчёркиванием, открывает каталог с этим запросом.</summary>
    Control PhraseWord(Row row, HF.Phrase p)
    {
        var col = new StackPanel { Spacing = 5, Children = { Tv.T(p.Label, 30, FontWeight.Bold, Tv.White, spacing: -0.4, maxLines: 1) } };
        col.Children.Add(new Border { Height = 2.5, CornerRadius = new CornerRadius(1.5), Background = Cards.Brush("#47FFFFFF") });
        var b = new Button { Classes = { "word" }, Content = col, Margin = new Thickness(0, 0, 22, 12), Padding = new Thickness(8, 4) };
        Tv.Hover(b, () => Select(row.Id, p.Key));
        // Click selects first so the hero matches before the action runs.
        b.Click += (_, _) => { Select(row.Id, p.Key); Act(row, p.Key); };
        return b;
    }

    /// <summary>Обёртка карточки в кнопку: наведение выбирает карточку для героя, нажатие — выбор и действие.</summary>
    Button CardButton(Row row, string key, Control content, bool menu = true)
    {
        var b = new Button { Classes = { "cardbtn" }, Content = content, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Top };
        // The callback handed to Tv.Hover selects the card, which is what drives the hero.
        Tv.Hover(b, () => Select(row.Id, key));
        b.Click += (_, _) => { Select(row.Id, key); Act(row, key); };
        if (menu) b.ContextMenu = CardMenu(row, key);
        return b;
    }

    /// <summary>Рамка постера: картинка с уменьшенным декодированием и обводка поверх.</summary>
    static Border Frame(double w, double h, double r, string url, int decode)
    {
        var g = new Grid();
        g.Children.Add(new AsyncImage { Url = url, Stretch = Stretch.UniformToFill, DecodeWidth = decode });
        // The ZIndex of 100 keeps Tv.Ring above the image.
        g.Children.Add(Tv.Ring(r).Also(x => x.ZIndex = 100));
        return new Border { Width = w, Height = h, CornerRadius = new CornerRadius(r), ClipToBounds = true, Background = Cards.Brush("#151823"), Child = g };
    }

    // ============================= контекстное меню =============================

    /// <summary>Меню карточки: те же действия, что у кнопок героя, плюс «убрать» для продолжений, избранного и каналов.</summary>
    ContextMenu? CardMenu(Row row, string key)
    {
        // Phrases and All cards have no menu.
        if (row.Kind == Kind.Explore || key == All) return null;
        var menu = new ContextMenu();
        // Items are rebuilt on every Opening, so labels follow the current row and hero, and Clear
        // prevents duplicates. If HeroOf finds nothing, the menu opens empty.
        menu.Opening += (_, e) =>
        {
            // пункты собираем при открытии — по текущему состоянию ряда
            menu.Items.Clear();
            var h = HeroOf(row, key);
            if (h is null) return;
            void Add(string text, Action act)
            {
                var it = new MenuItem { Header = text };
                it.Click += (_, _) => act();
                menu.Items.Add(it);
            }
            Add(h.Primary, () => Primary(row, key));
            if (h.Secondary != "") Add(h.Secondary, () => Secondary(row, key));
            if (row.Kind == Kind.Continue)
            {
                var c = row.Cards.FirstOrDefault(c => c.Key == key);
                if (c is not null) Add("Убрать из «Продолжить»", () => _ = RemoveContinue(c));
            }
            if (row.Id == "favorites")
            {
                var it = row.Items.FirstOrDefault(i => ItKey(i) == key);
                if (it is not null) Add("Убрать из избранного", () => _ = Unfavorite(it));
            }
            if (row.Kind == Kind.Air)
                if (row.Air.FirstOrDefault(a => AirKey(a.Ch) == key) is { } ai)
                    Add("Убрать из избранного", () =>
                    {
                        // Toggles the channel's pin off and then reloads "On air". That reload
                        // returns early if a fetch is already in flight.
                        IptvFavs.Toggle(ai.Ch);
                        MainWindow.Instance?.ShowToast("«" + ai.Ch.Name + "» убран из избранного", 3000);
                        _ = LoadAir();
                    });
        };
        return menu;
    }

    /// <summary>Убрать из «Продолжить»: карточка пропадает сразу, история удаляется на сервере следом.</summary>
    async Task RemoveContinue(HF.Card c)
    {
        // The card is hidden at once, and it stays hidden through _removed even if the server call
        // below fails.
        _removed.Add(c.Key);
        HF.Forget();                                                        // кеш ленты больше не годится
        // Clears the server hero if it pointed at the removed card, so ServerHero returns null
        // instead of showing it.
        if (_resp?.Hero?.Key == c.Key) _resp.Hero = null;
        Rebuild();
        try { await Brivebex.Core.Capi.Instance.DeleteHistory(c.Id, c.Type); }
        catch (Exception e) { MainWindow.Instance?.ShowToast("Не удалось: " + e.Message, 3000); }
    }

    /// <summary>Убрать из избранного: карточка пропадает сразу, сервер — следом.</summary>
    async Task Unfavorite(CatalogItem it)
    {
        // Removed locally before the server call. The total is kept at zero or above.
        _favs.RemoveAll(f => f.Id == it.Id && f.Type == it.Type);
        _favTotal = Math.Max(0, _favTotal - 1);
        Rebuild();
        // ToggleFavorite is called for an item that was in the favourites list.
        try { await Brivebex.Core.Capi.Instance.ToggleFavorite(it); }
        catch (Exception e) { MainWindow.Instance?.ShowToast("Не удалось: " + e.Message, 3000); }
    }

    // ============================= действия =============================

    /// <summary>Нажатие на карточку: «Все», продолжение, канал и подборка — основное действие; прочее — открыть карточку.</summary>
    void Act(Row row, string key)
    {
        // Continue, channel, phrase and All cards run the primary action on click. Poster, live,
        // popular and series cards open details.
        bool primary = key == All || row.Kind is Kind.Continue or Kind.Explore or Kind.Air;
        if (primary) Primary(row, key); else Secondary(row, key);
    }

    void Primary(Row row, string key)
    {
        // The All card runs the row's More action, if any.
        if (key == All) { row.More?.Invoke(); return; }
        if (row.Kind == Kind.Explore)
        {
            var p = row.Phrases.FirstOrDefault(p => p.Key == key);
            if (p is not null) Nav.Push(new CatalogView(new CatalogPhrase.Entry { Query = HF.CatalogQuery(p) }));
            return;
        }
        if (row.Kind == Kind.Air)
        {
            if (row.Air.FirstOrDefault(a => AirKey(a.Ch) == key) is { } ai) PlayAir(ai.Ch);
            return;
        }
        var t = TitleAt(row, key);
        if (t is not null) PlayTitle(t.Value.Type, t.Value.Id, t.Value.Title, t.Value.Play);
    }

    void Secondary(Row row, string key)
    {
        if (row.Kind == Kind.Air)                                           // для канала — телегид
        {
            if (row.Air.FirstOrDefault(a => AirKey(a.Ch) == key) is { } ai)
                Nav.Push(new GuideView(_airChs, ai.Ch));
            return;
        }
        var t = TitleAt(row, key);
        if (t is not null) OpenTitle(t.Value.Type, t.Value.Id, t.Value.Play);
    }

    /// <summary>Тайтл под карточкой ряда; позиция просмотра есть только у «Продолжить».</summary>
    (string Type, int Id, string Title, HF.Play? Play)? TitleAt(Row row, string key)
    {
        // Only "Continue" carries a play position; the other kinds return null Play.
        switch (row.Kind)
        {
            case Kind.Continue:
                var c = row.Cards.FirstOrDefault(c => c.Key == key);
                return c is null ? null : (c.Type, c.Id, c.Title, c.Play);
            case Kind.Live: case Kind.Popular:
                var v = row.Views.FirstOrDefault(v => v.Key == key);
                return v is null ? null : (v.Type, v.Id, v.Title, (HF.Play?)null);
            case Kind.Series:
                var s = row.Shows.FirstOrDefault(s => s.Key == key);
                return s is null ? null : (s.Type, s.Id, s.Title, (HF.Play?)null);
            case Kind.Poster:
                var it = row.Items.FirstOrDefault(i => ItKey(i) == key);
                return it is null ? null : (it.Type, it.Id, it.Title, (HF.Play?)null);
            default:
                return null;
        }
    }

    /// <summary>«Смотреть»: с известной позицией — карточка с продолжением, иначе — карточка с автозапуском.</summary>
    static void PlayTitle(string type, int id, string title, HF.Play? p)
    {
        // Resuming needs a known position and either a movie or both season and episode above
        // zero. For example, a series with season 2, episode 0 falls back to auto-start.
        if (p is not null && (type == "movie" || p.Season > 0 && p.Episode > 0))
        {
            var item = new ContinueItem { TmdbId = id, Type = type, Title = title,
                Resume = p.Resume, Position = p.Position, Season = p.Season, Episode = p.Episode,
                NextSeason = p.Season, NextEpisode = p.Episode };
            Nav.Push(new DetailsView(type, id, autoPlay: item));
        }
        else Nav.Push(new DetailsView(type, id, autoStart: true));
    }

    /// <summary>«Открыть»: карточка тайтла; у сериала с известной серией — сразу на ней.</summary>
    static void OpenTitle(string type, int id, HF.Play? p)
    {
        if (type == "tv" && p is not null && p.Season > 0 && p.Episode > 0)
            Nav.Push(new DetailsView(type, id, season: p.Season, episode: p.Episode));
        else
            Nav.Push(new DetailsView(type, id));
    }

    /// <summary>Герой от сервера — с приветствием по имени профиля.</summary>
    HeroView? ServerHero()
    {
        var h = _resp?.Hero;
        if (h is null || HF.Blocked(h)) return null;
        // Uses the active profile's name. Otherwise, in fixture mode an empty name, else the
        // account name. The greeting uses local time.
        string? name = Session.ActiveProfile?.Name ?? (DevFixtures.On ? "" : Session.Me?.Name);
        return new HeroView(
            Id: "srv",
            Greet: HF.Greeting(DateTime.Now, name),
            Kicker: h.Kicker, Tone: HF.ToneOf(h.Tone),
            Title: h.Title, Meta: HF.HeroMeta(h.Ratings, h.Meta), Text: h.Overview,
            Backdrop: HF.Img(h.Backdrop ?? h.Poster, "w1280"),
            Progress: h.Progress,
            Primary: h.Play.Label != "" ? h.Play.Label : "Смотреть", Secondary: HF.SecondLabel(h.Type), PlayIcon: true);
    }

    /// <summary>Ряд, первой карточкой которого показывается серверный герой.</summary>
    static string HeroRow(string kind) => kind switch { "top" => "weektop", "live" => "nowwatching", _ => "continue" };

    HeroView? HeroOf(Row row, string key)
    {
        var h = _resp?.Hero;
        // The server hero replaces the card's own hero only on the first card of its row whose key
        // matches the hero's key.
        if (h is not null && row.Id == HeroRow(h.Kind) && row.Keys.FirstOrDefault() == key && key == h.Key
            && ServerHero() is { } sh) return sh;
        // Prefixing the row id keeps hero ids distinct when the same title appears in two rows.
        string gid = row.Id + "|" + key;
        if (key == All)
            return new HeroView(gid, "", row.Title, "plain",
                row.MoreLabel, "", "", null, 0, "Открыть", "", false);
        switch (row.Kind)
        {
            case Kind.Continue:
                var c = row.Cards.FirstOrDefault(c => c.Key == key);
                if (c is not null)
                {
                    var kick = HF.ContinueKicker(c);
                    return new HeroView(gid, "", kick.Text, kick.Tone, c.Title, HF.HeroMeta(c.Ratings, c.Meta), c.Overview,
                        HF.Img(c.Backdrop ?? c.Image ?? c.Poster, "w1280"), c.Progress, c.Play.Label != "" ? c.Play.Label : "Смотреть",
                        HF.SecondLabel(c.Type), true);
                }
                break;
            case Kind.Live: case Kind.Popular:
                var v = row.Views.FirstOrDefault(v => v.Key == key);
                if (v is not null)
                {
                    var kick = row.Kind == Kind.Live ? HF.LiveKicker(v, row.Window) : HF.PopularKicker(v);
                    return new HeroView(gid, "", kick.Text, kick.Tone, v.Title, HF.HeroMeta(v.Ratings, v.Meta), v.Overview,
                        HF.Img(v.Backdrop ?? v.Poster, "w1280"), 0, "Смотреть", HF.SecondLabel(v.Type), true);
                }
                break;
            case Kind.Series:
                var s = row.Shows.FirstOrDefault(s => s.Key == key);
                if (s is not null)
                {
                    var kick = HF.ShowKicker(s);
                    return new HeroView(gid, "", kick.Text, kick.Tone, s.Title, HF.HeroMeta(s.Ratings, s.Meta), s.Overview,
                        HF.Img(s.Backdrop ?? s.Poster, "w1280"), 0, "Смотреть", HF.SecondLabel(s.Type), true);
                }
                break;
            case Kind.Poster:
                var it = row.Items.FirstOrDefault(i => ItKey(i) == key);
                if (it is not null)
                {
                    var kick = HF.ClientKicker(it);
                    return new HeroView(gid, "", kick.Text, kick.Tone, it.Title, HF.TmdbRating(it.Rating), it.Overview ?? "",
                        it.Backdrop, 0, "Смотреть", HF.SecondLabel(it.Type), true);
                }
                break;
            case Kind.Air:                                                  // герой канала — текущая программа
                if (row.Air.FirstOrDefault(a => AirKey(a.Ch) == key) is { } ai)
                {
                    string span = HomeAir.Span(ai.Now);
                    string line = "В эфире · " + ai.Ch.Name + (span != "" ? " · " + span : "");
                    return new HeroView(gid, "", line, "live", ai.Now?.Title ?? ai.Ch.Name,
                        HomeAir.Left(ai.Now, DateTime.UtcNow), "", null, HomeAir.Progress(ai.Now, DateTime.UtcNow),
                        "Смотреть канал", "Телегид", true);
                }
                break;
            case Kind.Explore:
                var p = row.Phrases.FirstOrDefault(p => p.Key == key);
                if (p is not null)
                    return new HeroView(gid, "", "Подборка Каталога", "plain", p.Label,
                        "", "Каталог откроется сразу с этим запросом", null, 0, "Открыть в Каталоге", "", false);
                break;
        }
        return null;
    }

    void Select(string rowId, string key, bool force = false)
    {
        if (!force && rowId == _selRow && key == _selKey) return;
        var row = _model.FirstOrDefault(r => r.Id == rowId);
        if (row is null) return;
        _selRow = rowId; _selKey = key;
        ShowHero(HeroOf(row, key));
    }

    // ============================= герой =============================

    /// <summary>Рисует героя заново, только если он сменился; фон меняется вместе с ним.</summary>
    void ShowHero(HeroView? h)
    {
        // Identity is id, title and kicker. Progress and backdrop are not part of it, which is why
        // callers clear _heroId to force a redraw.
        string id = h is null ? "" : h.Id + "|" + h.Title + "|" + h.Kicker;
        if (id == _heroId) return;
        _heroId = id;
        _hero.Children.Clear();
        // Called before the null check, so a null hero also clears the backdrop.
        _bd.Show(h?.Backdrop);
        if (h is null) return;
        TextBlock? greet = null, meta = null, text = null;
        if (h.Greet != "") _hero.Children.Add(greet = Tv.T(h.Greet, 17, FontWeight.Medium, Tv.Text2));
        // The kicker gets a top gap only when a greeting is above it.
        if (h.Kicker != "") _hero.Children.Add(Tv.Kicker(h.Kicker, h.Tone).Also(k => k.Margin = new Thickness(0, greet is null ? 0 : 10, 0, 0)));
        var title = Tv.T(h.Title, 52, FontWeight.ExtraBold, Tv.White, spacing: -1.0, maxLines: 2);
        title.Margin = new Thickness(0, 8, 0, 0);
        title.LineHeight = 58;
        _hero.Children.Add(title);
        if (h.Progress > 0)
            _hero.Children.Add(new Border { Width = 315, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0),
                Child = Tv.Progress(h.Progress) });
        if (h.Meta != "")
        {
            meta = Tv.T(h.Meta, 16.5, FontWeight.Medium, Tv.Text2);
            meta.Margin = new Thickness(0, 10, 0, 0);
            _hero.Children.Add(meta);
        }
        if (h.Text != "")
        {
            text = Tv.T(h.Text, 16.5, FontWeight.Normal, Tv.Text2, 0, 2, 24);
            text.MaxWidth = 660;
            text.HorizontalAlignment = HorizontalAlignment.Left;
            text.Margin = new Thickness(0, 10, 0, 0);
            _hero.Children.Add(text);
        }
        if (h.Primary != "" || h.Secondary != "")
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 20, 0, 0) };
            if (h.Primary != "")
            {
                var play = Tv.Pill(h.Primary, white: true, h.PlayIcon ? Tv.Icon("M7 4.5 V19.5 L19.5 12 Z", 15, Tv.Ink, true, 2) : null, font: 17);
                play.Click += (_, _) => HeroPress(0);
                row.Children.Add(play);
            }
            if (h.Secondary != "")
            {
                var b = Tv.Pill(h.Secondary, white: false, font: 17);
                b.Click += (_, _) => HeroPress(1);
                row.Children.Add(b);
            }
            _hero.Children.Add(row);
        }
        // Fitting is posted at Loaded priority so the hero box has real bounds when it is
        // measured.
        Dispatcher.UIThread.Post(() => FitHero(title, greet, meta, text), DispatcherPriority.Loaded);
    }

    /// <summary>Ужимает героя по высоте: сначала заголовок помельче, потом описание в одну строку, потом без описания,
    /// в крайнем случае — без приветствия и строки сведений.</summary>
    void FitHero(TextBlock title, TextBlock? greet, TextBlock? meta, TextBlock? text)
    {
        // The width is the hero's MaxWidth or the box width minus the 56+56 side margins, with 200
        // as the lower bound. Example: a 1920 box gives 820; a 600 box gives 488.
        double w = Math.Min(_hero.MaxWidth, Math.Max(200, _heroBox.Bounds.Width - 112));
        double Need()
        {
            _hero.Measure(new Size(w, double.PositiveInfinity));
            return _hero.DesiredSize.Height;
        }
        // Example: a hero box 604.8 high allows 506.8 for the content.
        double limit = _heroBox.Bounds.Height - 72 - 26;                    // запас сверху и нижний отступ героя
        if (limit <= 0) return;                                             // макет ещё не сложился
        title.Measure(new Size(w, double.PositiveInfinity));
        // With a line height of 58, a measured height above 87 means the title wrapped to two
        // lines.
        if (title.DesiredSize.Height > title.LineHeight * 1.5)              // заголовок в две строки — помельче
        {
            title.FontSize = 42;
            title.LineHeight = 47;
        }
        // Each step re-measures and stops as soon as the content fits.
        if (Need() <= limit) return;
        if (text is not null)
        {
            text.MaxLines = 1;
            if (Need() <= limit) return;
            text.IsVisible = false;
            if (Need() <= limit) return;
        }
        if (greet is not null) greet.IsVisible = false;
        if (meta is not null) meta.IsVisible = false;
    }

    /// <summary>Кнопки героя: 0 — основное действие, 1 — вторичное; у серверного героя — его собственный тайтл.</summary>
    void HeroPress(int which)
    {
        var h = _resp?.Hero;
        var row = _model.FirstOrDefault(r => r.Id == _selRow);
        // The server hero is recognised by its "srv" id prefix. Its buttons act on the hero's own
        // title, not on the selected card.
        if (_heroId.StartsWith("srv|") && h is not null)
        {
            if (which == 0) PlayTitle(h.Type, h.Id, h.Title, h.Play);
            else OpenTitle(h.Type, h.Id, h.Play);
            return;
        }
        // Without a selected row the buttons do nothing.
        if (row is null) return;
        if (which == 0) Primary(row, _selKey);
        else Secondary(row, _selKey);
    }

    // ============================= состояния =============================

    void ShowState(string text, bool retry, bool rowsOnly = false)
    {
        _state.Children.Clear();
        // The first part becomes the headline and the second the subline; any further parts are
        // ignored.
        var lines = text.Split('\n');
        var col = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = rowsOnly ? VerticalAlignment.Bottom : VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, rowsOnly ? 120 : 0) };
        col.Children.Add(new TextBlock { Text = lines[0], FontSize = rowsOnly ? 20 : 18,
            FontWeight = rowsOnly ? FontWeight.Bold : FontWeight.Medium,
            Foreground = rowsOnly ? Tv.White : Tv.Text2, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 620 });
        if (lines.Length > 1) col.Children.Add(new TextBlock { Text = lines[1], FontSize = 15, Foreground = Tv.Muted,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 620 });
        if (retry)
        {
            var b = Tv.Pill("Повторить", true, null, 44, 16);
            b.HorizontalAlignment = HorizontalAlignment.Center;
            // Retry puts the loading message back and forces a fresh load.
            b.Click += (_, _) => { ShowState("Загружаем главную…", false); _ = Load(true); };
            col.Children.Add(b);
        }
        _state.Children.Add(col);
    }
}
