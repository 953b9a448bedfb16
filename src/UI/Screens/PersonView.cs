/*
 * Shows a person's page with a round photo, name, role and a wrapping grid of poster cards for
 * their credits. A spinner is shown from construction until the first OnShown starts a single
 * Load. Load fetches the credits from Tmdb, passes them through Family.Filter and then replaces
 * Content with the built layout. Any failure replaces it with an empty-state message instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Brivebex.Core;
using Brivebex.UI.Controls;

namespace Brivebex.UI.Screens;

/// <summary>Фотография, имя, роль и фильмография лица.</summary>
public sealed class PersonView : UserControl, IScreen
{
    private readonly CastMember _p;
    /// <summary>
    /// Set on the first OnShown, so returning to this screen does not reload it.
    /// </summary>
    private bool _loaded;

    public PersonView(CastMember p)
    {
        _p = p;
        Content = Cards.Spinner();
    }

    public void OnShown()
    {
        if (_loaded) return;
        // The flag is set before the load starts, so repeated OnShown calls during loading do not
        // launch a second Load.
        _loaded = true;
        // The task is discarded because Load catches its own exceptions.
        _ = Load();
    }

    private async Task Load()
    {
        try
        {
            var credits = Family.Filter(await Tmdb.PersonCredits(_p.Id));

            var root = new StackPanel { Margin = new Thickness(0, 60, 0, 40) };

            var head = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 20,
                Margin = new Thickness(56, 0, 56, 24),
                Children =
                {
                    new Border
                    {
                        Width = 96, Height = 96, CornerRadius = new CornerRadius(48), ClipToBounds = true,
                        Background = Cards.Brush("#1AFFFFFF"),
                        Child = new AsyncImage { Url = _p.Photo, Stretch = Stretch.UniformToFill, DecodeWidth = 300 }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { new TextBlock { Text = _p.Name, Classes = { "h1" } },
                                     new TextBlock { Text = _p.Role ?? "", Classes = { "muted" } } }
                    }
                }
            };
            root.Children.Add(head);

            var grid = new WrapPanel { Margin = new Thickness(56, 0, 42, 0) };
            // Credits without a poster are left out of the grid.
            foreach (var item in credits.Where(i => i.Poster != null))
            {
                // Tapping a card opens the details screen for that item's type and id.
                var card = Cards.Poster(item, i => Nav.Push(new DetailsView(i.Type, i.Id)));
                card.Margin = new Thickness(0, 0, 14, 18);
                grid.Children.Add(card);
            }
            root.Children.Add(grid);

            // With horizontal scrolling disabled, the WrapPanel is held to the viewport width and
            // wraps its cards into rows.
            Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        }
        catch (Exception e)
        {
            // Any exception, including a failed fetch, shows its message in place of the spinner.
            Content = Cards.Empty(e.Message);
        }
    }
}
