/*
 * Lets the user pick a profile before entering the home screen. Each profile becomes a button;
 * clicking it runs Enter, which asks for a PIN on locked profiles, activates the profile on the
 * server and applies it to the main window, then navigation is reset to HomeView. Any failure,
 * including a cancelled or rejected PIN, shows as a toast and leaves the user on this screen.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Brivebex.Core;
using Brivebex.UI.Controls;
using static Brivebex.UI.Controls.ControlAlso;
using static Brivebex.UI.Controls.Tv;

namespace Brivebex.UI.Screens;

/// <summary>Кто смотрит — сначала выбор профиля, потом хаб.</summary>
public sealed class ProfileSelectView : UserControl, IScreen
{
    public ProfileSelectView(List<Profile> profiles)
    {
        var stage = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Spacing = 28 };
        stage.Children.Add(new TextBlock { Text = "Кто смотрит?", Classes = { "h1" }, TextAlignment = TextAlignment.Center });

        var ring = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 28,
            HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var p in profiles)
        {
            var avatar = ProfileAvatar(p, 120);   // кольцо — фокус
            ((Grid)avatar.Child!).Children.Add(Ring(60));
            var tile = new StackPanel { Spacing = 10 };
            tile.Children.Add(avatar);
            tile.Children.Add(new TextBlock { Text = p.Name + (p.Locked ? "  🔒" : ""),
                TextAlignment = TextAlignment.Center, FontSize = 16, FontWeight = FontWeight.Medium });
            var btn = new Button { Classes = { "cardbtn", "person" }, Content = tile };
            btn.Click += async (_, _) =>
            {
                // Exceptions from Enter, such as the cancel and wrong-PIN messages, become a
                // 3-second toast and navigation does not happen.
                try
                {
                    await Enter(p);
                    MainWindow.Instance?.ApplyProfile(p);
                    Nav.Reset(new HomeView());
                }
                catch (Exception ex) { MainWindow.Instance?.ShowToast(ex.Message, 3000); }
            };
            ring.Children.Add(btn);
        }
        stage.Children.Add(ring);
        Content = stage;
    }
    public void OnShown() {}

    /// <summary>Включить профиль; PIN — если защищён.</summary>
    public static async Task Enter(Profile p)
    {
        string? pin = null;
        if (p.Locked)
        {
            pin = await AskPin(p.Name);
            // A null answer means the prompt was cancelled; throwing stops the profile from being
            // activated.
            if (pin is null) throw new Exception("Отменено");
        }
        // pin stays null for unlocked profiles. A 401 or 403 reply is turned into a wrong-PIN
        // message; other HTTP errors propagate unchanged.
        try { await Capi.Instance.SetActiveProfile(p.Id, pin); }
        catch (HttpError e) when (e.Status is 401 or 403) { throw new Exception("Неверный PIN"); }
        MainWindow.Instance?.ApplyProfile(p);
    }

    static Task<string?> AskPin(string name) => Modal.Prompt($"Профиль «{name}» защищён PIN-кодом", "PIN-код", true);
}
