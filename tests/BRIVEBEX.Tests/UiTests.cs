/*
 * Drives the UI helpers headlessly through Avalonia's xUnit integration. It covers Nav's back
 * stack with a screen that consumes Back itself, and Modal prompts, pickers and sheets whose tasks
 * complete on close. It also covers the update banner's snooze and failed-download states,
 * ImageCache loading after an earlier miss, and the text-size preference. Tests show real windows,
 * look controls up through the logical tree and raise Click events directly. The shared "state"
 * collection keeps them from running alongside other tests that use the same static Nav, Modal and
 * preference state.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brivebex.Core;
using Brivebex.UI;

namespace Brivebex.Tests;

/// Navigation, dialogs, the update card and the picture cache, as the screens use them.
[Collection("state")]
[CloseWindows]
public class UiTests
{
    /// <summary>
    /// HandleBack returns true while stepping 2 to 1 and then 1 to 0, and false at 0, so the wizard
    /// swallows exactly two Backs.
    /// </summary>
    sealed class Wizard : UserControl, IBackHandler
    {
        public int Step = 2;
        public bool CanGoBack => Step > 0;
        public bool HandleBack() => Step > 0 && Step-- > 0;
    }

    /// <summary>
    /// Attaching Modal to a bare grid inside a shown window makes later dialogs appear among that
    /// grid's logical descendants, which is where the tests search.
    /// </summary>
    static Grid Layer()
    {
        var layer = new Grid();
        new Window { Content = layer }.Show();
        Modal.Attach(layer);
        return layer;
    }

    /// <summary>
    /// First throws when no button has exactly this text, which fails the test instead of silently
    /// clicking nothing.
    /// </summary>
    static void Click(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void BackAsksTheScreenFirstThenPops()
    {
        Nav.Host = new ContentControl();
        var home = new UserControl();
        var wizard = new Wizard();
        Nav.Reset(home);
        Nav.Push(wizard);
        // The wizard consumes the first two Backs, the third pops it and puts home back into the
        // host, and a fourth with nothing to pop returns false.
        Assert.True(Nav.Back());
        Assert.True(Nav.Back());
        Assert.Same(wizard, Nav.Current);
        Assert.True(Nav.Back());
        Assert.Same(home, Nav.Host.Content);
        Assert.False(Nav.Back());
    }

    [AvaloniaFact]
    public async Task PromptPickAndSheetResolveOnClose()
    {
        var layer = Layer();
        var prompt = Modal.Prompt("PIN", "4 цифры", secret: true);
        var box = layer.GetLogicalDescendants().OfType<TextBox>().Single();
        // A secret prompt masks input with a bullet, and its task resolves with the typed text
        // once the confirm button is clicked.
        Assert.Equal('•', box.PasswordChar);
        box.Text = "1234";
        Click(layer, "Готово");
        Assert.Equal("1234", await prompt);

        var pick = Modal.Pick("ВЫБОР", "Озвучка", new[] { ("a", "Дубляж", (string?)null, true), ("b", "Оригинал", null, false) });
        // Clicking the last button selects the second option, so its id b is returned even though
        // the first entry carries true. Closing an empty picker resolves null, and closing a sheet
        // runs its onClosed callback and leaves no modal open.
        layer.GetLogicalDescendants().OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("b", await pick);
        var none = Modal.Pick("ВЫБОР", "Пусто", Array.Empty<(string, string, string?, bool)>());
        Modal.Close();
        Assert.Null(await none);

        var closed = false;
        Modal.ShowSheet("Лист", null, new TextBlock(), onClosed: () => closed = true);
        Modal.Close();
        Assert.True(closed);
        Assert.False(Modal.IsOpen);
    }

    [AvaloniaFact]
    public async Task UpdateCardSnoozesAndShowsAFailedDownload()
    {
        var layer = Layer();
        var banner = new UpdateBanner();
        // The download URL points at a file the test host does not serve, so the forced update
        // ends in the failure state.
        var r = new Updater.Release("98.1.0", 0, "Исправления", Hosts.Current + "/nowhere.zip", null);
        banner.Show(r);
        // After Later the version is snoozed, so a plain Show opens nothing, while force: true
        // bypasses the snooze.
        Click(layer, "Позже");
        Assert.True(Updater.SnoozedFor("98.1.0"));
        banner.Show(r);
        Assert.False(Modal.IsOpen);

        banner.Show(r, force: true);
        Click(layer, "Обновить");
        // The download runs asynchronously, so the dispatcher is pumped every 20 ms, for up to
        // about four seconds, until the retry button appears. The visible status must equal
        // Updater.Status.
        for (var i = 0; i < 200 && !layer.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == "Повторить"); i++)
        { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.Contains(layer.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == Updater.Status && t.Text.StartsWith("Не удалось скачать"));
        Modal.Close();
    }

    [AvaloniaFact]
    public async Task APictureThatFailedLoadsOnTheNextRequest()
    {
        // A real image is fetched from the test host first so the file written later can be
        // decoded.
        var png = await Http.Client.GetByteArrayAsync(Hosts.Current + "/tmdb/img/t/p/w185/p201.png");
        // A local picture that is not there yet at the first request, and is there at the second.
        var f = Path.Combine(Path.GetTempPath(), "brivebex-pic-" + Guid.NewGuid().ToString("N") + ".png");
        // The file does not exist yet, so the first Get returns null. The second Get must load the
        // file rather than repeat that miss.
        Assert.Null(await Brivebex.UI.Controls.ImageCache.Get("file://" + f, 100));
        File.WriteAllBytes(f, png);
        Assert.NotNull(await Brivebex.UI.Controls.ImageCache.Get("file://" + f, 100));
    }

    [AvaloniaFact]
    public void ChosenTextSizeAppliesFromTheStartToInheritedText()
    {
        // The size is set before the window exists, and finally restores 100 so later tests in the
        // collection see the default.
        UiPrefs.SetText(150);
        try
        {
            // Both texts inherit 15: one from the Window style, one from the Button style.
            var w = new Window { Content = new StackPanel { Children = { new TextBlock { Text = "a" }, new Button { Content = "b" } } } };
            w.Show();
            Assert.All(w.GetVisualDescendants().OfType<TextBlock>(), t => Assert.Equal(UiPrefs.Fs(15), t.FontSize));
        }
        finally { UiPrefs.SetText(100); }
    }
}
