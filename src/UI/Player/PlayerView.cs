using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.Player;

namespace Brivebex.UI.Player;

/// <summary>
/// Полноэкранный плеер как кусок основного окна: сама VideoHost заполняет окно,
/// а контролы — отдельное прозрачное окно ровно поверх неё.
/// </summary>
public sealed class PlayerView : UserControl
{
    private readonly PlayerSession _session;
    private PlayerOverlay? _overlay;
    private DispatcherTimer? _sync;
    private bool _closed;

    public static void Open(PlayRequest req)
    {
        if (!Mpv.IsAvailable)
        {
            MainWindow.Instance?.ShowToast("libmpv-2.dll не найдена рядом с приложением", 3000);
            return;
        }

        MainWindow.Instance?.ShowPlayer(new PlayerView(req));
    }

    /// <summary>Запустить прямой эфир по каналу.</summary>
    public static async void OpenLive(TvChannel ch, System.Collections.Generic.List<TvChannel> list)
    {
        var win = MainWindow.Instance;
        win.ShowToast($"Открываем {ch.Name}…", 10000);
        try
        {
            var url = await Iptv.Play(ch.Id, 0L, 0L);
            if (url == null)
            {
                win.ShowToast("Канал недоступен", 3000);
                return;
            }
            // An empty toast with a one-millisecond duration replaces and clears the ten-second
            // "opening" toast.
            win.ShowToast("", 1);
            Open(new PlayRequest
            {
                Url = url, Title = ch.Name, Subtitle = ch.NowLine,
                Type = "live", Channel = ch, ChannelList = list, Poster = ch.Logo,
            });
        }
        catch (System.Exception ex)
        {
            win.ShowToast("Ошибка: " + ex.Message, 3000);
        }
    }

    /// <summary>Запустить передачу с архива (catch-up).</summary>
    public static async void OpenArchive(TvChannel ch, System.Collections.Generic.List<TvChannel> list, EpgProgram p)
    {
        var win = MainWindow.Instance;
        win.ShowToast("Открываем запись…", 10000);
        try
        {
            // Live playback passes 0, 0 for start and duration, while the archive passes the
            // programme's start time and length in seconds.
            var url = await Iptv.Play(ch.Id, p.StartSec, p.DurationSec);
            if (url == null)
            {
                win.ShowToast("Запись недоступна", 3000);
                return;
            }
            win.ShowToast("", 1);
            Open(new PlayRequest
            {
                Url = url, Title = ch.Name, Subtitle = p.TimeRange + "  ·  " + p.Title,
                Type = "archive", Channel = ch, ChannelList = list, Poster = ch.Logo,
                Archive = p,
            });
        }
        catch (System.Exception ex)
        {
            win.ShowToast("Ошибка: " + ex.Message, 3000);
        }
    }

    private readonly VideoHost _host = new();

    private PlayerView(PlayRequest req)
    {
        _session = new PlayerSession(req);

        Content = _host;
        Background = Avalonia.Media.Brushes.Black;

        // The native surface handle arrives outside normal layout, so the session start is posted
        // to the UI thread; Start receives the handle as a 64-bit integer.
        _host.HandleCreated += h =>
        {
            Dispatcher.UIThread.Post(async () =>
            {
                Diag.Log("player", $"surface {h.HandleDescriptor} 0x{h.Handle:x}");
                await _session.Start(h.Handle.ToInt64());
            });
        };

        // Both the session ending and leaving the visual tree lead to Close, which runs its
        // cleanup only once because of the _closed flag.
        _session.Ended += Close;

        // Накладку вешаем только когда мы живём на своём месте — до этого она была бы
        // посреди экрана во весь рост.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(ShowOverlay, DispatcherPriority.Background);
        DetachedFromVisualTree += (_, _) => Close();
    }

    private void ShowOverlay()
    {
        // Guards against a second overlay when the view is attached again, and against showing one
        // after Close.
        if (_overlay is not null || _closed) return;
        var win = MainWindow.Instance;
        _overlay = new PlayerOverlay(_session, Close);
        _overlay.Show(win);
        SyncOverlay();

        // Положение VideoHost может измениться без move/resize окна — LayoutUpdated
        // ловит такие пересчёты.
        _host.LayoutUpdated += (_, _) => SyncOverlay();

        win.PositionChanged += OnWinMoved;
        win.PropertyChanged += OnWinProp;

        // The 400 ms timer is a fallback that re-syncs the overlay when no layout or window event
        // fires.
        _sync = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(400) };
        _sync.Tick += (_, _) => SyncOverlay();
        _sync.Start();

        // The overlay takes focus so its controls receive keyboard input as soon as the player
        // opens.
        _overlay.Activate();
    }

    private void OnWinMoved(object? s, PixelPointEventArgs e) => SyncOverlay();

    private void OnWinProp(object? s, AvaloniaPropertyChangedEventArgs e)
    {
        // Only WindowState changes matter here; every other property change on the main window is
        // ignored.
        if (e.Property != Window.WindowStateProperty) return;
        SyncOverlay();
        // Свернут — накладку тоже убираем, иначе торчит поверх рабочего стола.
        if (_overlay is not null && MainWindow.Instance.WindowState == WindowState.Minimized)
            _overlay.Hide();
        else if (_overlay is not null && !_overlay.IsVisible)
        {
            // The overlay is shown again on restore, then synced, because its position may be
            // stale after the window was minimized.
            _overlay.Show(MainWindow.Instance);
            SyncOverlay();
        }
    }

    /// <summary>Держим накладку ровно поверх VideoHost.
    /// Положение PlayerOverlay — в координатах экрана, а ширина/высота — в DIP самого окна накладки,
    /// поэтому размеры пересчитываем через RenderScaling обоих окон.</summary>
    private void SyncOverlay()
    {
        if (_overlay is null || _closed) return;
        try
        {
            var b = _host.Bounds;
            // Сам VideoHost не был измерен (0x0) — выставлять ничего не надо.
            if (b.Width < 10 || b.Height < 10) return;

            var win = MainWindow.Instance;
            var pos = _host.PointToScreen(new Avalonia.Point(0, 0));

            // A non-positive scaling is treated as 1.0, and a missing overlay scaling falls back
            // to the window's, so the ratio is never zero or negative.
            double winScale   = win.RenderScaling    <= 0 ? 1.0 : win.RenderScaling;
            double overlayScale = _overlay.RenderScaling <= 0 ? winScale : _overlay.RenderScaling;
            // Width converts from window DIP to overlay DIP. For example, 1000 DIP at a window
            // scaling of 1.5 is 1500 pixels, which is 750 DIP at an overlay scaling of 2.0.
            double ovW = b.Width  * winScale / overlayScale;
            double ovH = b.Height * winScale / overlayScale;

            // Properties are assigned only when they actually change, so the LayoutUpdated handler
            // does not trigger resize loops over sub-pixel jitter. A size not yet set (NaN) counts
            // as changed.
            if (_overlay.Position != pos) _overlay.Position = pos;
            if (!(System.Math.Abs(_overlay.Width  - ovW) <= 0.5)) _overlay.Width  = ovW;
            if (!(System.Math.Abs(_overlay.Height - ovH) <= 0.5)) _overlay.Height = ovH;
        }
        catch
        {
            // Окно контролов могло уже быть закрыто.
        }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        // Handlers are removed before the session is disposed so no SyncOverlay call runs against
        // a torn-down overlay.
        var win = MainWindow.Instance;
        win.PositionChanged -= OnWinMoved;
        win.PropertyChanged -= OnWinProp;
        _sync?.Stop();
        _sync = null;
        // The overlay window may already be closed, so errors from Close are swallowed.
        try { _overlay?.Close(); } catch { }
        _overlay = null;
        _session.Dispose();
        win.HidePlayer();
        win.Activate();
    }
}
