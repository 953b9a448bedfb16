/*
 * Loads and refreshes a title's details screen. LoadDetails fetches the full card, the viewing
 * history and the bookmark/favorite marks together, applies the family age block, works out the
 * watched and seen state, builds the screen, then loads the current season and plays, continues or
 * pre-resolves. The other methods change the same shared state (_d, _season, _selEp, _hist,
 * _watched, _seen) and re-render afterwards, so they expect LoadDetails to have set _d first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using static Brivebex.Core.RuText;
using static Brivebex.UI.Controls.Tv;

namespace Brivebex.UI.Screens
{
    public sealed partial class DetailsView : UserControl, IScreen, IFullBleed
    {
        async Task LoadDetails()
        {
            try
            {
                RefreshTitle(false);
                // The three requests start before any await so they run at the same time; if the
                // card turns out to be blocked, the history and marks results are never read.
                var detailsTask = Tmdb.Full(_type, _id);
                var histTask = HomeView.Safe(() => Capi.Instance.GetHistoryItems());
                var marksTask = HomeView.Safe(() => Capi.Instance.Marks(_id, _type));
                _d = await detailsTask;
                var titleAge = _title?.Age;
                // The title's own age label wins, and an empty or null label falls back to the
                // card's rating.
                string? age = !string.IsNullOrEmpty(titleAge) ? titleAge : _d.AgeRating;
                if (Brivebex.Core.Family.BlockedCard(_d) || Brivebex.Core.Family.AgeBlocked(age))
                {
                    // The age is passed on only when it caused the block; a card blocked by
                    // BlockedCard alone gets null.
                    ShowKidsBlocked(Brivebex.Core.Family.AgeBlocked(age) ? age : null);
                    return;
                }
                await Task.WhenAll(histTask, marksTask);
                _bm = marksTask.Result?.Bookmark ?? false;
                _fav = marksTask.Result?.Favorite ?? false;
                _hist = histTask.Result?.FirstOrDefault(h => h.TmdbId == _id && h.Type == _type);
                _watched = _hist?.Watched.ToHashSet() ?? new HashSet<string>();
                // A movie counts as seen from 97% progress, so 0.97 is seen and 0.96 is not;
                // series never set this flag here.
                _seen = !_d.IsTv && _hist != null && _hist.Progress >= 0.97;
                PickStartEpisode();
                Build();
                // keepEp true keeps the episode chosen by PickStartEpisode if that season contains
                // it.
                if (_d.IsTv) await LoadSeason(_season, true);
                LoadExtras();
                // An explicit continue target takes precedence over autostart, and pre-resolving
                // happens only when neither applies.
                if (_autoPlay != null) await PlayContinue(_autoPlay);
                else if (_autoStart) await Play();
                else await PreResolve();

                // dev-only: exercise the title sheet
                if (Brivebex.Core.DevFixtures.On && DevAction == "voices") await OpenSourceSheet();
                else if (Brivebex.Core.DevFixtures.On && DevAction == "play") await Play();
                else if (Brivebex.Core.DevFixtures.On && DevAction == "scroll")
                    // lands below the hero on the rail
                    Dispatcher.UIThread.Post(() => _sv.Offset =
                        new Avalonia.Vector(0, _heroSlot.Bounds.Height * 0.8), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Any failure in the whole chain replaces the screen content with a single error
                // card.
                Diag.Error("details", Diag.Short(ex), ex.ToString());
                _root.Children.Clear();
                _root.Children.Add(Cards.Empty("Не удалось загрузить: " + ex.Message));
            }
        }

        async Task LoadSeason(int n, bool keepEp = false)
        {
            // _season is set before the await so the checks after it can tell that the user
            // switched to another season in the meantime.
            _season = n;
            RenderSeasons();
            var s = _d.Seasons.FirstOrDefault(x => x.Number == n);
            var railHost = _epsRailHost;
            // The spinner appears only when the season has no cached episodes and there is a rail
            // host to show it in.
            if (railHost != null && (s?.Episodes.Count ?? 0) == 0)
            {
                railHost.Children.Clear();
                railHost.Children.Add(Cards.Spinner());
            }
            try
            {
                var eps = s?.Episodes.Count > 0 ? s!.Episodes : await Tmdb.SeasonEpisodes(_id, n);
                // Fetched episodes are cached on the season even when the result is about to be
                // dropped as stale.
                if (s != null) s.Episodes = eps;
                if (n != _season) return;
                // keepEp keeps _selEp only if that number exists in the list; otherwise the first
                // episode is chosen, or 1 when the list is empty.
                if (!keepEp || eps.All(e => e.Number != _selEp))
                    _selEp = eps.FirstOrDefault()?.Number ?? 1;
                RenderSeasons();
                RenderEpisodes();
                RebuildHero();
                // carousel anchors the current season — scroll HORIZONTALLY.
                Dispatcher.UIThread.Post(ScrollRailToCurrent, DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // An error for a season the user has already left is ignored, the same as a stale
                // success.
                if (n != _season) return;
                railHost?.Children.Clear();
                railHost?.Children.Add(T("Серии не загрузились: " + ex.Message, 15,
                    FontWeight.Medium, Muted));
            }
        }

        async Task OpenSourceSheet()
        {
            // Returns early while a resolve or playback is in progress, so the sheet is never
            // opened twice or during play.
            if (_d == null || _resolving || _playing) return;
            if (_streams == null)
            {
                // Streams are resolved lazily for the default target; on failure a toast appears
                // and no sheet opens.
                try { await Resolve(DefaultTarget()); }
                catch (Exception ex) { MainWindow.Instance?.ShowToast("Озвучки не загрузились: " + ex.Message, 3000); return; }
            }
            if (_streams?.Voices is not { Count: > 0 }) return;
            _voicesExpanded = false;
            _sheetBody = new StackPanel { Spacing = 8 };
            FillSheet();
            int vc = _streams.Voices.Count;
            string voices = $"{vc} {Plural(vc, "озвучка", "озвучки", "озвучек")}";
            // Empty parts, such as a missing year, are dropped before joining so there are no
            // doubled separators.
            string sub = string.Join(" · ", new[] { _d.Title, IsTv ? DetailsText.EpWord(_d, _season, _selEp) : (_d.Year ?? ""), voices }
                .Where(x => x != ""));
            // Closing the sheet clears _sheetBody, so the rest of the view can tell that no sheet
            // is open.
            Modal.ShowSheet("Озвучка и качество", sub, _sheetBody,
                "Источники подбираются автоматически · выбор запоминается для следующих " + (IsTv ? "серий" : "фильмов"),
                () => _sheetBody = null);
        }

        async Task RefreshHistory()
        {
            if (_d == null) return;
            var items = await HomeView.Safe(() => Capi.Instance.GetHistoryItems());
            // A null history result leaves the current state and display untouched.
            if (items == null) return;
            _hist = items.FirstOrDefault(h => h.TmdbId == _id && h.Type == _type);
            _watched = _hist?.Watched.ToHashSet() ?? new HashSet<string>();
            _seen = !IsTv && _hist != null && _hist.Progress >= 0.97;
            var last = _hist;
            if (IsTv && last != null && last.Season > 0)
            {
                // Once the last watched episode reaches 95%, the selection moves to the following
                // episode and loads its season if needed; otherwise, if that episode is in the
                // current season, it is selected.
                if (last.Progress >= 0.95 && NextEpisodeOf(last.Season, last.Episode) is { } next)
                {
                    if (next.S != _season) await LoadSeason(next.S, true);
                    _selEp = next.E;
                }
                else if (last.Season == _season)
                    _selEp = last.Episode;
            }
            RenderEpisodes();
            RenderSeasons();
            RebuildHero();
        }

        async Task ToggleWatched(int n, bool quiet)
        {
            var d = _d;
            // Only the currently shown season is searched for episode n.
            var ep = d.Seasons.FirstOrDefault(x => x.Number == _season)?.Episodes.FirstOrDefault(e => e.Number == n);
            // Episodes with a future air date cannot be marked, and a toast names the release day.
            if (ep != null && DaysFromToday(ep.AirDate) > 0)
            {
                MainWindow.Instance?.ShowToast("Серия выйдет " + DayMonth(ep.AirDate), 3000);
                return;
            }
            // Keys take the form season:episode, so season 2 episode 5 gives "2:5".
            string key = $"{_season}:{n}";
            try
            {
                // The local set changes only after the server call succeeds; on failure the catch
                // shows a toast and nothing is re-rendered.
                if (_watched.Contains(key))
                {
                    await Capi.Instance.UnwatchHistory(d.Id, d.Type, key);
                    _watched.Remove(key);
                }
                else
                {
                    int total = d.Seasons.Sum(s => s.EpisodeCount);
                    // Existing progress, position, season and episode are kept; with no history
                    // the entry starts at 0.02 progress, position 0, the current season and
                    // episode n.
                    await Capi.Instance.PutHistory(d.Id, d.Type, d.Title, d.Poster,
                        _hist?.Progress ?? 0.02, _hist?.Position ?? 0,
                        _hist?.Season ?? _season, _hist?.Episode ?? n, key, total, null, null);
                    _watched.Add(key);
                }
                // The message is chosen after the set is updated, so it describes the new state.
                if (!quiet)
                    MainWindow.Instance?.ShowToast(_watched.Contains(key)
                        ? $"{n} серия отмечена просмотренной"
                        : $"Отметка с {n} серии снята", 3000);
                RenderEpisodes();
                RenderSeasons();
                RebuildHero();
            }
            catch (Exception ex)
            {
                MainWindow.Instance?.ShowToast("Не удалось: " + ex.Message, 3000);
            }
        }
    }
}
