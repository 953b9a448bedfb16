/*
 * Runs a device sign-in: it gets a code and a link from the server, shows the link as a QR image
 * and as text, then polls until the sign-in is confirmed or the code lapses. Start cancels any
 * earlier run and launches Run with a fresh token. Run gets a new code each time Poll returns
 * null. It stops on cancellation, on a failed code request (which shows Retry) or when a token
 * arrives. The single _cts field is shared by Start, Dispose, the detach handler and Run, so
 * cancelling it stops whichever loop is current.
 */
using System.IO;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QRCoder;

namespace Brivebex.UI.Screens;

/// <summary>Вход по устройству: сервер выдаёт код и ссылку на Telegram-бота (QR и текстом),
/// экран опрашивает сервер, пока вход не подтвердят в боте, затем — ShowAfterAuth.</summary>
public sealed class LoginView : UserControl, IScreen, IDisposable
{
    private readonly Image _qr = new() { Width = 260, Height = 260, Stretch = Stretch.Uniform };
    private readonly Border _qrBox;
    private readonly SelectableTextBlock _link = new() { FontSize = 15, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
    private readonly TextBlock _status = new() { Classes = { "muted" }, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
    private readonly Button _open = new() { Classes = { "ghost" }, Content = "Открыть ссылку", HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };
    private readonly Button _retry = new() { Classes = { "primary" }, Content = "Повторить", HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };
    /// <summary>
    /// Source owned by the newest run; each Run keeps the token it was started with, so only
    /// Start's cancel-then-replace reaches the older loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Empty until the first code arrives; each new code overwrites it, and the Open button and
    /// ShowCode read it.
    /// </summary>
    private string _url = "";

    /// Пауза между опросами сервера.
    public static TimeSpan PollEvery { get; set; } = TimeSpan.FromSeconds(2);

    public LoginView(string? message)
    {
        _qrBox = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(18), Padding = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Center, Child = _qr, IsVisible = false };
        _open.Click += async (_, _) =>
        {
            // Does nothing until a code has supplied a link and the control sits inside a window.
            if (_url != "" && TopLevel.GetTopLevel(this) is { } top) await top.Launcher.LaunchUriAsync(new Uri(_url));
        };
        _retry.Click += (_, _) => Start();

        var stage = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 16 };
        stage.Children.Add(new TextBlock { Text = "Вход в BRIVEBEX", Classes = { "h1" }, TextAlignment = TextAlignment.Center });
        if (!string.IsNullOrEmpty(message))
            stage.Children.Add(new TextBlock { Text = message, Foreground = Tv.Amber, FontSize = 16, FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 });
        stage.Children.Add(new TextBlock { Text = "Наведите камеру телефона на код или откройте ссылку — вход подтверждается в Telegram-боте.",
            Classes = { "muted" }, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 });
        stage.Children.Add(_qrBox);
        stage.Children.Add(_link);
        stage.Children.Add(_open);
        stage.Children.Add(_status);
        stage.Children.Add(_retry);
        Content = new ScrollViewer { Content = stage, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Ушли с экрана — опрос больше не нужен.
        DetachedFromVisualTree += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Every showing starts a fresh login run; Start cancels any run still polling from before.
    /// </summary>
    public void OnShown() => Start();

    /// <summary>
    /// Dispose only ends the polling loop; the view has nothing else to release.
    /// </summary>
    public void Dispose() => _cts?.Cancel();

    private void Start()
    {
        // Cancelling before replacing makes the earlier Run and its Poll stop at their next
        // cancellation check.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        // Not awaited: Run reports its own failures through the status line and the Retry button.
        _ = Run(cts.Token);
    }

    /// Новый код → ждём подтверждения; код устарел — берём новый.
    private async Task Run(CancellationToken ct)
    {
        // A new attempt hides Retry; it reappears only if the code request fails.
        _retry.IsVisible = false;
        while (!ct.IsCancellationRequested)
        {
            _status.Text = "Получаем код входа…";
            string code;
            DateTime? expires;
            try
            {
                (code, _url, expires) = await Capi.Instance.AuthStart();
                // An empty code or link goes through the same catch as a failed request, so Retry
                // is shown instead of a blank QR.
                if (code == "" || _url == "") throw new Exception("сервер не выдал код");
            }
            catch (Exception e)
            {
                // A request that fails after the screen was left or a newer run began exits
                // quietly and leaves the newer run's status alone.
                if (ct.IsCancellationRequested) return;
                Diag.Log("login", "start: " + e.Message);
                _status.Text = "Сервер недоступен: " + e.Message;
                _retry.IsVisible = true;
                // There is no automatic retry after a failed code request: the loop ends, and only
                // Retry (through Start) begins again.
                return;
            }
            if (ct.IsCancellationRequested) return;
            ShowCode(code);
            // Null comes back for an expired or unknown code and also on cancellation; the check
            // below keeps the cancelled case from fetching a new code.
            var token = await Poll(code, expires, ct);
            if (ct.IsCancellationRequested) return;
            if (token != null)
            {
                // ct is not cancelled here, so _cts is still this run's own source; cancelling it
                // ends the loop before ShowAfterAuth changes screens.
                _cts?.Cancel();
                Auth.Token = token;
                Diag.Log("login", "вход подтверждён");
                if (MainWindow.Instance is { } w) await w.ShowAfterAuth();
                return;
            }
            // null — код устарел: круг заново с новым кодом.
        }
    }

    private void ShowCode(string code)
    {
        _qr.Source = Qr(_url);
        // When Qr returns null the QR box stays hidden, and the text link and the Open button
        // remain the way in.
        _qrBox.IsVisible = _qr.Source != null;
        _link.Text = _url;
        _open.IsVisible = true;
        _status.Text = $"Код {code} · ждём подтверждения в Telegram…";
    }

    /// Токен; null — код устарел или пропал на сервере.
    private async Task<string?> Poll(string code, DateTime? expires, CancellationToken ct)
    {
        // The wait comes before each request, so the first poll goes out one PollEvery (2 s by
        // default) after the code is shown.
        while (!ct.IsCancellationRequested)
        {
            // Task.Delay throws when ct fires; that is mapped to null, and Run's own check then
            // ends the run.
            try { await Task.Delay(PollEvery, ct); }
            catch (OperationCanceledException) { return null; }
            // Expiry is compared with DateTime.UtcNow. If expires is 12:05:00 and a wake-up
            // happens at 12:05:01, the result is null and Run fetches a new code. With no expiry,
            // only a 404/410 from the server ends the code.
            if (expires is { } exp && DateTime.UtcNow > exp) return null;
            try
            {
                // A null answer means not yet confirmed, and the loop goes round again.
                if (await Capi.Instance.AuthPoll(code) is { } token) return token;
            }
            catch (HttpError e) when (e.Status is 404 or 410) { return null; }
            catch (Exception e)
            {
                // Сбой сети — опрос продолжается.
                Diag.Log("login", "poll: " + e.Message);
                // Any other failure keeps polling at the same interval; continue skips the line
                // that restores the waiting text.
                if (!ct.IsCancellationRequested) _status.Text = "Нет связи с сервером — пробуем снова…";
                continue;
            }
            // A successful but still pending poll puts back the waiting text, replacing any
            // earlier network warning.
            if (!ct.IsCancellationRequested) _status.Text = $"Код {code} · ждём подтверждения в Telegram…";
        }
        return null;
    }

    /// QR-код ссылки: чёрное на белом, PNG от QRCoder → Bitmap; не вышло — null.
    public static Bitmap? Qr(string text)
    {
        try
        {
            // Medium error correction, 10 pixels per module, quiet-zone border drawn; the 260×260
            // Image with Uniform stretch scales the result.
            var png = PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 10, true);
            using var ms = new MemoryStream(png);
            return new Bitmap(ms);
        }
        catch (Exception e) { Diag.Log("login", "qr: " + e.Message); return null; }
    }
}
