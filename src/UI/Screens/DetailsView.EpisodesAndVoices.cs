/*
 * Builds the episode rail of the details screen and drives playback and voice resolution for it.
 * RenderEpisodes refills the rail with one card per distinct episode number of season _season,
 * ScrollRailToCurrent moves the rail so the selected card sits near its left edge, and a card
 * click goes through OpenEpisode to PlayEpisode, which uses _pendingEp to block a second start.
 * LoadExtras starts the review, award and collaboration requests, awaits the trailer lookup first,
 * then rebuilds hero and sections once. PreResolve and Resolve fetch streams for the default
 * target and ApplyVoicePick chooses a voice; a sequence counter lets only the latest Resolve write
 * shared state.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace Brivebex.UI.Screens;

public sealed partial class DetailsView : UserControl, IScreen, IFullBleed
{
    /// <summary>
    /// Without a rail host or a season matching _season the rail is left as it is; otherwise it is
    /// cleared and rebuilt, so calling this after any change of selection or spinner state redraws
    /// every card.
    /// </summary>
    private void RenderEpisodes()
    {
        var rail = _epsRailHost;
        var season = _d?.Seasons.FirstOrDefault(s => s.Number == _season);
        if (rail == null || season == null)
        {
            return;
        }
        rail.Children.Clear();
        // Убираем дубликаты эпизодов по номеру (на случай, если сезон загрузился частями)
        var uniqueEpisodes = season.Episodes
            .GroupBy(e => e.Number)
            .Select(g => g.First())
            .ToList();
        // GroupBy keeps the order in which each number first appears, so cards follow the season's
        // list order rather than being sorted.
        foreach (var ep in uniqueEpisodes)
        {
            rail.Children.Add(EpisodeCard(ep));
        }
    }

    private void ScrollRailToCurrent()
    {
        if (_epsScroll is null || _epsRailHost is null)
        {
            return;
        }
        var season = _d?.Seasons.FirstOrDefault(s => s.Number == _season);
        // The index is taken from the episode numbers deduplicated as RenderEpisodes does, so it is
        // the card's place on the rail even when the season holds duplicate numbers.
        var idx = season?.Episodes.GroupBy(e => e.Number).Select(g => g.Key).ToList().IndexOf(_selEp) ?? -1;
        if (idx < 0)
        {
            return;
        }
        // 300 matches the card width set in EpisodeCard, plus 21 per card, so one stride is 321.
        // For idx 5 the target is (5-2)*321 = 963, leaving two cards to the left of the selected
        // one; idx 0 or 1 gives a negative value clamped to 0.
        const int stride = 300 + 21;
        int target = Math.Max(0, (idx - 2) * stride);
        _epsScroll.Offset = _epsScroll.Offset.WithX(target);
    }

    private Control EpisodeCard(Episode ep)
    {
        // v carries the state, date, progress and meta text for this episode, and the card layout
        // branches on v.State.
        var v = DetailsText.Episode(ep, _season, _hist, _watched);
        var thumb = new Grid();
        // An episode in the Soon state shows only its date text, with no still, number or badges.
        if (v.State == DetailsText.EpState.Soon)
        {
            thumb.Children.Add(Tv.T(v.SoonDate, 19.5, FontWeight.Bold, Cards.Brush("#CCFFFFFF")).Also(t =>
            {
                t.HorizontalAlignment = HorizontalAlignment.Center;
                t.VerticalAlignment = VerticalAlignment.Center;
            }));
        }
        else
        {
            // With no still the show backdrop is used at opacity 0.32; a watched episode with a
            // still is shown at 0.5 and any other at 1.0.
            thumb.Children.Add(new AsyncImage
            {
                Url = ep.Still ?? _d.Backdrop,
                Stretch = Stretch.UniformToFill,
                DecodeWidth = 600,
                Opacity = ep.Still == null ? 0.32 : v.State == DetailsText.EpState.Watched ? 0.5 : 1.0
            });
            thumb.Children.Add(Tv.BottomShade());
            var num = Tv.T(ep.Number.ToString(), 33, FontWeight.ExtraBold, Cards.Brush("#EBFFFFFF")).Also(t =>
            {
                t.HorizontalAlignment = HorizontalAlignment.Left;
                t.VerticalAlignment = VerticalAlignment.Bottom;
                t.Margin = new Thickness(11, 0, 0, 7);
            });
            thumb.Children.Add(num);
            if (v.State == DetailsText.EpState.Watched)
            {
                thumb.Children.Add(new Border
                {
                    Width = 25, Height = 25, CornerRadius = new CornerRadius(12.5),
                    Background = Cards.Brush("#E6FFFFFF"),
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(9),
                    Child = new Border
                    {
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                        Child = Tv.Icon("M5 12.5 L9.5 17 L19 7.5", 15, Tv.Ink, false, 3)
                    }
                });
            }
            if (v.IsNew)
            {
                thumb.Children.Add(new Border
                {
                    Background = Tv.Gold, CornerRadius = new CornerRadius(11),
                    Padding = new Thickness(9, 3), Margin = new Thickness(9),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Child = Tv.T("НОВАЯ", 11.5, FontWeight.ExtraBold, Tv.Ink, 0.9)
                });
            }
            if (v.Progress > 0)
            {
                thumb.Children.Add(new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Child = Tv.Progress(v.Progress, 4.5, Tv.White, Cards.Brush("#40FFFFFF"))
                });
            }
            // Only the card whose number equals _pendingEp gets the dimmed spinner overlay;
            // PlayEpisode sets and resets that field around playback.
            if (_pendingEp == ep.Number)
            {
                thumb.Children.Add(new Border
                {
                    Background = Cards.Brush("#7307080D"),
                    Child = new ProgressBar
                    {
                        IsIndeterminate = true, Width = 60, VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
        }
        // The ring is added in both branches and given ZIndex 100 so it is drawn above every other
        // thumb layer.
        thumb.Children.Add(Tv.Ring().Also(x => x.ZIndex = 100));
        var thumbWrap = new Border
        {
            Width = 300, Height = 169, CornerRadius = new CornerRadius(13.5), ClipToBounds = true,
            Background = v.State == DetailsText.EpState.Soon ? Cards.Brush("#0FFFFFFF") : Cards.Brush("#151823"),
            Child = thumb
        };
        var stack = new StackPanel { Width = 300, Spacing = 3 };
        stack.Children.Add(thumbWrap);
        // An empty title falls back to the numbered form, so episode 3 without a title reads "3.
        // Серия 3".
        var title = Tv.T($"{ep.Number}. {(ep.Title != "" ? ep.Title : $"Серия {ep.Number}")}",
            16.5, FontWeight.SemiBold,
            v.State == DetailsText.EpState.Soon ? Tv.Muted : Tv.White);
        title.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(title);
        if (v.Meta != "")
        {
            stack.Children.Add(Tv.T(v.Meta, 13.5, FontWeight.Medium, v.MetaGold ? Tv.Gold : Tv.Muted));
        }
        var btn = new Button { Classes = { "cardbtn" }, Content = stack, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Top };
        ToolTip.SetTip(btn, "Клик — смотреть, правый клик — отметить просмотренной");
        btn.Click += (_, _) => OpenEpisode(ep);
        // A right-button release toggles the watched mark for this episode number without awaiting
        // the task; left clicks go only through Click.
        btn.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Right)
            {
                _ = ToggleWatched(ep.Number, false);
            }
        };
        return btn;
    }

    private async Task OpenEpisode(Episode ep)
    {
        // DaysFromToday returns a nullable count; when it is null the lifted comparison is false
        // and playback goes ahead. For an episode airing in 3 days diff is 3, so a toast is shown
        // for 3000 ms and nothing plays.
        int? diff = RuText.DaysFromToday(ep.AirDate);
        if (diff > 0) // будет показана через diff дней — без просмотра заглушки
        {
            MainWindow.Instance?.ShowToast($"Серия выйдет {RuText.DayMonth(ep.AirDate)}", 3000);
            return;
        }
        await PlayEpisode(_season, ep.Number, false);
    }

    // Запуск плеера по конкретной серии.
    private async Task PlayEpisode(int season, int episode, bool fromStart)
    {
        // While a start is in progress, any further request returns at once, whatever episode it
        // names.
        if (_pendingEp > 0)
        {
            return;
        }
        // _pendingEp draws the spinner overlay on this card in EpisodeCard; the finally block
        // resets it to 0 and redraws, so the spinner is cleared even when Play throws. It is set
        // before the season loads, so a second request meanwhile is ignored too.
        _pendingEp = episode;
        // A different season is loaded and awaited before the selection and the rail change.
        if (season != _season)
        {
            await LoadSeason(season, true);
        }
        // Selection, rail and hero are updated before Play, so the spinner appears on the newly
        // selected card.
        _selEp = episode;
        RenderEpisodes();
        RebuildHero();
        try
        {
            // fromStart passes 0 to Play; otherwise null is passed.
            await Play(season, episode, fromStart ? 0 : null);
        }
        finally
        {
            _pendingEp = 0;
            RenderEpisodes();
            UpdateActions();
        }
    }

    // Рецензии/награды/оценка.
    private async Task LoadExtras()
    {
        // The kp id is sent as a string only when _title exists with a positive KpId, otherwise
        // null.
        string? kp = _title is { KpId: > 0 } ? _title.KpId.ToString() : null;
        var reviewsTask = SafeJson(() => Capi.Instance.GetReviews(_d.Imdb, _d.Title, _d.Year, kp));
        var awTask = string.IsNullOrEmpty(_d.Imdb) ? Task.FromResult<System.Text.Json.JsonElement?>(null) : SafeJson(() => Capi.Instance.GetAwards(_d.Imdb));
        // Collaborations are fetched for films only; for a series a finished task with null is
        // used and becomes an empty list at the end.
        var collabTask = _d.IsTv ? Task.FromResult<List<CatalogItem>>(null!) : HomeView.Safe(() => Tmdb.CrewCollab(_d.Directors.Concat(_d.Writers).Select(p => p.Id), _d.Id));
        // Трейлер.
        if (_d.TrailerKey == null)
        {
            var key = await Tmdb.TrailerKey(_d.Type, _d.Id, _d.Title, _d.OriginalTitle, _d.Year);
            if (key != null)
            {
                _d.TrailerKey = key;
                UpdateActions();
            }
        }
        var reviews = await reviewsTask;
        if (reviews is { } rj)
        {
            var r = rj.Obj("rating");
            if (r is { } ro && ro.Dbl("value") > 0)
            {
                // The rating is scaled to ten: value 4 on scale 5 gives 8.0; a missing scale
                // counts as 5, and a scale of 0 or less is treated as 1.
                _myShows10 = ro.Dbl("value") * (10.0 / Math.Max(1, ro.Int("scale", 5)));
            }
            _reviewSource = rj.Str("source") ?? "";
            // Items without an id get a fresh GUID, and reviews whose trimmed content is empty are
            // dropped. If the service returned nothing, _reviews keeps what it held before.
            _reviews = rj.Arr("items").Select(x => new Review(
                    x.Str("id") ?? Guid.NewGuid().ToString("N"), x.Str("author") ?? "", x.Str("avatar") ?? "",
                    x.Dbl("rating"), (x.Str("content") ?? "").Trim(), x.Str("date") ?? "", x.Str("sentiment") ?? ""))
                .Where(x => x.Content != "").ToList();
        }
        // TMDB is asked only when no reviews remain; a failure there is just logged and the list
        // stays empty.
        if (_reviews.Count == 0)
        {
            try
            {
                var tm = await Tmdb.Reviews(_d.Type, _d.Id);
                if (tm.Count > 0)
                {
                    _reviews = tm;
                    _reviewSource = "tmdb";
                }
            }
            catch (Exception ex)
            {
                Diag.Log("details", "tmdb reviews: " + ex.Message);
            }
        }
        if (await awTask is { } aw)
        {
            // Awards with an empty title are dropped, and a missing year becomes 0.
            _awards = aw.Arr("items").Select(x => new Award(x.Str("title") ?? "", x.Int("year", 0), x.Bool("won"), x.Str("key") ?? "", x.Str("for") ?? ""))
                .Where(x => x.Title != "").ToList();
            _awardWins = aw.Int("wins");
            _awardNoms = aw.Int("noms");
        }
        _collab = await collabTask ?? new List<CatalogItem>();

        // Hero and sections are rebuilt once, after all the awaited results are stored.
        RebuildHero();
        RebuildSections();
    }

    /// <summary>
    /// Any exception from the call is logged and turned into null, so the tasks started in
    /// LoadExtras can be awaited without a try block and tested with a pattern.
    /// </summary>
    private static async Task<System.Text.Json.JsonElement?> SafeJson(Func<Task<System.Text.Json.JsonElement>> f)
    {
        try
        {
            return await f();
        }
        catch (Exception ex)
        {
            Diag.Log("details", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Films resolve streams as (0, 0); series use the current season and the selected episode.
    /// </summary>
    private (int, int) DefaultTarget()
    {
        if (!_d.IsTv)
        {
            return (0, 0);
        }
        return (_season, _selEp);
    }

    // Предзагрузка озвучек.
    private async Task PreResolve(bool refresh = false)
    {
        // Errors from Resolve are logged here and not rethrown, and AnnounceVoiceMiss runs only
        // after a successful resolve.
        try
        {
            await Resolve(DefaultTarget(), refresh);
            AnnounceVoiceMiss();
        }
        catch (Exception ex)
        {
            Diag.Log("details", "озвучки: " + ex.Message);
        }
        // _playWhenReady is cleared on both branches, so a deferred play runs at most once, and
        // only when streams with at least one voice are present.
        if (_playWhenReady && _streams is { Voices.Count: > 0 })
        {
            _playWhenReady = false;
            await Play();
        }
        else
        {
            _playWhenReady = false;
        }
    }

    private async Task<AggregatedStreams> Resolve((int s, int e) target, bool refresh = false)
    {
        // Each call takes a new number, and only the call still holding the latest number writes
        // _streams, _resolveFailed and _resolving. If calls 4 and 5 overlap and 4 finishes last,
        // its result goes back to its own caller but is not stored.
        int seq = ++_resolveSeq;
        _resolving = true;
        UpdateActions();
        try
        {
            var r = await Capi.Instance.GetStreams(_d, target.s, target.e, refresh);
            if (seq == _resolveSeq)
            {
                _streams = r;
                _resolveFailed = false;
                ApplyVoicePick();
            }
            return r;
        }
        catch
        {
            if (seq == _resolveSeq)
            {
                _resolveFailed = true;
                _streams = null;
            }
            // The exception is rethrown after state is updated, so PreResolve can log it.
            throw;
        }
        finally
        {
            if (seq == _resolveSeq)
            {
                _resolving = false;
                UpdateActions();
                // The hero is rebuilt only when Release() returns non-null.
                if (Release() != null)
                {
                    RebuildHero();
                }
            }
        }
    }

    // Предпочитаемая озвучка: текущий выбор, затем сохранённый,
    // затем прошлый просмотр, затем топ-цепочка по частоте, затем первая доступная.
    private void ApplyVoicePick()
    {
        // With no streams or no voices the current voice is cleared.
        if (_streams == null || _streams.Voices.Count == 0)
        {
            _voice = null;
            return;
        }
        var pick = VoicePick.Choose(
            _streams.Voices.Select(v => v.Name).ToList(), _streams.Voices.Select(v => v.Id).ToList(),
            _stickyId, _stickyName, _hist?.Voice, _hist?.VoiceName,
            VoicePrefs.Chain(), _streams.Voices.Select(v => v.Names).ToList());
        // The chosen index is clamped into the list, so -1 becomes the first voice and an index
        // past the end becomes the last.
        _voice = _streams.Voices[Math.Clamp(pick.Index, 0, _streams.Voices.Count - 1)];
        // Voices that could not be matched are set by a default pick and kept while the same
        // (sticky) voice is picked again; a direct match of a remembered voice drops them. The
        // toast and OnVoicePicked read them.
        if (pick.Why == VoicePick.Why.Default)
        {
            _voiceMissed = pick.Missed.ToList();
        }
        else if (pick.Why != VoicePick.Why.Sticky)
        {
            _voiceMissed = new();
        }
        // The picked voice becomes the sticky one, so a later resolve prefers it.
        _stickyId = _voice.Id;
        _stickyName = _voice.Name;
        // A quality the new voice does not offer is reset to empty, which lets CurQuality pick
        // one.
        if (!_voice.ByQuality.ContainsKey(_quality))
        {
            _quality = "";
        }
    }

    /// <summary>
    /// Returns the stored quality when the voice offers it, otherwise PlayerSession.PickQuality for
    /// the voice under the link cap height, and an empty string with no voice.
    /// </summary>
    private string CurQuality()
        => _voice == null ? "" : _voice.ByQuality.ContainsKey(_quality)
            ? _quality : PlayerSession.PickQuality(_voice, LinkCap.Height(_streams));

    private void OnVoicePicked(VoiceOption v)
    {
        _voice = v;
        _stickyId = v.Id;
        _stickyName = v.Name;
        if (!v.ByQuality.ContainsKey(_quality))
        {
            _quality = "";
        }
        // Learn gets true only when no voices were missed; the list is then cleared so the miss
        // does not count again.
        VoicePrefs.Learn(v.Name, _voiceMissed.Count == 0);
        _voiceMissed.Clear();
        UpdateActions();
    }

    /// <summary>
    /// At most the first two names are shown, each in guillemets: missed A, B and C give «A», «B».
    /// </summary>
    private string MissedNames() => string.Join(", ", _voiceMissed.Take(2).Select(n => "«" + n + "»"));

    // Тост один раз; запоздавший — страница уже не в окне.
    private void AnnounceVoiceMiss()
    {
        if (_voiceMissed.Count == 0 || _voiceMissToasted || _d == null)
        {
            return;
        }
        // A page not attached to a window returns without setting the flag, so a later call can
        // still show the toast.
        if (TopLevel.GetTopLevel(this) == null)
        {
            return;
        }
        // The flag is set before the toast so every later call returns early.
        _voiceMissToasted = true;
        string what = _d.IsTv ? "этого сериала" : "этого фильма";
        // The singular or plural message is chosen by the number of missed voices and shown for
        // 6000 ms.
        MainWindow.Instance?.ShowToast(_voiceMissed.Count == 1
            ? $"Ранее выбранная озвучка {MissedNames()} недоступна для {what}. Выберите другую."
            : $"Озвучки {MissedNames()} недоступны для {what}. Выберите другую.", 6000);
    }
}
