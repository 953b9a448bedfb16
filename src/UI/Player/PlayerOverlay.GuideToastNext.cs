/*
 * Builds the overlay's menu rows for the channel list and the programme guide, formats short
 * labels for voice, quality, subtitles, speed and time, and drives two transient surfaces: the
 * toast and the "next" card. Rows go into both _menuList for display and _menuRows, which
 * CenterRow uses to check that a row still belongs to the open menu. ShowToast picks an icon and
 * colour through ToastKind and schedules its own hiding, cancelling the previous schedule.
 * OfferNext sets _nextKind and the countdown, fills the card and starts _nextTimer, whose NextTick
 * either counts down to NextGo or closes the player after a minute. DevIcons lays out every icon,
 * snapshots it and removes it.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Brivebex.Core;
using Brivebex.UI;
using Brivebex.UI.Controls;
using static Brivebex.Player.Mpv;
using QRCoder;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AvGeom = Avalonia.Media.Geometry;
using Debug = System.Diagnostics.Debug;

namespace Brivebex.UI.Player;

public sealed partial class PlayerOverlay : Window
{
    // MARK:  Menu content

    PlButton ChannelRow(int num, string name, bool sel, Action act)
    {
        // The row is registered in both _menuList and _menuRows, and its Click runs the caller's
        // action unchanged; a selected channel also gets a check icon in the third column and Tag
        // "sel".
        var row = new PlButton { Height = Pk.P(64), CornerRadius = new(Pk.P(18)), Padding = new(Pk.P(20), 0), Base = Brushes.Transparent, HotScale = 1.03, HotShadow = Pk.RowHotShadow, Margin = RowGap };
        var g = new Grid { ColumnDefinitions = new("Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        // The number column is right-aligned with a minimum width, so one-, two- and three-digit
        // channel numbers line up against the names.
        var n = Pk.T(17, FontWeight.Bold, 0.5, true);
        n.Text = num.ToString(CultureInfo.InvariantCulture);
        n.MinWidth = Pk.P(40);
        n.TextAlignment = TextAlignment.Right;
        n.Margin = new(0, 0, Pk.P(16), 0);
        var t = Pk.T(21, sel ? FontWeight.Bold : FontWeight.SemiBold, 1);
        t.Text = name;
        Grid.SetColumn(t, 1);
        g.Children.Add(n); g.Children.Add(t);
        if (sel)
        {
            var ck = Pk.Icon("check", 24);
            ck.Margin = new(Pk.P(12), 0, 0, 0);
            Grid.SetColumn(ck, 2);
            g.Children.Add(ck);
            row.Tag = "sel";
        }
        row.Child = g;
        row.Click += act;
        _menuList.Children.Add(row);
        _menuRows.Add(row);
        return row;
    }

    void FillProgram()
    {
        var req = _s.Request;
        var ch = req.Channel;
        Head("Программа", ch is { CatchupDays: > 0 } c ? $"архив {c.CatchupDays} дн." : "без архива");
        // The cached timeline counts only if it was loaded for this channel's TvgId; otherwise a
        // loader is shown, a load starts unless one is already running, and the method returns
        // without building programme rows.
        if (_tl == null || _tlFor != ch?.TvgId)
        {
            var wait = Pk.T(21, FontWeight.SemiBold, 0.62);
            wait.Text = "Загружаем программу…";
            _menuList.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = Pk.P(16),
                Margin = new(Pk.P(20), Pk.P(12)),
                Children =
                {
                    new LoaderWheel { Width = Pk.P(36), Height = Pk.P(36), Disc = Cards.Brush("#1AFFFFFF") },
                    wait,
                },
            });
            if (!_tlLoading) LoadTimeline();
            return;
        }
        // An empty timeline yields a single placeholder row with a no-op action.
        if (_tl.Count == 0) { Row("Программы нет", null, false, null, false, () => { }, false); return; }

        PlButton? curRow = null;
        foreach (var p in _tl)
        {
            // "past" means the entry is still inside this channel's archive window, not merely
            // that it has ended.
            var past = ch != null && p.ArchiveAvailable(ch);
            // Outside archive playback req.Archive is null, so the comparison is false and no
            // entry counts as playing.
            var playing = req.Archive?.StartSec == p.StartSec;
            var sel = playing || (req.IsLive && p.IsNow);
            // The precedence is playing, then on air, then recording, then ended; an ended
            // programme outside the archive window gets "прошло" and a disabled row.
            var meta = playing ? "играет" : p.IsNow ? "в эфире" : past ? "запись" : p.IsPast ? "прошло" : "";
            var row = new PlButton
            {
                Height = Pk.P(64), CornerRadius = new(Pk.P(18)), Padding = new(Pk.P(20), 0),
                Base = p.IsNow ? Cards.Brush("#12FFFFFF") : Brushes.Transparent, HotScale = 1.03, HotShadow = Pk.RowHotShadow,
                IsEnabled = past || p.IsNow,
                Margin = RowGap,
            };
            var g = new Grid { ColumnDefinitions = new("Auto,Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
            var dot = new Panel { Width = Pk.P(24), Margin = new(0, 0, Pk.P(12), 0) };
            if (sel) dot.Children.Add(Pk.Icon("check", 24));
            var t = Pk.T(19, FontWeight.SemiBold, p.IsNow ? 1.0 : 0.62, true);
            t.Text = HHmm(p.Start);
            t.MinWidth = Pk.P(70);
            t.Margin = new(0, 0, Pk.P(12), 0);
            var n = Pk.T(21, sel ? FontWeight.Bold : FontWeight.SemiBold, 1);
            n.Text = p.Title;
            Grid.SetColumn(t, 1); Grid.SetColumn(n, 2);
            g.Children.Add(dot); g.Children.Add(t); g.Children.Add(n);
            if (meta != "")
            {
                var mt = Pk.T(17, FontWeight.Medium, 0.55);
                mt.Text = meta;
                mt.Margin = new(Pk.P(14), 0, 0, 0);
                Grid.SetColumn(mt, 3);
                g.Children.Add(mt);
            }
            row.Child = g;
            if (sel) row.Tag = "sel";
            var prog = p;
            row.Click += () =>
            {
                CloseMenu(true);
                // Clicking the current programme returns to live only when something else is
                // playing; clicking it while already live just closes the menu. Any other entry
                // starts archive playback from its start.
                if (prog.IsNow)
                {
                    if (!_s.Request.IsLive) { Busy("Возвращаемся в эфир"); _s.BackToLive(); }
                }
                else { Busy("Загружаем запись"); _s.PlayArchive(prog); }
            };
            _menuList.Children.Add(row);
            _menuRows.Add(row);
            if (p.IsNow) curRow = row;
        }
        // The menu opens scrolled to the programme on air, if there is one.
        if (curRow != null) CenterRow(curRow);
    }

    void CenterRow(PlButton row)
    {
        // Posting at Background priority lets layout run first, so TranslatePoint and Bounds hold
        // real values; the _menuRows check drops the call if the menu was rebuilt meanwhile.
        Dispatcher.UIThread.Post(() =>
        {
            if (_menuScroll is null || _menuList is null || !_menuRows.Contains(row)) return;
            var y = row.TranslatePoint(new(0, 0), _menuList)?.Y ?? 0;
            // The row is centred and the offset clamped at 0: with y 500, viewport 400 and row 64,
            // the offset is 500 - 168 = 332.
            _menuScroll.Offset = new(0, Math.Max(0, y - (_menuScroll.Viewport.Height - row.Bounds.Height) / 2));
        }, DispatcherPriority.Background);
    }

    static string VoiceMeta(VoiceOption v)
    {
        // Takes the highest-ranked quality key; with no keys the empty string reaches QLabel and
        // shows as "—".
        var q = v.ByQuality.Keys.OrderByDescending(VoiceOption.QualityRank).FirstOrDefault() ?? "";
        var phys = v.Dv ? "DV" : v.Hdr ? "HDR" : "";
        // Empty parts are dropped so no stray separators appear: "2160p" with HDR over torrent
        // gives "4K HDR · торрент".
        var tags = string.Join(" ", new[] { QLabel(q), phys }.Where(x => x != ""));
        return string.Join(" · ", new[] { tags, v.Torrent ? "торрент" : "" }.Where(x => x != ""));
    }

    static string QMeta(string q)
    {
        // Only leading digits are parsed: "1080p" gives 1080 and "Full HD", while "auto" has no
        // digits, falls to 0 and gives "".
        var h = int.TryParse(new string(q.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0;
        return h >= 2160 ? "4K" : h >= 1440 ? "2K" : h >= 1080 ? "Full HD" : h >= 720 ? "HD" : "";
    }

    /// <summary>
    /// Only a leading "2160" or "2160p" followed by whitespace or the end is replaced, so "2160p
    /// HDR" becomes "4K HDR" but "2160p60" stays as is.
    /// </summary>
    static string QLabel(string q) => q switch
    {
        "" => "—", "auto" => "Авто",
        _ => Regex.Replace(q, @"^2160p?(?=\s|$)", "4K", RegexOptions.IgnoreCase),
    };

    static (string, string?) SplitLabel(string label)
    {
        // Three spaces separate the main label from its secondary part; without them the second
        // value is null.
        var i = label.IndexOf("   ", StringComparison.Ordinal);
        return i >= 0 ? (label[..i], label[(i + 3)..]) : (label, null);
    }

    string SubsLabel()
    {
        var t = _s.Tracks.FirstOrDefault(x => x.Type == "sub" && x.Selected);
        return t is null ? "Выкл" : Short(_s.TrackLabel(t));
    }

    /// <summary>
    /// Keeps the main part up to the first " · ", so the subtitle button shows only the leading
    /// piece of the track label.
    /// </summary>
    static string Short(string label) => SplitLabel(label).Item1.Split(" · ")[0];

    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 1 gives "1×", 1.25 gives "1.25×", 1.333
    /// gives "1.33×".
    /// </summary>
    static string SpeedLabel(double x) => x.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    /// <summary>
    /// Programme times are held in UTC and shown in local time.
    /// </summary>
    static string HHmm(DateTime utc) => utc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
    // MARK:  Контрол

    void Busy(string text)
    {
        // Records the wait text with its start time and clears _busySaw before re-rendering.
        _busy = text;
        _busyAt = DateTime.UtcNow;
        _busySaw = false;
        Render();
    }

    void Zap(int delta)
    {
        var req = _s.Request;
        // Zapping needs live or archive playback and at least two channels; otherwise the call
        // does nothing and no busy text appears.
        if (!req.IsLive && !req.IsArchive || (req.ChannelList?.Count ?? 0) < 2) return;
        Busy("Переключаем канал"); _s.Zap(delta);
    }

    void PlayNextNow()
    {
        var req = _s.Request;
        // The busy text appears only when a next item exists, but the play call is made either
        // way.
        if (req.IsTorrent)
        {
            if (_s.HasNextTorrentFile) Busy("Загружаем серию");
            _s.PlayNextTorrentFile();
        }
        else if (!req.IsLive)
        {
            if (_s.CanPlayNext) Busy("Загружаем серию");
            _s.PlayNextEpisode();
        }
    }
    // MARK:  Тост

    void ShowToast(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var (wheel, icon, brush) = ToastKind(text);
        // A warning-coloured toast clears any pending busy text, so the error replaces the wait
        // status.
        if (brush != null) _busy = "";
        _toastText.Text = text;
        _toastWheel.IsVisible = wheel;
        _toastIcon.IsVisible = !wheel;
        _toastIcon.Kind = icon;
        _toastIcon.SetValue(TextElement.ForegroundProperty, brush ?? Pk.White);
        _toastBox.IsVisible = true;
        PlaceToast();
        // Cancelling the previous token stops an earlier toast's delay from hiding this newer one.
        _toastCts?.Cancel();
        var cts = _toastCts = new System.Threading.CancellationTokenSource();
        // Texts over 45 characters stay 4.5 s, others 2.5 s; the continuation runs off the UI
        // thread, so the hiding is posted to the dispatcher.
        Task.Delay(text.Length > 45 ? 4500 : 2500, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) Dispatcher.UIThread.Post(() => { _toastBox.IsVisible = false; _toastWheel.IsVisible = false; });
        });
        Render();
    }

    // состояния (крутилка ждёт ответ), предупреждения, иначе по теме
    (bool, string, IBrush?) ToastKind(string t)
    {
        bool Has(string s) => t.Contains(s, StringComparison.OrdinalIgnoreCase);
        // The order of checks matters: waiting phrases are tested first, so a text ending in an
        // ellipsis gets the spinner even when it also contains a warning word.
        if (t.EndsWith('…') || t.EndsWith("...") || Has("— пробую") || Has("снижаю качество")) return (true, "check", null);
        if (Has("недоступ") || Has("не найдены") || Has("не отдаёт") || Has("Ошибка") || Has("не ответил"))
            return (false, "info", Cards.Brush("#F6C453"));
        if (Has("нет «")) return (false, "voice", Cards.Brush("#F6C453"));
        if (t.StartsWith("Качество")) return (false, "quality", null);
        if (t.StartsWith("Озвучка")) return (false, "voice", null);
        if (t.StartsWith("Дорожка")) return (false, "voice", null);
        if (t.StartsWith("Аудио")) return (false, "sound", null);
        if (t.StartsWith("Субтитры")) return (false, "subs", null);
        if (t.StartsWith("Следующ")) return (false, "next", null);
        if (t.StartsWith("Пропущено")) return (false, "skip", null);
        if (t.StartsWith("Запись")) return (false, "restart", null);
        if (Has("избранн")) return (false, "fav", null);
        // Texts matching no rule get the channel icon during live or archive playback and the info
        // icon otherwise.
        return _s.Request.IsLive || _s.Request.IsArchive ? (false, "channels", null) : (false, "info", null);
    }

    /// <summary>
    /// The toast sits lower while the controls are visible, clear of the top bar.
    /// </summary>
    void PlaceToast() => _toastBox.Margin = new(Pk.P(96), _visible ? Pk.P(180) : Pk.P(64), Pk.P(96), 0);

    // MARK:  Карточка «Следующее»

    void OfferNext(string kind)
    {
        var label = _s.NextLabel;
        if (label == "") return;
        CloseMenu(false);
        // After three or more automatic advances any kind except "off" turns into "still", the
        // "are you still watching" card.
        _nextKind = kind != "off" && _s.AutoAdvances >= 3 ? "still" : kind;
        // credits counts down 10 ticks and end 5; other kinds have no countdown, and their ring
        // fraction stays 0.
        _nextLeft = _nextTotal = _nextKind switch { "credits" => 10, "end" => 5, _ => 0 };
        _nextShownAt = DateTime.UtcNow;
        _nextGoText.Text = _nextKind == "still" ? "Продолжить" : "Смотреть";
        _nextAltText.Text = _nextKind switch { "credits" => "Досмотреть титры", "end" => "Отмена", _ => "Выйти" };
        FillNextCard(label);
        _nextCard.IsVisible = true;
        PlaceNextCard();
        // Stop before Start restarts the interval, so the first tick comes a full period after the
        // card appears.
        _nextTimer.Stop();
        _nextTimer.Start();
        // Focus is posted at Loaded priority so the button is shown before it takes focus.
        Dispatcher.UIThread.Post(() => _nextGo.Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);
        UpdateDefault();
        Render();
        Poke();
    }

    void FillNextCard(string label)
    {
        var r = _s.Request;
        string title, caps = "";
        string? still = null;
        // Labels like "S2:E5" become season 2, episode 5; the title adds the episode name unless
        // it is empty or just repeats "Серия 5".
        if (Regex.Match(label, @"^S(\d+):E(\d+)$") is { Success: true } m)
        {
            int s = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), e = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            var ep = EpisodeOf(s, e);
            var name = ep?.Title;
            title = name is { Length: > 0 } && name != $"Серия {e}" ? $"Серия {e} · {name}" : $"Серия {e}";
            // Numeric runtime in minutes wins; otherwise the episode's Runtime text, and nothing
            // when the episode is unknown.
            var runtime = ep == null ? "" : ep.RuntimeMin > 0 ? $"{ep.RuntimeMin} мин" : ep.Runtime ?? "";
            caps = string.Join(" · ", new[] { $"Сезон {s}", runtime }.Where(x => x != ""));
            still = ep?.Still;
        }
        else
        {
            title = label;
            caps = r.IsTorrent ? "Следующий файл" : "";
        }
        var poster = _nextKind is "credits" or "end";
        if (_nextKind == "still") { _nextCaps.Text = "ПАУЗА"; _nextTitle.Text = "Вы ещё смотрите?"; _nextSub.Text = "Далее: " + title; }
        else { _nextCaps.Text = "ДАЛЕЕ"; _nextTitle.Text = title; _nextSub.Text = caps; }
        _nextSub.IsVisible = _nextSub.Text != "";
        // The frame stays hidden until a new still arrives, and _stillFor records which URL
        // LoadStill may still apply.
        _nextFrame.IsVisible = false;
        _nextStill.Source = null;
        _stillFor = still;
        if (!string.IsNullOrEmpty(still)) _ = LoadStill(still);
        _nextRingBig.IsVisible = poster;
        _nextRingSm.IsVisible = poster;
        UpdateRing();
    }

    async Task LoadStill(string url)
    {
        var img = await ImageCache.Get(url, 760);
        if (_stillFor != url || img is null || !_nextCard.IsVisible) return; // уже сменили серию / вынесли
        _nextStill.Source = img;
        _nextFrame.IsVisible = true;
        UpdateRing();
        PlaceNextCard();
    }

    void UpdateRing()
    {
        var poster = _nextKind is "credits" or "end";
        var hasFrame = _nextFrame.IsVisible;
        // The big ring overlays the still frame and the small one stands in without it; both
        // appear only for credits and end.
        _nextRingBig.IsVisible = poster && hasFrame;
        _nextRingSm.IsVisible = poster && !hasFrame;
        // With 7 of 10 left the fraction is 0.7; a zero total gives 0 and avoids division by zero.
        var f = _nextTotal > 0 ? (double)_nextLeft / _nextTotal : 0;
        _ringBig.Frac = _ringSm.Frac = f;
        _ringBigNum.Text = _ringSmNum.Text = _nextLeft.ToString(CultureInfo.InvariantCulture);
    }

    // Над кнопками, если они видны
    void PlaceNextCard()
    {
        // The card keeps at least P(96) from the bottom, or rises above the visible control panel:
        // root 1000 high with the panel at 820 gives 180 + P(18).
        double bottom = Pk.P(96);
        if (_visible && _panel.IsEffectivelyVisible && _root.Bounds.Height > 0
            && _panel.TranslatePoint(new(0, 0), _root) is { } p)
            bottom = Math.Max(bottom, _root.Bounds.Height - p.Y + Pk.P(18));
        _nextCard.Margin = new(0, 0, Pk.P(96), bottom);
    }

    void NextTick()
    {
        // The timer stops itself once the card has been hidden by any path.
        if (!_nextCard.IsVisible) { _nextTimer.Stop(); return; }
        if (_nextKind is "off" or "still")
        {
            // off and still have no countdown; after 60 seconds unanswered the card hides and the
            // player closes.
            if ((DateTime.UtcNow - _nextShownAt).TotalSeconds >= 60) { HideNext(); _s.Close(); }
            return;
        }
        // The count is decremented before the check, so end, starting at 5, plays on the fifth
        // tick.
        if (--_nextLeft <= 0) { NextGo(auto: true); return; }
        UpdateRing();
    }

    void NextGo(bool auto)
    {
        HideNext();
        Busy("Загружаем серию");
        _s.PlayNext(auto);
    }

    void NextAlt()
    {
        // The kind is read first because HideNext resets _nextKind to "".
        var kind = _nextKind;
        HideNext();
        // For credits the alternative keeps the current video running; every other kind closes the
        // player.
        if (kind != "credits") _s.Close();
    }

    void HideNext()
    {
        _nextTimer.Stop();
        _nextCard.IsVisible = false;
        _nextKind = "";
        UpdateDefault();
        Render();
    }

    // m:ss до часа, h:mm:ss после
    static string Fmt(double s)
    {
        // NaN and negative times show as 0:00; 125 gives "2:05" and 3725 gives "1:02:05".
        if (double.IsNaN(s) || s < 0) s = 0;
        var t = TimeSpan.FromSeconds(s);
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    }
    // MARK:  Разработка: проверка раскладки

    // Снимок всех иконок
    void DevIcons()
    {
        // A one-shot 600 ms timer leaves time for the panel to render before Snap captures it and
        // the panel is removed.
        var flex = new WrapPanel { Width = Pk.P(1200) };
        string[] order = ["play", "pause", "back10", "fwd10", "prev", "next", "restart", "skip",
            "voice", "subs", "quality", "speed", "episodes", "more", "sound", "aspect", "timer",
            "ambi", "party", "stats", "flag", "info", "channels", "guide", "fav", "back", "close",
            "volume", "mute", "full", "pip", "check", "chevr", "settings", "source"];
        foreach (var k in order)
        {
            var b = PlButton.Circle(k, 64, 32, k);
            b.Margin = new(Pk.P(8));
            flex.Children.Add(b);
        }
        flex.Children.Add(new PlButton
        {
            Width = Pk.P(64), Height = Pk.P(64), CornerRadius = new(Pk.P(32)), White = true, Margin = new(Pk.P(8)),
            Child = new FavFilled(Pk.P(32)),
        });
        var box = new Border
        {
            Background = Pk.MenuBg, CornerRadius = new(Pk.P(30)), Padding = new(Pk.P(20)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = flex,
        };
        _root.Children.Add(box);
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        t.Tick += (_, _) => { t.Stop(); Snap("icons"); _root.Children.Remove(box); };
        t.Start();
    }

}
