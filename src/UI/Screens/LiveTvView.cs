/*
 * Shows the TV tab. Start loads the playlist list and picks the tab to open. Select loads that
 * tab's channels, caching each playlist's list once, and applies the kids filter. BuildGroups and
 * Show then narrow the channels to _shown, and Epg fetches now/next for new channels in batches
 * and redraws through Refresh. _gen lets only the latest Select apply what it loaded, and _off
 * shuts the view down for its lifetime after a 401 or 403. A one-minute timer runs while the view
 * is attached; it clears _asked so now/next is asked again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;

namespace Brivebex.UI.Screens;

/// <summary>
/// Вкладка «ТВ»: избранные каналы и плейлисты, группы, что идёт сейчас и далее. Нажатие — эфир,
/// звезда — избранное, значок экрана — телегид с этим каналом. В детском режиме — только детские каналы.
/// </summary>
public sealed class LiveTvView : UserControl, IScreen
{
    /// <summary>
    /// The tab value for favourites; every other value of _tab is a playlist id.
    /// </summary>
    const string Favs = "favs";
    /// <summary>Static, so the tab chosen last is opened again on the next visit.</summary>
    static string _tab = "";
    readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly StackPanel _groups = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    readonly StackPanel _state = new() { Spacing = 12, Margin = new Thickness(56, 12, 56, 0), IsVisible = false };
    readonly ItemsControl _list;
    readonly ScrollViewer _sv;
    /// <summary>
    /// Started only after the playlists have loaded, and stopped while the view is detached or off.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Holds each playlist's channels after their first load. Favourites are not cached here, as
    /// IptvFavs.All is read on each Select.
    /// </summary>
    readonly Dictionary<string, List<TvChannel>> _byList = new();
    /// <summary>Channels asked for now/next since the last tick; by object, as favourites are copies of playlist channels.</summary>
    readonly HashSet<TvChannel> _asked = new();
    /// <summary>
    /// Kept in a field so that the same delegate is removed from IptvFavs.Changed when the view is
    /// detached.
    /// </summary>
    readonly Action _onFavs;
    List<(string Id, string Name)> _playlists = new();
    /// <summary>
    /// _all is the current tab's channels after the kids filter. _shown is _all narrowed to _group,
    /// and it is what the list, the player and the guide receive.
    /// </summary>
    List<TvChannel> _all = new(), _shown = new();
    /// <summary>
    /// An empty string means all channels of the tab.
    /// </summary>
    string _group = "";
    /// <summary>
    /// _loaded is set once, on the first OnShown. _off is set by Off and makes Select return at
    /// once from then on.
    /// </summary>
    bool _loaded, _off;
    /// <summary>
    /// Incremented by every Select; a load finishing under an older number is discarded.
    /// </summary>
    int _gen;

    public LiveTvView()
    {
        var head = new DockPanel { Margin = new Thickness(56, 44, 56, 16) };
        var guide = Tv.Pill("Телегид", false, Tv.Icon(Tv.Ic.Screen, 18, Tv.White), 42, 15);
        // The guide opens with the whole shown list and no starting channel, and only when there
        // is something to show.
        guide.Click += (_, _) => { if (_shown.Count > 0) Nav.Push(new GuideView(_shown, null)); };
        DockPanel.SetDock(guide, Dock.Right);
        head.Children.Add(guide);
        head.Children.Add(new TextBlock { Text = "Телевидение", Classes = { "h1" } });

        var top = new StackPanel();
        top.Children.Add(head);
        top.Children.Add(Scroll(_tabs, new Thickness(56, 0, 56, 8)));
        top.Children.Add(Scroll(_groups, new Thickness(56, 0, 56, 8)));
        top.Children.Add(_state);
        DockPanel.SetDock(top, Dock.Top);

        // Rows are virtualized: a playlist can hold thousands of channels.
        _list = new ItemsControl
        {
            Margin = new Thickness(56, 4, 56, 40),
            ItemsPanel = new FuncTemplate<Panel?>(() => new VirtualizingStackPanel()),
            ItemTemplate = new FuncDataTemplate<TvChannel>((c, _) => c != null ? Row(c) : new Panel()),
        };
        _sv = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var dock = new DockPanel();
        dock.Children.Add(top);
        dock.Children.Add(_sv);
        Content = dock;

        // Each minute now/next is asked again for the shown channels.
        _tick.Tick += (_, _) => { _asked.Clear(); _ = Epg(_shown); };
        // The handler posts to the UI thread before touching controls. The favourites tab rebuilds
        // through Select, because its channel set changed. A playlist tab only needs Refresh to
        // redraw the stars.
        _onFavs = () => Dispatcher.UIThread.Post(() => { if (_tab == Favs) _ = Select(Favs); else Refresh(); });
        // On reattach, for example after returning from the player, the timer resumes only if
        // loading has happened and the tab is not off.
        AttachedToVisualTree += (_, _) => { IptvFavs.Changed += _onFavs; if (_loaded && !_off) _tick.Start(); };
        DetachedFromVisualTree += (_, _) => { IptvFavs.Changed -= _onFavs; _tick.Stop(); };
    }

    static ScrollViewer Scroll(Control c, Thickness m) => new()
    {
        Content = c, Margin = m, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    public void OnShown()
    {
        // Returning from the player or the guide keeps the tab, group and scroll.
        if (_loaded) return;
        // _loaded is set before Start, so a second OnShown during loading does not start another
        // load.
        _loaded = true;
        _ = Start();
    }

    async Task Start()
    {
        State("Загружаем каналы…");
        // A 401 or 403 turns the tab off for good. Any other error shows a retry button that runs
        // Start again.
        try { _playlists = await Iptv.Playlists(); }
        catch (HttpError e) when (e.Status is 401 or 403) { Off(); return; }
        catch (Exception e) { Fail(e, () => _ = Start()); return; }
        _tick.Start();
        // The last tab if it still exists; otherwise favourites when there are any, else the first playlist.
        var tab = _tab == Favs || _playlists.Any(p => p.Id == _tab) ? _tab
            : Kids(IptvFavs.All()).Count > 0 || _playlists.Count == 0 ? Favs : _playlists[0].Id;
        // For example, on a first visit _tab is empty. With favourites and playlists A and B,
        // favourites open; with no favourites, A opens; with no playlists, favourites open.
        await Select(tab);
    }

    /// <summary>
    /// With KidsOnly on, favourites and playlists are both reduced to channels Family.IsKidsChannel
    /// accepts, and the start-tab choice sees the reduced list too.
    /// </summary>
    static List<TvChannel> Kids(List<TvChannel> chs) => Family.KidsOnly ? chs.Where(Family.IsKidsChannel).ToList() : chs;

    /// <summary>
    /// The pills are rebuilt on every Select so the highlight follows _tab; favourites always come
    /// first.
    /// </summary>
    void BuildTabs()
    {
        _tabs.Children.Clear();
        _tabs.Children.Add(Pill("★ Избранное", _tab == Favs, () => _ = Select(Favs)));
        foreach (var (id, name) in _playlists) _tabs.Children.Add(Pill(name, _tab == id, () => _ = Select(id)));
    }

    static Button Pill(string text, bool on, Action click)
    {
        var b = new Button { Classes = { "pill" }, Content = text };
        b.Classes.Set("selected", on);
        b.Click += (_, _) => click();
        return b;
    }

    async Task Select(string tab)
    {
        if (_off) return;
        var gen = ++_gen;
        // Switching to another tab resets the group and the scroll. Reselecting the same tab, as
        // _onFavs does, keeps both.
        if (tab != _tab) { _group = ""; _sv.Offset = default; }
        _tab = tab;
        BuildTabs();
        List<TvChannel>? chs;
        if (tab == Favs) chs = IptvFavs.All();
        else if (!_byList.TryGetValue(tab, out chs))
        {
            // The old tab's rows and groups are cleared while the new list loads, so they never
            // appear under the new highlight.
            _list.ItemsSource = null;
            _groups.Children.Clear();
            State("Загружаем каналы…");
            // The list is cached before the generation check, so even a load that was superseded
            // fills the cache for a later visit.
            try { chs = _byList[tab] = await Iptv.Channels(tab); }
            catch (HttpError e) when (e.Status is 401 or 403) { Off(); return; }
            catch (Exception e) { if (gen == _gen) Fail(e, () => _ = Select(tab)); return; }
            // Another tab was picked meanwhile; its channels win.
            if (gen != _gen) return;
        }
        _all = Kids(chs);
        BuildGroups();
        Show();
    }

    void BuildGroups()
    {
        _groups.Children.Clear();
        // Distinct non-empty group names, in order of first appearance.
        var groups = _all.Select(c => c.Group).Where(g => g != "").Distinct().ToList();
        // A group that no longer has channels, for instance after a favourite is removed, falls
        // back to all channels.
        if (!groups.Contains(_group)) _group = "";
        // One group or none: the row would only repeat "all".
        if (groups.Count < 2) return;
        // Each pill resets the scroll and rebuilds the row so the highlight moves to it.
        _groups.Children.Add(Pill("Все каналы", _group == "", () => { _group = ""; _sv.Offset = default; BuildGroups(); Show(); }));
        foreach (var g in groups) _groups.Children.Add(Pill(g, _group == g, () => { _group = g; _sv.Offset = default; BuildGroups(); Show(); }));
    }

    void Show()
    {
        // With no group, _shown is the same list object as _all.
        _shown = _group == "" ? _all : _all.Where(c => c.Group == _group).ToList();
        _list.ItemsSource = _shown;
        if (_shown.Count > 0) _state.IsVisible = false;
        else State(_tab == Favs ? "В избранном пока нет каналов — отметьте их звездой в плейлисте"
            : Family.KidsOnly ? "В этом плейлисте нет детских каналов" : "В этом плейлисте нет каналов");
        // Epg receives this exact object, and it stops once _shown is replaced.
        _ = Epg(_shown);
    }

    /// <summary>Now/next for the channels not asked yet, a hundred at a time so the top rows fill first.</summary>
    async Task Epg(List<TvChannel> chs)
    {
        // HashSet.Add returns false for channels already asked, so each channel is requested at
        // most once per tick. With 250 new channels the batches hold 100, 100 and 50.
        var need = chs.Where(_asked.Add).ToList();
        for (var i = 0; i < need.Count; i += 100)
        {
            await Iptv.ApplyEpgNow(need.GetRange(i, Math.Min(100, need.Count - i)));
            // When another Show replaced _shown, the remaining batches are skipped. Those channels
            // stay marked in _asked until the next tick clears it.
            if (!ReferenceEquals(chs, _shown)) return;
            // The rows are redrawn after every batch, so the top rows fill first.
            Refresh();
        }
    }

    /// <summary>Redraws the rows in place, keeping the scroll.</summary>
    void Refresh()
    {
        var off = _sv.Offset;
        // A new list, so every row is built again from the channel's current fields.
        _list.ItemsSource = _shown.ToList();
        // The offset is restored at Background priority, so it is applied after the new list has
        // been laid out.
        Dispatcher.UIThread.Post(() => _sv.Offset = off, DispatcherPriority.Background);
    }

    /// <summary>
    /// Called by the item template for each realized row.
    /// </summary>
    Control Row(TvChannel ch)
    {
        // Without a logo, a screen glyph: the name is already beside it.
        var logo = string.IsNullOrEmpty(ch.Logo) ? Tv.Icon(Tv.Ic.Screen, 30, Tv.Hint)
            : new AsyncImage { Url = ch.Logo, Stretch = Stretch.Uniform, DecodeWidth = 160 };
        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Tv.T(ch.Name, 16, FontWeight.SemiBold, Tv.White));
        info.Children.Add(Tv.T(ch.NowLine ?? "программы нет", 14, FontWeight.Medium, ch.NowTitle is null ? Tv.Hint : Tv.Text2));
        // The bar shows elapsed time over length: a 20:00–21:00 programme at 20:15 gives 0.25. It
        // is drawn only when both times are known and the stop comes after the start.
        if (ch.NowStart is { } s && ch.NowStop is { } e && e > s)
            info.Children.Add(Tv.Progress((DateTime.UtcNow - s).TotalSeconds / (e - s).TotalSeconds, 3, Tv.LiveRed, null, 240)
                .Also(p => p.HorizontalAlignment = HorizontalAlignment.Left));
        if (!string.IsNullOrEmpty(ch.NextTitle)) info.Children.Add(Tv.T("Далее: " + ch.NextTitle, 13, FontWeight.Normal, Tv.Muted));
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("96,*"), ColumnSpacing = 16 };
        body.Children.Add(new Border { Width = 96, Height = 54, Child = logo });
        body.Children.Add(info.Also(x => Grid.SetColumn(x, 1)));
        var play = new Button { Classes = { "vrow" }, Content = body };
        // The player gets the whole shown list along with the chosen channel.
        play.Click += (_, _) => PlayerView.OpenLive(ch, _shown);

        // The star's state is read when the row is built; it changes on screen only when the row
        // is built again.
        var fav = Tv.Circle(Tv.Ic.Star, 44, "Избранное", IptvFavs.IsFav(ch.Id), true);
        fav.Click += (_, _) =>
        {
            // Toggle returns the new state, which picks the toast text; the toast stays for 3000
            // ms.
            var on = IptvFavs.Toggle(ch);
            MainWindow.Instance?.ShowToast("«" + ch.Name + "» " + (on ? "в избранном" : "убран из избранного"), 3000);
        };
        var guide = Tv.Circle(Tv.Ic.Screen, 44, "Телегид");
        guide.Click += (_, _) => Nav.Push(new GuideView(_shown, ch));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(play);
        row.Children.Add(fav.Also(x => { Grid.SetColumn(x, 1); x.VerticalAlignment = VerticalAlignment.Center; }));
        row.Children.Add(guide.Also(x => { Grid.SetColumn(x, 2); x.VerticalAlignment = VerticalAlignment.Center; }));
        return row;
    }

    /// <summary>
    /// Replaces the message above the list. A retry button is added only when retry is given.
    /// </summary>
    void State(string text, Action? retry = null)
    {
        _state.Children.Clear();
        _state.Children.Add(new TextBlock { Text = text, Classes = { "muted" }, FontSize = 16, TextWrapping = TextWrapping.Wrap });
        if (retry != null)
        {
            var b = new Button { Classes = { "primary" }, Content = "Повторить", HorizontalAlignment = HorizontalAlignment.Left };
            b.Click += (_, _) => retry();
            _state.Children.Add(b);
        }
        _state.IsVisible = true;
    }

    void Fail(Exception e, Action retry)
    {
        Diag.Log("tv", e.Message);
        State("Не удалось загрузить каналы: " + e.Message, retry);
    }

    /// <summary>401/403: the account has no TV; the tab stays off for this view's lifetime.</summary>
    void Off()
    {
        // Besides marking the view off, this stops the timer and empties the tabs, groups and
        // list; Select returns early from then on.
        _off = true;
        _tick.Stop();
        _tabs.Children.Clear();
        _groups.Children.Clear();
        _list.ItemsSource = null;
        State("Телевидение недоступно для этого аккаунта");
    }
}
