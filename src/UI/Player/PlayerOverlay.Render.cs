/*
 * Builds the next-episode card and the toast, and repaints the player overlay from the session
 * state held in _s. Render reads the current request and playback state on each call. It settles
 * the busy message, the loader, the error box and the big play button, moves the progress track,
 * and shows or hides each control by content kind: live, archive, film, series or torrent.
 * RenderTop fills the header strip. The logo, channel-logo and timeline loads run without being
 * awaited; after their await each compares a remembered key with the current one, so a result for
 * an earlier item is dropped. LoadTimeline calls Render again once the schedule has arrived, and
 * fields such as _busy, _bufSince and _tl carry state from one render to the next.
 */
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Globalization;
using System.Linq;
namespace Brivebex.UI.Player;

public sealed partial class PlayerOverlay {
    /// <summary>
    /// Puts the prepared next-card fields into one tree: a still frame with a dimming overlay and
    /// the big ring, a row with the small ring beside the captions, and a row of buttons. Click and
    /// hover handlers are subscribed on every call.
    /// </summary>
    private Control BuildNextCard() {
        var artView = new Grid();
        // Grid children are drawn in the order they are added, so the still lies under the
        // gradient and the big ring is drawn above both.
        artView.Children.Add(_nextStill);                                  // под градиентом —
        artView.Children.Add(new Border {                                   // виден, не тускнеет
            Background = new RadialGradientBrush {
                GradientStops = {
                    new GradientStop(Color.Parse("#73000000"), 0),
                    new GradientStop(Color.Parse("#1A000000"), 1)}}});
        artView.Children.Add(_nextRingBig);
        _nextFrame.Child = artView;
        _ringBigNum.HorizontalAlignment = _ringSmNum.HorizontalAlignment = HorizontalAlignment.Center;
        _nextRingBig.Children.Add(_ringBig);
        _nextRingBig.Children.Add(_ringBigNum);
        _nextRingSm.Children.Add(_ringSm);
        _nextRingSm.Children.Add(_ringSmNum);
        _nextTitle.TextWrapping = TextWrapping.Wrap;
        _nextTitle.MaxLines     = 2;
        var info = new StackPanel { Spacing = Pk.P(6), VerticalAlignment = VerticalAlignment.Center,
            Children = { _nextCaps, _nextTitle, _nextSub } };
        var mid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(Pk.P(6), 0) };
        // Info goes to the star column 1, while the small ring stays in the Auto column 0, so the
        // text takes whatever width the ring leaves.
        Grid.SetColumn(info, 1);
        mid.Children.Add(_nextRingSm);
        mid.Children.Add(info);
        var cnt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(12),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        cnt.Children.Add(Pk.Icon("play", 26));
        cnt.Children.Add(_nextGoText);
        _nextGo.Child = cnt;
        _nextAlt.Child = _nextAltText;
        _nextAltText.HorizontalAlignment = HorizontalAlignment.Center;
        _nextAlt.Margin = new Thickness(Pk.P(14), 0, 0, 0);
        var btns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The alternate button sits in the Auto column 1, so the go button in the star column 0
        // stretches over the rest of the row.
        Grid.SetColumn(_nextAlt, 1);
        btns.Children.Add(_nextGo);
        btns.Children.Add(_nextAlt);
        _nextCard.Child = new StackPanel { Spacing = Pk.P(20), Children = { _nextFrame, mid, btns } };
        _nextGo.Click  += () => NextGo(false);
        _nextAlt.Click += NextAlt;
        // Hovering either button calls UpdateDefault.
        _nextGo.HotChanged += UpdateDefault; _nextAlt.HotChanged += UpdateDefault;
        return _nextCard;
    }

    private Control BuildToast() {
        // The text wraps instead of being trimmed, up to a scaled width, so a long message makes
        // the toast taller rather than wider.
        _toastText.TextWrapping = TextWrapping.Wrap;
        _toastText.TextTrimming = TextTrimming.None;
        _toastText.MaxWidth     = Pk.P(820);
        _toastBox.Child = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = Pk.P(16),
            Children = { _toastWheel, _toastIcon, _toastText }};
        return _toastBox;
    }
    /// <summary>
    /// Re-reads the session and repaints.
    /// </summary>
    private void Render() {
        var r       = _s.Request;
        var live    = r.IsLive;
        var tvish   = live || r.IsArchive;
        var now     = DateTime.UtcNow;

        RenderTop(r, tvish);
        UpdateClock();
        // A non-empty _busy is a pending message. Once Buffering has been seen, the message clears
        // as soon as buffering stops. If buffering never starts, it clears after 20 s, and it
        // always clears after 60 s or on an error.
        if (_busy != "") {
            if (_s.Buffering)        _busySaw = true;                       // mpv answered
            else if (_busySaw || (now - _busyAt).TotalSeconds > 20) _busy = ""; // answered and quiet · or it never started
            if ((now - _busyAt).TotalSeconds > 60 || _s.Error != null) _busy = ""; // mpv gave up
        }
        // Only the change from not buffering to buffering resets _bufSince, so a long stretch of
        // buffering keeps its first start time.
        if (_s.Buffering && !_bufWas) {
            _bufSince = now;
            _waitKick.Stop(); _waitKick.Start();                            // renders again past the 400 ms mark
        }
        _bufWas = _s.Buffering;
        // Short buffering is not shown: with buffering that began 250 ms before this render,
        // waiting is false and no loader appears.
        var waiting = _s.Buffering && (now - _bufSince).TotalMilliseconds >= 400;
        // An error suppresses the stalled state, so the loader and the error box are never visible
        // together.
        var stalled = _s.Error == null && (_busy != "" || waiting);
        _loader.IsVisible = _wheel.IsVisible = stalled;
        if (stalled) {
            _loadText.Text = _busy != "" ? _busy : "Загружаем видео";       // и колесо уже крутится в нём
            // The subline needs a known duration and a cache percent strictly between 0 and 100.
            // For example, 37 gives "Буферизация · 37 %", while 0 or 100 hide it.
            var buffering = _s.Buffering && _s.Duration > 0 && _s.CachePercent is > 0 and < 100;
            _loadSub.Text      = buffering ? $"Буферизация · {_s.CachePercent} %" : "";
            _loadSub.IsVisible = buffering;
        }
        _errorText.Text   = _s.Error ?? "";
        _errorBox.IsVisible = _s.Error != null;
        // The big play button also stays hidden while a menu is open, the track is dragged, in
        // the mini player (it has its own), or an error is shown.
        _big.IsVisible     = _s.Paused && !stalled && _menu == null && !_track.Dragging && !_pip
                           && _s.Error == null && !_nextCard.IsVisible;      // the card holds the screen — no two at once

        if (live) {
            // Without a programme of positive length, the time row is hidden and the track is left
            // as it was.
            var cur = LiveEpg().now;
            var on = cur != null && cur.Stop > cur.Start;
            _timeRow.IsVisible = on;
            if (on) {
                _tCur.Text = HHmm(cur!.Start);
                _tRem.Text = HHmm(cur.Stop);
                _track.ReadOnly = true;
                // The track shows the elapsed share of the programme: for 20:00–21:00 at 20:15
                // that is 900 / 3600 = 0.25. Math.Max keeps the divisor at least 1 second.
                _track.Set((now - cur.Start).TotalSeconds / Math.Max(1, (cur.Stop - cur.Start).TotalSeconds), 0);
            }
        } else {
            _timeRow.IsVisible = true;
            // With an unknown duration (zero or less), the track is read-only and stays at 0, and
            // the remaining-time text is empty.
            var dur = _s.Duration; var pos = _s.Position;
            _track.ReadOnly = dur <= 0;
            _tCur.Text = Fmt(pos);
            _tRem.Text = dur > 0 ? "−" + Fmt(Math.Max(0, dur - pos)) : "";
            // The second value marks how far is cached: with a duration of 3600, position 1800 and
            // 120 cached seconds, that gives 0.5 and about 0.533.
            _track.Set(dur > 0 ? pos / dur : 0,
                       dur > 0 ? (pos + _s.CacheSeconds) / dur : 0,
                       _track.Dragging ? _dragFrac : double.NaN); // dragging: the thumb shows the answer; the marks stay
        }
        RenderBubble();
        _bar.Opacity = _track.Dragging ? 0.5 : 1;
        _play.Icon.Kind = _s.Paused ? "play" : "pause";
        _pipPlay.Icon.Kind = _s.Paused ? "play" : "pause";             // both read the same state
        if (_pip) {                                                 // the mini's own bar
            // The mini bar width is the clamped played share of the root width, and 0 for live
            // playback or an unknown duration.
            _pipProgress.Width = !_s.Request.IsLive && _s.Duration > 0
                ? Math.Clamp(_s.Position / _s.Duration, 0, 1) * _root.Bounds.Width : 0;
        }
        ToolTip.SetTip(_play, _s.Paused ? "Смотреть" : "Пауза");
        var muted = _s.Muted || _s.Volume <= 0;
        _mute.Icon.Kind = muted ? "mute" : "volume";
        ToolTip.SetTip(_mute, muted ? "Включить звук" : "Выключить звук");
        _vol.Value = _s.Volume;

        var list = r.ChannelList;
        // Zapping needs a live or archive request, a current channel and a list of at least two
        // channels.
        _zapPrev.IsVisible = _zapNext.IsVisible = tvish && (list?.Count ?? 0) > 1 && r.Channel != null;
        _back10.IsVisible  = !live;
        _fwd10.IsVisible   = !live;
        _toLive.IsVisible  = r.IsArchive;
        _channels.IsVisible = _zapPrev.IsVisible;                   // где выбирают канал — там же к списку
        _guide.IsVisible   = tvish && !string.IsNullOrEmpty(r.Channel?.TvgId);
        _fav.IsVisible     = tvish && r.Channel != null;
        if (_fav.IsVisible) RenderFav(r.Channel!);
        // The audio button appears only for live or archive playback with more than one audio
        // track.
        _sound.IsVisible = tvish && _s.Tracks.Count(t => t.Type == "audio") > 1;
        // For torrents this depends on the session's next-file flag; other requests show it only
        // for type "tv".
        _nextEp.IsVisible = !tvish && (r.IsTorrent ? _s.HasNextTorrentFile : r.Type == "tv");
        if (_nextEp.IsVisible) {
            _nextEp.Label.Text = r.IsTorrent ? "Следующий файл" : "Следующая";
            var nxt = _s.NextLabel;
            ToolTip.SetTip(_nextEp, (r.IsTorrent ? "Следующий файл" : "Следующая серия")
                + (!string.IsNullOrEmpty(nxt) ? " · " + nxt : ""));
        }
        // The voice button needs a non-"yt", non-TV request and either several voices in the
        // streams or several variants of the current voice.
        _voice.IsVisible = !tvish && r.Type != "yt"
            && ((r.Streams?.Voices.Count ?? 0) > 1 || (_s.CurrentVoice?.Variants.Count ?? 0) > 1);
        _voice.Label.Text = _s.CurrentVoice?.Name ?? "—";
        _subs.IsVisible = !live && _s.Tracks.Any(t => t.Type == "sub");
        _subs.Label.Text = SubsLabel();
        _quality.IsVisible = !tvish && (_s.CurrentVoice?.ByQuality.Count ?? 0) > 1;
        _quality.Label.Text = QLabel(_s.CurrentQuality);
        _speed.IsVisible = !tvish && r.Type != "yt";
        // At 1× the button has a fixed width and shows only its icon; otherwise it widens to its
        // content with padding for the label.
        var off = Math.Abs(_s.Speed - 1.0) > 0.001;                 // the button names the speed once it leaves 1×
        _speed.Label.IsVisible = off;
        _speed.Label.Text = SpeedLabel(_s.Speed);
        _speed.Width = off ? double.NaN : Pk.P(60);
        _speed.Padding = off ? new Thickness(Pk.P(18), 0, Pk.P(24), 0) : default;
        ToolTip.SetTip(_speed, off ? "Скорость: " + SpeedLabel(_s.Speed) : "Скорость");
        if (_stats) RenderStats();
        if (_nextCard.IsVisible) PlaceNextCard();
        // A paused player always brings the overlay back into view.
        if (_s.Paused && !_visible) SetVisible(true);
    }

    /// <summary>
    /// The top strip wears its own clothes: what is playing, on which channel, in
    /// which archive, for how long. A film keeps its logo and its name.
    /// </summary>
    private void RenderTop(PlayRequest r, bool tvish) {
        _chTile.IsVisible = tvish;
        _chip.IsVisible   = tvish;
        if (tvish) {
            var ch = r.Channel;
            _title.Text     = ch?.Name ?? r.Title;
            _title.FontSize = Pk.P(34);
            _title.FontWeight = FontWeight.Bold;
            _title.IsVisible = true; _logo.IsVisible = false;
            var arch = r.IsArchive;
            _chipText.Text       = arch ? "АРХИВ" : "ЭФИР";
            _chipText.Foreground = arch ? Cards.Brush("#F6C453") : Cards.Brush("#FF8497");
            _chipDot.Fill        = arch ? Cards.Brush("#F6C453") : Pk.LiveDot;
            _chip.Background     = arch ? Cards.Brush("#29F6C453") : Cards.Brush("#2EFF5470");
            // The channel number is its 1-based place in the list, so index 4 shows "5". A missing
            // channel, a missing list or an unlisted channel shows "ТВ".
            var number = ch != null && r.ChannelList != null ? r.ChannelList.IndexOf(ch) : -1;
            _chNum.Text = number < 0 ? "ТВ" : (number + 1).ToString(CultureInfo.InvariantCulture);
            var logo = ch?.Logo;
            // A reload starts only when the logo address differs from the last one requested.
            // Until the new image arrives, the number box is shown in its place.
            if (logo != _chLogoFor) {
                _chLogoFor = logo; _chLogo.Source = null; _chNumBox.IsVisible = true;   // без загрузки, не пустой гербик
                if (!string.IsNullOrEmpty(logo)) _ = LoadChLogo(logo);
            }
            _meta.Text = LiveMeta();
            // The timeline is fetched only when the channel has a TvgId, the loaded timeline
            // belongs to another id, and no fetch is already running.
            if (ch != null && ch.TvgId != "" && _tlFor != ch.TvgId && !_tlLoading) _ = LoadTimeline();
        } else {
            _title.Text = r.Title;
            _title.FontSize = Pk.P(40);                 // a film keeps the size it had: names of films are not ours to shrink
            _title.FontWeight = FontWeight.ExtraBold;
            var logo = r.Details?.Logo;
            if (logo != _logoFor) {
                // A new film logo stays hidden until it has loaded; meanwhile the text title is
                // shown.
                _logoFor = logo; _logo.Source = null; _logo.IsVisible = false;
                if (!string.IsNullOrEmpty(logo)) _ = LoadLogo(logo);
            }
            _title.IsVisible = !_logo.IsVisible;
            _meta.Text = MetaText();
        }
        _meta.IsVisible = _meta.Text is { Length: > 0 };
        _titleRow.IsVisible = _title.IsVisible || _chip.IsVisible;
        FitTitle(_titles.Bounds.Width);
    }

    private async System.Threading.Tasks.Task LoadLogo(string url) {
        var bmp = await ImageCache.Get(url, 700);
        // The request may have changed during the await; a mismatching _logoFor drops the image,
        // and a null bitmap keeps the text title.
        if (_logoFor != url || bmp == null) return;
        _logo.Source = bmp; _logo.IsVisible = true; _title.IsVisible = false;
        // With the logo replacing the title, the row stays only if the chip is visible.
        _titleRow.IsVisible = _chip.IsVisible;
    }
    private async System.Threading.Tasks.Task LoadChLogo(string url) {
        var bmp = await ImageCache.Get(url, 160);
        // If the load fails or the channel has changed, the number box stays in place of the logo.
        if (_chLogoFor != url || bmp == null) return;
        _chLogo.Source = bmp; _chNumBox.IsVisible = false;
    }
    /// <summary>The schedule around what is airing now — wide enough for tomorrow — fetched once per channel.</summary>
    private async System.Threading.Tasks.Task LoadTimeline() {
        var id = _s.Request.Channel?.TvgId ?? "";
        if (id == "") return;
        _tlLoading = true;
        // If the channel changes during the fetch, the result is discarded, _tlFor is left
        // unchanged and Render is skipped. The finally clears the flag in every case, so a later
        // render can start a new fetch.
        try { var tl = await _s.Timeline(); if ((_s.Request.Channel?.TvgId ?? "") != id) return; _tl = tl; _tlFor = id; }
        finally { _tlLoading = false; }
        Render();                              // the strip can now say what runs there
        if (_menu == "program") FillMenu();     // and a program menu that is open right now corrects itself
    }
    private (EpgProgram? now, EpgProgram? next) LiveEpg() {
        var ch = _s.Request.Channel;
        if (ch == null) return (null, null);
        // The loaded timeline is used only if it belongs to the current channel and has a
        // programme marked as now. The next programme is the earliest one starting at or after
        // that programme's end.
        if (_tl != null && _tlFor == ch.TvgId) {
            var now = _tl.FirstOrDefault(p => p.IsNow);
            if (now != null)
                return (now, _tl.Where(p => p.Start >= now.Stop).OrderBy(p => p.Start).FirstOrDefault());  // следом на свежем расписании — верно и после полуночи
        }
        // Otherwise the channel's own fields are used while the current time is before their stop.
        // The next programme gets a zero-length slot at that stop, so only its title is
        // meaningful.
        if (ch.NowTitle is { Length: > 0 } && ch.NowStart is { } s && ch.NowStop is { } e && DateTime.UtcNow < e)
            return (new EpgProgram { Title = ch.NowTitle, Start = s, Stop = e },
                    ch.NextTitle is { Length: > 0 } n ? new EpgProgram { Title = n, Start = e, Stop = e } : null);
        return (null, null);
    }
    /// <summary>
    /// What is on under the name of a channel: the archived programme, or the one
    /// airing now with what follows it.
    /// </summary>
    private string LiveMeta() {
        var r = _s.Request;
        if (r.IsArchive) {
            // An archive request without Archive data falls through to the live schedule below.
            if (r.Archive is { } ap) return $"{ap.Title} · {HHmm(ap.Start)} – {HHmm(ap.Stop)}";
        }
        var (now, next) = LiveEpg();
        if (now == null) return r.Subtitle is { Length: > 0 } s ? s : "Прямой эфир";
        // For example, "Новости" with "Погода" after it gives the title, its time span and «далее
        // «Погода»», all joined with " · ".
        var parts = new System.Collections.Generic.List<string> { now.Title, $"{HHmm(now.Start)} – {HHmm(now.Stop)}" };
        if (next != null) parts.Add($"далее «{next.Title}»");
        return string.Join(" · ", parts);
    }
    /// <summary>
    /// What is on under the name: the season and the episode — with the episode's own
    /// title when the catalogue has one — the year, voice and quality for a film, and
    /// the subtitle when nothing else is known.
    /// </summary>
    private string MetaText() {
        var r = _s.Request;
        var parts = new System.Collections.Generic.List<string>();
        // A series needs a positive season and episode: season 2, episode 5 gives "Сезон 2 · Серия
        // 5", followed by the episode title if the catalogue has one.
        if (r.Type == "tv" && r.Season > 0 && r.Episode > 0) {
            parts.Add($"Сезон {r.Season}");
            parts.Add($"Серия {r.Episode}");
            if (EpisodeOf(r.Season, r.Episode)?.Title is { Length: > 0 } et) parts.Add(et);
        } else if (r.Type == "movie") {
            if (r.Details?.Year is { Length: > 0 } y) parts.Add(y);
            else if (r.Subtitle is { Length: 4 } sy && int.TryParse(sy, out _)) parts.Add(sy);
            if (!r.IsTorrent && _s.CurrentVoice is { } v) parts.Add(v.Name);
            if (!r.IsTorrent && QText() is { Length: > 0 } q) parts.Add(q);
        }
        if (r.IsTorrent && r.Subtitle is { Length: > 0 } sub) parts.Add(sub);
        // The subtitle is used as the only part when nothing else was found; for torrents it has
        // already been added above.
        if (parts.Count == 0 && r.Subtitle is { Length: > 0 } s2) parts.Add(s2);
        return string.Join(" · ", parts);
    }
    private Episode? EpisodeOf(int season, int episode) =>
        _s.Request.Details?.Seasons.FirstOrDefault(x => x.Number == season)
            ?.Episodes.FirstOrDefault(e => e.Number == episode);
    /// <summary>
    /// Dolby Vision and HDR belong to the quality line and follow after the quality,
    /// taken from the current voice's data unless the quality already names HDR.
    /// </summary>
    private string QText() {
        // An empty label or "—" gives nothing, and a label that already names HDR is returned as
        // it is. Otherwise DV wins over HDR, so "4K" with Dv gives "4K DV".
        if (QLabel(_s.CurrentQuality) is not { Length: > 0 } q || q == "—") return "";
        if (q.Contains("HDR", StringComparison.OrdinalIgnoreCase)) return q;
        var v = _s.CurrentVoice;
        return q + (v?.Dv == true ? " DV" : v?.Hdr == true ? " HDR" : "");
    }
    private void UpdateClock() {
        // The clock shows local time, while programme times are compared against UTC.
        _clock.Text = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        var ends = "";
        if (_s.Request.IsLive) {
            if (LiveEpg().now is { } cur && cur.Stop > DateTime.UtcNow)
                ends = "осталось " + Mins((int)Math.Max(1, Math.Round((cur.Stop - DateTime.UtcNow).TotalMinutes)));
        } else if (_s.Duration > 0)
            ends = "закончится в " + DateTime.Now.AddSeconds(Math.Max(0, _s.Duration - _s.Position) / Math.Max(0.25, _s.Speed))
                .ToString("HH:mm", CultureInfo.InvariantCulture);
        _ends.Text = ends; _ends.IsVisible = ends != "";
    }
    /// <summary>
    /// 45 gives "45 мин", 120 gives "2 ч" and 90 gives "1 ч 30 мин".
    /// </summary>
    private static string Mins(int m) => m >= 60 ? m % 60 == 0 ? $"{m / 60} ч" : $"{m / 60} ч {m % 60} мин" : $"{m} мин";
    // A Decorator holds one child; the star and the filled star are swapped, not stacked.
    private void RenderFav(TvChannel ch) {
        // The favourite flag is cached per channel id, so IptvFavs is asked only when the channel
        // changes.
        if (_favFor != ch.Id) { _favFor = ch.Id; _favOn = IptvFavs.IsFav(ch.Id); }
        var want = _favOn ? (Control)_favFilled : _fav.Icon;
        // Reassigning only when the wanted child differs avoids replacing the child on every
        // render.
        if (_fav.Child != want) _fav.Child = want;
        ToolTip.SetTip(_fav, _favOn ? "Убрать из избранного" : "В избранное");
    }
    private void ToggleFav() {
        var ch = _s.Request.Channel; if (ch == null) return;
        // Toggle returns the new state, which is stored together with the id so RenderFav does not
        // ask again. Render then redraws the star.
        _favOn = IptvFavs.Toggle(ch); _favFor = ch.Id;
        ShowToast(_favOn ? "Канал в избранном" : "Канал убран из избранного");
        Render();
    }
}
