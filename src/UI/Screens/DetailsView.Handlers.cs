/*
 * Click and lifecycle handlers for the details screen. While the view is attached, it listens for
 * the player closing and for subscription changes. Play actions build a PlayRequest from the
 * loaded details `_d`, the chosen voice and the quality, then open the player. Favourite,
 * bookmark, seen and subscribe toggles call the server first and only then flip local state and
 * refresh the action buttons. Static helpers build the cast cards and the voice badges.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;
using System.Text.Json;

namespace Brivebex.UI.Screens;

/// <summary>Карточка title (фильм/сериал) — так же как в Android: хеадер с фоном+постером+
/// расширенной панелью, сезоны и список серий, рейтинги, жанры/страны (чипы), мета-строка,
/// рекомендации и кнопки действий.</summary>
public sealed partial class DetailsView : UserControl, IScreen, IFullBleed
{
    // Закрыли плеер — перечитать историю чуть позже, когда журнал успеет записаться.
    private void RefreshHistoryDelayed() =>
        Task.Delay(1500).ContinueWith(_ => Dispatcher.UIThread.Post(() => { _ = RefreshHistory(); }));

    // Тикер сохранил позицию — перестроить hero.
    private void RebuildHeroOnUi() => Dispatcher.UIThread.Post(() =>
    {
        // The post can run before details are loaded; without `_d` there is nothing to rebuild the
        // hero from.
        if (_d != null) RebuildHero();
    });

    /// <summary>
    /// Paired with OnDetached: every handler added here must be removed there, or a detached screen
    /// keeps reacting to player and subscription events. With no main window, the player event is
    /// skipped.
    /// </summary>
    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (MainWindow.Instance is { } w) w.PlayerClosed += _onPlayerClosed;
        Notify.SubsChanged += _onSubs;
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (MainWindow.Instance is { } w) w.PlayerClosed -= _onPlayerClosed;
        Notify.SubsChanged -= _onSubs;
    }

    private Task<TitleMarks> LoadMarks() => Capi.Instance.Marks(_id, _type);

    private bool IsThisTitle(HistoryItem h) => h.TmdbId == _id && h.Type == _type;

    /// <summary>
    /// Scrolls to 80% of the hero's current height, so a hero 500 px tall gives an offset of 400
    /// and leaves a strip of it visible.
    /// </summary>
    private void ScrollPastHero() => _sv.Offset = new Vector(0, _heroSlot.Bounds.Height * 0.8);

    private bool IsSameTitle(HistoryItem h) => h.TmdbId == _id && h.Type == _type;

    private void ClearSheetBody() => _sheetBody = null;

    private void OpenPlayer(AggregatedStreams streams, int season, int episode, double? startAt)
    {
        // Expects both details and a voice to be loaded; the null-forgiving operators only silence
        // the compiler.
        var d = _d!; var voice = _voice!; var q = CurQuality();
        // одна копия озвучки — одна ссылка: закреплённая за тайтлом (PinnedUrl), иначе первая копия в этом качестве (First)
        var url = VoiceCopies.PinnedUrl(voice, q, SourcePins.Get(SourcePins.Title(d.Type, d.Id), voice.Id)) is { Length: > 0 } pinned
            ? pinned
            : VoiceCopies.First(voice, q) ?? voice.ByQuality[q];
        var req = new PlayRequest
        {
            Url = url, Title = d.Title,
            Subtitle = d.IsTv ? $"Сезон {season}, серия {episode}" : d.Year,
            TmdbId = d.Id, Type = d.Type, Poster = d.Poster, Backdrop = d.Backdrop,
            Season = season, Episode = episode, StartSeconds = startAt ?? 0, Streams = streams,
            VoiceId = voice.Id, Quality = q, Details = d,
            // «Озвучки X здесь нет — играет Y»: иначе подменённая озвучка в плеере выглядит как забытый выбор; без расхождения молчим.
            Notice = _voiceMissed.Count == 0 ? null : $"{(_voiceMissed.Count == 1 ? "Ранее выбранной озвучки" : "Озвучек")} {MissedNames()} здесь нет — играет «{voice.Name}»"
        };
        // потолок качества ссылок — той же заметкой, а не в заголовке, и только если он опустил автовыбор (LinkCap.Note)
        if (!voice.ByQuality.ContainsKey(_quality) && LinkCap.Note(streams, PlayerSession.PickQuality(voice, 0), q) is { Length: > 0 } cn)
            req.Notice = req.Notice == null ? cn : req.Notice + ". " + cn;
        MainWindow.Instance?.ShowToast("", 1);
        PlayerView.Open(req);
    }

    // Карточка актёра: круглое фото (или инициалы), имя и роль; клик — страница персоны.
    private static Control CastCard(CastMember c)
    {
        var photo = new AsyncImage { Url = c.Photo, Stretch = Stretch.UniformToFill, DecodeWidth = 300 };
        var face = new Grid();
        // Without a photo URL, the name's initials are centred in place of the image.
        face.Children.Add(c.Photo != null
            ? photo
            : (Control)new TextBlock
            {
                Text = Initials(c.Name), FontSize = 30, FontWeight = FontWeight.Bold, Foreground = Tv.Muted,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
        // Added after the face, so the ring draws on top of the photo or initials.
        face.Children.Add(Tv.Ring(56));
        // 112 px with a 56 px corner radius makes a full circle, and ClipToBounds crops the square
        // image to it.
        var circle = new Border
        {
            Width = 112, Height = 112, CornerRadius = new CornerRadius(56), ClipToBounds = true,
            Background = Tv.Glass10, Child = face
        };
        var col = new StackPanel { Width = 130, Spacing = 3, Children = { circle } };
        circle.HorizontalAlignment = HorizontalAlignment.Center;
        var name = Tv.T(c.Name, 14.5, FontWeight.SemiBold, Tv.White, 0, 2, double.NaN);
        name.TextAlignment = TextAlignment.Center;
        name.Margin = new Thickness(0, 8, 0, 0);
        col.Children.Add(name);
        if (!string.IsNullOrEmpty(c.Role))
        {
            var role = Tv.T(c.Role, 13, FontWeight.Normal, Tv.Muted, 0, 2, double.NaN);
            role.TextAlignment = TextAlignment.Center;
            col.Children.Add(role);
        }
        var btn = new Button
        {
            Classes = { "cardbtn", "person" },
            Content = col, Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Top
        };
        // The lambda captures this card's CastMember, so each card opens its own person page.
        btn.Click += (_, _) => Nav.Push(new PersonView(c));
        return btn;
    }

    // Бейдж озвучки: янтарный — особая пометка, hit — совпадение с выбранным.
    private static void AddTag(WrapPanel tags, bool sel, IBrush tagBg, IBrush tagFg, string t, bool amber = false, bool hit = false)
    {
        // Colour precedence is amber, then hit, then the passed defaults; `sel` swaps shades. For
        // example, a hit on a selected card gives an Ink background with White text, and a hit on
        // an unselected card is the reverse.
        tags.Children.Add(new Border
        {
            Background = amber ? Cards.Brush(sel ? "#33F6C453" : "#29F6C453") : hit ? (sel ? Tv.Ink : Tv.White) : tagBg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3),
            Margin = new Thickness(0, 0, 6, 5),
            Child = Tv.T(t, 12.5, FontWeight.SemiBold,
                amber ? (sel ? Cards.Brush("#8A6200") : Tv.Gold) : hit ? (sel ? Tv.White : Tv.Ink) : tagFg,
                0, 1, double.NaN)
        });
    }

    private void OnFindSources(object? sender, RoutedEventArgs e) => PreResolve(true);

    private void OnPlayWhenReady(object? sender, RoutedEventArgs e)
    {
        _playWhenReady = true;
        MainWindow.Instance?.ShowToast("Запустим, как только найдём источники", 3000);
    }

    /// <summary>
    /// Films pass 0 for season and episode; series use the current season and selected episode.
    /// Start position is 0 in both cases.
    /// </summary>
    private void OnPlayClick(object? sender, RoutedEventArgs e) =>
        Play(IsTv ? _season : 0, IsTv ? _selEp : 0, 0);

    private void PlayNextEpisode((int Season, int Episode) next) => PlayEpisode(next.Season, next.Episode, true);

    private static void PlayTrailer(MediaDetails d) => Trailer.Play(d.TrailerKey, d.Title, d.Backdrop ?? d.Poster);

    private static void OpenTorrents(MediaDetails d) => Nav.Push(new TorrentsView(d, null, null));

    /// <summary>
    /// async void has no caller to see errors, so every failure is caught here and shown as a
    /// toast. `_fav` stays unchanged when the call throws.
    /// </summary>
    private async void OnFavoriteClick(MediaDetails d)
    {
        try
        {
            await Capi.Instance.ToggleFavorite(d);
            _fav = !_fav;
            UpdateActions();
        }
        catch (Exception ex)
        {
            MainWindow.Instance?.ShowToast("Не удалось: " + ex.Message, 3000);
        }
    }

    private async void OnBookmarkClick(MediaDetails d)
    {
        try
        {
            // Same pattern as favourites: `_bm` flips only after the toggle succeeds.
            await Capi.Instance.ToggleBookmark(d);
            _bm = !_bm;
            UpdateActions();
        }
        catch (Exception ex)
        {
            MainWindow.Instance?.ShowToast("Не удалось: " + ex.Message, 3000);
        }
    }

    /// <summary>Подписка на выход новых серий или релиза; loud — с подтверждением тостом.</summary>
    private async Task ToggleSubscribe(bool loud)
    {
        // One toggle at a time: a second press while the server answers is ignored.
        if (_subBusy) return;
        // Reset in finally, so a failed request does not leave the button blocked.
        _subBusy = true;
        try
        {
            var on = await Notify.ToggleSubscription(_id, _type);
            // The button path passes loud = false, so a click toggles silently; only loud callers
            // get the confirmation.
            if (loud) MainWindow.Instance?.ShowToast(on ? "Напомним, как только выйдет" : "Напоминание выключено", 3000);
        }
        catch (Exception ex) { MainWindow.Instance?.ShowToast("Не удалось: " + ex.Message, 3000); }
        finally { _subBusy = false; }
    }

    /// <summary>Фильм просмотрен / не просмотрен: досмотренная запись в истории или её удаление.</summary>
    private async void ToggleSeen()
    {
        // Takes a local copy so the awaits below work on the same details even if `_d` changes
        // meanwhile.
        var d = _d;
        if (d == null) return;
        try
        {
            // Marking seen stores a history entry with the runtime converted to seconds; for
            // example, RuntimeMin 120 gives 7200.
            if (_seen) await Capi.Instance.DeleteHistory(d.Id, d.Type);
            else await Capi.Instance.PutHistory(d.Id, d.Type, d.Title, d.Poster, 1, d.RuntimeMin * 60, 0, 0, null, 0, null, null);
            // As with favourites, the flag flips only after the server call succeeds.
            _seen = !_seen;
            UpdateActions();
        }
        catch (Exception ex) { MainWindow.Instance?.ShowToast("Не удалось: " + ex.Message, 3000); }
    }

    /// <summary>
    /// Discarding the task is fine here because ToggleSubscribe catches its own exceptions.
    /// </summary>
    private void OnSubscribeClick(object? sender, RoutedEventArgs e) => _ = ToggleSubscribe(false);

    private void OnSeenClick(object? sender, RoutedEventArgs e) => ToggleSeen();
}
