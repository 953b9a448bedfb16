/*
 * Builds the profile screen: a header with the active profile and account, a row of pill tabs, and
 * a body that shows either the shared history/favorites/bookmarks list or a scrollable page for
 * settings, devices, sources and watch stats. Build lays out the header and host once per profile,
 * BuildTabs redraws only the pills, and ShowTab swaps the body. The settings and devices tabs sit
 * behind the settings PIN, which is asked once per screen instance and remembered in _unlocked.
 * The devices, sources and stats pages load asynchronously, and each one drops its result if the
 * user has moved to another tab by the time it arrives.
 */
using Brivebex.Core;
using Brivebex.Player;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Tv = Brivebex.UI.Controls.Tv;

namespace Brivebex.UI.Screens;

// Профиль: вкладки одной строкой, текущая вкладка — белая таблетка. История / Избранное / Закладки —
// MyView, Источники — тайлы со статусом.
public sealed class ProfileView : UserControl, IScreen
{
    /// <summary>
    /// Tab keys and labels, in pill order. The constructor, DevShow and ShowTab only accept keys
    /// listed here; anything else falls back to history or to the settings search.
    /// </summary>
    private static readonly (string key, string label)[] TabDefs =
    {
        ("history", "История"),
        ("favorites", "Избранное"),
        ("bookmarks", "Закладки"),
        ("devices", "Устройства"),
        ("sources", "Источники"),
        ("stats", "Год в кино"),
        ("settings", "Настройки"),
    };

    /// <summary>
    /// Pill row, reused across rebuilds of the header; Build detaches it from the old host before
    /// adding it to the new one.
    /// </summary>
    private readonly StackPanel _tabs;
    /// <summary>
    /// Swapped body: it holds either _my or _pageSv, never both, because ShowTab clears it on each
    /// tab change.
    /// </summary>
    private readonly Panel _body;
    /// <summary>
    /// Content of the scrollable page for settings, devices, sources and stats; each loader fills
    /// it after ShowTab has cleared it.
    /// </summary>
    private readonly StackPanel _page;
    /// <summary>
    /// One scroll viewer reused for every page tab; ShowTab resets its offset so a new tab starts
    /// at the top.
    /// </summary>
    private readonly ScrollViewer _pageSv;
    /// <summary>
    /// Created on the first visit to a list tab and reused for all three list tabs; reset to null
    /// on profile switch so the new profile's lists load fresh.
    /// </summary>
    private MyView? _my;
    /// <summary>
    /// Latest counts reported by _my, shown next to the History, Favorites and Bookmarks labels;
    /// default means no numbers are shown.
    /// </summary>
    private (int h, int f, int b) _counts;
    /// <summary>
    /// Key of the selected tab. The async loaders compare it after their awaits to tell whether
    /// their answer is still wanted.
    /// </summary>
    private string _tab;
    private bool _unlocked;                // PIN уже введён в этом сеансе — повторно не спрашиваем
    private bool _kidsSyncing;             // галочка возвращается кодом — это не запрос пользователя

    /// <summary>
    /// An unknown tab key is ignored and the screen opens on history; a locked key is later
    /// redirected to history by ShowTab until the PIN is entered.
    /// </summary>
    public ProfileView(string tab = "history")
    {
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 10) };
        _body = new Panel();
        _page = new StackPanel { Margin = new Thickness(56, 4, 56, 40), Spacing = 10, MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };
        _tab = "history";
        // For example, "stats" is kept, while "foo" leaves _tab as "history".
        if (TabDefs.Any(t => t.key == tab)) _tab = tab;
        // Horizontal scrolling is off, so wide rows wrap or stretch within the page's MaxWidth
        // instead of scrolling sideways.
        _pageSv = new ScrollViewer { Content = _page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Build();
    }

    /// <summary>
    /// Only the list view needs to refresh on reappearing; the page tabs reload when they are
    /// selected.
    /// </summary>
    public void OnShown() => _my?.OnShown();

    // Смена профиля — полноценный вход через экран выбора профиля; затем экран строится заново.
    private async Task SwitchProfile(Profile pr)
    {
        // Enter can throw; the error is logged and shown as a toast, and the screen stays on the
        // old profile.
        try
        {
            await ProfileSelectView.Enter(pr);
            // Dropping the view and the counts makes ShowTab create a fresh MyView for the new
            // profile instead of showing the previous profile's lists.
            _my = null;
            _counts = default;
            Build();
            Diag.Log("profile", $"профиль сменён: «{pr.Name}»");
        }
        catch (Exception e) { Diag.Log("profile", $"смена профиля на «{pr.Name}»: {e.GetType().Name}: {e.Message}"); MainWindow.Instance?.ShowToast(e.Message); }
    }

    /// <summary>
    /// Removes a control from whichever parent type currently holds it, so it can be placed into a
    /// new tree. A control with no parent, or under another kind of parent, is left as it is.
    /// </summary>
    static void Detach(Control c)
    {
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            // The reference check only clears the content slot when it really holds this control.
            case ContentControl cc when ReferenceEquals(cc.Content, c): cc.Content = null; break;
            case Decorator d when ReferenceEquals(d.Child, c): d.Child = null; break;
        }
    }

    /// <summary>
    /// Only settings and devices are protected, and only while a PIN is set; with no PIN every tab
    /// opens freely.
    /// </summary>
    static bool Locked(string tab) => (tab == "settings" || tab == "devices") && SettingsLock.IsSet;

    // Показ по команде: what — ключ вкладки, заголовок секции настроек (Плеер, Карточки, …),
    // «rows» или «switch».
    public void DevShow(string what)
    {
        // Waits two seconds, then switches to the first profile that is neither active nor locked;
        // with no such profile nothing happens.
        if (what == "switch")
        {
            // The continuation runs off the UI thread, so the switch is posted back to the
            // dispatcher before it touches controls.
            _ = Task.Delay(2000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                var other = Session.Profiles.FirstOrDefault(x => x.Id != Brivebex.Core.Capi.Instance.ProfileId && !x.Locked);
                if (other != null) _ = SwitchProfile(other);
            }));
            return;
        }
        // A tab key goes through SelectTab, so a locked tab still asks for the PIN.
        if (TabDefs.Any(t => t.key == what)) { SelectTab(what); return; }
        // Opens the home rows sheet with an empty callback, because no count label needs updating
        // here.
        if (what == "rows") { OpenHomeRows(() => { }); return; }
        // Any other value is treated as a settings section title: switch to settings, then scroll
        // to that title.
        SelectTab("settings");
        // Background priority runs after the new page has been laid out, so the TextBlock exists
        // and its position is valid.
        Dispatcher.UIThread.Post(() =>
        {
            // Section titles are rendered upper-case, which is why the match ignores case: "Плеер"
            // finds the "ПЛЕЕР" header.
            var t = _page.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => string.Equals(t.Text, what, StringComparison.OrdinalIgnoreCase));
            // Scrolls so the title sits 20 px below the top, clamped at zero, so a title near the
            // top does not give a negative offset.
            if (t?.TranslatePoint(new Point(0, 0), _page) is { } p) _pageSv.Offset = new Vector(0, Math.Max(0, p.Y - 20));
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds the header and host from the current session, then redraws the pills and the body.
    /// Called from the constructor and after every profile switch.
    /// </summary>
    void Build()
    {
        // _tabs and _body are reused across rebuilds and may still sit inside the previous host,
        // which has to release them before they are added to the new one.
        Detach(_tabs); Detach(_body);
        var me = Session.Me;
        var top = new StackPanel { Margin = new Thickness(56, 44, 56, 0), Spacing = 10, MaxWidth = 1200, HorizontalAlignment = HorizontalAlignment.Left };
        top.Children.Add(new TextBlock { Text = "Профиль", Classes = { "h1" } });

        // Шапка аккаунта: фото, имя, подписка; справа — список профилей.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 8, 0, 4) };
        var active = Session.ActiveProfile;
        head.Children.Add(Tv.ProfileAvatar(active ?? new Profile { Name = me?.Name ?? "" }, 72));
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(new TextBlock { Text = active?.Name ?? me?.Name ?? "Аккаунт", Classes = { "h2" } });
        // Shows at most the first 10 characters of PremiumUntil; Math.Min keeps a shorter string
        // from being overrun.
        string plan = me?.Premium == true ? (me.PremiumUntil != null ? "Premium до " + me.PremiumUntil[..Math.Min(10, me.PremiumUntil.Length)] : "Premium") : "Базовая подписка";
        // The account name is repeated only when an active profile exists, because otherwise the
        // title line above already shows it; null parts are filtered out before joining.
        string sub = string.Join("  ·  ", new[] { me?.Name != null && active != null ? me.Name : null, "Telegram", plan }.Where(x => x != null)!);
        who.Children.Add(new TextBlock { Text = sub, Classes = { "muted" } });
        head.Children.Add(who);
        // Список профилей аккаунта — справа от имени, по центру шапки по вертикали.
        if (Session.Profiles.Count > 1)
        {
            // The strip only appears with more than one profile. Each pill switches to its
            // profile, and the current one is marked selected by id.
            var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) };
            foreach (var pr in Session.Profiles)
            {
                var av = Tv.ProfileAvatar(pr, 22);
                var nm = new TextBlock { Text = pr.Name, VerticalAlignment = VerticalAlignment.Center };
                var pill = new Button { Classes = { "pill" }, FontSize = 13, Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children = { av, nm } } };
                // Binds the name's foreground to the pill's, so the text follows the selected and
                // hover styles of the button.
                nm[!TextBlock.ForegroundProperty] = pill[!Button.ForegroundProperty];
                pill.Classes.Set("selected", pr.Id == Brivebex.Core.Capi.Instance.ProfileId);
                pill.Click += (_, _) => _ = SwitchProfile(pr);
                strip.Children.Add(pill);
            }
            head.Children.Add(strip);
        }
        // _tabs goes inside the docked top panel, so the pills stay put while the body below
        // changes.
        top.Children.Add(head); top.Children.Add(_tabs);
        var host = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        host.Children.Add(top);
        host.Children.Add(_body);
        Content = host;

        // The pills are built before ShowTab, which may rebuild them again if it redirects a
        // locked tab to history.
        BuildTabs();
        ShowTab(_tab);
    }

    /// <summary>
    /// Rebuilds every pill from TabDefs; it is called after each tab change, after each count
    /// update and after a locked-tab redirect.
    /// </summary>
    void BuildTabs()
    {
        _tabs.Children.Clear();
        foreach (var (k, label) in TabDefs)
        {
            // Only the three list tabs carry a count: for example, 12 history items give "История
            // 12", while zero shows the bare label.
            int c = k switch { "history" => _counts.h, "favorites" => _counts.f, "bookmarks" => _counts.b, _ => 0 };
            var btn = new Button
            {
                Classes = { "pill" },
                Content = c > 0 ? $"{label}  {c}" : label
            };
            btn.Classes.Set("selected", _tab == k);
            // The tooltip is only shown while the tab is still locked; after the PIN has been
            // entered once it is gone.
            if (Locked(k) && !_unlocked) ToolTip.SetTip(btn, "Защищено PIN-кодом");
            btn.Click += (_, _) => SelectTab(k);
            _tabs.Children.Add(btn);
        }
    }

    /// <summary>
    /// One successful PIN entry unlocks both protected tabs for the rest of this screen's life; a
    /// cancelled or wrong PIN leaves the current tab as it was.
    /// </summary>
    async Task SelectTab(string k)
    {
        // Защищённый раздел — один PIN на сеанс: ввёл и ушёл к таблице — обратно без вопроса
        if (Locked(k) && !_unlocked)
        {
            // Without a main window there is nowhere to ask for the PIN, so the protected tab
            // stays closed.
            if (MainWindow.Instance == null || !await MainWindow.Instance.UnlockSettings()) return;
            _unlocked = true;
        }
        // _tab is updated before BuildTabs so the new pill gets the selected class.
        _tab = k; BuildTabs(); ShowTab(k);
    }

    /// <summary>
    /// Clears both containers, then fills the body for key k. If a locked key is requested while
    /// still locked, it silently falls back to history and redraws the pills.
    /// </summary>
    void ShowTab(string k)
    {
        _body.Children.Clear();
        _page.Children.Clear();
        // Раздел под PIN, пока он не введён, не показываем — вместо него История
        if (Locked(k) && !_unlocked) { k = _tab = "history"; BuildTabs(); }
        // The three list tabs share one MyView; the first visit creates it on that tab, and later
        // visits only switch its tab.
        if (k is "history" or "favorites" or "bookmarks")
        {
            // Every count change from the list view is stored and the pills are redrawn, so the
            // numbers stay current without a full rebuild.
            if (_my == null) { _my = new MyView(k, openedFromProfile: true); _my.CountsChanged += (h, f, b) => { _counts = (h, f, b); BuildTabs(); }; }
            else _my.SetTab(k);
            _body.Children.Add(_my);
            _my.OnShown();
            return;
        }
        // Page tabs reuse the same scroll viewer and start at the top.
        _body.Children.Add(_pageSv); _pageSv.Offset = new Vector();
        // Settings builds synchronously; the other three are started without awaiting and fill
        // _page when their data arrives.
        switch (k)
        {
            case "settings": _page.Children.Add(Settings()); break;
            case "devices": _ = Devices(); break;
            case "sources": _ = Sources(); break;
            case "stats": _ = Stats(""); break;
        }
    }

    /// <summary>
    /// Builds the settings page as stacked sections. Each control writes its value through straight
    /// away, so there is no save button.
    /// </summary>
    Control Settings()
    {
        var me = Session.Me;
        var col = new StackPanel { Spacing = 14 };

        // Плеер: воспроизведение
        var hw = new ToggleSwitch { IsChecked = Storage.GetBool("player_hwdec", true), OnContent = "Вкл", OffContent = "Выкл" };
        // Each toggle's initial state is set before its handler is attached, so building the page
        // does not write anything back.
        hw.IsCheckedChanged += (_, _) => Storage.Set("player_hwdec", hw.IsChecked ?? false);
        var pt = new ToggleSwitch { IsChecked = Storage.GetBool("player_passthrough", false), OnContent = "Вкл", OffContent = "Выкл" };
        pt.IsCheckedChanged += (_, _) => Storage.Set("player_passthrough", pt.IsChecked ?? false);
        var qOpts = new[] { "max", "2160p", "1080p", "720p" };
        var quality = new ComboBox { ItemsSource = new[] { "Максимальное", "2160p", "1080p", "720p" }, MinWidth = 180 };
        // A stored value missing from qOpts gives IndexOf -1, which is clamped to 0, "max".
        quality.SelectedIndex = Math.Max(0, Array.IndexOf(qOpts, Storage.Get("player_quality", "max")));
        // The combo index maps back to the same position in qOpts, so the labels and the keys must
        // stay in the same order.
        quality.SelectionChanged += (_, _) => Storage.Set("player_quality", qOpts[Math.Max(0, quality.SelectedIndex)]);
        var sb = new ToggleSwitch { IsChecked = Storage.GetBool("yt_sponsorblock", true), OnContent = "Вкл", OffContent = "Выкл" };
        sb.IsCheckedChanged += (_, _) => Storage.Set("yt_sponsorblock", sb.IsChecked ?? false);
        col.Children.Add(Section("Плеер", new Control[]
        {
            Row("Аппаратное декодирование (D3D11VA)", hw),
            Row("Передача звука на ресивер (AC3/DTS/TrueHD passthrough)", pt),
            Row("Качество по умолчанию", quality),
            // Пользователь настраивает основной режим; mini-player остаётся кнопкой/P.
            Row("Открывать плеер во весь экран", Switch(MainWindow.PlayerFullscreen, v => MainWindow.PlayerFullscreen = v)),
            Hint("«Картинка в картинке» — кнопка в панели плеера или клавиша P: маленькое окно поверх остальных, его можно перетаскивать мышью. Двойной щелчок или Esc возвращает окно."),
            Row("Следующая серия", Picker(Brivebex.UI.Player.PlayerSession.NextModes.ToList(), Brivebex.UI.Player.PlayerSession.AutoNextMode, i => Brivebex.UI.Player.PlayerSession.AutoNextMode = i)),
            Hint("«С начала титров» — как было: на титрах карточка с отсчётом 10 с. «В конце серии» — отсчёт 5 с только после титров. «Выключен» — в конце серии спросим, без отсчёта."),
            Row("YouTube: пропускать спонсорские вставки (SponsorBlock)", sb)
        }));
        // The voice, screen and home sections are built by helpers; the rest are assembled inline
        // below.
        col.Children.Add(VoiceSection());

        // Экран — размер текста, рамка и увеличение активной карточки.
        col.Children.Add(ScreenSection());

        // Карточки
        col.Children.Add(HomeSection());
        var qb = new ToggleSwitch { IsChecked = QualityBadges.Enabled, OnContent = "Вкл", OffContent = "Выкл" };
        qb.IsCheckedChanged += (_, _) => QualityBadges.Enabled = qb.IsChecked ?? false;
        col.Children.Add(Section("Карточки", new Control[]
        {
            Row("Бейдж качества", qb),
            Hint("Метка качества (4K/FHD/HD) на постере. Подгружается при показе карточки — может появиться не сразу."),
            Row("Скрывать экранки", Switch(QualityBadges.HideCam, v => QualityBadges.HideCam = v)),
            Hint("Убирать с главной фильмы, которые пока есть только в CAM/TS. Карточка вернётся сама, когда выйдет нормальное качество; «Продолжить просмотр» не трогается.")
        }));

        // Меню: какие разделы показывать — только на этом ПК.
        {
            // Reads the hidden set once; each toggle starts on when its key is not hidden.
            var hidden = NavPrefs.Hidden();
            var menuRows = new List<Control>();
            foreach (var (key, label) in NavPrefs.Sections)
            {
                var t = new ToggleSwitch { IsChecked = !hidden.Contains(key), OnContent = "Показывать", OffContent = "Не показывать" };
                // Turning a toggle off hides the section; the main window re-applies the menu at
                // once, so the change shows without a restart.
                t.IsCheckedChanged += (_, _) => { NavPrefs.SetHidden(key, !(t.IsChecked ?? false)); MainWindow.Instance?.ApplyNavPrefs(); };
                menuRows.Add(Row(label, t));
            }
            menuRows.Add(Hint("Скрытые разделы пропадают из меню только на этом компьютере. В детском режиме YouTube не показывается, даже если здесь включён."));
            col.Children.Add(Section("Меню", menuRows));
        }

        col.Children.Add(Section("Защита", new Control[]
        {
            Row("PIN на вход в настройки", PinButtons()),
            Hint("PIN закрывает «Настройки» и «Устройства». Смотреть и открывать Историю, Избранное и Закладки можно без него. Если забыть PIN, после трёх ошибок можно выйти из аккаунта — PIN сбросится.")
        }));
        col.Children.Add(KidsSection());
        col.Children.Add(Section("Аккаунт", new Control[]
        {
            Row("Подписка", me?.Premium == true ? (me.PremiumUntil != null ? "Premium до " + me.PremiumUntil[..Math.Min(10, me.PremiumUntil.Length)] : "Premium") : "Базовая"),
            Row("Устройств привязано", me?.Devices > 0 ? $"{me.Devices}" : "—"),
            Row("Это устройство", Device.Label + "  ·  " + Device.Uid),
            ImportRow(),
            Hint("Имя, цвет, эмодзи и своё фото профиля меняются в Telegram-боте: Меню → Профиль и устройства. Здесь фото появится само.")
        }));
        // Opening the folder through the shell can fail; the error is swallowed so the button does
        // nothing instead of crashing.
        var diag = new Button { Content = "Открыть папку с логами", Classes = { "ghost" } };
        diag.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Brivebex.Core.Diag.Dir) { UseShellExecute = true }); } catch { } };
        var upd = new Button { Content = "Проверить", Classes = { "ghost" } };
        var updLabel = new TextBlock { Text = Brivebex.Core.Updater.Status == "" ? "" : Brivebex.Core.Updater.Status, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Margin = new Thickness(0, 0, 10, 0) };
        // The button is disabled while the check runs so it cannot start twice; when Check returns
        // an update, it is shown in the main window banner.
        upd.Click += async (_, _) => { upd.IsEnabled = false; updLabel.Text = "проверяю…"; var up = await Brivebex.Core.Updater.Check(manual: true); updLabel.Text = Brivebex.Core.Updater.Status; upd.IsEnabled = true; if (up != null) MainWindow.Instance?.Banner.Show(up, true); };
        col.Children.Add(Section("О приложении", new Control[]
        {
            Row("Версия", $"BRIVEBEX {Config.Version}  ·  libmpv {SafeMpvVersion()}"),
            Row("Обновления", new StackPanel { Orientation = Orientation.Horizontal, Children = { updLabel, upd } }),
            Row("Сервер", Brivebex.Core.Hosts.Current + (Math.Abs(Brivebex.Core.Clock.SkewMs) > 60000d ? $"  ·  часы ПК расходятся на {Brivebex.Core.Clock.SkewMs / 60000d:0} мин (учтено)" : "")),
            Row("Диагностика", diag)
        }));

        // Logout is awaited before the session is cleared and the login screen is shown.
        var act = new Button { Content = "Выйти из аккаунта", Foreground = Cards.Brush("#FF5C6C"), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        act.Click += async (_, _) => { await Auth.Logout(); Session.Me = null; MainWindow.Instance?.ShowLogin(); };
        col.Children.Add(act);
        return col;
    }

    /// <summary>
    /// Builds the Lampa import row as one wide button: wrapping text on the left and a chevron on
    /// the right. Clicking it opens the import sheet.
    /// </summary>
    static Control ImportRow()
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "Перенести из Лампы", FontSize = 15, FontWeight = FontWeight.Normal });
        text.Children.Add(new TextBlock
        {
            Text = LampaImport.Subtitle(Session.ActiveProfile?.Name),
            Classes = { "muted" },
            FontSize = 13,
            FontWeight = FontWeight.Normal,
            // Длинный подзаголовок переносится, стрелка остаётся на месте.
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // The star column gives the text all the free width so it can wrap, and the Auto column
        // keeps the chevron at its own size.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        layout.Children.Add(text);
        var chevron = new TextBlock { Text = "›", FontSize = 22, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        Grid.SetColumn(chevron, 1);
        layout.Children.Add(chevron);

        // Stretch on both the button and its content lets the grid fill the row, which pushes the
        // chevron to the right edge.
        var open = new Button { Classes = { "ghost" }, Content = layout, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 8) };
        open.Click += (_, _) => LampaImportSheet.Open();
        return open;
    }

    /// <summary>
    /// Shared toggle helper: it starts at value and calls set with the new state, treating an
    /// indeterminate state as false.
    /// </summary>
    static ToggleSwitch Switch(bool value, Action<bool> set)
    {
        var t = new ToggleSwitch { IsChecked = value, OnContent = "Вкл", OffContent = "Выкл" };
        t.IsCheckedChanged += (_, _) => set(t.IsChecked ?? false);
        return t;
    }

    /// <summary>
    /// Builds the Screen section from the UiPrefs option lists. Every picker writes through at
    /// once.
    /// </summary>
    static Control ScreenSection()
    {
        // Labels gain " · " plus the third item only when that item is not empty. The current
        // index is found by matching the stored text percent.
        var txt = Picker(UiPrefs.TextOptions.Select(o => o.Item3 == "" ? o.Item2 : o.Item2 + " · " + o.Item3).ToList(),
            Array.FindIndex(UiPrefs.TextOptions, o => o.Item1 == UiPrefs.TextPct), i => UiPrefs.SetText(UiPrefs.TextOptions[i].Item1));

        var ring = Picker(UiPrefs.RingOptions.Select(o => o.label).ToList(),
            Array.FindIndex(UiPrefs.RingOptions, o => o.key == UiPrefs.Ring), i => UiPrefs.SetRing(UiPrefs.RingOptions[i].key));
        // The hint is rebuilt from the current ring setting. Picker attached its write handler
        // first, so by the time this second handler runs UiPrefs.Ring already holds the new
        // choice.
        var ringHint = (TextBlock)Hint(RingHint());
        ring.SelectionChanged += (_, _) => ringHint.Text = RingHint();

        var color = new ComboBox
        {
            ItemsSource = UiPrefs.ColorOptions.Select(o => o.key).ToList(),
            MinWidth = 200,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<string>((id, _) =>
            {
                // The template can be asked to render a null item; an empty panel covers that
                // case.
                if (id == null) return new Panel();
                var o = UiPrefs.ColorOptions.First(x => x.key == id);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
                row.Children.Add(new Avalonia.Controls.Shapes.Ellipse
                { Width = 14, Height = 14, Fill = Cards.Brush(o.hex), VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(new TextBlock { Text = o.name, VerticalAlignment = VerticalAlignment.Center });
                return row;
            })
        };
        // An unknown stored colour key gives -1 and falls back to the first option.
        color.SelectedIndex = Math.Max(0, Array.FindIndex(UiPrefs.ColorOptions, o => o.key == UiPrefs.Color));
        color.SelectionChanged += (_, _) => { if (color.SelectedItem is string id) UiPrefs.SetColor(id); };

        var zoom = Picker(UiPrefs.ZoomOptions.Select(o => o.label).ToList(),
            Array.FindIndex(UiPrefs.ZoomOptions, o => o.key == UiPrefs.Zoom), i => UiPrefs.SetZoom(UiPrefs.ZoomOptions[i].key));

        return Section("Экран", new Control[]
        {
            Row("Размер текста", txt),
            Hint("Крупнее станут подписи, описания и прочий мелкий текст. Постеры и крупные заголовки остаются прежними. Меняется сразу."),
            Row("Рамка активной карточки", ring),
            ringHint,
            Row("Цвет выделения", color),
            Row("Увеличение карточки", zoom),
            FocusDemo(),
            Hint("Если не видно, какую карточку выбрали клавиатурой или пультом, — включите яркую рамку. «Как акцент» — фирменный цвет BRIVEBEX. Меняется сразу.")
        });
    }

    // Настройки → Главная: какие категории показывать и в каком порядке.
    // Детский режим: только детские ряды (KidsRails).
    static List<(string key, string label)> HomeRows()
        => HomePrefs.Editable(Family.KidsOnly, Family.KidsOnly ? HomeClassicView.KidsRails().Select(r => r.Title) : null);

    /// <summary>
    /// Returns visible rows out of all editable rows, for example 9 rows with 2 hidden give "7 из
    /// 9".
    /// </summary>
    static string HomeCount()
    {
        var all = HomeRows();
        var hidden = HomePrefs.Hidden();
        return $"{all.Count(r => !hidden.Contains(r.key))} из {all.Count}";
    }

    /// <summary>
    /// The count label is passed to the sheet's callback, so changes made in the sheet update it
    /// here without rebuilding the page.
    /// </summary>
    static Control HomeSection()
    {
        var count = new TextBlock { Text = HomeCount(), Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, FontSize = 15, Margin = new Thickness(0, 0, 12, 0) };
        var manage = new Button { Content = "Настроить…", Classes = { "ghost" } };
        // Also called from DevShow("rows") with an empty callback when no label needs refreshing.
        manage.Click += (_, _) => OpenHomeRows(() => count.Text = HomeCount());
        return Section("Главная", new Control[]
        {
            Row("Категории на главной", new StackPanel { Orientation = Orientation.Horizontal, Children = { count, manage } }),
            Row("Большая обложка сверху", Switch(HomePrefs.Hero, v => HomePrefs.Hero = v)),
            Hint("Новая серия, недосмотренное — крупно над рядами главной. Без обложки ряды начинаются сразу под меню.")
        });
    }

    /// <summary>
    /// Opens a sheet for choosing and ordering home rows. Every click saves the change, redraws the
    /// whole list through Rebuild, and then calls changed.
    /// </summary>
    static void OpenHomeRows(Action changed)
    {
        var body = new StackPanel { Spacing = 6 };

        // Reads the rows and hidden set again on each pass, so the list and the counter always
        // match the stored preferences after a change.
        void Rebuild()
        {
            body.Children.Clear();
            var rows = HomeRows();
            var hidden = HomePrefs.Hidden();
            var ids = rows.Select(r => r.key).ToList();

            var strip = new StackPanel
            { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
            var all = new Button { Classes = { "soft" }, Content = Tv.T("Отметить все", 14, FontWeight.SemiBold, Tv.Text2) };
            // "Select all" and "clear all" act on exactly the keys listed in this pass.
            all.Click += (_, _) => { HomePrefs.SetAll(ids, true); Rebuild(); changed(); };
            var none = new Button { Classes = { "soft" }, Content = Tv.T("Снять все", 14, FontWeight.SemiBold, Tv.Text2) };
            none.Click += (_, _) => { HomePrefs.SetAll(ids, false); Rebuild(); changed(); };
            strip.Children.Add(all); strip.Children.Add(none);
            strip.Children.Add(ControlAlso.Also(Tv.T($"{rows.Count(r => !hidden.Contains(r.key))} из {rows.Count}", 14, FontWeight.Medium, Tv.Muted),
                t => t.VerticalAlignment = VerticalAlignment.Center));
            body.Children.Add(strip);

            for (int i = 0; i < rows.Count; i++)
            {
                var (id, label) = rows[i];
                // Hidden rows are drawn at half opacity and without the tick.
                bool on = !hidden.Contains(id);
                var item = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("30,*,Auto,Auto"),
                    Opacity = on ? 1 : 0.5
                };
                item.Children.Add(ControlAlso.Also(Tv.T((i + 1).ToString(), 15, FontWeight.SemiBold, Tv.Muted),
                    t => t.VerticalAlignment = VerticalAlignment.Center));

                // Строка сама — переключатель: кружок с галкой слева, затем название.
                var pick = new Button
                {
                    Classes = { "vrow" }, Padding = new Thickness(12, 9), Margin = new Thickness(0, 0, 8, 0),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 10,
                        Children =
                        {
                            new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                                Background = on ? Tv.White : Tv.Glass12,
                                Child = on ? ControlAlso.Also(Tv.Icon("M5 12.5 L9.5 17 L19 7.5", 14, Tv.Ink, false, 2.8),
                                    c => { c.HorizontalAlignment = HorizontalAlignment.Center; c.VerticalAlignment = VerticalAlignment.Center; }) : null },
                            ControlAlso.Also(Tv.T(label, 16, FontWeight.SemiBold, Tv.White), t => t.VerticalAlignment = VerticalAlignment.Center)
                        }
                    }
                };
                // Clicking flips the row: a shown row (on is true) gets hidden, and a hidden row
                // is shown again.
                pick.Click += (_, _) => { HomePrefs.SetHidden(id, on); Rebuild(); changed(); };
                Grid.SetColumn(pick, 1);
                item.Children.Add(pick);

                // Builds a move button for the row above or below. dir -1 moves up and +1 moves
                // down, within the order given by ids.
                Button Arrow(string glyph, string tip, int dir, bool enabled)
                {
                    var b = new Button
                    {
                        Classes = { "soft" }, Content = Tv.T(glyph, 14, FontWeight.Bold, Tv.White),
                        IsEnabled = enabled, Opacity = enabled ? 1 : 0.3,
                        Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(12, 7)
                    };
                    ToolTip.SetTip(b, tip);
                    b.Click += (_, _) => { HomePrefs.Move(id, dir, ids); Rebuild(); changed(); };
                    return b;
                }
                // The first row cannot move up and the last cannot move down; those arrows are
                // disabled and dimmed.
                var up = Arrow("▲", "Выше", -1, i > 0);
                Grid.SetColumn(up, 2);
                item.Children.Add(up);
                var down = Arrow("▼", "Ниже", +1, i < rows.Count - 1);
                Grid.SetColumn(down, 3);
                item.Children.Add(down);
                body.Children.Add(item);
            }
        }

        Rebuild();
        // The subtitle depends on kids mode, matching the kids-only row list that HomeRows
        // returns.
        Modal.ShowSheet("Категории на главной", "Галка — показывать ряд на Главной, стрелки — порядок. Применяется сразу.", body,
            Family.KidsOnly ? "Детский режим: здесь только детские ряды" : "Настройка этого компьютера — для всех профилей");
    }

    /// <summary>
    /// Reads the hint of the currently stored ring option.
    /// </summary>
    static string RingHint() => UiPrefs.RingOptions.FirstOrDefault(o => o.key == UiPrefs.Ring).hint ?? "";

    /// <summary>
    /// Combo helper: a negative current index is shown as the first item, and selection changes
    /// call pick only for a real index.
    /// </summary>
    static ComboBox Picker(List<string> labels, int current, Action<int> pick)
    {
        // SelectedIndex is set before the handler is attached, so the initial selection does not
        // call pick.
        var cb = new ComboBox { ItemsSource = labels, MinWidth = 200, SelectedIndex = Math.Max(0, current) };
        cb.SelectionChanged += (_, _) => { if (cb.SelectedIndex >= 0) pick(cb.SelectedIndex); };
        return cb;
    }

    // Живой пример на двух карточках: активная — с рамкой, неактивная — рядом и тусклее.
    static Control FocusDemo()
    {
        // Draws one sample card; only the active one gets the ring and the "on" class, and the
        // inactive one is dimmed to 0.55.
        Control Card(bool on)
        {
            var inner = new Grid();
            inner.Children.Add(new TextBlock { Text = "Пример", FontSize = 13, FontWeight = FontWeight.Bold,
                Foreground = Cards.Brush("#D9FFFFFF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 10) });
            // The "demo" class lets the styles set for focus rings apply to this sample, so it
            // changes together with the pickers.
            if (on) inner.Children.Add(ControlAlso.Also(Tv.Ring(14, true), r => r.Classes.Add("demo")));
            var card = new Border
            {
                Width = 96, Height = 136, CornerRadius = new CornerRadius(14), ClipToBounds = true,
                Opacity = on ? 1 : 0.55,
                Background = new LinearGradientBrush { StartPoint = new RelativePoint(0.33, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.67, 1, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.Parse("#3A3F5C"), 0), new GradientStop(Color.Parse("#151826"), 1) } },
                Child = inner
            };
            card.Classes.Add("fdemo");
            card.Classes.Set("on", on);
            return card;
        }
        var demo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22, Margin = new Thickness(20, 14, 12, 10) };
        demo.Children.Add(Card(true));
        demo.Children.Add(Card(false));
        return demo;
    }

    // Озвучка: список любимых — основная и запасные; карточка ставит первую найденную у фильма.
    static Control VoiceSection()
    {
        // Assigned before the first RebuildChain call; the local function only captures the
        // variable.
        StackPanel chainBox = null!;

        void RebuildChain()
        {
            chainBox.Children.Clear();
            var chain = VoicePrefs.Chain();
            chainBox.Children.Add(Row("Любимая озвучка", VoicePrefs.Label()));
            for (int i = 0; i < chain.Count; i++)
            {
                var idx = i;
                var name = chain[i];
                var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // The first entry is already the main voice, so the promote button is shown only
                // from the second entry onward.
                if (i > 0)
                {
                    var up = new Button { Content = "Сделать основной", Classes = { "ghost" } };
                    // Promote puts the chosen name first and keeps the others in order: [A, B, C]
                    // with C promoted becomes [C, A, B].
                    up.Click += (_, _) => { VoicePrefs.SetChain(new[] { name }.Concat(chain.Where((_, j) => j != idx))); RebuildChain(); };
                    tools.Children.Add(up);
                }
                var rm = new Button { Content = "Убрать", Classes = { "ghost" }, Foreground = Cards.Brush("#FF5C6C") };
                // Removing writes the list without that index and then redraws, so the numbering
                // and the main and backup labels move up.
                rm.Click += (_, _) => { VoicePrefs.SetChain(chain.Where((_, j) => j != idx)); RebuildChain(); };
                tools.Children.Add(rm);
                chainBox.Children.Add(Row($"{i + 1}. {name}" + (i == 0 ? "  ·  основная" : i == 1 ? "  ·  запасная" : ""), tools));
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4, 2) };
            // Adding is only offered while the list has fewer than 5 entries.
            if (chain.Count < 5)
            {
                var add = new Button { Content = chain.Count == 0 ? "Выбрать озвучку…" : "Добавить запасную…", Classes = { "ghost" } };
                add.Click += (_, _) => _ = AddVoice(RebuildChain);
                row.Children.Add(add);
            }
            if (chain.Count > 0)
            {
                var clear = new Button { Content = "Очистить список", Classes = { "ghost" } };
                clear.Click += (_, _) => { VoicePrefs.SetChain(Array.Empty<string>()); MainWindow.Instance?.ShowToast("Список любимых озвучек очищен"); RebuildChain(); };
                row.Children.Add(clear);
            }
            chainBox.Children.Add(row);
        }

        // The box is created once; RebuildChain only replaces its children, so its place in the
        // section stays the same.
        chainBox = new StackPanel { Spacing = 2 };
        RebuildChain();
        var ask = new ToggleSwitch { IsChecked = VoicePrefs.Asks, OnContent = "Спросить", OffContent = "Играть первую" };
        ask.IsCheckedChanged += (_, _) => VoicePrefs.Asks = ask.IsChecked ?? false;
        return Section("Озвучка", new Control[]
        {
            chainBox,
            Hint("Карточка сама ставит первую найденную у фильма: основную, нет её — запасную; то, что уже смотрели, — с прошлой озвучкой. «RHS», «Red Head Sound» и «RedHeadSound» считаются одной озвучкой."),
            Row("Запоминать мой выбор", Switch(VoicePrefs.Learns, v => VoicePrefs.Learns = v)),
            Hint("Сменили озвучку в карточке — она встаёт в начало списка; взяли замену, потому что любимой нет, — в конец, запасной."),
            Row("Если любимой нет у фильма", ask),
            Row("Спрашивать озвучку при каждом запуске", Switch(VoicePrefs.AlwaysAsk, v => VoicePrefs.AlwaysAsk = v)),
            Hint("Как было раньше: список озвучек перед каждым просмотром."),
            Row("Подтверждать фильм", Switch(MatchPins.Asks, v => MatchPins.Asks = v)),
            Hint("Источник нашёл его по названию среди одноимённых — перед просмотром спросить, тот ли это фильм.")
        });
    }

    // Выбор озвучки: популярные, которых ещё нет в списке, или своё название. Одинаковые
    // по VoiceMatch.Same («RHS», «Red Head Sound», «RedHeadSound») второй раз не добавляются.
    static async Task AddVoice(Action refill)
    {
        // Popular names already in the list are left out, compared with VoiceMatch.Same so
        // spelling variants count as one voice.
        var chain = VoicePrefs.Chain();
        var options = VoiceMatch.Popular.Where(p => !chain.Any(c => VoiceMatch.Same(c, p))).ToList()
            .Select(n => (n, n, (string?)null, false))
            .Append(("\0typed", "Ввести название…", "например, Red Head Sound", false));
        var pick = await Modal.Pick("Любимая озвучка", chain.Count == 0 ? "Выбрать озвучку" : "Добавить запасную", options);
        if (pick == null) return;
        // Only a typed name is trimmed; a cancelled prompt gives null, which the next check
        // rejects along with empty input.
        var name = pick == "\0typed" ? (await Modal.Prompt("Название озвучки", "например, Red Head Sound"))?.Trim() : pick;
        if (string.IsNullOrEmpty(name)) return;
        // The list is read again after the dialogs, so the duplicate check and the append use the
        // stored state rather than the copy taken before.
        chain = VoicePrefs.Chain();
        if (chain.FirstOrDefault(c => VoiceMatch.Same(c, name)) is { } dup)
        {
            MainWindow.Instance?.ShowToast($"«{name}» уже в списке — как «{dup}»");
            return;
        }
        // New names always go to the end, as backups.
        VoicePrefs.SetChain(chain.Append(name));
        refill();
    }

    // Детский режим — у каждого профиля свой; у детского профиля он включён всегда и выключить его нельзя.
    Control KidsSection()
    {
        // A kids profile is pinned: the toggle shows on and is disabled, so it cannot be turned
        // off here.
        bool pinned = Family.KidsProfile || Session.ActiveProfile?.Kids == true;
        var tg = new ToggleSwitch { IsChecked = pinned || Family.KidsOnly, OnContent = "Вкл", OffContent = "Выкл", IsEnabled = !pinned };
        // The handler is started without awaiting; OnKidsToggle itself guards against the change
        // made when a PIN is refused.
        tg.IsCheckedChanged += (_, _) => _ = OnKidsToggle(tg);
        return Section("Детский режим", new Control[]
        {
            Row("Детский режим", tg),
            Hint(pinned ? "Включён всегда: это детский профиль. Выключается только сменой профиля."
                        : "Только мультфильмы, семейное и детское: Главная — из детских подборок, в поиске и каталоге остаётся детское, фильмы с рейтингом старше 12 не открываются, YouTube скрыт, в ТВ — детские каналы. Выключить можно только по PIN из «Защиты», если он поставлен.")
        });
    }

    // Включается мгновенно; выключается только если PIN не поставлен или вы ввели его правильно.
    async Task OnKidsToggle(ToggleSwitch t)
    {
        // Resetting IsChecked below raises IsCheckedChanged again; the flag stops that second call
        // from running the switch-on branch and showing its toast.
        if (_kidsSyncing) return; // возврат галочки после неудачного PIN — не повторный запрос
        var pid = Capi.Instance.ProfileId;
        // Turning kids mode on never asks for the PIN; the toast text depends on whether a PIN
        // exists to protect the setting.
        if (t.IsChecked == true)
        {
            Family.SetToggle(pid, true);
            // Меню сразу перестраивается под детский режим.
            MainWindow.Instance?.ApplyNavPrefs();
            MainWindow.Instance?.ShowToast(SettingsLock.IsSet
                ? "Детский режим включён. Выключить его можно только по PIN"
                : "Детский режим включён. Поставьте PIN в «Защите», чтобы его не выключили без вас", 5000);
            return;
        }
        // Turning it off needs the PIN only when one is set; a wrong PIN, a cancel or an active
        // pause all keep it on.
        if (SettingsLock.IsSet && !await VerifySettingsPin("PIN, чтобы выключить детский режим"))
        {
            // Puts the tick back on without treating it as a user request, then clears the flag at
            // once.
            _kidsSyncing = true; t.IsChecked = true; _kidsSyncing = false; return;
        }
        Family.SetToggle(pid, false);
        MainWindow.Instance?.ApplyNavPrefs();
        MainWindow.Instance?.ShowToast("Детский режим выключен");
    }

    /// <summary>
    /// Returns true only for a correct PIN. It refuses during the lockout pause without asking, and
    /// treats a cancelled or empty prompt as a refusal.
    /// </summary>
    static async Task<bool> VerifySettingsPin(string title)
    {
        // A remaining pause is shown rounded up to whole seconds, so 0.2 s remaining shows "1 с".
        var left = SettingsLock.PauseLeft;
        if (left > TimeSpan.Zero) { MainWindow.Instance?.ShowToast($"Слишком много неверных попыток — подождите {Math.Ceiling(left.TotalSeconds):0} с"); return false; }
        var pin = (await Modal.Prompt(title, "PIN-код", secret: true))?.Trim();
        if (string.IsNullOrEmpty(pin)) return false;
        // Verify is awaited first; the pause is read afterwards to tell whether this failure
        // started one.
        if (await SettingsLock.Verify(pin)) return true;
        // A failure that triggered the pause gets the pause message; otherwise a plain wrong-PIN
        // toast.
        MainWindow.Instance?.ShowToast(SettingsLock.PauseLeft > TimeSpan.Zero ? "Неверный PIN 5 раз подряд — пауза на минуту" : "Неверный PIN");
        return false;
    }

    // Поставить / сменить / снять PIN.
    static Control PinButtons()
    {
        // The row holds either "set" alone or "change" and "remove"; Rebuild swaps between them
        // when the PIN state changes.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        // На время диалога кнопки ряда выключены — повторный щелчок не открывает второй диалог.
        async Task Change(Func<Task> act)
        {
            // finally re-enables the row even when the dialog throws, so the buttons cannot stay
            // greyed out.
            row.IsEnabled = false;
            try { await act(); }
            finally { row.IsEnabled = true; }
        }

        // Redraws the buttons for the current state. It runs after setting and after removing the
        // PIN, but not after a change, which leaves the state the same.
        void Rebuild()
        {
            row.Children.Clear();
            if (!SettingsLock.IsSet)
            {
                var set = new Button { Content = "Поставить PIN", Classes = { "ghost" } };
                set.Click += (_, _) => _ = Change(async () =>
                {
                    if (!await NewPin()) return;
                    MainWindow.Instance?.ShowToast("PIN поставлен — Профиль теперь открывается только по нему");
                    Rebuild();
                });
                row.Children.Add(set);
                return;
            }
            var change = new Button { Content = "Сменить", Classes = { "ghost" } };
            change.Click += (_, _) => _ = Change(async () => { if (await NewPin()) MainWindow.Instance?.ShowToast("PIN изменён"); });
            var off = new Button { Content = "Снять", Classes = { "ghost" }, Foreground = Cards.Brush("#FF5C6C") };
            off.Click += (_, _) => _ = Change(async () =>
            {
                // Only an explicit "off" removes the PIN; "keep" or a closed dialog returns with
                // nothing changed.
                if (await Modal.Pick("Защита", "Снять PIN?", new (string, string, string?, bool)[]
                    {
                        ("keep", "Оставить PIN", null, true),
                        ("off", "Снять PIN", "Профиль и настройки будут открываться без кода", false)
                    }) != "off") return;
                // Clearing the PIN also unlocks the protected tabs and kids mode for later visits,
                // because Locked and OnKidsToggle both check IsSet.
                SettingsLock.Clear();
                MainWindow.Instance?.ShowToast("PIN снят");
                Rebuild();
            });
            row.Children.Add(change);
            row.Children.Add(off);
        }
        Rebuild();
        return row;
    }

    // Новый PIN: ввести и повторить; не совпало — ничего не сохраняется.
    static async Task<bool> NewPin()
    {
        // Both prompts are masked. An empty or cancelled first entry ends without saving.
        var pin = (await Modal.Prompt("Новый PIN на вход в настройки", "От 4 до 8 цифр", secret: true))?.Trim();
        if (string.IsNullOrEmpty(pin)) return false;
        // Format is checked before the repeat prompt, so an invalid PIN is rejected after one
        // entry.
        if (!SettingsLock.IsValid(pin)) { MainWindow.Instance?.ShowToast("PIN — от 4 до 8 цифр, без букв и пробелов"); return false; }
        var again = await Modal.Prompt("Повторите PIN", "Те же цифры ещё раз", secret: true);
        // Cancelling the repeat gives null and saves nothing.
        if (again == null) return false;
        // Both entries are compared after trimming; only a match reaches Set.
        if (again.Trim() != pin) { MainWindow.Instance?.ShowToast("PIN не совпал — ничего не сохранено"); return false; }
        await SettingsLock.Set(pin);
        return true;
    }

    /// <summary>
    /// Loads the linked devices into _page; it also reloads itself after a device has been
    /// unlinked.
    /// </summary>
    async Task Devices()
    {
        // The spinner is added without clearing, because ShowTab has already emptied the page; a
        // reload after unlinking shows it under the old list until the answer replaces everything.
        _page.Children.Add(Cards.Spinner());
        try
        {
            // total is the allowed number of devices; when it is 0 the header shows only the
            // linked count.
            var (list, total) = await Capi.Instance.GetDevices();
            // Another tab was opened meanwhile and owns the page now, so a late answer is dropped.
            if (_tab != "devices") return;
            _page.Children.Clear();
            var col = new StackPanel { Spacing = 6 };
            col.Children.Add(new TextBlock { Text = total > 0 ? $"Привязано {list.Count} из {total}. Отвязанное устройство при следующем запуске увидит экран входа." : $"Привязано {list.Count}", Classes = { "muted" }, Margin = new Thickness(4, 0, 0, 8), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            // The current device comes first, then the others from the most recently seen.
            foreach (var d in list.OrderByDescending(d => d.Current).ThenByDescending(d => d.LastSeen))
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*,Auto") };
                var tile = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Cards.Brush(d.Current ? "#FFFFFF" : "#1AFFFFFF"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock { Text = DeviceGlyph(d.Label), FontSize = 14, Foreground = Cards.Brush(d.Current ? "#0B0C10" : "#EDEFF5"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                grid.Children.Add(tile);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                text.Children.Add(new TextBlock { Text = (d.Label == "" ? "Устройство" : d.Label) + (d.Current ? "   ·   это устройство" : ""), FontSize = 15, FontWeight = FontWeight.Medium });
                text.Children.Add(new TextBlock { Text = string.Join("  ·  ", new[] { d.LastSeenLabel, d.BoundAt.HasValue ? "привязано " + d.BoundAt.Value.ToLocalTime().ToString("d MMM yyyy") : null, d.Uid }.Where(x => x != null)), Classes = { "muted" }, FontSize = 12 });
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);
                // The current device has no unlink button, so this screen cannot unlink the device
                // it runs on.
                if (!d.Current)
                {
                    var rm = new Button { Content = "Отвязать", Classes = { "ghost" }, Foreground = Cards.Brush("#FF5C6C"), VerticalAlignment = VerticalAlignment.Center };
                    rm.Click += async (_, _) =>
                    {
                        rm.IsEnabled = false;
                        // A successful unlink reloads the whole list; an exception re-enables the
                        // button so it can be tried again.
                        try { if (await Capi.Instance.RemoveDevice(d.Uid)) { MainWindow.Instance?.ShowToast("Устройство отвязано"); _ = Devices(); } else MainWindow.Instance?.ShowToast("Не удалось отвязать"); }
                        catch (Exception ex) { MainWindow.Instance?.ShowToast(ex.Message); rm.IsEnabled = true; }
                    };
                    Grid.SetColumn(rm, 2);
                    grid.Children.Add(rm);
                }
                var container = new Border { Background = Cards.Brush("#0DFFFFFF"), CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 10), Child = grid };
                col.Children.Add(container);
            }
            _page.Children.Add(col);
        }
        catch (Exception e)
        {
            if (_tab != "devices") return;
            _page.Children.Clear();
            _page.Children.Add(new TextBlock { Text = "Не удалось загрузить: " + e.Message, Classes = { "muted" } });
        }
    }

    /// <summary>
    /// Picks an icon by substring, case-insensitive, checking groups in order, so the first group
    /// that matches wins: "Android TV" matches "tv" before "android" and gets the TV icon.
    /// </summary>
    static string DeviceGlyph(string label)
    {
        var l = label.ToLowerInvariant();
        // Desktop names are checked first, so "mac" wins over the "apple" test in the TV group.
        if (l.Contains("windows") || l.Contains("пк") || l.Contains("mac")) return "💻";
        if (l.Contains("tv") || l.Contains("samsung") || l.Contains("lg") || l.Contains("apple")) return "📺";
        if (l.Contains("box") || l.Contains("android")) return "📦";
        return "📱";
    }

    /// <summary>
    /// Loads source health into coloured status tiles and a summary. Names are replaced by
    /// positional "Сервер N" labels unless a separate title is given.
    /// </summary>
    async Task Sources()
    {
        _page.Children.Add(Cards.Spinner());
        try
        {
            var list = await Capi.Instance.GetSourcesHealth();
            // The answer is dropped if another tab now owns the page.
            if (_tab != "sources") return;
            _page.Children.Clear();
            var col = new StackPanel { Spacing = 10 };
            col.Children.Add(new TextBlock { Text = "Доступность источников для вашего аккаунта прямо сейчас. Названия скрыты намеренно — в плеере они видны как «Сервер N».", Classes = { "muted" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(4, 0, 0, 4) });

            var grid = new WrapPanel();
            // Numbering follows list order from 1, and every entry counts even when it shows its
            // own title.
            int i = 0;
            foreach (var h in list)
            {
                i++;
                // Unknown states, including null, show as "no data".
                var (color, label) = h.State switch
                {
                    "ok" => ("#3DDC97", "работает"),
                    "slow" => ("#F6C453", "с перебоями"),
                    "down" => ("#FF5C6C", "недоступен"),
                    "disabled" => ("#5E6478", "выключен"),
                    _ => ("#9298AD", "нет данных"),
                };
                var tile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                tile.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = Cards.Brush(color), VerticalAlignment = VerticalAlignment.Center });
                // The title is used only when it is present and differs from Name; otherwise the
                // tile is labelled by its position, for example the third source becomes "Сервер
                // 3".
                tile.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(h.Title) || h.Title == h.Name ? $"Сервер {i}" : h.Title, FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center });
                tile.Children.Add(new TextBlock { Text = label, Classes = { "muted" }, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
                var card = new Border { Background = Cards.Brush("#0DFFFFFF"), CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 10), Margin = new Thickness(0, 0, 10, 10), Child = tile };
                grid.Children.Add(card);
            }
            col.Children.Add(grid);

            // Only ok, slow and down are counted, so disabled and unknown sources do not appear in
            // the summary totals.
            int ok = list.Count(h => h.State == "ok"), slow = list.Count(h => h.State == "slow"), down = list.Count(h => h.State == "down");
            var summary = $"{ok} работают  ·  {slow} с перебоями  ·  {down} недоступны";
            // The summary needs the totals, so it is built after the tiles and inserted at index
            // 1, between the intro text and the grid.
            col.Children.Insert(1, new TextBlock { Text = summary, Classes = { "h2" }, Margin = new Thickness(4, 0, 0, 6) });
            _page.Children.Add(col);
        }
        catch (Exception e) { if (_tab != "sources") return; _page.Children.Clear(); _page.Children.Add(new TextBlock { Text = "Не удалось загрузить: " + e.Message, Classes = { "muted" } }); }
    }

    // Версия libmpv; если библиотека недоступна или не загрузилась — «нет».
    static string SafeMpvVersion() { try { return Mpv.IsAvailable ? Mpv.ApiVersion : "нет"; } catch { return "нет"; } }

    // Год в кино — сводка по просмотрам. Период переключается отдельным запросом.
    async Task Stats(string year)
    {
        // Clears the page itself because the period pills call Stats again without going through
        // ShowTab.
        _page.Children.Clear();
        // A dedicated spinner text warns that the first calculation can take a while.
        _page.Children.Add(Cards.Spinner("Считаем… первый раз может быть небыстро"));
        try
        {
            var d = await Capi.Instance.GetWatchStats(year);
            if (_tab != "stats") return;
            _page.Children.Clear();
            var col = new StackPanel { Spacing = 14 };

            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Pills in order: "" for this year, then the years from the answer newest first, then
            // "all". For example, years {2023, 2024} give This year, 2024, 2023, All time.
            foreach (var (k, lab) in new[] { ("", "Этот год") }.Concat(d.Years.OrderByDescending(y => y).Select(y => (y.ToString(), y.ToString()))).Concat(new[] { ("all", "За всё время") }))
            {
                var pill = new Button { Classes = { "pill" }, Content = lab, FontSize = 13 };
                // The requested key marks the selected pill, so after choosing "2024" that pill
                // stays highlighted.
                pill.Classes.Set("selected", year == k);
                // Each pill runs a new request for its period and replaces the whole page.
                pill.Click += (_, _) => _ = Stats(k);
                tabs.Children.Add(pill);
            }
            col.Children.Add(tabs);

            // Плитки: итоги по типам и по времени.
            var tiles = new WrapPanel();
            void Tile(string v, string l)
            {
                var t = new Border { Background = Cards.Brush("#0DFFFFFF"), CornerRadius = new CornerRadius(18), Padding = new Thickness(22, 16), Margin = new Thickness(0, 0, 12, 12), MinWidth = 170 };
                var s = new StackPanel();
                s.Children.Add(new TextBlock { Text = v, FontSize = 32, FontWeight = FontWeight.Bold, LetterSpacing = -1 });
                s.Children.Add(new TextBlock { Text = l, Classes = { "caps" } });
                t.Child = s;
                tiles.Children.Add(t);
            }
            Tile(d.Movies.ToString(), "фильмов");
            Tile(d.Shows.ToString(), "сериалов");
            Tile(d.Episodes.ToString(), "серий");
            // Under an hour the total shows in minutes; from 60 minutes up it shows the value
            // divided by 60 with "ч".
            Tile(d.Minutes >= 60 ? $"{d.Minutes / 60} ч" : $"{d.Minutes} мин", "у экрана");
            // Days appear only from 1440 minutes (one day), formatted with at most one decimal:
            // 2160 minutes give 1.5.
            if (d.Minutes >= 1440) Tile($"{d.Minutes / 1440d:0.#}", "суток без сна");
            col.Children.Add(tiles);

            if (d.LongestBinge != null)
                col.Children.Add(new TextBlock { Text = $"Самый длинный марафон — «{d.LongestBinge}», {d.LongestBingeEps} {RuText.Plural(d.LongestBingeEps, "серия", "серии", "серий")} подряд", FontSize = 15 });

            // Топы: жанры, актёры, режиссёры.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            // Next grid column for each of the three top lists.
            int c = 0;
            foreach (var (title, items) in new[] { ("Жанры", d.TopGenres), ("Актёры", d.TopActors), ("Режиссёры", d.TopDirectors) })
            {
                var p = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 16, 0) };
                p.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Classes = { "caps" }, Margin = new Thickness(0, 8, 0, 4) });
                if (items.Count == 0) p.Children.Add(new TextBlock { Text = "—", Classes = { "dim" } });
                // Bars are scaled to the largest count in the list; an empty list uses 1, so there
                // is never a zero maximum.
                int max = items.Count > 0 ? items.Max(x => x.Item2) : 1;
                // At most six entries per list; the largest one fills its bar completely.
                foreach (var (nm, v) in items.Take(6))
                {
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    row.Children.Add(new TextBlock { Text = nm, FontSize = 14 });
                    var num = new TextBlock { Text = v.ToString(), Classes = { "muted" }, FontSize = 13 };
                    Grid.SetColumn(num, 1);
                    row.Children.Add(num);
                    p.Children.Add(row);
                    // Доля — тонкой полоской, без диаграмм.
                    p.Children.Add(new ProgressBar { Value = v, Maximum = max, Height = 3, MinHeight = 3 });
                }
                // Places genres, actors and directors in columns 0, 1 and 2.
                Grid.SetColumn(p, c++);
                top.Children.Add(p);
            }
            col.Children.Add(top);

            if (d.Incomplete)
                col.Children.Add(new TextBlock { Text = "Сводка ещё дозаполняется — сервер догружает данные по тайтлам.", Classes = { "dim" }, FontSize = 12 });
            // The empty note is based on movies and shows together; episodes and minutes alone do
            // not hide it.
            if (d.Movies + d.Shows == 0)
                col.Children.Add(new TextBlock { Text = "Пока пусто — статистика появится после первых просмотров.", Classes = { "muted" } });

            _page.Children.Add(col);
        }
        catch (Exception e) { if (_tab != "stats") return; _page.Children.Clear(); _page.Children.Add(new TextBlock { Text = "Не удалось загрузить: " + e.Message, Classes = { "muted" } }); }
    }

    /// <summary>
    /// Wraps rows in a rounded card under an upper-case caption; that caption is what DevShow
    /// searches for.
    /// </summary>
    static Control Section(string title, IEnumerable<Control> rows)
    {
        var col = new StackPanel { Spacing = 2 };
        col.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Classes = { "caps" }, Margin = new Thickness(4, 0, 0, 8) });
        var inner = new StackPanel { Spacing = 2 };
        foreach (var r in rows) inner.Children.Add(r);
        col.Children.Add(new Border { Background = Cards.Brush("#0DFFFFFF"), CornerRadius = new CornerRadius(18), Padding = new Thickness(8), Child = inner });
        return col;
    }

    // Заметка под переключателем: что именно он делает.
    static Control Hint(string text)
        => new TextBlock { Text = text, Classes = { "muted" }, FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(12, 2, 12, 8) };

    /// <summary>
    /// Label on the left, value on the right: a control is placed as it is, and anything else is
    /// shown as muted text from ToString.
    /// </summary>
    static Control Row(string label, object value)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 8), MinHeight = 28 };
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 15 });
        // Plain values such as strings or numbers become a muted TextBlock.
        Control v = value as Control ?? new TextBlock { Text = value.ToString(), Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, FontSize = 15 };
        Grid.SetColumn(v, 1);
        grid.Children.Add(v);
        return grid;
    }
}
