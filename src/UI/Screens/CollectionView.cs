/*
 * Shows a paged, endlessly scrolling grid of poster cards for one list. The first OnShown call
 * fetches page 1, and scrolling to within 600 pixels of the bottom fetches the next. Each page
 * passes through Family.Filter, loses items with non-positive ids or an already-seen type and id,
 * and becomes cards. After every fetch a background check loads again while the content is too
 * short to scroll.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Brivebex.UI.Screens;

public sealed class CollectionView : UserControl, IScreen
{
    // loads page N (starting at 1) of whatever list this is
    private readonly Func<int, Task<List<CatalogItem>>> _load;
    private readonly WrapPanel _grid = new() { Margin = new Thickness(56, 0, 42, 40) };
    private readonly TextBlock _head = new() { Margin = new Thickness(56, 44, 56, 20) };
    private readonly ScrollViewer _sv = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly string _title;
    private readonly HashSet<string> _seen = new();
    private int _page;
    /// <summary>
    /// _busy keeps scroll events from starting overlapping fetches, _end stops paging, and _loaded
    /// lets OnShown start loading only once.
    /// </summary>
    private bool _busy, _end, _loaded;

    public CollectionView(string title, Func<int, Task<List<CatalogItem>>> load)
    {
        _title = title;
        _load = load;
        _head.Text = title;
        _head.Classes.Add("h1");

        _sv.Content = new StackPanel { Children = { _head, _grid } };
        _sv.ScrollChanged += (_, _) =>
        {
            // A zero viewport means layout has not run yet. With extent 3000 and viewport 800, any
            // offset above 1600 triggers a fetch.
            if (_sv.Viewport.Height > 0 && _sv.Offset.Y > _sv.Extent.Height - _sv.Viewport.Height - 600)
                _ = More();
        };
        Content = _sv;
    }

    public void OnShown()
    {
        if (_loaded) return;
        _loaded = true;
        _ = More();
    }

    private async Task More()
    {
        if (_busy || _end) return;
        _busy = true;
        try
        {
            // The pre-increment makes the first call ask for page 1.
            var raw = await _load(++_page);
            var page = Family.Filter(raw);
            foreach (var i in page.Where(i => i.Id > 0 && _seen.Add($"{i.Type}:{i.Id}")))
            {
                var card = Cards.Poster(i, it => Nav.Push(new DetailsView(it.Type, it.Id)));
                card.Margin = new Thickness(0, 0, 14, 18);
                _grid.Children.Add(card);
            }
            // only an empty page ends the list: one emptied by the family filter or by repeats is not the end
            if (raw.Count == 0) _end = true;
            // With 24 cards the heading reads the title, two spaces, then 24.
            _head.Text = _grid.Children.Count > 0 ? $"{_title}  {_grid.Children.Count}" : _title;
            if (_end && _grid.Children.Count == 0) _grid.Children.Add(Cards.Empty("Пусто"));
        }
        catch (Exception e)
        {
            // After an error this view never loads again.
            _end = true;
            Diag.Log("collection", e.Message);
            MainWindow.Instance?.ShowToast($"Не удалось загрузить: {e.Message}");
        }
        finally { _busy = false; }
        // fill the page if content is short
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_end && _sv.Extent.Height <= _sv.Viewport.Height + 600) _ = More();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }
}
