/*
 * Finds torrent releases for a title card or a free-text query, lists them by seeders, and opens a
 * chosen video file in the player. Load fills _items, narrowing card searches to exact matches
 * when there are any. Show filters by the selected season and rebuilds the rows, and BuildSeasons
 * offers season pills for series. Pick turns a release into its video files, asks which one to
 * play when there are several, and builds a PlayRequest. Request and Ep derive season and episode
 * numbers from file paths, the season filter or the release title. _busy keeps two releases from
 * opening at once.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brivebex.UI.Screens;

/// <summary>Раздачи: по карточке тайтла (название, оригинал, год) или по тексту из поиска.
/// Раздача → её видеофайлы → серия или файл → плеер.</summary>
public sealed class TorrentsView : UserControl, IScreen
{
    /// <summary>
    /// When a card is given it wins over _query in Load; _query is used only for a card-less
    /// search.
    /// </summary>
    private readonly MediaDetails? _card;
    private readonly string? _query;
    /// <summary>
    /// Null until the search answers, unless a ready list was passed to the constructor.
    /// </summary>
    private List<Torrents.Item>? _items;
    private readonly StackPanel _seasons = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(56, 0, 56, 14) };
    private readonly StackPanel _list = new() { Spacing = 8, Margin = new Thickness(56, 0, 56, 40), MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _hint = new() { Classes = { "muted" }, Margin = new Thickness(56, 0, 56, 12), TextWrapping = TextWrapping.Wrap };
    private int _season;          // 0 — все сезоны
    /// <summary>
    /// _loaded makes loading happen once per instance, so coming back from the player keeps the
    /// list and the season filter; _busy guards Pick.
    /// </summary>
    private bool _loaded, _busy;

    /// <summary>
    /// Only a card decides series mode; a text search is never treated as a series.
    /// </summary>
    private bool Serial => _card?.IsTv == true;

    public TorrentsView(MediaDetails? card, string? query, List<Torrents.Item>? items = null)
    {
        _card = card; _query = query; _items = items;
        // Card title with its year in parentheses when it has one, otherwise the query in quotes.
        var sub = card != null ? card.Title + (string.IsNullOrEmpty(card.Year) ? "" : $" ({card.Year})") : $"«{query}»";
        var page = new StackPanel();
        page.Children.Add(new TextBlock { Text = "Торренты", Classes = { "h1" }, Margin = new Thickness(56, 44, 56, 4) });
        page.Children.Add(new TextBlock { Text = sub, Classes = { "muted" }, FontSize = 16, Margin = new Thickness(56, 0, 56, 18) });
        page.Children.Add(_seasons);
        page.Children.Add(_hint);
        page.Children.Add(_list);
        Content = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    public void OnShown()
    {
        if (_loaded) return;
        _loaded = true;
        // Готовый список (стенд, повтор) не запрашиваем заново.
        if (_items != null) Show(); else _ = Load();
    }

    private async Task Load()
    {
        _hint.Text = "Ищем раздачи…";
        _list.Children.Clear();
        _list.Children.Add(Cards.Spinner());
        try
        {
            // A text search shows everything the indexer returns, with no matching step.
            if (_card == null) { _items = await Torrents.Search(_query ?? ""); Show(); return; }
            var all = await Torrents.SearchCard(_card.Title, _card.OriginalTitle ?? "", _card.Year ?? "", Serial);
            // Both normalized names are candidates; an absent original title still adds the
            // normalized empty string.
            var names = new List<string> { Torrents.NormTitle(_card.Title), Torrents.NormTitle(_card.OriginalTitle ?? "") };
            // A missing or non-numeric year leaves year at 0.
            int.TryParse(_card.Year, out var year);
            var exact = all.Where(i => Torrents.MatchesCard(i, names, year, Serial)).ToList();
            // Ничего точного — показываем всё, что нашёл индексатор, с пометкой.
            _items = exact.Count > 0 ? exact : all;
            // The note appears only when the fallback list is non-empty; an empty result shows
            // "Раздач не найдено" instead.
            Show(exact.Count == 0 && all.Count > 0 ? "Точных совпадений нет — показаны все найденные раздачи" : null);
        }
        catch (Torrents.ForbiddenException e) { Fail(e.Message, false); }
        catch (Exception e) { Diag.Log("torrents", e.Message); Fail("Не удалось найти раздачи: " + e.Message, true); }
    }

    private void Fail(string text, bool retry)
    {
        _hint.Text = "";
        _list.Children.Clear();
        _list.Children.Add(new TextBlock { Text = text, FontSize = 16, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });
        if (!retry) return;
        var again = new Button { Classes = { "primary" }, Content = "Повторить", HorizontalAlignment = HorizontalAlignment.Left };
        again.Click += (_, _) => _ = Load();
        _list.Children.Add(again);
    }

    private void Show(string? note = null)
    {
        var items = _items ?? new();
        BuildSeasons(items);
        // Season 0 keeps every release; otherwise only releases whose title lists that season,
        // most seeders first.
        var shown = items.Where(i => _season == 0 || Torrents.SeasonsOf(i.Title).Contains(_season))
            .OrderByDescending(i => i.Sid).ToList();
        // The number is of shown releases after the season filter, so a filter can display a count
        // of 0 while "not found" is kept for a truly empty search.
        _hint.Text = items.Count == 0 ? "Раздач не найдено"
            : $"{shown.Count} {RuText.Plural(shown.Count, "раздача", "раздачи", "раздач")}" + (note != null ? " · " + note : "");
        _list.Children.Clear();
        foreach (var it in shown) _list.Children.Add(Row(it));
    }

    /// Фильтр сезонов — только у сериала и только если в названиях раздач они есть.
    private void BuildSeasons(List<Torrents.Item> items)
    {
        _seasons.Children.Clear();
        // Example: titles mentioning seasons 1, 2 and 1 give [1, 2] and the pills "Все сезоны", 1
        // and 2. A single season hides the row, and a film always gets an empty list.
        var all = Serial ? items.SelectMany(i => Torrents.SeasonsOf(i.Title)).Distinct().Order().ToList() : new();
        _seasons.IsVisible = all.Count > 1;
        if (!_seasons.IsVisible) return;
        foreach (var s in all.Prepend(0))
        {
            var b = new Button { Classes = { "pill" }, Content = s == 0 ? "Все сезоны" : $"Сезон {s}" };
            b.Classes.Set("selected", s == _season);
            // Redraws without the note, so the fallback remark disappears after a season is
            // picked.
            b.Click += (_, _) => { _season = s; Show(); };
            _seasons.Children.Add(b);
        }
    }

    private Button Row(Torrents.Item it)
    {
        var left = new StackPanel { Spacing = 6 };
        left.Children.Add(Tv.T(it.Title, 16, FontWeight.SemiBold, Tv.White, 0, 2));
        // Empty fields are skipped so the separators never double up.
        var meta = new[] { it.Tracker, it.SizeText, it.DateText }.Where(s => !string.IsNullOrEmpty(s));
        left.Children.Add(Tv.T(string.Join("  ·  ", meta), 13, FontWeight.Medium, Tv.Muted2));
        var tags = new WrapPanel();
        void Tag(string t, IBrush fg) => tags.Children.Add(Tv.Chip(t, Tv.Glass10, fg, 11.5, padX: 8, padY: 3, radius: 9).Also(c => c.Margin = new Thickness(0, 0, 5, 4)));
        if (it.QualityBadge != "") Tag(it.QualityBadge, Tv.White);
        // A "CAM" tag gets a different brush from the other tags.
        foreach (var t in it.Tags) Tag(t, t == "CAM" ? Tv.Amber : Tv.Text2);
        // At most four voice tags, to keep the row short.
        foreach (var v in it.Voices.Take(4)) Tag(v, Tv.Gold);
        if (tags.Children.Count > 0) left.Children.Add(tags);

        var peers = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 0, 0), MinWidth = 64 };
        peers.Children.Add(Tv.T($"↑ {it.Sid}", 16, FontWeight.Bold, it.Sid > 0 ? Tv.Green : Tv.Muted).Also(t => t.HorizontalAlignment = HorizontalAlignment.Right));
        peers.Children.Add(Tv.T($"↓ {it.Pir}", 13, FontWeight.Medium, Tv.Muted).Also(t => t.HorizontalAlignment = HorizontalAlignment.Right));
        ToolTip.SetTip(peers, "Сиды / пиры");
        var row = new DockPanel();
        DockPanel.SetDock(peers, Dock.Right);
        // peers is docked right before left is added, so left, as the last child, fills the
        // remaining width.
        row.Children.Add(peers);
        row.Children.Add(left);

        var b = new Button { Classes = { "vrow" }, Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        b.Click += (_, _) => _ = Pick(it);
        return b;
    }

    /// Раздача → список видеофайлов → выбор файла → плеер.
    private async Task Pick(Torrents.Item it)
    {
        // A second click while one release is still resolving is ignored.
        if (_busy) return;
        _busy = true;
        var win = MainWindow.Instance;
        // A long toast serves as a progress message; the empty 1-unit toast below dismisses it.
        win?.ShowToast("Открываем раздачу…", 60000);
        try
        {
            var files = await Torrents.Files(it.Magnet);
            win?.ShowToast("", 1);
            if (files.Count == 0) { win?.ShowToast("В раздаче нет видеофайлов", 3000); return; }
            // A single file plays directly; otherwise ChooseFile returns the index, or -1 when
            // cancelled.
            var i = files.Count == 1 ? 0 : await ChooseFile(files);
            if (i >= 0) PlayerView.Open(Request(it, files, i));
        }
        catch (Torrents.ForbiddenException e) { win?.ShowToast(e.Message, 4000); }
        catch (Exception e) { Diag.Log("torrents", e.Message); win?.ShowToast("Раздача не открылась: " + e.Message, 4000); }
        finally { _busy = false; }
    }

    /// Индекс выбранного файла; -1 — отмена. У сериала подписи — сезон и серия.
    private async Task<int> ChooseFile(List<Torrents.TorrentFile> files)
    {
        // The largest file is highlighted as the likely main video, but only for films.
        var biggest = files.MaxBy(f => f.Length);
        var rows = files.Select(f =>
        {
            var ep = Ep(f.Path);
            // Example: Ep gives (2, 5) → "Сезон 2 · серия 5", (0, 5) → "Серия 5", and no episode →
            // the file name.
            var name = ep is { } e ? (e.Season > 0 ? $"Сезон {e.Season} · серия {e.Episode}" : $"Серия {e.Episode}") : f.Name;
            // When the label replaced the file name, the name moves into the second line beside
            // the size.
            var meta = string.Join("  ·  ", new[] { ep != null ? f.Name : null, f.SizeText }.Where(s => !string.IsNullOrEmpty(s)));
            return (f, name, (string?)meta, !Serial && ReferenceEquals(f, biggest));
        }).ToList();
        var chosen = await Modal.Pick("Раздача", Serial ? "Выберите серию" : "Выберите файл", rows);
        // The chosen tuple element is one of the files themselves, so IndexOf maps it back to its
        // position.
        return chosen == null ? -1 : files.IndexOf(chosen);
    }

    private PlayRequest Request(Torrents.Item it, List<Torrents.TorrentFile> files, int i)
    {
        var f = files[i];
        var req = new PlayRequest
        {
            Url = Torrents.PlayUrl(it.Magnet, f), Magnet = it.Magnet, TorrentFiles = files, TorrentFileIndex = i,
            Title = _card?.Title ?? it.Title, Subtitle = f.Name,
            // С карточки — фильм или сериал этого тайтла (прогресс в историю), из поиска — просто торрент.
            Type = _card?.Type ?? "torrent", TmdbId = _card?.Id ?? 0,
            Poster = _card?.Poster, Backdrop = _card?.Backdrop, Details = _card,
        };
        if (Ep(f.Path) is { } ep)
        {
            // Сезон не в имени файла — из фильтра или из названия раздачи, если он там один.
            var fromTitle = Torrents.SeasonsOf(it.Title);
            // Example: a file numbered without a season, while the filter is on season 3, gets
            // season 3. With no filter and a release title listing only season 2, it gets 2.
            // Otherwise it gets 0.
            req.Season = ep.Season > 0 ? ep.Season : _season > 0 ? _season : fromTitle.Count == 1 ? fromTitle.Min : 0;
            req.Episode = ep.Episode;
        }
        return req;
    }

    /// Серия файла: у сериала — любая найденная; из текстового поиска — только с сезоном (S01E02, 1x02),
    /// чтобы «Фильм.2.mkv» не стал серией; у фильма — никакой.
    private (int Season, int Episode)? Ep(string path) =>
        Serial ? Torrents.EpisodeOf(path) : _card == null && Torrents.EpisodeOf(path) is { Season: > 0 } e ? e : null;
}
