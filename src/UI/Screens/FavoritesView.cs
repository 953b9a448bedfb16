/*
 * Builds the favorites screen, showing a spinner until its first display and then loading
 * favorites and a continue-watching list in parallel. Once both finish, it swaps in a vertically
 * scrolling stack: a horizontal rail of continue items if there are any, then a wrapping grid of
 * favorite posters. Each tile opens a details screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Brivebex.UI.Screens;

/// <summary>
/// Экран «Моё»: секция «Продолжить просмотр» (горизонтальная, фильмы+сериалы, с прогрессом)
/// и сетка избранного (PosterTile). Карточки открывают детали.
/// </summary>
public sealed class FavoritesView : UserControl, IScreen
{
    private bool _loaded;

    public FavoritesView()
    {
        Content = Cards.Spinner();
    }

    public void OnShown()
    {
        // Later calls do nothing, so the data loads once per instance and is not refreshed when
        // the screen is shown again.
        if (_loaded) return;
        _loaded = true;
        _ = Load();
    }

    private async Task Load()
    {
        try
        {
            var favTask = Capi.Instance.GetFavorites();
            var contTask = Capi.Instance.GetContinue(60);
            // Both requests are already running here, so they overlap. The .Result reads below do
            // not block. If either request fails, the exception goes to the catch block.
            await Task.WhenAll(favTask, contTask);

            var root = new StackPanel();
            root.Children.Add(new TextBlock { Text = "Моё", Classes = { "h1" }, Margin = new Thickness(56, 44, 56, 20) });

            // «Продолжить просмотр» — горизонтальная лента (если есть)
            var cont = contTask.Result;
            if (cont.Count > 0)
            {
                var ctiles = cont.Select(c => Cards.Landscape(
                    c.Poster, c.Title, c.EpisodeLabel,
                    c.Resume ? c.Progress : 0,
                    () => Nav.Push(new DetailsView(c.Type, c.TmdbId, autoPlay: c)),
                    300, 168)).ToList();
                root.Children.Add(Cards.Rail("Продолжить просмотр", ctiles));
            }

            // Избранное
            root.Children.Add(new TextBlock { Text = "Избранное", Classes = { "h2" }, Margin = new Thickness(56, 8, 56, 12) });

            var favs = favTask.Result;
            if (favs.Count == 0)
                root.Children.Add(new TextBlock
                {
                    Text = "Пока пусто — добавляйте тайтлы из карточки",
                    Classes = { "muted" },
                    Margin = new Thickness(56, 0, 56, 0)
                });

            // Each tile adds a 14-unit right margin, so the grid's right margin is 56-14 = 42 and
            // the edge still ends 56 units in.
            var grid = new WrapPanel { Margin = new Thickness(56, 0, 56 - 14, 40) };
            foreach (var item in favs)
            {
                var tile = Cards.Poster(item, i => Nav.Push(new DetailsView(i.Type, i.Id)));
                tile.Margin = new Thickness(0, 0, 14, 18);
                grid.Children.Add(tile);
            }
            root.Children.Add(grid);

            Content = new ScrollViewer
            {
                Content = root,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
        }
        catch (Exception e)
        {
            // The spinner is replaced by the error message, and because of _loaded, the load is
            // not retried on the next show.
            Content = Cards.Empty("Не удалось загрузить: " + e.Message);
        }
    }
}
