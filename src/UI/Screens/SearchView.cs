/*
 * Runs a title and person search as the user types, and waits until typing pauses before sending a
 * request. Every keystroke cancels the previous timer's token and starts a new 350 ms delay. Only
 * the last delay that survives, with a query of at least two characters, calls Run on the UI
 * thread. Run receives the same token, so results that arrive after a newer keystroke are dropped.
 * A separate button opens a torrent search for the current text.
 */
using System.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Brivebex.UI.Screens;

/// <summary>Экран поиска: текст + дебаунс 350мс; поиск в TMDB по названию — карточки людей и тайтлов;
/// отдельная кнопка — поиск в торрентах.</summary>
public sealed class SearchView : UserControl, IScreen
{
    private readonly TextBox _box;
    private readonly WrapPanel _grid;
    private readonly TextBlock _hint;
    /// <summary>
    /// This holds the source for the most recent keystroke. Cancelling it both stops the pending
    /// delay and marks any running search as stale.
    /// </summary>
    private CancellationTokenSource? _cts;

    public SearchView()
    {
        _box = new TextBox { Watermark = "Фильм, сериал, актёр…", FontSize = 20, Padding = new Avalonia.Thickness(20, 14) };
        _grid = new WrapPanel { Margin = new Avalonia.Thickness(56, 8, 42, 40) };
        _hint = new TextBlock { Classes = { "muted" }, Margin = new Avalonia.Thickness(56, 0, 56, 8) };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Поиск", Classes = { "h1" }, Margin = new Avalonia.Thickness(56, 44, 56, 16) });
        // Visibility is decided once, at construction, from Family.KidsOnly.
        var torrentsBtn = new Button { Content = "Искать в торрентах", VerticalAlignment = VerticalAlignment.Center, IsVisible = !Family.KidsOnly };
        torrentsBtn.Click += (_, _) => { var q = (_box.Text ?? "").Trim(); if (q != "") Nav.Push(new TorrentsView(null, q)); };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Avalonia.Thickness(56, 0, 56, 16),
            Children = { new Border { Child = _box, Width = 720 }, torrentsBtn },
        });
        panel.Children.Add(_hint);
        panel.Children.Add(_grid);
        Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _box.TextChanged += (_, _) => Debounce();
    }

    public void OnShown() => _box.Focus();

    private void Debounce()
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        // The query is captured now, so the search uses the text as it was at this keystroke
        // rather than at the moment the delay ends.
        var q = (_box.Text ?? "").Trim();
        // ContinueWith runs even when the delay is cancelled, which is why the continuation checks
        // IsCanceled itself.
        _ = Task.Delay(350, cts.Token).ContinueWith(async t =>
        {
            // One-character or empty queries start no search and leave the previous results and
            // hint in place.
            if (t.IsCanceled || q.Length < 2) return;
            await Dispatcher.UIThread.InvokeAsync(() => Run(q, cts.Token));
        });
    }

    private async Task Run(string q, CancellationToken ct)
    {
        _hint.Text = "Ищем…";
        try
        {
            var (items, cast) = await Tmdb.Search(q);
            // A slower earlier request finishing after a newer keystroke is discarded here, so old
            // results never overwrite newer ones. When the query was shortened below two characters
            // no search follows, so the "searching" hint is cleared.
            if (ct.IsCancellationRequested) { if ((_box.Text ?? "").Trim().Length < 2) _hint.Text = ""; return; }
            items = Family.Filter(items);
            _grid.Children.Clear();
            // At most six people are shown, and they are placed before the titles.
            foreach (var c in cast.Take(6))
                _grid.Children.Add(Cards.Person(c, x => Nav.Push(new PersonView(x))));
            // Titles without a poster get no tile.
            foreach (var c in items.Where(t => t.Poster != null))
            {
                var tile = Cards.Poster(c, i => Nav.Push(new DetailsView(i.Type, i.Id)));
                tile.Margin = new Avalonia.Thickness(0, 0, 14, 18);
                _grid.Children.Add(tile);
            }
            _hint.Text = items.Count == 0 && cast.Count == 0 ? "Ничего не найдено" : $"{items.Count} {RuText.Plural(items.Count, "тайтл", "тайтла", "тайтлов")}";
        }
        catch (Exception ex) { _hint.Text = "Ошибка: " + ex.Message; }
    }
}
