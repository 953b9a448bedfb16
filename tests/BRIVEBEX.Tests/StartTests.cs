/*
 * Boots MainWindow in each account state and checks which screen Nav lands on. With no token the
 * user gets the login screen, unpaid accounts get the subscription screen, and paid ones get
 * profile selection and then Home once a profile is active. The last test walks every header
 * button and Back.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brivebex.Core;
using Brivebex.UI;
using Brivebex.UI.Screens;

namespace Brivebex.Tests;

/// The start through the main window against the backend stand-in: who sees which screen.
[Collection("state")]
[CloseWindows]
public class StartTests
{
    /// <summary>
    /// Polls up to 500 × 20 ms, about 10 s, until Nav.Current is of type T and the optional ready
    /// check holds. The window is closed before the screen is returned.
    /// </summary>
    static async Task<T> Boot<T>(Func<T, bool>? ready = null) where T : Control
    {
        var w = new MainWindow();
        w.Show();
        for (var i = 0; i < 500 && !(Nav.Current is T t && (ready?.Invoke(t) ?? true)); i++)
        { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        var screen = Assert.IsType<T>(Nav.Current);
        w.Close();
        return screen;
    }

    [AvaloniaFact]
    public async Task SignedOutSeesTheLoginScreen()
    {
        Auth.Token = "";
        // A one-minute poll keeps the login screen from polling during the test.
        LoginView.PollEvery = TimeSpan.FromMinutes(1);
        await Boot<LoginView>();
    }

    [AvaloniaFact]
    public async Task SignedInButUnpaidSeesTheSubscriptionScreen()
    {
        await Backend.SignIn(paid: false);
        await Boot<SubscriptionView>();
    }

    [AvaloniaFact]
    public async Task PaidPicksAProfileThenSeesHomeWithItsRows()
    {
        await Backend.SignIn(paid: true);
        await Boot<ProfileSelectView>();
        // With a profile now active, the second boot skips selection and goes to Home.
        await Capi.Instance.SetActiveProfile("p1", null);
        var home = await Boot<HomeView>(h => h.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Сейчас смотрят"));
        Assert.Contains(home.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Популярное за неделю");
    }

    [AvaloniaFact]
    public async Task TabsAndHeaderButtonsOpenTheirScreensAndBackReturns()
    {
        await Backend.SignIn(paid: true);
        await Capi.Instance.SetActiveProfile("p1", null);
        var w = new MainWindow();
        w.Show();
        for (var i = 0; i < 500 && Nav.Current is not HomeView; i++) { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        void Click(string name) => w.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Each button is clicked from the screen the previous one opened. NavHome comes last, so
        // Home is current before Back is tested.
        foreach (var (button, screen) in new[] { ("NavCatalog", typeof(CatalogView)), ("NavPlatforms", typeof(PlatformsView)),
            ("NavTv", typeof(LiveTvView)), ("NavYt", typeof(YouTubeView)), ("NavSoon", typeof(SoonView)), ("NavSearch", typeof(SearchView)),
            ("NavBell", typeof(NotificationsView)), ("NavProfile", typeof(ProfileView)), ("NavHome", typeof(HomeView)) })
        {
            Click(button);
            Assert.IsType(screen, Nav.Current);
        }
        // Back pops the pushed details page and returns to Home.
        Nav.Push(new DetailsView("movie", 101));
        Click("BackBtn");
        Assert.IsType<HomeView>(Nav.Current);
        w.Close();
    }
}
