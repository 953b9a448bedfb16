/*
 * Headless tests for four screens: the torrent list, bot login, the import sheet and the personal
 * lists view. Shown puts a view into a 1280×800 window, calls OnShown and drains the dispatcher.
 * The tests then read TextBlock texts from the logical tree. They share the "state" collection
 * because they change the process-wide Auth token and backend data.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI;
using Brivebex.UI.Screens;

namespace Brivebex.Tests;

/// Торренты, вход, перенос из Лампы, «Моё» — по одной работе экрана.
[Collection("state")]
[CloseWindows]
public class ScreensBTests
{
    /// <summary>
    /// The window is shown before OnShown so loading starts with the view attached. RunJobs then
    /// runs the queued UI work so the first render can be read.
    /// </summary>
    static T Shown<T>(T view) where T : Control
    {
        new Window { Content = view, Width = 1280, Height = 800 }.Show();
        (view as IScreen)?.OnShown();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>
    /// Only the logical tree is walked. A null Text becomes an empty string so Contains checks
    /// never see null.
    /// </summary>
    static List<string> Texts(Control c) =>
        c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    static Button Btn(Control c, string text) =>
        c.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    [AvaloniaFact]
    public void TorrentsShowPresetItemsBySeedersWithoutFetching()
    {
        // The second item has more seeders, so it must be listed first even though it comes second
        // here.
        var items = new List<Torrents.Item>
        {
            new() { Title = "Фильм (2013) 1080p WEB-DL", Size = 3L << 30, Sid = 5, Magnet = "magnet:?a", Quality = 1080, Voices = { "Дубляж" } },
            new() { Title = "Фильм (2013) 2160p BDRemux", Size = 40L << 30, Sid = 90, Magnet = "magnet:?b", Quality = 2160 },
        };
        // Passing the items in directly means the view renders them without fetching anything.
        var t = Texts(Shown(new TorrentsView(new MediaDetails { Id = 1, Title = "Фильм", Year = "2013" }, null, items)));
        Assert.Contains("2 раздачи", t);
        Assert.True(t.IndexOf(items[1].Title) < t.IndexOf(items[0].Title));
        Assert.Contains(items[1].SizeText, string.Join("|", t));
        Assert.Contains("4K", t);
        Assert.Contains("Дубляж", t);
    }

    [AvaloniaFact]
    public async Task LoginSignsInThroughTheBotByPolling()
    {
        // An empty token signs out. The 50 ms poll lets sign-in finish well inside the loop below,
        // which runs 250 × 20 ms, about 5 s.
        Auth.Token = "";
        LoginView.PollEvery = TimeSpan.FromMilliseconds(50);
        var v = Shown(new LoginView("Устройство отвязано от аккаунта"));
        Assert.Contains("Устройство отвязано от аккаунта", Texts(v));
        for (var i = 0; i < 250 && !Auth.IsAuthed; i++) { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.True(Auth.IsAuthed);
        Assert.Contains(v.GetLogicalDescendants(), c => c is Image { Source: not null });
    }

    [AvaloniaFact]
    public void LampaSheetChecksTheCubCode()
    {
        var layer = new Grid();
        new Window { Content = layer }.Show();
        Modal.Attach(layer);
        LampaImportSheet.Open();
        Assert.True(Modal.IsOpen);
        Btn(layer, "Аккаунт CUB").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A space inside the code makes it invalid, so pressing the button must show the format
        // error instead of importing.
        layer.GetLogicalDescendants().OfType<TextBox>().First(b => b.Watermark == "Код из 6 цифр").Text = "12 345";
        Btn(layer, "Перенести").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("Код — 6 цифр с cub.red/add", Texts(layer));
        Modal.Close();
    }

    [AvaloniaFact]
    public async Task MyViewCountsListsAndSwitchesTabs()
    {
        await Backend.SignIn(paid: true);
        // One series entry at season 2, episode 5, plus two favourites, gives counts of one
        // history item, two favourites and no bookmarks.
        await Capi.Instance.PutHistory(201, "tv", "Северный ветер", null, 0.4, 600, 2, 5, null, 8, null, null);
        await Capi.Instance.ToggleFavorite(new CatalogItem { Id = 101, Type = "movie", Title = "Тихая гавань" });
        await Capi.Instance.ToggleFavorite(new CatalogItem { Id = 102, Type = "movie", Title = "Матрица" });
        (int, int, int) counts = default;
        var v = new MyView("favorites", addOnly: false);
        v.CountsChanged += (h, f, b) => counts = (h, f, b);
        Shown(v);
        // Waits up to about 1 s for CountsChanged. A default tuple means no event has arrived yet.
        for (var i = 0; i < 50 && counts == default; i++) { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.Equal((1, 2, 0), counts);
        Assert.Contains("Матрица", Texts(v));
        v.SetTab("history");
        Assert.Contains("S2 E5", Texts(v));
        v.SetTab("bookmarks");
        Assert.Contains(Texts(v), s => s.StartsWith("Закладок нет"));
    }
}
