/*
 * Shows a browsable catalog grid that the user filters with three rows of pill buttons (kind,
 * genre, sort) and that fills in page by page as the user scrolls. Each pill click stores its
 * row's index and calls Reload, which clears the grid, highlights the current pills and starts
 * LoadMore. LoadMore turns the three indices into query parameters for Tmdb.Discover and appends
 * poster tiles. The _busy flag and the _gen counter are shared between reloads and
 * scroll-triggered loads, so only one fetch runs at a time and results from an outdated filter are
 * dropped.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Brivebex.UI.Screens;

/// <summary>Классический каталог: чипы жанра и сортировки + подгрузка по скроллу.</summary>
public sealed class CatalogClassicView : UserControl, IScreen, ISection
{
    /// <summary>Подраздел NavBar-а.</summary>
    public string Section => "catalog";

    /// <summary>
    /// When a kind's Force value is set, it replaces the genre whenever the genre row is on its
    /// "all genres" entry (Id null). An explicitly chosen genre takes precedence over it.
    /// </summary>
    private static readonly (string Label, string Cat, int? Force)[] Kinds =
    {
        ("Фильмы", "movie", null), ("Сериалы", "tv", null), ("Аниме", "tv", 16), ("Мультфильмы", "movie", 16),
    };
    private static readonly (string Label, int? Id)[] Genres =
    {
        ("Все жанры", null), ("Боевик", 28), ("Драма", 18), ("Фантастика", 878), ("Комедия", 35), ("Ужасы", 27),
        ("Триллер", 53), ("Мелодрама", 10749), ("Приключения", 12), ("Криминал", 80), ("Фэнтези", 14),
        ("Документальный", 99), ("Семейный", 10751),
    };
    private static readonly (string Label, string Sort)[] Sorts =
    {
        ("Популярные", "popularity.desc"), ("Рейтинг", "vote_average.desc"), ("Новизна", "primary_release_date.desc"),
    };

    /// <summary>
    /// These are indices into Kinds, Genres and Sorts. All start at 0, so the first pill of each
    /// row is the default.
    /// </summary>
    private int _kind, _genre, _sort;
    /// <summary>
    /// _page is the next page to request and _total is the page count last reported by the server.
    /// _gen is incremented on every Reload so that in-flight loads can tell they are stale.
    /// </summary>
    private int _page = 1, _total = 1, _gen;
    private bool _busy, _loaded;
    private readonly WrapPanel _grid;
    private readonly StackPanel _genreRow, _kindRow, _sortRow;
    private readonly ScrollViewer _sv;

    public CatalogClassicView()
    {
        _grid = new WrapPanel { Margin = new Avalonia.Thickness(56, 8, 42, 40) };
        _genreRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _kindRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _sortRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _sv = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "Каталог", Classes = { "h1" }, Margin = new Avalonia.Thickness(56, 44, 56, 16) });
        for (var i = 0; i < Kinds.Length; i++)
        { var k = i; var c = new Button { Classes = { "pill" }, Content = Kinds[i].Label }; c.Click += (_, _) => { _kind = k; Reload(); }; _kindRow.Children.Add(c); }
        for (var i = 0; i < Genres.Length; i++)
        { var k = i; var c = new Button { Classes = { "pill" }, Content = Genres[i].Label }; c.Click += (_, _) => { _genre = k; Reload(); }; _genreRow.Children.Add(c); }
        for (var i = 0; i < Sorts.Length; i++)
        { var k = i; var c = new Button { Classes = { "pill" }, Content = Sorts[i].Label }; c.Click += (_, _) => { _sort = k; Reload(); }; _sortRow.Children.Add(c); }
        panel.Children.Add(new Border { Child = _kindRow, Margin = new Avalonia.Thickness(56, 0, 56, 8) });
        panel.Children.Add(new ScrollViewer
        {
            Content = _genreRow, Margin = new Avalonia.Thickness(56, 0, 56, 8),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        panel.Children.Add(new Border { Child = _sortRow, Margin = new Avalonia.Thickness(56, 0, 56, 8) });
        panel.Children.Add(_grid);

        _sv.Content = panel;
        // This loads more once the view is within 600 px of the bottom. For example, with an
        // extent of 3000 and a viewport of 800, loading starts when the offset passes 1600.
        _sv.ScrollChanged += (_, _) => { if (_sv.Offset.Y > _sv.Extent.Height - _sv.Viewport.Height - 600) LoadMore(); };
        Content = _sv;
    }

    public void OnShown()
    {
        // The first showing triggers the initial load. Later showings keep the existing grid and
        // scroll position.
        if (_loaded) return;
        _loaded = true;
        Reload();
    }

    private void Reload()
    {
        // Resetting _page and _total to 1 lets the next LoadMore pass its page check and start
        // from the first page again.
        _gen++;
        _page = 1;
        _total = 1;
        _grid.Children.Clear();
        Mark(_kindRow, _kind);
        Mark(_genreRow, _genre);
        Mark(_sortRow, _sort);
        LoadMore();
    }

    /// <summary>
    /// Every child of the row is cast to Button. Exactly the button at idx gets the "selected"
    /// class, and all the others lose it.
    /// </summary>
    private static void Mark(StackPanel row, int idx)
    {
        for (var i = 0; i < row.Children.Count; i++)
            ((Button)row.Children[i]).Classes.Set("selected", i == idx);
    }

    private async Task LoadMore()
    {
        // A reload issued while a fetch is running returns here. The finally block then starts it
        // once the generation has changed.
        if (_busy || _page > _total) return;
        _busy = true;
        var gen = _gen;
        try
        {
            var kind = Kinds[_kind];
            var genreId = Genres[_genre].Id ?? kind.Force;
            var sort = Sorts[_sort].Sort;
            // For tv, a sort by release date is swapped for first_air_date.desc. The popularity
            // and rating sorts are passed through unchanged.
            if (kind.Cat == "tv" && sort.StartsWith("primary_release_date")) sort = "first_air_date.desc";
            var shown = 0;
            var fetched = 0;
            do
            {
                var (items, total) = await Tmdb.Discover(kind.Cat, genreId, sort, _page);
                // The filter changed while this request was awaiting, so its results belong to the
                // old grid and are discarded.
                if (gen != _gen) return;
                _total = total;
                _page++;
                fetched++;
                // Family.Filter may drop items, so the number of tiles added can be smaller than
                // the page size.
                foreach (var it in Family.Filter(items))
                {
                    var tile = Cards.Poster(it, i => Nav.Push(new DetailsView(i.Type, i.Id)));
                    tile.Margin = new Avalonia.Thickness(0, 0, 14, 18);
                    _grid.Children.Add(tile);
                    shown++;
                }
                // В детском режиме фильтр может выкашивать всю страницу — подтягиваем дальше (до 5 страниц за раз)
            } while (Family.KidsOnly && shown < 12 && fetched < 5 && _page <= _total);
        }
        catch (Exception ex) { MainWindow.Instance?.ShowToast("Каталог: " + ex.Message, 3000); }
        finally { _busy = false; if (gen != _gen) _ = LoadMore(); }
    }
}
