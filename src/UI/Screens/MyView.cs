/*
 * Shows the profile's history, favorites or bookmarks as a poster grid, with its own title and
 * tabs when standalone. Load fetches all three lists in parallel on every showing and caches the
 * results in _lists and _errors by tab key. Render draws only the current tab from that cache, so
 * switching tabs makes no request. _gen numbers each load so that a superseded response is
 * discarded. Remove edits the cache first, then the server, and reloads on failure. CountsChanged
 * reports the sizes after each load and removal.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Brivebex.UI.Screens;

/// <summary>
/// Списки профиля: история, избранное, закладки — сетка постеров, карточка открывает тайтл.
/// Внутри ProfileView (openedFromProfile) вкладки рисует профиль, здесь — только сетка;
/// отдельным экраном — свой заголовок и вкладки. addOnly — только смотреть и добавлять:
/// без «Убрать из…». Каждый показ перечитывает списки и сообщает их размеры (CountsChanged).
/// </summary>
public sealed class MyView : UserControl, IScreen
{
    /// <summary>
    /// Order sets the order of the tab buttons; the keys are the only accepted tab names.
    /// </summary>
    private static readonly (string key, string label)[] Tabs =
        { ("history", "История"), ("favorites", "Избранное"), ("bookmarks", "Закладки") };

    /// <summary>
    /// _addOnly suppresses the per-card context menu; _embedded drops the own title and tab row.
    /// </summary>
    private readonly bool _addOnly, _embedded;
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(56, 0, 56, 16) };
    private readonly WrapPanel _grid = new() { Margin = new Thickness(56, 8, 56 - 14, 40) };
    /// <summary>
    /// A key appears only after a successful load of that list; absence means Render shows a
    /// spinner.
    /// </summary>
    private readonly Dictionary<string, List<CatalogItem>> _lists = new();
    /// <summary>
    /// Holds a message only for a list that failed while no earlier copy of it existed.
    /// </summary>
    private readonly Dictionary<string, string> _errors = new();
    private string _tab;
    private int _gen;   // номер загрузки: ответы прежней отбрасываются

    /// Размеры списков: история, избранное, закладки.
    public event Action<int, int, int>? CountsChanged;

    public MyView(string tab, bool addOnly = false, bool openedFromProfile = false)
    {
        // An unknown key falls back to history: new MyView("x") opens on history.
        _tab = Tabs.Any(t => t.key == tab) ? tab : "history";
        _addOnly = addOnly; _embedded = openedFromProfile;
        var page = new StackPanel();
        if (!_embedded)
        {
            page.Children.Add(new TextBlock { Text = "Моё", Classes = { "h1" }, Margin = new Thickness(56, 44, 56, 16) });
            page.Children.Add(_tabs);
        }
        else _grid.Margin = new Thickness(56, 4, 56 - 14, 40);
        page.Children.Add(_grid);
        Content = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // The first Render runs before any data exists, so the current tab shows a spinner until
        // Load answers.
        Render();
    }

    /// <summary>
    /// Every showing refetches all three lists; the cached grid stays on screen while the requests
    /// run.
    /// </summary>
    public void OnShown() => _ = Load();

    public void SetTab(string tab)
    {
        // Unknown keys and the current tab are ignored; a real switch only redraws from the cache.
        if (!Tabs.Any(t => t.key == tab) || tab == _tab) return;
        _tab = tab;
        Render();
    }

    private async Task Load()
    {
        // Captures this load's number; a later Load or a Remove raises _gen, and then these
        // results are dropped at the check below.
        var gen = ++_gen;
        // Turns a failure into (key, null, message) so one failing list does not make WhenAll
        // throw and lose the other two.
        async Task<(string, List<CatalogItem>?, string?)> One(string key, Func<Task<List<CatalogItem>>> get)
        {
            try { return (key, await get(), null); }
            catch (Exception e) { Diag.Log("my", key + ": " + e.Message); return (key, null, e.Message); }
        }
        // All three requests run at once; history entries are converted into cards before caching.
        var got = await Task.WhenAll(
            One("history", async () => (await Capi.Instance.GetHistoryItems()).Select(FromHistory).ToList()),
            One("favorites", Capi.Instance.GetFavorites),
            One("bookmarks", Capi.Instance.GetBookmarks));
        if (gen != _gen) return;
        // Example: favorites loaded once and fails on the next showing, so the old list stays and
        // no error is stored. If it fails on the very first load, the message goes into _errors
        // and Render shows it.
        foreach (var (key, list, err) in got)
        {
            // Ошибка оставляет прежний список, если он уже был.
            if (list != null) { _lists[key] = Family.Filter(list); _errors.Remove(key); }
            else if (!_lists.ContainsKey(key)) _errors[key] = err ?? "";
        }
        Render();
        // Counts are raised only for a load that was not superseded.
        RaiseCounts();
    }

    /// Запись истории как карточка: под постером — серия, на постере — прогресс.
    private static CatalogItem FromHistory(HistoryItem h) => new()
    {
        Id = h.TmdbId, Type = h.Type, Title = h.Title, Poster = h.Poster, Progress = h.Progress, GenreIds = h.GenreIds,
        // Cards.Poster подписывает карточку полем Year — сюда кладём серию.
        Year = h.Type == "tv" && h.Season > 0 ? $"S{h.Season} E{h.Episode}" : null,
    };

    /// <summary>
    /// Unloaded and failed lists count as 0.
    /// </summary>
    private int Count(string key) => _lists.TryGetValue(key, out var l) ? l.Count : 0;

    private void RaiseCounts() => CountsChanged?.Invoke(Count("history"), Count("favorites"), Count("bookmarks"));

    private void Render()
    {
        // Tab buttons are rebuilt on every render so their counts and selected state follow the
        // latest data.
        if (!_embedded) BuildTabs();
        _grid.Children.Clear();
        // Load removes the error whenever it stores a list, so an error and a list never coexist
        // for one key.
        if (_errors.TryGetValue(_tab, out var err)) { _grid.Children.Add(Note("Не удалось загрузить: " + err)); return; }
        if (!_lists.TryGetValue(_tab, out var items)) { _grid.Children.Add(Cards.Spinner().Also(s => s.Margin = new Thickness(0, 40, 0, 0))); return; }
        if (items.Count == 0)
        {
            // Any key other than history or favorites gets the bookmarks text.
            _grid.Children.Add(Note(_tab switch
            {
                "history" => "История пуста — здесь появится всё, что вы смотрите",
                "favorites" => "Пока пусто — добавляйте тайтлы из карточки",
                _ => "Закладок нет — отмечайте тайтлы, чтобы посмотреть позже",
            }));
            return;
        }
        foreach (var it in items)
        {
            var tile = Cards.Poster(it, i => Nav.Push(new DetailsView(i.Type, i.Id)));
            tile.Margin = new Thickness(0, 0, 14, 18);
            // In addOnly mode tiles get no context menu, so nothing can be removed from this view.
            if (!_addOnly) tile.ContextMenu = Menu(_tab, it);
            _grid.Children.Add(tile);
        }
    }

    private static TextBlock Note(string text) => new() { Text = text, Classes = { "muted" }, FontSize = 16, Margin = new Thickness(0, 8, 0, 0) };

    private void BuildTabs()
    {
        _tabs.Children.Clear();
        foreach (var (k, label) in Tabs)
        {
            var c = Count(k);
            // Example: three favorites give "Избранное  3"; an empty or unloaded list shows the
            // bare label.
            var b = new Button { Classes = { "pill" }, Content = c > 0 ? $"{label}  {c}" : label };
            b.Classes.Set("selected", k == _tab);
            // k is the per-iteration loop variable, so each button switches to its own tab.
            b.Click += (_, _) => SetTab(k);
            _tabs.Children.Add(b);
        }
    }

    private ContextMenu Menu(string list, CatalogItem it)
    {
        var open = new MenuItem { Header = "Открыть" };
        open.Click += (_, _) => Nav.Push(new DetailsView(it.Type, it.Id));
        // As in Remove, any key other than history or favorites is treated as bookmarks.
        var rm = new MenuItem { Header = list switch { "history" => "Убрать из истории", "favorites" => "Убрать из избранного", _ => "Убрать из закладок" } };
        // Not awaited: Remove handles its own failure with a toast and a reload.
        rm.Click += (_, _) => _ = Remove(list, it);
        return new ContextMenu { Items = { open, rm } };
    }

    /// Карточка пропадает сразу, сервер — следом; не вышло — тост и список заново с сервера.
    private async Task Remove(string list, CatalogItem it)
    {
        // Both Id and Type must match, so a movie and a series that share an Id are kept apart.
        if (_lists.TryGetValue(list, out var l)) l.RemoveAll(x => x.Id == it.Id && x.Type == it.Type);
        _gen++;   // идущая загрузка не вернёт убранное
        // The card disappears and the counts drop before the server is asked.
        Render();
        RaiseCounts();
        try
        {
            // Favorites and bookmarks are removed through their toggle calls, sent for an item
            // that was in the list until just now.
            await (list switch
            {
                "history" => Capi.Instance.DeleteHistory(it.Id, it.Type),
                "favorites" => Capi.Instance.ToggleFavorite(it),
                _ => Capi.Instance.ToggleBookmark(it),
            });
        }
        catch (Exception e)
        {
            // The local list is already edited; the reload brings back the server's state,
            // including the card if it was not removed there.
            MainWindow.Instance?.ShowToast("Не удалось: " + e.Message, 3000);
            _ = Load();
        }
    }
}
