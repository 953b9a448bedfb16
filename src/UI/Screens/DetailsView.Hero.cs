/*
 * Builds the hero column of a title's details screen from the loaded details `_d`, and holds
 * helpers for resume position, runtime and the next episode. RebuildHero clears `_hero` and
 * re-adds, in a fixed order, the kicker, logo or sized title, rating and chip rows, watch
 * progress, release block, synopsis and the shared `_acts` panel. It then calls UpdateActions and
 * posts FirstScreen at Loaded priority. The tile and chip factories are static; Synopsis and
 * ReleaseBlock read view state such as `_synOpen`, `_streams`, `_resolving` and the subscription.
 * ResumePos, CurRuntime and NextRef read `_hist`, `_season`, `_selEp` and `_watched`, and pick by
 * episode when IsTv is set.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using static Brivebex.UI.Controls.Cards;
using static Brivebex.UI.Controls.Look;

namespace Brivebex.UI.Screens
{
    // The hero column: kicker, logo or title, chips, progress, release, synopsis and actions.
    public sealed partial class DetailsView
    {
        void RebuildHero()
        {
            // The details are read once into a local. Returning on null happens before the Clear,
            // so whatever the hero showed before stays in place.
            var d = _d;
            if (d == null) return;
            // Clearing first makes every call replace the column instead of appending to it.
            _hero.Children.Clear();

            // Kicker line above the logo
            var kicker = Tv.Caps(DetailsText.Kicker(d, _title, DetailsText.WeeklyDay(d)), 15, Tv.Gold);
            kicker.TextWrapping = Avalonia.Media.TextWrapping.Wrap; kicker.MaxLines = 2;
            kicker.MaxWidth = 900; kicker.HorizontalAlignment = HorizontalAlignment.Left;
            _hero.Children.Add(kicker);

            // The logo, or the title as a typographic wordmark when there is none
            if (d.Logo != null)
            {
                _hero.Children.Add(new AsyncImage
                {
                    Url = d.Logo,
                    MaxHeight = IsTv ? 81 : 88, MaxWidth = IsTv ? 465 : 480,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Stretch = Stretch.Uniform, DecodeWidth = 700,
                    Margin = new Thickness(0, IsTv ? 12 : 15, 0, 0),
                });
            }
            else
            {
                // The wordmark shrinks with the title length: 10 characters give 66, 20 give 51,
                // and 40 give 40.
                int titleSize = d.Title.Length > 34 ? 40
                              : d.Title.Length > 18 ? 51 : 66;
                // The letter spacing scales with the size, so 66 gives -2.31 and 40 gives -1.4.
                var title = Tv.T(d.Title, titleSize, FontWeight.ExtraBold, Tv.White, -titleSize * 0.035, 3);
                title.MaxWidth = 850; title.HorizontalAlignment = HorizontalAlignment.Left;
                title.Margin = new Thickness(0, 12, 0, 0);
                _hero.Children.Add(title);
            }

            // Glass chips row 1: ratings / series status
            var tiles = DetailsText.Tiles(_title, d, _myShows10);
            var row1 = new WrapPanel { Margin = new Thickness(0, IsTv ? 12 : 15, 0, 0) };
            foreach (var t in tiles) row1.Children.Add(RatingTile(t));
            if (!string.IsNullOrEmpty(d.SeriesStatus)) row1.Children.Add(StatusTile(d.SeriesStatus));

            // row 2: genres + studios — on phone a second wrapping row, on TV the same row.
            // Each chip opens a filtered catalog.
            var row2 = IsTv ? row1 : new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Genres are deduplicated by name and studios by id, keeping the first of each. The
            // genre chip's catalog kind follows IsTv.
            foreach (var g in d.Genres.GroupBy(x => x.Name).Select(x => x.First()))
                row2.Children.Add(Chip(g.Name, null, () => Nav.Push(new CatalogView(new CatalogPhrase.Entry { Kind = IsTv ? "tv" : "movie", GenreId = g.Id }))));
            foreach (var s in d.Studios.GroupBy(x => x.Id).Select(x => x.First()))
                row2.Children.Add(Chip(s.Name,
                    "M5 9 H19 A1.5 1.5 0 0 1 20.5 10.5 V18.5 A1.5 1.5 0 0 1 19 20 H5 A1.5 1.5 0 0 1 3.5 18.5 V10.5 A1.5 1.5 0 0 1 5 9 Z M3.5 9 L5.7 4.4 L9.3 6.1 L7.1 10.7 M9.3 6.1 L12.9 7.8 M13 7.8 L16.6 9.5",
                    () => Nav.Push(new CatalogView(new CatalogPhrase.Entry { StudioId = s.Id, StudioNet = s.Network, StudioName = s.Name }))));
            // When IsTv is set, row2 is the same panel as row1, so genres and studios join that
            // row. The IsTv check on the next line keeps the panel from being added twice.
            if (row1.Children.Count > 0) _hero.Children.Add(row1);
            if (!IsTv && row2.Children.Count > 0) _hero.Children.Add(row2);

            // Progress (series): watched of total
            int totalEp = d.Seasons.Sum(s => s.EpisodeCount > 0 ? s.EpisodeCount : s.Episodes.Count);
            // Each season counts its EpisodeCount when that is positive, and otherwise the
            // episodes actually loaded. Seasons of 10 and of 0 with 8 loaded give 18, so 9 watched
            // draws a half-filled bar.
            if (IsTv && _watched.Count > 0 && totalEp > 0)
            {
                var prog = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 14, 0, 0) };
                prog.Children.Add(Tv.T($"Просмотрено {_watched.Count} из {totalEp}", 15, FontWeight.SemiBold, Brush("#D9FFFFFF"), 0, 1));
                prog.Children.Add(new Border { VerticalAlignment = VerticalAlignment.Center, Child = Tv.Progress((double)_watched.Count / totalEp, 4, Tv.White, Brush("#2EFFFFFF"), 195) });
                _hero.Children.Add(prog);
            }

            // Release: the digital date, with a subscribe toggle
            var rel = Release();
            // Release returns null when IsTv is set, so this block only appears otherwise.
            if (rel != null) _hero.Children.Add(ReleaseBlock(rel));

            // Synopsis: folded to 3 lines (2 on TV) with «Ещё»
            if (!string.IsNullOrEmpty(d.Overview)) _hero.Children.Add(Synopsis(d.Overview));

            // Actions
            _hero.Children.Add(_acts);
            UpdateActions();
            // Posting at Loaded priority lets FirstScreen run after the new children have been
            // laid out.
            Dispatcher.UIThread.Post(FirstScreen, DispatcherPriority.Loaded);
        }

        // A glass tile: a coloured label beside the rating value.
        static Control RatingTile(DetailsText.Tile t)
        {
            // Known rating sources get their own label colour; any other kind falls back to grey.
            var overline = t.Kind switch { "kp" => "#FF7A2F", "imdb" => "#F5C518", "tmdb" => "#3CC6F0", "ms" => "#B3A4FF", _ => "#A3A9BF" };
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var label = Tv.T(t.Label, 12, FontWeight.ExtraBold, Brush(overline), 0.5, 1);
            label.VerticalAlignment = VerticalAlignment.Bottom; label.Margin = new Thickness(0, 0, 0, 3);
            inner.Children.Add(label);
            inner.Children.Add(Tv.T(t.Value, 24, FontWeight.ExtraBold, Tv.White, -0.4, 1));
            return new Border { Background = Tv.Glass10, CornerRadius = new CornerRadius(13.5), Padding = new Thickness(12, 6, 13.5, 6), Margin = new Thickness(0, 0, 9, 8), Child = inner };
        }

        static Control StatusTile(string status)
        {
            // The status word takes the colour of its kind.
            var kind = DetailsText.StatusKind(status);
            // Status kinds map to green, red or amber, and anything else stays white.
            var hue = kind == "live" ? "#6FD08C" : kind == "axed" ? "#FF8A8A" : kind == "soon" ? "#F6C453" : "#FFFFFF";
            return new Border { Background = Tv.Glass10, CornerRadius = new CornerRadius(13.5), Padding = new Thickness(13.5, 9), Margin = new Thickness(0, 0, 9, 8),
                Child = Tv.T(status, 16.5, FontWeight.Bold, Brush(hue), 0, 1) };
        }

        // A glass chip with an optional icon; a click runs the given action.
        static Control Chip(string text, string? icon, Action click)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (icon != null) inner.Children.Add(Tv.Icon(icon, 15, Brush("#EBFFFFFF")));
            inner.Children.Add(Tv.T(text, 14.5, FontWeight.SemiBold, Brush("#EBFFFFFF"), 0, 1));
            var b = new Button { Content = inner, Height = 30, Padding = new Thickness(12, 0), CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, 0, 8, 8), VerticalAlignment = VerticalAlignment.Center };
            b.Classes.Add("glass"); b.Background = Brush("#21FFFFFF");
            // Each chip captures its own action, so a click pushes the catalog for that genre or
            // studio.
            b.Click += (_, _) => click();
            return b;
        }

        // The synopsis folded to a few lines: «Ещё» shows only when the text overflows at the real
        // width, and toggles with «Свернуть».
        Control Synopsis(string text)
        {
            var box = new StackPanel { Margin = new Thickness(0, IsTv ? 12 : 15, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // The folded height is 2 lines when IsTv is set and 3 otherwise. A MaxLines of 0
            // leaves the text unlimited when it is open.
            int lines = IsTv ? 2 : 3;
            var tb = Tv.T(text, 16.5, FontWeight.Normal, Brush("#C7FFFFFF"), 0, _synOpen ? 0 : lines, 25.0);
            tb.MaxWidth = 645; tb.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(tb);

            // The toggle starts hidden while folded, and the probe below decides whether it shows.
            // When open, it is visible so the text can be collapsed.
            var more = new Button { Classes = { "link" }, Content = Tv.T(_synOpen ? "Свернуть" : "Ещё", 14, FontWeight.Bold, Tv.White), Margin = new Thickness(-6, 2, 0, 0), IsVisible = _synOpen };
            more.HorizontalAlignment = HorizontalAlignment.Left;
            more.Click += (_, _) =>
            {
                // `_synOpen` is a field, so the open state survives later rebuilds of the hero.
                _synOpen = !_synOpen;
                tb.MaxLines = _synOpen ? 0 : lines;
                ((TextBlock)more.Content!).Text = _synOpen ? "Свернуть" : "Ещё";
                // The height of the column changes, so FirstScreen is posted again after layout.
                Dispatcher.UIThread.Post(FirstScreen, DispatcherPriority.Loaded);
            };
            box.Children.Add(more);

            // The probe runs at Loaded priority so that tb.Bounds holds the laid-out size.
            if (!_synOpen)   // can this text even spill past the folded lines at this width?
                Dispatcher.UIThread.Post(() =>
                {
                    var probe = Look.Fixed(new TextBlock { Text = text, FontSize = tb.FontSize, LineHeight = tb.LineHeight, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
                    // The width is the real width clamped between 100 and MaxWidth 645, so a zero
                    // width before layout measures at 100.
                    probe.Measure(new Size(Math.Min(tb.MaxWidth, Math.Max(100, tb.Bounds.Width)), double.PositiveInfinity));
                    // The toggle shows only if the unlimited text is more than 2 pixels taller
                    // than the folded block.
                    more.IsVisible = probe.DesiredSize.Height > tb.Bounds.Height + 2;
                }, DispatcherPriority.Loaded);
            return box;
        }

        // The pending digital release of a film, if it has a date.
        TitleInfo.Release? Release()
        {
            if (IsTv) return null;
            // The pattern needs a non-null title with a Rel that is Pending and a Digital other
            // than the empty string. Anything else gives null.
            return _title?.Rel is { Pending: true, Digital: not "" } rel ? rel : null;
        }

        /// <summary>
        /// The subscription is checked afresh on each read, not cached.
        /// </summary>
        bool Subscribed => Notify.IsSubscribed(_id, _type);

        Control ReleaseBlock(TitleInfo.Release rel)
        {
            var g = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto") };
            // The rip is empty while the streams are missing or still resolving. RipWarning
            // decides whether the warning chip is shown.
            var rip = _streams != null && !_resolving ? DetailsText.BestRip(_streams.Voices) : "";
            if (DetailsText.RipWarning(rip))
                g.Children.Add(new Border { Background = Brush("#29F6C453"), CornerRadius = new CornerRadius(13.5), Padding = new Thickness(11, 5), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 13, 0),
                    Child = Tv.T("Экранка · " + rip, 14.5, FontWeight.SemiBold, Tv.Gold, 0, 1) });
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            col.Children.Add(Tv.T("В хорошем качестве — " + RuText.DayMonth(rel.Digital), 16.5, FontWeight.Bold, Tv.White, 0, 1));
            col.Children.Add(Tv.T("цифровой релиз · пришлём в Telegram, как только выйдет", 13.5, FontWeight.Medium, Tv.Muted2, 0, 1));
            Grid.SetColumn(col, 1); g.Children.Add(col);

            bool sub = Subscribed;
            var bell = Tv.Pill(sub ? "Напомним" : "Напомнить",
                sub, sub ? Tv.Icon("M5 12.5 L9.5 17 L19 7.5", 16, Tv.Ink, false, 2.6)
                         : Tv.Icon("M12 3 A6 6 0 0 0 6 9 C6 13 4 14 4 14 H20 S18 13 18 9 A6 6 0 0 0 12 3 Z M10.5 20 A1.8 1.8 0 0 0 13.5 20", 16, Tv.White), h: 39, font: 15);
            // When subscribed, the icon moves from first to last so the check mark trails the
            // text. This only happens if the pill's content is a StackPanel with exactly two
            // children.
            if (sub && bell.Content is StackPanel sp && sp.Children.Count == 2)
            { var icon = sp.Children[0]; sp.Children.RemoveAt(0); sp.Children.Add(icon); }   // "Напомним ✓"
            bell.Margin = new Thickness(20, 0, 0, 0); bell.VerticalAlignment = VerticalAlignment.Center;
            // The task returned by ToggleSubscribe is discarded, so the handler does not wait for
            // it.
            bell.Click += (_, _) => _ = ToggleSubscribe(loud: true);
            Grid.SetColumn(bell, 2); g.Children.Add(bell);
            return new Border { Background = Tv.Glass08, CornerRadius = new CornerRadius(16.5), Padding = new Thickness(12, 10), Margin = new Thickness(0, 15, 0, 0), MaxWidth = 825, HorizontalAlignment = HorizontalAlignment.Left, Child = g };
        }

        // The poster's file part, from the last slash on.
        static string? PosterPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            int slash = url.LastIndexOf('/');
            if (slash < 0) return url;
            return url.Substring(slash);
        }

        // Where to resume: the saved position, unless nearly finished, too early, or another episode.
        double ResumePos()
        {
            var h = _hist;
            // History counts only when its progress is below 0.95 and its position is above 60.
            // Otherwise playback starts from 0.
            if (h == null || h.Progress >= 0.95 || h.Position <= 60) return 0;
            // When IsTv is set, the saved position applies only if the history is for the selected
            // season and episode.
            if (IsTv && (h.Season != _season || h.Episode != _selEp)) return 0;
            return h.Position;
        }

        int CurRuntime()
        {
            // This assumes `_d` is loaded. Without IsTv the title's runtime is used; otherwise the
            // selected episode's runtime is used, or 0 if that episode is not found.
            if (!IsTv) return _d!.RuntimeMin;
            return _d!.Seasons.FirstOrDefault(s => s.Number == _season)?.Episodes.FirstOrDefault(e => e.Number == _selEp)?.RuntimeMin ?? 0;
        }

        // The next unwatched, already aired episode after the last one in history, unless it is the selected one.
        (int, int)? NextRef()
        {
            var h = _hist;
            if (!IsTv || h == null || h.Season <= 0) return null;
            var next = NextEpisodeOf(h.Season, h.Episode);
            // Watched keys take the form "season:episode". The guard stops the skip loop after 500
            // steps, even if NextEpisodeOf keeps returning watched episodes.
            int guard = 0;
            while (next.HasValue && _watched.Contains($"{next.Value.S}:{next.Value.E}") && guard++ < 500)
                next = NextEpisodeOf(next.Value.S, next.Value.E);
            if (!next.HasValue) return null;
            var r = next.Value;
            // Nothing is suggested if the next episode is the one already selected.
            if (r.S == _season && r.E == _selEp) return null;
            var ep = _d!.Seasons.FirstOrDefault(s => s.Number == r.S)?.Episodes.FirstOrDefault(e => e.Number == r.E);
            // An episode airing later than today is dropped. An episode with no record in the
            // seasons list still passes through.
            if (ep != null && RuText.DaysFromToday(ep.AirDate) > 0) return null;
            return r;
        }
    }
}
