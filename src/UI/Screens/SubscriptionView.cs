/*
 * Shows a fixed screen saying no subscription is active. It has two buttons that hand control back
 * to the main window: one re-runs the post-login path, and the other logs out before opening the
 * login screen.
 */
using System;
using Brivebex.Core;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brivebex.UI.Screens;

/// <summary>Нет активной подписки. Повтор идёт через главное окно.</summary>
public sealed class SubscriptionView : UserControl, IScreen
{
    public SubscriptionView()
    {
        var check = new Button { Classes = { "primary" }, Content = "Проверить снова", HorizontalAlignment = HorizontalAlignment.Center };
        // If no main window instance is set, the null-conditional call makes the click do nothing.
        check.Click += (_, _) => MainWindow.Instance?.ShowAfterAuth();

        var logout = new Button { Classes = { "ghost" }, Content = "Выйти", HorizontalAlignment = HorizontalAlignment.Center };
        logout.Click += async (_, _) =>
        {
            // Logout is awaited first, so the login screen opens only after it completes; if it
            // throws, ShowLogin is never reached.
            await Auth.Logout();
            MainWindow.Instance?.ShowLogin(null);
        };

        Content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = "Подписка не активна", Classes = { "h1" }, TextAlignment = TextAlignment.Center },
                new TextBlock { Text = "Продлите подписку в Telegram-боте и нажмите «Проверить снова».", Classes = { "muted" }, TextAlignment = TextAlignment.Center },
                check,
                logout,
            },
        };
    }
    /// <summary>
    /// Nothing is refreshed on display because the content is built once in the constructor.
    /// </summary>
    public void OnShown() { }
}
