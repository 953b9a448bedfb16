using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Brivebex.Core;
using Brivebex.UI.Player;

namespace Brivebex.UI.Screens;

// Трейлер в приложении вместо ролика на YouTube: на кинокарточке и на заглушке оффлайн-плеера
// разбирает ролик через Youtube.Resolve и отдаёт результат тому же встроенному плееру, что и кино.
// Если разбор не удался — тихое уведомление.
public static class Trailer
{
    private static bool _busy;

    public static async Task Play(string key, string title, string img)
    {
        // Taps during a pending resolve are dropped, not queued.
        if (_busy || string.IsNullOrEmpty(key)) return;
        var win = MainWindow.Instance;
        if (win == null) return;
        if (DevFixtures.On)
        {
            win.ShowToast("Стенд на фикстурах: трейлер играет только после входа", 3000);
            return;
        }
        // Set only after the early returns and cleared in finally, so a failed or thrown resolve
        // never leaves taps blocked.
        _busy = true;
        try
        {
            win.ShowToast("Загружаем трейлер…", 20000);
            var r = await Youtube.Resolve(key, title + " — трейлер");
            if (r == null)
            {
                win.ShowToast("Трейлер сейчас недоступен", 3000);
                return;
            }
            // An empty one-millisecond toast replaces the 20-second loading notice so it won't
            // linger over the player.
            win.ShowToast("", 1);
            PlayerView.Open(Youtube.ToPlayRequest(r, new YtVideo { Id = key, Title = title + " — трейлер", Img = img, Channel = "Трейлер" }, ""));
        }
        catch (Exception ex)
        {
            Diag.Log("trailer", key + ": " + ex.Message);
            win.ShowToast("Трейлер сейчас недоступен", 3000);
        }
        finally { _busy = false; }
    }
}
