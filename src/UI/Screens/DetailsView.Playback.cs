/*
 * Decides whether and what to play from a details screen. Play guards against re-entry and hands
 * off to PlayCore, which resolves streams for the chosen episode in up to three rounds. In each
 * round it may ask for a voice, then asks which title an ambiguous title-matched server meant
 * before opening the player. A match answer can confirm the server's guess and play, pin another
 * candidate and re-resolve, or drop that server from _streams and stop. _streams, _voice,
 * _voiceMissed and the sticky voice fields are shared with the rest of the view and rewritten
 * here.
 */
using Brivebex.Core;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Brivebex.UI.Screens;

public sealed partial class DetailsView
{
    // ---- playback ----
    /// The parsed match this voice plays, or null when the voice is not title-matched.
    private TitleMatch? MatchFor(VoiceOption v) =>
        v is { ByTitle: true, Server: > 0 } ? _streams?.Matches.FirstOrDefault(m => m.Server == v.Server) : null;

    /// True when this voice plays its own per-server match — a pin, the only candidate or a confirmed one.
    /// confirmed: an already read set of confirmed servers, so it is not reread per voice.
    private bool MatchSettled(VoiceOption v, HashSet<int>? confirmed = null)
    {
        // A voice with no title match counts as settled, so voices matched by id never get a match
        // prompt.
        TitleMatch? m = MatchFor(v);
        return m == null || m.Pinned || !m.Ambiguous
            || (confirmed ?? MatchPins.Confirmed(_type, _id)).Contains(v.Server);
    }

    private Func<VoiceOption, bool> UnsettledFn()
    {
        // Reads the confirmed set once and reuses it for every voice the returned predicate is
        // asked about.
        HashSet<int> ok = MatchPins.Confirmed(_type, _id);
        return v => v.ByTitle && !MatchSettled(v, ok);
    }

    /// Asks which title an unsettled title-matched voice should play before starting it.
    private async Task<MatchStep> AskMatchBeforePlay()
    {
        // Fields are read once up front, because the awaited pickers below may let other handlers
        // replace them.
        MediaDetails d = _d!;
        VoiceOption? v = _voice;
        AggregatedStreams? s = _streams;
        if (v is null || s is null) return MatchStep.Cancel;
        TitleMatch? m = MatchFor(v);
        if (m is null || MatchSettled(v) || !MatchPins.Asks) return MatchStep.Play;
        // With no alternative candidates the picker still shows the current guess, so it can be
        // confirmed or rejected.
        List<MatchCand> cands = m.Candidates.Count > 0 ? m.Candidates : new() { m.Chosen };
        string thing = d.IsTv ? "сериал" : "фильм";
        int? pick = await MatchPicker.Show("Это нужный " + thing + "?",
            $"Сервер {v.Server} нашёл «{d.Title}» по названию — выберите, что именно смотреть",
            cands, m.Chosen, thing);
        if (pick is null) return MatchStep.Cancel;
        // An index past the last candidate is the "none of these" answer from the picker.
        if (pick >= cands.Count)
        {
            MatchPins.Reject(d.Type, d.Id, v.Server);
            Diag.Log("details", $"по названию: нужного нет у Сервера {v.Server} — «{d.Title}» {d.Year}");
            // The rejected server's voices and matches are removed, but the qualities list is kept
            // as it was.
            List<VoiceOption> survivors = s.Voices.Where(x => x.Server != v.Server).ToList();
            _streams = new AggregatedStreams
            {
                Qualities = s.Qualities, Voices = survivors,
                Matches = s.Matches.Where(x => x.Server != v.Server).ToList(),
            };
            if (survivors.Count == 0)
            {
                _voice = null;
                UpdateActions();
                MainWindow.Instance?.ShowToast("Источники не найдены", 3000);
                return MatchStep.Cancel;
            }
            VoicePick.Pick pv = VoicePick.Choose(
                survivors.Select(x => x.Name).ToList(), survivors.Select(x => x.Id).ToList(),
                null, null, _hist?.Voice, _hist?.VoiceName, VoicePrefs.Chain(),
                survivors.Select(x => x.Names).ToList());
            // The index is clamped so an out-of-range result from VoicePick.Choose still lands on
            // a real voice.
            _voice = survivors[Math.Clamp(pv.Index, 0, survivors.Count - 1)];
            _stickyId = _voice.Id;
            _stickyName = _voice.Name;
            UpdateActions();
            if (survivors.Count > 1)
            {
                VoiceOption? other = await VoicePicker.Choose(_streams, d.Title,
                    "Выберите другую озвучку", _voice, UnsettledFn());
                if (other != null) OnVoicePicked(other);
            }
            else
                MainWindow.Instance?.ShowToast("Осталась одна озвучка — «" + _voice.Name + "»", 3000);
            // Cancel even after a new voice is chosen, so playback does not start until Play is
            // pressed again.
            return MatchStep.Cancel;
        }
        MatchCand c = cands[pick.Value];
        if (MatchPicker.SameCand(c, m.Chosen))
        {
            MatchPins.Confirm(d.Type, d.Id, v.Server);
            UpdateActions();
            return MatchStep.Play;
        }
        MatchPins.Pin(d.Type, d.Id, v.Server, c);
        Diag.Log("details", $"по названию: у Сервера {v.Server} закреплён другой кандидат — «{m.Chosen.Title}» {m.Chosen.Year} → «{c.Title}» {c.Year}");
        // Clearing the sticky id while keeping the name lets the re-resolve pick the voice again
        // by name under the new pin.
        _stickyId = null;
        _stickyName = v.Name;
        return MatchStep.Retry;
    }

    private async Task AskVoiceBeforePlay()
    {
        AggregatedStreams? s = _streams;
        // Asks only when preferred voices were missed, there are at least two to choose from, and
        // asking is enabled.
        if (s == null || _voiceMissed.Count == 0 || s.Voices.Count < 2 || !VoicePrefs.Asks) return;
        VoiceOption? picked = await VoicePicker.Choose(s, _d!.Title,
            $"Нет {MissedNames()} — выберите озвучку", _voice, UnsettledFn(), _voice != null ? $"«Назад» — смотреть с «{_voice.Name}»" : null);
        // Declining clears the missed list, so the prompt and the sheet's warning go away and the
        // current voice plays.
        if (picked == null) { _voiceMissed = new(); UpdateActions(); return; }
        OnVoicePicked(picked);
    }

    // Resumes the started episode, else starts the next one (the first when none is known).
    private async Task PlayContinue(ContinueItem c)
    {
        if (_d!.IsTv)
        {
            // A resume needs a known season. Otherwise missing next-episode numbers fall back to
            // S1E1 with no offset.
            if (c.Resume && c.Season > 0)
                await Play(c.Season, c.Episode, c.Position);
            else
                await Play(c.NextSeason > 0 ? c.NextSeason : 1, c.NextEpisode > 0 ? c.NextEpisode : 1, 0);
        }
        else
            await Play(0, 0, c.Resume ? c.Position : 0);
    }

    private async Task Play(int season = 0, int episode = 0, double? startAt = null)
    {
        // A second call while one is running does nothing, and the finally block always frees the
        // flag.
        if (_playing || _d is null) return;
        _playing = true;
        _playWhenReady = false;
        try { await PlayCore(season, episode, startAt); }
        finally { _playing = false; }
    }

    private async Task PlayCore(int season, int episode, double? startAt)
    {
        MediaDetails d = _d!;
        if (Family.BlockedCard(d) || Family.AgeBlocked(_title?.Age is { Length: >0 } la ? la : d.AgeRating)) return;
        // A season of 0 means no episode was passed, so the episode selected on the screen is
        // played.
        if (d.IsTv && season == 0) { season = _season; episode = _selEp; }
        if (d.IsTv) { _season = season; _selEp = episode; }
        if (startAt is null)
        {
            // A zero resume position becomes null, so the player starts from its own default.
            double startSec = ResumePos();
            startAt = startSec > 0 ? startSec : null;
        }
        MainWindow win = MainWindow.Instance!;
        // A Retry after pinning another candidate loops back to resolve again. Three rounds keep
        // repeated pins from looping forever.
        for (int round = 0; round < 3; round++)
        {
            win.ShowToast("Ищем источники…", 15000);
            AggregatedStreams streams;
            try { streams = await Resolve((season, episode)); }
            catch (Exception ex)
            {
                Diag.Error("details", "play: " + Diag.Short(ex), ex.ToString());
                win.ShowToast("Не удалось получить поток: " + ex.Message, 3000);
                break;
            }
            // A one-millisecond toast with no text replaces the "searching" toast right away.
            win.ShowToast("", 1);
            // If _streams is no longer the object Resolve returned, a newer resolve has taken over
            // and this one stops quietly.
            if (!ReferenceEquals(streams, _streams)) return;
            if (_voice == null) { win.ShowToast("Источники не найдены", 3000); return; }
            AnnounceVoiceMiss();
            if (VoicePrefs.AlwaysAsk)
            {
                if (streams.Voices.Count > 1)
                {
                    VoiceOption? pickedV = await VoicePicker.Choose(streams, d.Title,
                        _voiceMissed.Count > 0 ? $"Нет {MissedNames()} — выберите озвучку" : "Выберите озвучку", _voice, UnsettledFn());
                    if (pickedV == null) return;
                    OnVoicePicked(pickedV);
                }
            }
            else await AskVoiceBeforePlay();
            MatchStep step = await AskMatchBeforePlay();
            if (step == MatchStep.Cancel) return;
            if (step == MatchStep.Retry) continue;
            OpenPlayer(streams, season, episode, startAt);
            return;
        }
    }
}
