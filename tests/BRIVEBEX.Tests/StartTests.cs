using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brivebex.Core;
using Brivebex.UI;
using Brivebex.UI.Screens;

namespace Brivebex.Tests;

/// The start through the main window against the backend stand-in: who sees which screen.
[Collection("state")]
public class StartTests
{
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
        await Capi.Instance.SetActiveProfile("p1", null);
        var home = await Boot<HomeView>(h => h.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Сейчас смотрят"));
        Assert.Contains(home.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Популярное за неделю");
    }
}
