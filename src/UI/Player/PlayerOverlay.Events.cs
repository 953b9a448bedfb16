/*
 * Pointer, keyboard, timer and close handlers for the player overlay window, plus a developer
 * script runner. In picture-in-picture mode (_pip) a left press on the bare root arms a drag that
 * moves MainWindow, and a release without a real drag toggles pause. Outside it, a single click
 * toggles pause and a double click toggles fullscreen. Mouse movement, keys, the wheel and presses
 * call Poke, while OnTick hides the panel after idle time. DevStep takes one "command:argument"
 * string from a queue on each timer tick and drives menus, seeking, snapshots and synthetic key
 * presses.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brivebex.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Brivebex.UI.Player;

public sealed partial class PlayerOverlay : Window
{
    private static readonly IBrush ScrimLow = Scrim(0, 0.3, 0.55);
    private static readonly IBrush ScrimDeep = Scrim(0, 0.34, 0.62);
    private static readonly Thickness RowGap = new Thickness(0, 0, 0, Pk.P(4));

    // снимок слоя в png: папка и масштаб можно задать переменными окружения
    private void Snap(string name)
    {
        try
        {
            string? env = Environment.GetEnvironmentVariable("BRIVEBEX_DEV_SNAP_DIR");
            // An unset or empty BRIVEBEX_DEV_SNAP_DIR falls back to Diag.Dir.
            string dir = env != null && env.Length > 0 ? env : Diag.Dir;
            // The bitmap size in pixels is the logical size times scale, e.g. 800×450 at scale 1.5
            // gives 1200×675.
            var size = _root.Bounds.Size;
            // Scale comes from BRIVEBEX_DEV_SNAP_SCALE when it parses as a positive
            // invariant-culture number, otherwise from the window's RenderScaling when positive,
            // otherwise 1.
            double scale = double.TryParse(Environment.GetEnvironmentVariable("BRIVEBEX_DEV_SNAP_SCALE"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0
                ? s
                : RenderScaling > 0 ? RenderScaling : 1;
            using var bmp = new RenderTargetBitmap(
                new PixelSize((int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale)),
                new Vector(96, 96));
            // The bitmap stays at 96 DPI and the scale transform enlarges the drawing, so _root is
            // drawn in logical coordinates and filled out to the larger pixel size.
            using (var dc = bmp.CreateDrawingContext())
            using (dc.PushTransform(Matrix.CreateScale(scale, scale)))
            {
                // With no stretch and top-left alignment, the brush paints _root at its natural
                // size from the origin, which matches the rectangle drawn below.
                var brush = new VisualBrush(_root)
                {
                    Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left,
                    AlignmentY = AlignmentY.Top
                };
                dc.DrawRectangle(brush, null, new Rect(size));
            }
            bmp.Save(Path.Combine(dir, name + ".png"));
            Diag.Log("dev", $"плеер: снимок {name} {size.Width:0}×{size.Height:0} ×{scale:0.##}");
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing folder or a bad name, is only logged, so a script
            // step cannot throw from here.
            Diag.Log("dev", "плеер: снимок не вышел: " + ex.Message);
        }
    }

    private void OnMouseMove(object? sender, PointerEventArgs e)
    {
        // Screen coordinates are used because during a PiP drag the window itself moves, so
        // window-relative positions would shift under the pointer.
        var p = this.PointToScreen(e.GetPosition(this));
        // в маленьком окне перетаскивание двигает само окно
        if (_pip && _dragArmed)
        {
            int dx = p.X - _dragFrom.X;
            int dy = p.Y - _dragFrom.Y;
            // A press only becomes a drag after 6 pixels of combined X and Y travel. Smaller
            // jitter leaves _dragged false, so the release in OnRootReleased still counts as a click that
            // toggles pause.
            if (!_dragged && Math.Abs(dx) + Math.Abs(dy) < 6) return;
            _dragged = true;
            // The window follows the pointer's offset from the press, e.g. a start at (100,200)
            // moved by dx 30 and dy -10 lands at (130,190).
            MainWindow.Instance.Position = new PixelPoint(_winFrom.X + dx, _winFrom.Y + dy);
            return;
        }
        // Moves under 3 pixels on both axes are ignored without updating _lastPtr, so slow creep
        // adds up until it passes the threshold and then shows the panel.
        if (Math.Abs(p.X - _lastPtr.X) < 3 && Math.Abs(p.Y - _lastPtr.Y) < 3) return;
        _lastPtr = p;
        if (DevFixtures.On && !_visible)
            Diag.Log("dev", $"панель показана движением мыши {p}");
        Poke();
    }

    private void MenuPress(object? sender, PointerPressedEventArgs e)
    {
        // Presses inside the open menu or on the button it hangs from are left alone, and any
        // other press closes it.
        if (_menu == null || Inside(e.Source as Visual, _menuBox) || Inside(e.Source as Visual, _menuAnchor)) return;
        CloseMenu(true);
        // Only a press on the bare root is marked handled, so presses on other controls still
        // reach their own handlers.
        if (e.Source == _root) e.Handled = true;
    }

    private void OnRootPressed(object? sender, PointerPressedEventArgs e)
    {
        Poke();
        _s.UserActive();
        // Poke and UserActive run for every button and source, but the click logic below needs a
        // left press directly on _root, not on a child control.
        if (!e.GetCurrentPoint(_root).Properties.IsLeftButtonPressed || e.Source != _root) return;
        if (_pip)
        {
            // A PiP double click disarms the drag, toggles pause and leaves PiP.
            if (e.ClickCount == 2)
            {
                _dragArmed = false;
                _s.TogglePause();
                MainWindow.Instance.ExitPip(false);
                return;
            }
            _dragArmed = true;
            _dragged = false;
            _dragFrom = this.PointToScreen(e.GetPosition(this));
            _winFrom = MainWindow.Instance.Position;
            // Capture keeps move and release events on _root even when the pointer leaves the
            // window while it moves.
            e.Pointer.Capture(_root);
            return;
        }
        if (e.ClickCount == 2)
        {
            ToggleFullscreen();
            return;
        }
        _s.TogglePause();
    }

    private void OnRootReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release only matters while a PiP drag is armed.
        if (!_pip || !_dragArmed) return;
        _dragArmed = false;
        e.Pointer.Capture(null);
        if (!_dragged) _s.TogglePause();
    }

    private void Wheel(object? sender, PointerWheelEventArgs e)
    {
        if (e.Delta.Y == 0) return;   // горизонтальная прокрутка громкость не трогает
        // Each wheel event changes volume by 5 in the sign of Delta.Y, so a small touchpad delta
        // still gives a full step.
        _s.SetVolume(_s.Volume + (e.Delta.Y > 0 ? 5 : -5));
        Poke();
    }

    private void OnRootSize(object? sender, SizeChangedEventArgs e)
    {
        // A root resize also re-centres content, while a host resize moves only the menu and the
        // next-episode card.
        PlaceCentre();
        PlaceMenu();
        PlaceNextCard();
    }

    private void OnHostSize(object? sender, SizeChangedEventArgs e)
    {
        PlaceMenu();
        PlaceNextCard();
    }

    private void OnBarLayout(object? sender, EventArgs e)
    {
        FitBar();
    }

    private void OnAnyKey(object? sender, KeyEventArgs e)
    {
        Poke();
    }

    private void AskCopy()
    {
        Poke();
        // The copy prompt hangs from _voice when it is visible, otherwise from _more.
        OpenMenu("copyask", _voice.IsVisible ? _voice : _more, true, null);
    }

    private void OnNextTimer(object? sender, EventArgs e)
    {
        NextTick();
    }

    private void OnWaitKick(object? sender, EventArgs e)
    {
        // Stopping first makes this a one-shot delay that runs Render once per start.
        _waitKick.Stop();
        Render();
    }

    // раз в тик: часы и авто-скрытие панели, пока нет меню, паузы и ошибки
    private void OnTick(object? sender, EventArgs e)
    {
        UpdateClock();
        double idle = (DateTime.UtcNow - _lastMove).TotalSeconds;
        // Hovering the panel, the top bar or any PiP button lengthens the idle limit below.
        bool over = _panel.IsPointerOver || _top.IsPointerOver
            || _pip && (_pipPlay.IsPointerOver || _pipBack.IsPointerOver || _pipClose.IsPointerOver);
        if (_visible && !_track.Dragging && !_dragArmed)
        {
            // The panel hides after 3.5 s without movement, or 10 s while hovered. It stays up
            // while a menu is open, playback is paused, an error is set, the track is dragged or a
            // PiP drag is armed. E.g. hovering the panel with 5 s idle keeps it shown.
            if (idle > (over ? 10 : 3.5) && _menu == null && !_s.Paused && _s.Error == null)
            {
                SetVisible(false);
                return;
            }
        }
        if (DevFixtures.On && _visible && idle > 3.5)
            Diag.Log("dev", $"панель держится: меню {_menu ?? "—"} пауза {_s.Paused} ошибка {_s.Error != null} мышь над панелью {over} протяжка {_track.Dragging}");
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Stopping timers and detaching every handler this window added to _s and MainWindow keeps
        // them from calling into a closed overlay.
        _timer.Stop();
        _nextTimer.Stop();
        _waitKick.Stop();
        _s.Changed -= Render;
        _s.Toast -= ShowToast;
        _s.NextOffer -= OfferNext;
        _s.CopyAsk -= AskCopy;
        if (MainWindow.Instance != null)
            MainWindow.Instance.PipChanged -= OnPip;
    }

    // один шаг сценария разработчика: «команда:аргумент»
    private void DevStep(DispatcherTimer t, Queue<string> steps)
    {
        // The 1.5 s gap is restored on every step, so a "wait" step stretches only the single gap
        // after it.
        t.Interval = TimeSpan.FromSeconds(1.5);
        if (steps.Count == 0)
        {
            t.Stop();
            return;
        }
        string step = steps.Dequeue();
        // Only the first colon splits, e.g. "seek:12.5" gives command "seek" and argument "12.5",
        // while "toast:a:b" keeps "a:b" as the argument.
        string[] parts = step.Split(':', 2);
        string cmd = parts[0];
        string arg = parts.Length > 1 ? parts[1] : "";
        Diag.Log("dev", "плеер: шаг " + step);
        switch (cmd)
        {
            case "speed":
                if (arg == "")
                {
                    _s.SetSpeed(1.35);
                    OpenMenu("speed", _speed, false, null);
                    break;
                }
                _s.SetSpeed(double.Parse(arg, CultureInfo.InvariantCulture));
                break;
            case "more":
                OpenMenu("more", _more, false, null);
                break;
            case "menu":
            {
                // On a non-live request, "audio", "nextmode" and "ytaudio" open as submenus of
                // "more". On a live one, they and every other name anchor directly, with unknown
                // names falling back to _more.
                bool inMore = arg is "audio" or "nextmode" or "ytaudio";
                string? parent = inMore && !_s.Request.IsLive ? "more" : null;
                PlButton anchor = parent != null
                    ? _more
                    : arg switch
                    {
                        "channels" => _channels,
                        "program" => _guide,
                        "audio" => _sound,
                        _ => DevButton(arg) ?? _more
                    };
                OpenMenu(arg, anchor, false, parent);
                break;
            }
            case "seek":
                _s.Seek(double.Parse(arg, CultureInfo.InvariantCulture));
                break;
            case "pause":
                if (!_s.Paused) _s.TogglePause();
                break;
            case "play":
                if (_s.Paused) _s.TogglePause();
                break;
            case "next":
                OfferNext(arg == "" ? "end" : arg);
                break;
            case "loader":
                Busy(arg == "" ? "Переключаем озвучку" : arg);
                break;
            case "toast":
                ShowToast(arg);
                break;
            case "stats":
                SetStats(true);
                break;
            case "focus":
                DevButton(arg)?.Focus(NavigationMethod.Tab);
                break;
            case "archive":
            {
                // Picks the last _tl entry with an archive for the current channel, and does
                // nothing when there is no channel or no match.
                var program = _tl?.LastOrDefault(x => _s.Request.Channel != null && x.ArchiveAvailable(_s.Request.Channel));
                if (program == null) break;
                Busy("Загружаем запись");
                _s.PlayArchive(program);
                break;
            }
            case "wait":
                // The new interval covers only the next gap, because the following step resets it
                // to 1.5 s.
                t.Interval = TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture));
                break;
            case "snap":
                Snap(arg == "" ? "overlay" : arg);
                break;
            case "voice":
            {
                var voices = _s.Request.Streams?.Voices;
                // A non-numeric or out-of-range index leaves the voice unchanged and shows no
                // loader.
                if (voices == null || !int.TryParse(arg, out int i) || i < 0 || i >= voices.Count) break;
                Busy("Переключаем озвучку");
                _s.SwitchVoice(voices[i]);
                break;
            }
            case "close":
                CloseMenu(true);
                break;
            case "hover":
            case "drag":
                // "off" passes NaN for the position, and the command name decides whether it is a
                // hover or a drag.
                _track.DevPointer(arg == "off" ? double.NaN : double.Parse(arg, CultureInfo.InvariantCulture), cmd == "drag");
                break;
            case "icons":
                DevIcons();
                break;
            case "row":
                if (!int.TryParse(arg, out int row) || row < 0 || row >= _menuRows.Count) break;
                FocusRow(_menuRows[row]);
                break;
            case "key":
            {
                if (!Enum.TryParse(arg, out Key key)) break;
                // The synthetic key goes to the focused element, or to the window when nothing
                // holds focus.
                Interactive target = FocusManager?.GetFocusedElement() as Interactive ?? this;
                target.RaiseEvent(new KeyEventArgs
                {
                    RoutedEvent = InputElement.KeyDownEvent,
                    Key = key,
                    Source = target
                });
                // The log names the focused control by Name, then by type, then as "—".
                string focus = (FocusManager?.GetFocusedElement() as Control)?.Name
                    ?? FocusManager?.GetFocusedElement()?.GetType().Name
                    ?? "—";
                Diag.Log("dev", $"плеер: клавиша {key} → {target.GetType().Name}; меню {_menu ?? "—"}; фокус {focus}");
                break;
            }
            case "hide":
                SetVisible(false);
                break;
            case "pip":
                MainWindow.Instance.EnterPip();
                break;
            case "frame":
                MainWindow.Instance.DevLogFrame("шаг");
                break;
            case "unpip":
                MainWindow.Instance.ExitPip(false);
                break;
        }
        // Snapshot, hide and wait steps skip Poke so the panel is not shown again, which would
        // otherwise alter the picture or undo the hide.
        if (cmd is not ("snap" or "hide" or "wait"))
            Poke();
    }

    /// <summary>
    /// Maps script names to toolbar buttons, with "guide"/"program" and "sound"/"audio" as aliases,
    /// and returns null for unknown names.
    /// </summary>
    private PlButton? DevButton(string name) => name switch
    {
        "play" => _play,
        "voice" => _voice,
        "subs" => _subs,
        "quality" => _quality,
        "speed" => _speed,
        "more" => _more,
        "full" => _full,
        "back" => _back,
        "next" => _nextEp,
        "channels" => _channels,
        "guide" or "program" => _guide,
        "fav" => _fav,
        "sound" or "audio" => _sound,
        "mute" => _mute,
        "back10" => _back10,
        "fwd10" => _fwd10,
        _ => null
    };
}
