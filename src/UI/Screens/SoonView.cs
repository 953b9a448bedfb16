/*
 * Shows a calendar of upcoming episodes and premieres: it fetches the items, drops past dates,
 * groups the rest by day and shows one horizontal rail per day. OnShown loads on the first showing
 * and afterwards only when _dirty is set, either by a subscription change notified while attached
 * or by a failed load. _busy keeps a second load out while one is running. DayTitle, DaySub and
 * Line turn dates and item kinds into labels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Brivebex.Core;
using Brivebex.UI.Controls;

namespace Brivebex.UI.Screens;

/// <summary>
/// «Скоро» — календарь: ближайшие серии и премьеры того, на что подписан профиль, и его избранного,
/// по дням (/capi/soon). Карточка открывает тайтл.
/// </summary>
public sealed class SoonView : UserControl, IScreen, ISection
{
    public string Section => "soon";

    readonly StackPanel _days = new() { Margin = new Thickness(0, 0, 0, 40) };
    /// <summary>
    /// Kept as a field so the exact delegate added on attach can be removed on detach.
    /// </summary>
    readonly Action _onSubs;
    bool _loaded, _dirty, _busy;

    public SoonView()
    {
        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = "Скоро", Classes = { "h1" }, Margin = new Thickness(56, 44, 56, 4) });
        root.Children.Add(new TextBlock { Text = "Новые серии и премьеры того, за чем вы следите", Classes = { "muted" },
            Margin = new Thickness(56, 0, 56, 20) });
        root.Children.Add(_days);
        Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // A subscription changed on a title page: the calendar is reread when the page is shown again.
        _onSubs = () => _dirty = true;
        // Subscribed only while attached, so subscription changes made while the view is detached
        // do not set _dirty.
        AttachedToVisualTree += (_, _) => Notify.SubsChanged += _onSubs;
        DetachedFromVisualTree += (_, _) => Notify.SubsChanged -= _onSubs;
    }

    public void OnShown()
    {
        // Example: after a successful load with no changes, a second showing does nothing; after a
        // failure or a subscription change it reloads.
        if (_loaded && !_dirty) return;
        _loaded = true;
        _dirty = false;
        _ = Load();
    }

    async Task Load()
    {
        // A Load requested while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        // The spinner appears only when nothing is shown yet; a reload keeps the old rails until
        // the answer arrives.
        if (_days.Children.Count == 0) _days.Children.Add(Cards.Spinner());
        try
        {
            var items = await Capi.Instance.GetSoon();
            _days.Children.Clear();
            // Grouped by day, earliest first; dates already past are dropped.
            var days = items.Where(i => RuText.DaysFromToday(i.Date) >= 0).GroupBy(i => i.Date[..10]).OrderBy(g => g.Key).ToList();
            // Groups use the first ten characters of the ISO date, so items at different times of
            // one day share a rail, and ordinal order of these keys is chronological.
            foreach (var day in days)
            {
                var header = Tv.RowHeader(DayTitle(day.Key), DaySub(day.Key));
                // Backdrop is preferred over poster for the 300×168 card; a click opens the
                // title's details.
                var cards = day.Select(i => Cards.Landscape(i.Backdrop ?? i.Poster, i.Title, Line(i), 0,
                    () => Nav.Push(new DetailsView(i.Type, i.TmdbId)), 300, 168));
                _days.Children.Add(Tv.Rail(header, cards, 168).Root);
            }
            // Also reached when every item was in the past and got filtered out.
            if (days.Count == 0)
                _days.Children.Add(Hint("Пока ничего не ожидается. Включите колокольчик «Уведомить о выходе» в карточке сериала или фильма — новые серии и премьеры появятся здесь."));
        }
        catch (HttpError e) when (e.Status == 404)
        {
            // A missing endpoint leaves _dirty false, so unlike other failures it is not retried
            // on the next showing.
            Diag.Log("soon", "сервер без /capi/soon (404)");
            _days.Children.Clear();
            _days.Children.Add(Hint("Календарь пока недоступен на этом сервере"));
        }
        catch (Exception e)
        {
            Diag.Log("soon", e.Message);
            _days.Children.Clear();
            _days.Children.Add(Hint("Не удалось загрузить календарь: " + e.Message));
            // The next showing tries again.
            _dirty = true;
        }
        finally { _busy = false; }
    }

    static TextBlock Hint(string text) => new()
    {
        Text = text, Classes = { "muted" }, FontSize = 16, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        MaxWidth = 760, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Thickness(56, 8, 56, 0),
    };

    /// <summary>«Сегодня», «Завтра», иначе «Вт, 14 июля».</summary>
    static string DayTitle(string iso) => RuText.DaysFromToday(iso) switch
    {
        0 => "Сегодня",
        1 => "Завтра",
        _ => RuText.TodayLabel(iso),
    };

    /// <summary>
    /// Today and tomorrow show the full date label as the subtitle; later days show a count, with
    /// the word form picked by RuText.Plural. Past days never reach here, having been filtered out
    /// in Load.
    /// </summary>
    static string DaySub(string iso) => RuText.DaysFromToday(iso) switch
    {
        0 or 1 => RuText.TodayLabel(iso),
        int n => $"через {n} {RuText.Plural(n, "день", "дня", "дней")}",
        _ => "",
    };

    /// <summary>«S2 E5 · Название», «3 сезон», «Премьера фильма».</summary>
    static string Line(Capi.SoonItem i) => i.Kind switch
    {
        "release" => i.Type == "tv" ? "Премьера сериала" : "Премьера фильма",
        "season" => $"{i.Season} сезон · премьера",
        _ when i.Season > 0 => $"S{i.Season} E{i.Episode}" + (string.IsNullOrEmpty(i.EpisodeTitle) ? "" : " · " + i.EpisodeTitle),
        _ => "Новая серия",
    };
}
