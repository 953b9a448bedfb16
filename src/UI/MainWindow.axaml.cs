/*
 * Hosts the app shell: a header with section tabs, search, notifications, profile avatar and
 * clock, a content host driven by Nav, and a player layer that replaces the shell during playback.
 * Each Nav.Changed event runs UpdateChrome, which works out the section from the page type and
 * restyles the tabs, header buttons, content margin and header backdrop. Startup begins on Opened
 * with Boot. Boot either takes a development branch chosen by environment variables or calls
 * ShowAfterAuth, which loads the account and profiles and opens home. ShowPlayer and HidePlayer
 * save and restore the window state and title-bar mode around playback, and picture-in-picture
 * keeps its own saved geometry in a record.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;
using Brivebex.UI.Screens;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brivebex.UI;

public partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Set in the constructor, so it refers to the most recently constructed window.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    public MainWindow()
    {
        InitializeComponent();
        Instance = this;
        // Nav gets its content host here, before Boot or any tab click can navigate.
        Nav.Host = Host;
        // Every navigation change re-runs UpdateChrome, so the tab highlight, back button and
        // header backdrop follow the current page.
        Nav.Changed += UpdateChrome;
        BackBtn.Click += (_, _) => Nav.Back();

        // The keys are the same strings that Go accepts and SectionOf returns, so one string ties
        // together a tab button, its click target and its highlight.
        _tabs = new Dictionary<string, Button>
        {
            ["home"] = NavHome,
            ["catalog"] = NavCatalog,
            ["platforms"] = NavPlatforms,
            ["tv"] = NavTv,
            ["youtube"] = NavYt,
            ["soon"] = NavSoon,
        };
        // These are the buttons the navigation prefs may hide. Home is absent, so it is never
        // hidden. Search is included although it is not a tab.
        _hideable = new Dictionary<string, Button>
        {
            ["catalog"] = NavCatalog,
            ["platforms"] = NavPlatforms,
            ["tv"] = NavTv,
            ["youtube"] = NavYt,
            ["soon"] = NavSoon,
            ["search"] = NavSearch,
        };
        Family.RestoreLast();
        // First visibility pass; ApplyProfile and ShowAfterAuth repeat it once a profile is known.
        ApplyNavPrefs();
        // The deconstructed key is a new variable on each iteration, so each click handler
        // captures its own section.
        foreach (var (key, btn) in _tabs) btn.Click += (_, _) => Go(key);
        NavSearch.Click += (_, _) => Go("search");
        NavBell.Click += (_, _) => Go("notifications");
        NavProfile.Click += (_, _) => OpenProfile();
        KeyDown += OnKey;

        UpdateHost.Content = Banner;
        Modal.Attach(ModalLayer);
        // The drag strip takes pointer input only while a modal is open; otherwise presses pass
        // through it.
        Modal.StateChanged += () => DragStrip.IsHitTestVisible = Modal.IsOpen;
        DragStrip.PointerPressed += (_, e) => DragWindow(e);
        // Тянуть за шапку — окно идёт само. Кнопки вкладок всё равно перехватят клик.
        Header.PointerPressed += (_, e) => DragWindow(e);
        // На macOS кнопки окна слева, на остальных системах — справа: отступаем с их стороны.
        Header.Margin = new Thickness(OperatingSystem.IsMacOS() ? 88 : 28, 0,
            OperatingSystem.IsMacOS() ? 28 : 150, 0);
        Look.SetFixed(Header, true);
        // Пока курсор над капсулой со вкладками, у неё класс «inbar».
        Capsule.PointerEntered += (_, _) => Capsule.Classes.Set("inbar", true);
        Capsule.PointerExited += (_, _) => Capsule.Classes.Set("inbar", false);

        // Ticks every 15 s, so the shown minute can lag the real one by up to that long.
        _clock.Tick += (_, _) => Clock.Text = DateTime.Now.ToString("HH:mm");
        _clock.Start();
        // Fills the clock right away, because the first tick only arrives 15 s after Start.
        Clock.Text = DateTime.Now.ToString("HH:mm");

        // Post moves the badge update onto the UI thread, so UnreadChanged may be raised from any
        // thread.
        Notify.UnreadChanged += () => Dispatcher.UIThread.Post(UpdateBell);
        // Polls every five minutes once started. It is started only after login or in fixture
        // mode, and ShowLogin stops it.
        _bellPoll.Tick += (_, _) => RefreshBell();
        // Окно снова активно — перечитываем уведомления, если с прошлого раза прошло больше минуты.
        Activated += (_, _) => { if ((DateTime.UtcNow - _bellAt).TotalSeconds > 60) RefreshBell(); };
        // Styles the header once for whatever page Nav holds before the first navigation event.
        UpdateChrome();

        // Boot runs on Opened rather than in the constructor, and its task is not awaited.
        Opened += (_, _) => Boot();
    }

    // Перетаскивание окна за шапку и за полосу над модальным окном; двойной клик разворачивает.
    // Пока открыт плеер, не работает.
    private void DragWindow(PointerPressedEventArgs e)
    {
        // Right and middle presses are ignored, and so is any press while the player layer is
        // visible.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || PlayerHost.IsVisible) return;
        // A double click toggles between maximized and normal; a single press starts a system
        // window move.
        if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
        else BeginMoveDrag(e);
    }

    // ── навигация и хром шапки ──────────────────────────────────────────────

    // Какому разделу принадлежит страница (для подсветки вкладки и видимости кнопок шапки).
    private static string SectionOf(Control? c) => c switch
    {
        ISection s => s.Section,
        LiveTvView or GuideView => "tv",
        YouTubeView => "youtube",
        MyView => "profile",
        SearchView => "search",
        ProfileView => "profile",
        _ => "",
    };

    /// <summary>
    /// Starts empty and is replaced in the constructor, so UpdateChrome never sees null.
    /// </summary>
    private Dictionary<string, Button> _tabs = new();
    private Dictionary<string, Button> _hideable = new();
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(15) };

    private void UpdateChrome()
    {
        // Before the first navigation c can be null; SectionOf then gives "" and nothing is
        // highlighted.
        var c = Nav.Current;
        var section = SectionOf(c);
        // At most one tab gets "selected". For the profile, search or notifications sections, no
        // tab does.
        foreach (var (key, btn) in _tabs) btn.Classes.Set("selected", key == section);
        NavSearch.Classes.Set("on", section == "search");
        NavBell.Classes.Set("on", section == "notifications");
        NavProfile.Classes.Set("on", section == "profile");

        // Login, profile selection and subscription pages hide the tab capsule and the right-hand
        // block, leaving a bare header.
        var bare = c is LoginView or ProfileSelectView or SubscriptionView;
        Capsule.IsVisible = !bare;
        RightBlock.IsVisible = !bare;

        // Full-bleed pages start at the window top, under the header; other pages are pushed down
        // by 36.
        var bleed = c is IFullBleed f && f.Bleed;
        Host.Margin = new Thickness(0, bleed ? 0 : 36, 0, 0);
        // Every new page starts unscrolled, so a full-bleed header has no backdrop until the page
        // reports a scroll.
        _headerScrolled = false;
        ApplyScrim(bleed);
        // Shown when Nav has history, or when the page itself reports a step back, so a root page
        // with internal depth still gets the button.
        BackBtn.IsVisible = Nav.CanGoBack || (c is IBackHandler bh && bh.CanGoBack);
        // Posting at Background priority lets pending higher-priority work run before the selected
        // tab is brought into view; hidden tabs are skipped.
        if (_tabs.TryGetValue(section, out var tab) && tab.IsVisible)
            Dispatcher.UIThread.Post(() => tab.BringIntoView(), DispatcherPriority.Background);
    }

    private bool _headerScrolled;
    // Страница сообщает, что её прокрутили: на full-bleed-экранах постер ходит под шапкой, и без
    // подложки кнопки и часы читаются плохо. На обычных страницах подложка постоянная, не трогаем.
    public void SetHeaderScrolled(bool scrolled)
    {
        // Repeated reports of the same value do nothing, so a page may call this on every scroll
        // event.
        if (scrolled == _headerScrolled) return;
        // On normal pages the flag stays false and the permanent backdrop set by UpdateChrome is
        // left alone.
        if (Nav.Current is not IFullBleed f || !f.Bleed) return;
        _headerScrolled = scrolled;
        ApplyScrim(true);
    }

    // Подложка под шапкой: на обычных страницах — всегда, на full-bleed — только после прокрутки
    // и чуть выше.
    private void ApplyScrim(bool bleed)
    {
        if (!bleed)
        {
            // Normal pages use 84 DIPs, opaque over the top 80 percent and fading to fully
            // transparent at the bottom edge.
            HeaderScrim.Height = 84;
            HeaderScrim.Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { Stop("#FF0B0C10", 0), Stop("#FF0B0C10", 0.80), Stop("#000B0C10", 1.0) },
            };
            return;
        }
        // On a full-bleed page before scrolling, no backdrop is painted; the height left from
        // before stays but shows nothing.
        if (_headerScrolled)
        {
            HeaderScrim.Height = 94;
            // The scrolled backdrop is solid down to 66 of its 94 DIPs (offset about 0.702),
            // half-faded at 76/94 (about 0.809) and clear at the bottom.
            const double k = 66 / 94.0;
            HeaderScrim.Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    Stop("#FF07080D", 0), Stop("#FF07080D", k),
                    Stop("#B307080D", 76 / 94.0), Stop("#0007080D", 1.0),
                },
            };
        }
        else HeaderScrim.Background = null;
    }

    /// <summary>
    /// Turns a hex color string into a stop at a relative offset; for these vertical brushes, 0 is
    /// the top and 1 the bottom.
    /// </summary>
    internal static GradientStop Stop(string color, double offset) => new(Color.Parse(color), offset);

    // ── уведомления в шапке ─────────────────────────────────────────────────

    private readonly DispatcherTimer _bellPoll = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Time of the last refresh that passed the auth check. It keeps its default until then, so an
    /// early activation always qualifies for a refresh.
    /// </summary>
    private DateTime _bellAt;

    private void UpdateBell()
    {
        var n = Notify.Unread;
        BellBadge.IsVisible = n > 0;
        // Counts above 99 are capped: 150 shows "99+" and 7 shows "7". At zero the badge is
        // hidden.
        BellCount.Text = n > 99 ? "99+" : n.ToString();
    }

    private async Task RefreshBell()
    {
        // Without a session or fixtures nothing loads and _bellAt is not updated, so the next
        // activation tries again.
        if (!Auth.IsAuthed && !DevFixtures.On) return;
        // Stamped before the load, so a slow or failing load still starts the one-minute
        // activation window.
        _bellAt = DateTime.UtcNow;
        await Notify.Load();
    }

    public readonly UpdateBanner Banner = new();
    public bool IsPlayerVisible => PlayerHost.IsVisible;

    private async Task UpdateLoop()
    {
        // The first update check comes 8 s after Boot starts the loop, then one every 30 minutes
        // for the life of the process.
        await Task.Delay(8000);
        while (true)
        {
            // While the player is visible that round is skipped, not postponed; the next try comes
            // 30 minutes later.
            if (!PlayerHost.IsVisible)
                await Updater.Check(false);
            await Task.Delay(TimeSpan.FromMinutes(30));
        }
    }

    public void Go(string section)
    {
        // Each call builds a new page and hands it to Nav.Reset, never Push, so coming back to a
        // tab starts it fresh.
        Control? page = section switch
        {
            "home" => new HomeView(),
            "catalog" => new CatalogView(),
            "platforms" => new PlatformsView(),
            "tv" => new LiveTvView(),
            "youtube" => new YouTubeView(),
            "soon" => new SoonView(),
            "favorites" => new ProfileView("favorites"),
            "search" => new SearchView(),
            "notifications" => new NotificationsView(),
            _ => null,
        };
        // Unknown strings, including "profile", give null and the call does nothing.
        if (page != null) Nav.Reset(page);
    }

    // Прячет вкладки и кнопку поиска, отключённые в настройках навигации.
    public void ApplyNavPrefs()
    {
        // Keys in the effective set hide their button and every other hideable button is made
        // visible, so this can be re-run after prefs change.
        var hidden = NavPrefs.Effective();
        foreach (var (key, btn) in _hideable) btn.IsVisible = !hidden.Contains(key);
    }

    /// <summary>
    /// The work is synchronous; the returned task is already completed.
    /// </summary>
    private Task OpenProfile(string tab = "history") { Nav.Reset(new ProfileView(tab)); return Task.CompletedTask; }

    private bool _unlocking; // один диалог PIN за раз: под ним могут позвать ещё кнопки меню.

    // Просит PIN и пускает дальше только верный. После нескольких ошибок подряд — пауза;
    // забыли PIN — выход из аккаунта.
    public async Task<bool> UnlockSettings()
    {
        if (_unlocking) return false;
        _unlocking = true;
        // The flag is cleared in finally, so a dialog that throws cannot leave later calls locked
        // out.
        try { return await UnlockSettingsCore(); }
        finally { _unlocking = false; }
    }

    private async Task<bool> UnlockSettingsCore()
    {
        // Only the retry choice repeats the loop; every other path returns.
        while (true)
        {
            var pause = SettingsLock.PauseLeft;
            // A pause left over from earlier failures blocks the prompt. For example, 12.3 s
            // remaining shows as 13.
            if (pause > TimeSpan.Zero)
            {
                ShowToast($"Слишком много неверных попыток — подождите {Math.Ceiling(pause.TotalSeconds):0} с");
                return false;
            }
            var pin = (await Modal.Prompt("Настройки защищены PIN-кодом", "PIN-код", true))?.Trim();
            // Cancel or a blank entry returns false without calling Verify.
            if (string.IsNullOrEmpty(pin)) return false;
            if (await SettingsLock.Verify(pin)) return true;

            // Verify may have just started a pause; that case is reported and ends the attempt
            // instead of offering a retry.
            if (SettingsLock.PauseLeft > TimeSpan.Zero)
            {
                ShowToast("Неверный PIN 5 раз подряд — вход закрыт на минуту", 5000);
                return false;
            }
            // With fewer than three recorded failures a wrong PIN just shows a toast; from three
            // on, the retry-or-logout choice appears.
            if (SettingsLock.Fails < 3) { ShowToast("Неверный PIN"); return false; }

            // The retry subtitle appears only when the fail count is exactly 4.
            var next = await Modal.Pick("Настройки", "Неверный PIN", new[]
            {
                ("retry", "Попробовать ещё раз",
                    SettingsLock.Fails == 4 ? "Ещё одна ошибка — и пауза на минуту" : null, true),
                ("logout", "Забыли PIN? Выйти из аккаунта", "PIN сбросится, для входа нужен Telegram-бот владельца аккаунта", false),
            });
            // Logging out returns false after the login screen is shown, so the caller never opens
            // settings.
            if (next == "logout") { await ForgotPinLogout(); return false; }
            // Dismissing the picker without a choice also returns false.
            if (next != "retry") return false;
        }
    }

    private async Task ForgotPinLogout()
    {
        // The lock is cleared first, then the server logout runs, then the local session is
        // dropped and login replaces the navigation.
        SettingsLock.Clear();
        Diag.Log("app", "settings pin reset by logout");
        await Auth.Logout();
        Session.Me = null;
        ShowLogin();
    }

    private void OnKey(object? s, KeyEventArgs e)
    {
        if (PlayerHost.IsVisible) return; // у плеера Back — свой, на самом плеере
        if (e.Key is Key.Back or Key.Escape or Key.BrowserBack)
        {
            if (Modal.IsOpen) { Modal.Close(); e.Handled = true; return; } // как снаружи: бэк закрывает окно, не переходит дальше
            // Inside a text box the key is left alone, so Backspace still edits text.
            if (e.Source is TextBox) return;
            // Marked handled only when Nav actually stepped back, so on a root page the key stays
            // unhandled.
            if (Nav.Back()) e.Handled = true;
        }
    }

    // ── старт / авторизация ─────────────────────────────────────────────────

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // The mouse Back button steps back without OnKey's modal and text-box checks.
        base.OnPointerReleased(e);
        // Боковая кнопка мыши (Back) — шаг назад, как Esc на телевизоре. Плеер её обрабатывает сам.
        if (e.InitialPressMouseButton == MouseButton.XButton1 && !PlayerHost.IsVisible) Nav.Back();
    }

    private async Task Boot()
    {
        // The spinner fills the host until one of the branches below replaces it.
        Host.Content = Cards.Spinner("Подключение…");

        Updater.CleanupAfterRestart();
        // Fixture mode runs no update loop; the loop's task is not awaited.
        if (!DevFixtures.On) _ = UpdateLoop();
        // Адреса серверов — до первого запроса.
        await Hosts.Resolve();

        // Режим фикстур: без входа, экран выбирается через BRIVEBEX_DEV_SCREEN.
        if (DevFixtures.On)
        {
            Diag.Log("dev", "BRIVEBEX_DEV_FIXTURES: " + DevFixtures.Dir);
            AvatarInitial.Text = "С";
            try
            {
                var (profiles, active, _) = await Capi.Instance.GetProfiles();
                Session.Profiles = profiles;
                // If the active id matches no profile, ProfileId stays unset and the avatar keeps
                // the fixed initial.
                var current = profiles.FirstOrDefault(x => x.Id == active);
                if (current != null)
                {
                    Capi.Instance.ProfileId = current.Id;
                    ApplyProfile(current);
                }
            }
            catch (Exception ex) { Diag.Log("dev", "profiles: " + ex.Message); }
            _ = RefreshBell();
            _bellPoll.Start();
            // Without BRIVEBEX_DEV_SCREEN the empty string makes OpenDevScreen open home.
            OpenDevScreen(Environment.GetEnvironmentVariable("BRIVEBEX_DEV_SCREEN") ?? "");
            return;
        }

        // Тестовый поток: BRIVEBEX_TEST_URL=… открывает плеер сразу, без входа.
        var testUrl = Environment.GetEnvironmentVariable("BRIVEBEX_TEST_URL");
        // A test URL wins over the other dev variables: the classic home is set underneath and the
        // player opens on top.
        if (!string.IsNullOrEmpty(testUrl))
        {
            Nav.Reset(new HomeClassicView());
            PlayerView.Open(new PlayRequest { Url = testUrl, Title = "Тестовый поток", Subtitle = testUrl, Type = "movie" });
            return;
        }
        if (Environment.GetEnvironmentVariable("BRIVEBEX_DEV_GUIDE") == "1")
        {
            Nav.Reset(GuideView.Demo());
            return;
        }
        // Skip-auth mode lands on the classic home. It can stack a torrent list and a voice picker
        // over it, all built from made-up data.
        if (Environment.GetEnvironmentVariable("BRIVEBEX_DEV_SKIP_AUTH") == "1")
        {
            Nav.Reset(new HomeClassicView());
            if (Environment.GetEnvironmentVariable("BRIVEBEX_DEV_TORRENTS") == "1")
            {
                var media = new MediaDetails
                {
                    Id = 1, Type = "movie", Title = "Иллюзия обмана", OriginalTitle = "Now You See Me",
                    Year = "2013", Runtime = "1 ч 55 мин",
                    Poster = "https://tv.example/tmdb/img/t/p/w500/1YuC6sxHR0OQ1nJKqSrjCgVvyYm.jpg",
                };
                // The fixed seed 3 gives the same sizes, seeds and peers on every run.
                var rnd = new Random(3);
                var titles = new[]
                {
                    "Иллюзия обмана / Now You See Me (2013) UHD BDRemux 2160p HDR DV TrueHD Atmos 7.1 | Дубляж",
                    "Иллюзия обмана / Now You See Me (2013) BDRip 1080p x265 HEVC 10bit DDP5.1 | Лицензия",
                    "Now You See Me 2013 WEB-DL 1080p H.264 AC3 5.1 Rus Eng",
                    "Иллюзия обмана (2013) HDTV 720p | MVO",
                    "Иллюзия обмана 2: Now You See Me 2 (2016) BDRip 1080p HEVC DTS-HD MA 7.1",
                    "Now You See Me (2013) CAMRip 480p",
                };
                // Sizes are whole GiB: NextDouble in [0,1) times 60 plus 2 truncates to 2–61, then
                // is multiplied by 2^30. The trackers cycle every four items, so items 0 and 4
                // share one. Quality is the first of 2160, 1080 or 720 found in the title, else
                // 480. Only even indices get a voice, and the month digit is i+1.
                var items = titles.Select((t, i) => new Torrents.Item
                {
                    Title = t,
                    Tracker = new[] { "rutracker", "kinozal", "rutor", "nnmclub" }[i % 4],
                    Size = (long)(rnd.NextDouble() * 60 + 2) * (1L << 30),
                    Sid = rnd.Next(1, 400),
                    Pir = rnd.Next(0, 50),
                    Magnet = "magnet:?xt=urn:btih:" + i,
                    Quality = t.Contains("2160") ? 2160 : t.Contains("1080") ? 1080 : t.Contains("720") ? 720 : 480,
                    Voices = i % 2 == 0 ? new List<string> { "Дубляж" } : new List<string>(),
                    Year = 2013,
                    CreateTime = $"2025-0{i + 1}-12T00:00:00",
                }).ToList();
                Nav.Push(new TorrentsView(media, null, items));
            }
            if (Environment.GetEnvironmentVariable("BRIVEBEX_DEV_PICKER") == "1")
            {
                var streams = new AggregatedStreams
                {
                    Voices = Enumerable.Range(1, 9).Select(i => new VoiceOption
                    {
                        Id = "v" + i,
                        Name = i % 2 == 0 ? "Дубляж · Дублированный" : "Оригинал · Субтитры",
                        ByQuality = new Dictionary<string, string> { ["2160p"] = "x", ["1080p"] = "x", ["720p"] = "x" },
                        Hdr = i == 1,
                        Torrent = i == 9,
                    }).ToList(),
                };
                // Preselects the second voice; the result is only logged.
                var picked = await VoicePicker.Choose(streams, "Иллюзия обмана", "Выберите озвучку", streams.Voices[1], null, null);
                Diag.Log("dev", "picker → " + (picked?.Name ?? "null"));
            }
            return;
        }
        await ShowAfterAuth();
    }

    public async Task ShowAfterAuth()
    {
        // Without a session the login screen is shown and nothing else loads.
        if (!Auth.IsAuthed) { ShowLogin(); return; }
        Host.Content = Cards.Spinner("Вход…");
        try
        {
            var me = await Capi.Instance.GetMe();
            Session.Me = me;
            AvatarInitial.Text = ProfileLook.Initial(me.Name);
            AvatarImg.Url = null;
            // Device binding runs in the background. If it leaves the session revoked, the UI
            // thread logs out and shows login with a message. ContinueWith is given no scheduler,
            // hence the Post.
            _ = Device.Bind(Auth.Token).ContinueWith(_ =>
            {
                if (Auth.Revoked) Dispatcher.UIThread.Post(() => { _ = Auth.Logout(); ShowLogin("Устройство отвязано от аккаунта"); });
            });

            try
            {
                var (profiles, active, chosen) = await Capi.Instance.GetProfiles();
                Session.Profiles = profiles;
                // Two profiles, no active id and chosen false open the selection screen. One
                // profile with no active id skips selection, and whatever ProfileId Capi already
                // holds is used.
                if (profiles.Count > 0 && (chosen || (active == "" && profiles.Count > 1)))
                {
                    // Экран выбора — если сервер так велит или активного профиля нет, а профилей несколько.
                    Nav.Reset(new ProfileSelectView(profiles));
                    return;
                }
                // Активный профиль с сервера запоминаем и локально.
                if (active != "") { Capi.Instance.ProfileId = active; Storage.Set("profile_id", active); }
                var current = profiles.FirstOrDefault(p => p.Id == Capi.Instance.ProfileId);
                if (current != null) ApplyProfile(current);
                else
                {
                    // With no matching profile, family settings load for the held id with the kids
                    // flag off.
                    Family.Load(Capi.Instance.ProfileId, false);
                    ApplyNavPrefs();
                }
            }
            catch (Exception ex) { Diag.Log("app", "profiles: " + ex.Message); }

            // A profile failure above is only logged; subscriptions, notifications and home still
            // load.
            _ = Notify.LoadSubscriptions();
            _ = RefreshBell();
            _bellPoll.Start();

            Go("home");
        }
        catch (HttpError ex) when (ex.Status is 401 or 403)
        {
            // 401 or 403 means the session is rejected: log out and go to login.
            await Auth.Logout(); ShowLogin();
        }
        catch (HttpError ex) when (ex.Status == 402)
        {
            // 402 opens the subscription page instead of home.
            Nav.Reset(new SubscriptionView());
        }
        catch (Exception ex)
        {
            // Any other failure, HTTP or not, is shown with its message and a retry button.
            Diag.Error("app", "boot: " + Diag.Short(ex), ex.ToString());
            var retry = new Button { Classes = { "primary" }, Content = "Повторить", HorizontalAlignment = HorizontalAlignment.Center };
            // Retry re-runs the whole flow, including GetMe and device binding.
            retry.Click += (_, _) => _ = ShowAfterAuth();
            Host.Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, Spacing = 16,
                Children =
                {
                    new TextBlock { Text = "Сервер недоступен", Classes = { "h2" }, TextAlignment = TextAlignment.Center },
                    new TextBlock { Text = ex.Message, Classes = { "muted" }, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 },
                    retry,
                },
            };
        }
    }

    public void ApplyProfile(Profile p)
    {
        AvatarInitial.Text = ProfileLook.Glyph(p);
        // Emoji glyphs get size 20; letter initials get 16.
        AvatarInitial.FontSize = ProfileLook.IsEmoji(p) ? 20 : 16;
        AvatarDot.Background = Tv.ProfileBrush(p.Color);
        AvatarImg.Url = ProfileLook.ImageUrl(p.Avatar);
        ToolTip.SetTip(NavProfile, "Профиль: " + p.Name);
        // Family settings load before ApplyNavPrefs, so the visibility pass runs after the
        // profile's data is in place.
        Family.Load(p.Id, p.Kids);
        ApplyNavPrefs();
    }

    public void ShowLogin(string? message = null)
    {
        // Polling stops and the notification state is reset before the login page replaces
        // navigation.
        _bellPoll.Stop();
        Notify.Reset();
        Nav.Reset(new LoginView(message));
    }

    // BRIVEBEX_DEV_SCREEN: открывает экран при запуске — для отладки.
    // details:<movie|tv>:<id>[:действие] | profile[:вкладка] | profiles | live[:i] | <раздел>
    private void OpenDevScreen(string what)
    {
        // Split always yields at least one part, so p[0] is safe; "" becomes [""] and ends at
        // home.
        var p = what.Split(':');
        // details:<movie|tv>:<tmdbId>[:seasons|watch|trailer] — открыть карточку.
        if (p[0] == "details" && p.Length >= 3 && int.TryParse(p[2], out var did))
        {
            Go("home");
            // "details:tv:42:seasons" opens home, then pushes a tv details page for id 42 with
            // DevAction "seasons". Any type other than "tv" becomes "movie", and a non-numeric id
            // falls through to the later checks.
            Nav.Push(new DetailsView(p[1] == "tv" ? "tv" : "movie", did) { DevAction = p.Length > 3 ? p[3] : null });
            return;
        }
        if (p[0] == "profile")
        {
            // A recognised tab name opens that tab and anything else opens history; the raw part
            // still goes to DevShow after layout.
            OpenProfile(p.Length > 1 && p[1] is "history" or "favorites" or "bookmarks" or "devices" or "sources" or "stats" ? p[1] : "history");
            if (p.Length > 1) Dispatcher.UIThread.Post(() => (Nav.Current as ProfileView)?.DevShow(p[1]), DispatcherPriority.Background);
            DevFocus();
            return;
        }
        if (p[0] == "profiles") { Nav.Reset(new ProfileSelectView(Session.Profiles)); return; }
        if (p[0] == "live")
        {
            Go("tv");
            var air = DevFixtures.AirChannels();
            foreach (var c in air) c.CatchupDays = 3;
            // Every fixture channel gets 3 catch-up days. With three channels, "live:5" clamps to
            // index 2; a missing or non-numeric index plays the first.
            PlayerView.OpenLive(air[p.Length > 1 && int.TryParse(p[1], out var at) ? Math.Clamp(at, 0, air.Count - 1) : 0], air);
            return;
        }
        // Only the listed sections open directly; anything else goes home.
        Go(p[0] is "catalog" or "soon" or "notifications" or "search" or "favorites" or "platforms" or "tv" ? p[0] : "home");
        DevFocus();
    }

    // BRIVEBEX_DEV_FOCUS=n: через 7 с фокус переходит на n-ю видимую карточку страницы.
    private void DevFocus()
    {
        // Unset, non-numeric, zero or negative values leave focus alone.
        if (!int.TryParse(Environment.GetEnvironmentVariable("BRIVEBEX_DEV_FOCUS"), out var n) || n <= 0) return;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        t.Tick += (_, _) =>
        {
            // One-shot: the timer stops on its first tick.
            t.Stop();
            if (Nav.Current?.GetVisualDescendants().OfType<Button>()
                    .Where(b => b.Classes.Contains("cardbtn") && b.IsEffectivelyVisible && OnScreen(b))
                    .ToList() is not { Count: > 0 } all) return;
            // An n past the end clamps: n=3 with two on-screen cards focuses the second.
            all[Math.Min(n, all.Count) - 1].Focus(NavigationMethod.Tab);
        };
        t.Start();
    }

    private bool OnScreen(Button b)
    {
        // Maps the button's centre into window coordinates; the result is null if the two share no
        // visual root.
        var pt = b.TranslatePoint(new Point(b.Bounds.Width / 2, b.Bounds.Height / 2), this);
        // Strict bounds, so a centre exactly on the left or top edge counts as off screen.
        return pt is { X: > 0, Y: > 0 } && pt.Value.X < Bounds.Width && pt.Value.Y < Bounds.Height;
    }

    // ── рамка плеера ────────────────────────────────────────────────────────

    // Открывать ли плеер на весь экран (по умолчанию — да).
    public static bool PlayerFullscreen
    {
        // Defaults to true when nothing is stored.
        get => Storage.GetBool("player_fullscreen", true);
        set => Storage.Set("player_fullscreen", value);
    }

    public void ShowPlayer(Control player)
    {
        PlayerHost.Content = player;
        PlayerHost.IsVisible = true;
        Shell.IsVisible = false;
        // ??= keeps the first saved state if ShowPlayer runs again before HidePlayer, so the
        // fullscreen the player set is never saved as the state to return to.
        _beforePlayer ??= WindowState;
        _extendBeforePlayer ??= ExtendClientAreaToDecorationsHint;
        // Пока открыт плеер, у окна системный заголовок вместо своей шапки.
        ExtendClientAreaToDecorationsHint = false;
        // По умолчанию плеер открывается на весь экран; прежнее состояние окна запомнено для выхода.
        if (PlayerFullscreen && WindowState != WindowState.FullScreen) WindowState = WindowState.FullScreen;
        DevLogFrame("плеер открыт");
    }

    // В режиме фикстур пишет состояние рамки окна в диагностику.
    public void DevLogFrame(string when)
    {
        // Logs nothing outside fixture mode.
        if (DevFixtures.On)
            Diag.Log("dev", $"окно ({when}): {(ExtendClientAreaToDecorationsHint ? "своя шапка" : "системный заголовок")} · {WindowState} · клиент {ClientSize.Width:0}×{ClientSize.Height:0}");
    }

    public void HidePlayer()
    {
        // Picture-in-picture is exited first, so geometry and decorations are back before the
        // fullscreen check.
        if (InPip) ExitPip();
        PlayerHost.Content = null;
        PlayerHost.IsVisible = false;
        Shell.IsVisible = true;
        // Leaves fullscreen only if the window was not fullscreen before playback: previously
        // maximized comes back maximized and anything else becomes normal.
        if (WindowState == WindowState.FullScreen && _beforePlayer != WindowState.FullScreen)
            WindowState = _beforePlayer == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
        _beforePlayer = null;
        // The title-bar mode comes back only if ShowPlayer saved one.
        if (_extendBeforePlayer is { } e) ExtendClientAreaToDecorationsHint = e;
        _extendBeforePlayer = null;
        DevLogFrame("плеер закрыт");
        // PlayerClosed fires last, once the shell is already visible again.
        PlayerClosed?.Invoke();
    }
    public event Action? PlayerClosed;

    // ── картинка в картинке ────────────────────────────────────────────────
    // Окно без рамки, поверх остальных, в правом нижнем углу рабочей области. Прежние размер,
    // положение и вид окна сохраняются и возвращаются при выходе.

    private sealed record PipSaved(WindowState State, PixelPoint Pos, double W, double H,
        double MinW, double MinH, SystemDecorations Deco, bool Extend, bool Topmost);
    /// <summary>
    /// Non-null exactly while picture-in-picture is on; it holds everything ExitPip restores.
    /// </summary>
    private PipSaved? _pip;

    public bool InPip => _pip != null;
    public event Action<bool>? PipChanged;

    public async void EnterPip()
    {
        // Ignored when already in picture-in-picture or when no player is shown.
        if (_pip != null || !PlayerHost.IsVisible) return;
        var state = WindowState;
        // Из полноэкранного или развёрнутого — сначала в обычное окно, с короткой паузой.
        if (state != WindowState.Normal) { WindowState = WindowState.Normal; await Task.Delay(60); }
        // Width and Height are NaN when the window is auto-sized, so ClientSize stands in for
        // them.
        _pip = new PipSaved(state, Position,
            double.IsNaN(Width) ? ClientSize.Width : Width,
            double.IsNaN(Height) ? ClientSize.Height : Height,
            MinWidth, MinHeight, SystemDecorations, ExtendClientAreaToDecorationsHint, Topmost);

        // The minimums are cleared so the small size is allowed.
        MinWidth = 0; MinHeight = 0;
        // Своя шапка выключается вместе с рамкой и заголовком.
        ExtendClientAreaToDecorationsHint = false;
        SystemDecorations = SystemDecorations.None;
        Topmost = true;

        var scr = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (scr != null)
        {
            var wa = scr.WorkingArea;
            var s = scr.Scaling <= 0 ? 1 : scr.Scaling;
            // WorkingArea is in pixels and is divided by scaling. Example: a 1920 px area at
            // scaling 1 gives 499.2, kept inside 320–640, so width 499 and height 499·9/16 → 281.
            var wDip = Math.Round(Math.Clamp(wa.Width / s * 0.26, 320, 640));
            var hDip = Math.Round(wDip * 9 / 16);
            Width = wDip; Height = hDip;
            var margin = (int)Math.Round(24 * s);
            // Sizes go back to pixels for the bottom-right corner: at scaling 1, x = Right − 499 −
            // 24.
            Position = new PixelPoint(wa.Right - (int)Math.Round(wDip * s) - margin,
                                       wa.Bottom - (int)Math.Round(hDip * s) - margin);
        }
        Diag.Log("player", $"картинка в картинке: вкл {Width}×{Height} @ {Position}");
        PipChanged?.Invoke(true);
    }

    public void ExitPip(bool fullscreen = false)
    {
        if (_pip is not { } p) return;
        _pip = null;
        Topmost = p.Topmost;
        SystemDecorations = p.Deco;
        ExtendClientAreaToDecorationsHint = p.Extend;
        MinWidth = p.MinW; MinHeight = p.MinH;
        Width = p.W; Height = p.H; Position = p.Pos;
        // fullscreen=true overrides the saved state; a saved Normal needs no call because the mini
        // window is already normal.
        var restore = fullscreen ? WindowState.FullScreen : p.State;
        if (restore != WindowState.Normal) WindowState = restore;
        Diag.Log("player", $"картинка в картинке: выкл {Width}×{Height} @ {Position} {WindowState}");
        PipChanged?.Invoke(false);
        // Activate brings focus back to the restored window.
        Activate();
    }

    /// <summary>
    /// Null whenever the player is not shown; HidePlayer resets both fields.
    /// </summary>
    private WindowState? _beforePlayer;
    private bool? _extendBeforePlayer;

    // ── тост ────────────────────────────────────────────────────────────────
    private CancellationTokenSource? _toastCts;

    public void ShowToast(string text, int ms = 3000)
    {
        ToastText.Text = text;
        Toast.IsVisible = true;
        // Cancelling the previous delay means only the latest toast's timer hides it, so a new
        // message is not cut short by an older one.
        _toastCts?.Cancel();
        var cts = _toastCts = new CancellationTokenSource();
        // A cancelled delay hides nothing; otherwise hiding is posted back to the UI thread.
        Task.Delay(ms, cts.Token).ContinueWith(t => { if (!t.IsCanceled) Dispatcher.UIThread.Post(() => Toast.IsVisible = false); });
    }
}
