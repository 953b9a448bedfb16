using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Brivebex.Core;
using Brivebex.UI.Controls;

namespace Brivebex.UI.Screens;

/// <summary>
/// Уведомления колокольчика: новые серии и релизы. Открытый список считается прочитанным — бейдж гаснет;
/// непрочитанные до этого отмечены точкой. Нажатие открывает тайтл.
/// </summary>
public sealed class NotificationsView : UserControl, IScreen, ISection
{
    public string Section => "notifications";

    readonly StackPanel _list = new() { Spacing = 8, Margin = new Thickness(56, 0, 56, 40) };
    bool _busy;

    public NotificationsView()
    {
        var root = new StackPanel();
        root.Children.Add(new TextBlock { Text = "Уведомления", Classes = { "h1" }, Margin = new Thickness(56, 44, 56, 20) });
        root.Children.Add(_list);
        Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // What is already known is drawn at once; Load brings the fresh list.
        if (Notify.Items.Count > 0) Render();
        else _list.Children.Add(Cards.Spinner());
    }

    /// <summary>Every showing rereads the list, so returning from a title page shows what came meanwhile.</summary>
    public void OnShown() => _ = Load();

    async Task Load()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await Notify.Load();
            Render();
            // Drawn with the unread marks first, then everything counts as read and the bell goes out.
            if (Notify.Unread > 0 || Notify.Items.Any(i => !i.Read)) await Notify.MarkRead();
        }
        finally { _busy = false; }
    }

    void Render()
    {
        _list.Children.Clear();
        foreach (var it in Notify.Items.OrderByDescending(i => i.Date)) _list.Children.Add(Row(it));
        if (_list.Children.Count == 0)
            _list.Children.Add(new TextBlock
            {
                Text = "Уведомлений пока нет. Включите колокольчик «Уведомить о выходе» в карточке сериала или фильма — сюда придут новые серии и релизы.",
                Classes = { "muted" }, FontSize = 16, TextWrapping = TextWrapping.Wrap, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left,
            });
    }

    static Control Row(Notify.Item it)
    {
        var poster = new Border
        {
            Width = 56, Height = 84, CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = Tv.Glass08,
            Child = new AsyncImage { Url = it.Poster, Stretch = Stretch.UniformToFill, DecodeWidth = 120 },
        };
        var texts = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Tv.T(it.Title, 17, FontWeight.Bold, Tv.White));
        if (it.Text != "") texts.Children.Add(Tv.T(it.Text, 14.5, FontWeight.Normal, Tv.Text2, 0, 2));
        texts.Children.Add(Tv.T(When(it.Date), 13, FontWeight.Medium, Tv.Muted));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 16 };
        grid.Children.Add(poster);
        grid.Children.Add(texts.Also(x => Grid.SetColumn(x, 1)));
        if (!it.Read) grid.Children.Add(Tv.Dot(10, Tv.Gold).Also(x => Grid.SetColumn(x, 2)));
        var b = new Button { Classes = { "vrow" }, Content = grid };
        // Only a notice about a known title opens something.
        if (it.TmdbId > 0) b.Click += (_, _) => Nav.Push(new DetailsView(it.Type, it.TmdbId));
        return b;
    }

    /// <summary>«сегодня в 12:30», «вчера в 09:05», иначе «14 июля».</summary>
    static string When(DateTime date)
    {
        if (date == default) return "";
        var local = date.ToLocalTime();
        return (DateTime.Today - local.Date).Days switch
        {
            0 => "сегодня в " + RuText.Hm(local),
            1 => "вчера в " + RuText.Hm(local),
            _ => RuText.DayMonth(local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
        };
    }
}
