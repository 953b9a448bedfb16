/*
 * Drives the player overlay's interactive side: the stats box, seek scrubbing with its time
 * bubble, auto-hiding chrome, fullscreen and picture-in-picture switching, keyboard shortcuts and
 * the popup menus. Only one menu exists at a time, tracked by _menu, _menuAnchor, _menuParent and
 * _menuRows. OpenMenu always closes the current menu before building a new one, and CloseMenu
 * resets all of those fields and the scrim. A key goes first to the "next" card, then to MenuKey
 * while a menu is open, then to the global shortcuts.
 */
using System;
using System.Linq;
using Brivebex.Core;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Brivebex.UI.Player;

public sealed partial class PlayerOverlay : Window
{
    /// <summary>
    /// Adds a header and one two-column row per key, storing each row and its value text in
    /// _statLines. RenderStats looks rows up by the same four strings.
    /// </summary>
    private void BuildStats()
    {
        _statRows.Children.Add(Pk.Caps("Статистика", 15, 0.55));
        var keys = new[] { "Видео", "Раздача", "Источник", "Буфер" };
        foreach (var key in keys)
        {
            // The key column sizes to its text; the value fills the rest, right-aligned and
            // wrapping rather than trimmed.
            var g = new Grid { ColumnDefinitions = new("Auto,*") };
            var k = Pk.T(17, FontWeight.Medium, .55);
            k.Text = key; k.Margin = new(0, 0, Pk.P(14), 0); k.VerticalAlignment = VerticalAlignment.Top;
            var v = Pk.T(17, FontWeight.SemiBold, 1, figures: true);
            v.TextWrapping = TextWrapping.Wrap;
            v.TextTrimming = TextTrimming.None;
            v.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(v, 1);
            g.Children.Add(k); g.Children.Add(v);
            _statRows.Children.Add(g);
            _statLines[key] = (g, v);
        }
        _statBox.Child = _statRows;
        _statBox.Margin = new(Pk.P(96), Pk.P(180), 0, 0);
    }

    private void RenderStats()
    {
        // A row is hidden only when the value is exactly the empty string. A null value keeps the
        // row visible with empty text.
        void Line(string k, string? v)
        {
            var (row, val) = _statLines[k];
            row.IsVisible = v is not "";
            val.Text = v;
        }
        Line("Видео", _s.VideoInfo);
        Line("Раздача", _s.SwarmInfo);
        // Joins the voice name and quality, skipping null or empty parts. Voice "A" with no
        // quality gives "A"; if both are missing the result is "", which hides the row.
        Line("Источник", string.Join(" · ", new[] { _s.CurrentVoice?.Name, _s.CurrentQuality }.Where(x => !string.IsNullOrEmpty(x))));
        // Rounds to whole seconds, so 12.6 shows as "13 с". Zero or negative yields "", which
        // hides the row.
        Line("Буфер", _s.CacheSeconds > 0 ? $"{_s.CacheSeconds:0} с" : "");
    }

    private void SetStats(bool on)
    {
        _stats = on;
        // Persists the choice, storing "1" when on and null when off.
        Storage.Set("player_stats", on ? "1" : null);
        _statBox.IsVisible = on;
        // Values are refreshed only when the box is shown.
        if (on) RenderStats();
    }

    private void OnScrub(double frac, bool commit)
    {
        // Seeking is ignored for live streams and whenever the duration is unknown or zero.
        if (_s.Request.IsLive || _s.Duration <= 0) return;
        // The menu closes without restoring focus so the drag keeps the pointer's focus.
        if (_menu is not null) CloseMenu(false);
        _dragFrac = frac;
        Poke();
        // On commit the fraction becomes a time: 0.25 of a 3600 s video seeks to 900 s. Resetting
        // _dragFrac to NaN lets the bubble fall back to the hover position.
        if (commit) { _s.Seek(frac * _s.Duration); _dragFrac = double.NaN; }
        // The deep scrim stays while a menu is open or the thumb is still dragged.
        SetDeep(_menu is not null || _track.Dragging);
        Render();
        UpdateDefault();
    }

    /// <summary>Пузырь: целевое время над точкой.</summary>
    private void RenderBubble()
    {
        double dur = _s.Duration;
        // Uses the drag fraction while dragging, otherwise the hover fraction; NaN in either case
        // hides the bubble.
        double f = _track.Dragging ? _dragFrac : _hoverFrac;
        bool show = !_track.ReadOnly && dur > 0 && !double.IsNaN(f) && _timeRow.IsVisible;
        _bubble.IsVisible = show;
        if (!show) return;
        double t = f * dur;
        _bubbleTime.Text = Fmt(t);
        double d = t - _s.Position;
        // Differences under one second show no delta. Position 100 s with target 160 s gives "+"
        // followed by Fmt(60); backwards uses the typographic minus sign.
        _bubbleDelta.Text = Math.Abs(d) < 1 ? "" : (d > 0 ? "+" : "−") + Fmt(Math.Abs(d));
        _bubbleDelta.IsVisible = _bubbleDelta.Text != "";
        _bubble.Measure(Size.Infinity);
        double w = _bubble.DesiredSize.Width, h = _bubble.DesiredSize.Height;
        double lw = _bubbleLayer.Bounds.Width;
        // Centers the bubble on the point but lets it overhang either edge by at most P(24). The
        // Math.Max keeps the upper bound at or above the lower one when the bubble is wider than
        // the layer, which Math.Clamp requires.
        double x = Math.Clamp(f * lw - w / 2, -Pk.P(24), Math.Max(-Pk.P(24), lw - w + Pk.P(24)));
        Canvas.SetLeft(_bubble, x);
        // Places the bubble's bottom edge P(26) above the layer's vertical center.
        Canvas.SetTop(_bubble, _bubbleLayer.Bounds.Height / 2 - Pk.P(26) - h);
    }

    /// <summary>
    /// Marks user activity and brings the chrome back. The caller attributes fill in who and line,
    /// and the dev log is throttled to one entry per 0.4 s.
    /// </summary>
    private void Poke([System.Runtime.CompilerServices.CallerMemberName] string who = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        if (DevFixtures.On && (DateTime.UtcNow - _pokeLogAt).TotalSeconds > 0.4) { _pokeLogAt = DateTime.UtcNow; Diag.Log("dev", $"панель: Poke из {who}:{line}"); }
        _lastMove = DateTime.UtcNow;
        if (!_visible) SetVisible(true);
    }

    private void SetVisible(bool v)
    {
        _visible = v;
        // Hides with opacity rather than IsVisible, so layout does not change. Hit testing is
        // switched off separately so invisible controls take no clicks.
        foreach (var c in new Control[] { _top, _bottom, _scrimTop, _scrimBottom }) c.Opacity = v ? 1 : 0;
        _top.IsHitTestVisible = v; _bottom.IsHitTestVisible = v;
        _pipLayer.Opacity = v ? 1 : 0; _pipLayer.IsHitTestVisible = v;
        // The pointer is hidden together with the chrome.
        Cursor = v ? Cursor.Default : new Cursor(StandardCursorType.None);
        // The next card and toast are re-placed after every visibility change.
        PlaceNextCard();
        PlaceToast();
    }

    /// <summary>ScrimDeep — когда открыто меню/перетаскивается; иначе ScrimLow (компактная панель).</summary>
    private void SetDeep(bool deep)
    {
        // The deep variant is both taller (460 vs 420) and uses the darker brush.
        _scrimBottom.Height = deep ? Pk.P(460) : Pk.P(420);
        _scrimBottom.Background = deep ? ScrimDeep : ScrimLow;
    }

    /// <summary>Play — белая, только когда нет меню, карточки «следом» и другая кнопка не держит курсор.</summary>
    private void UpdateDefault()
    {
        // Any chrome button other than play, the track, or either next-card button under the
        // cursor counts as hot.
        bool toolHot = _chrome.Any(b => b != _play && b.Hot) || _track.Hot || _nextGo.Hot || _nextAlt.Hot;
        _play.White = _menu is null && !toolHot && !_nextCard.IsVisible;
    }

    private void ToggleFullscreen()
    {
        var mw = MainWindow.Instance;
        // In PiP the fullscreen shortcut leaves PiP instead, passing true to ExitPip.
        if (mw.InPip) { mw.ExitPip(true); return; }
        mw.WindowState = mw.WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;
        // Activation is posted at Background priority so it runs after the window-state change has
        // been handled.
        Dispatcher.UIThread.Post(() => Activate(), DispatcherPriority.Background);
    }

    private void TogglePip()
    {
        var mw = MainWindow.Instance;
        if (mw.InPip) mw.ExitPip(false); else mw.EnterPip();
    }

    private Control BuildPip()
    {
        _pipPlay.HorizontalAlignment = HorizontalAlignment.Center; _pipPlay.VerticalAlignment = VerticalAlignment.Center;
        // The PiP layer stacks a non-interactive scrim, the centered play button, back and close
        // at top right, and the progress bar.
        _pipPlay.Click += () => _s.TogglePause();
        _pipBack.Click += () => MainWindow.Instance.ExitPip(false);
        _pipClose.Click += () => _close();
        // затемнение маленького окна
        _pipLayer.Children.Add(new Border { Background = Scrim(.55, .12, .55), IsHitTestVisible = false });
        _pipLayer.Children.Add(_pipPlay);
        _pipLayer.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(10),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Children = { _pipBack, _pipClose },
        });
        _pipLayer.Children.Add(_pipProgress);
        // The 250 ms opacity transition makes SetVisible fade the PiP controls instead of
        // switching them abruptly.
        _pipLayer.Transitions = new() { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) } };
        return _pipLayer;
    }

    private void OnPip(bool on)
    {
        // Entering or leaving PiP cancels any armed drag, and Topmost keeps the small window above
        // others.
        _pip = on; _dragArmed = false;
        Topmost = on;
        if (on && _menu is not null) CloseMenu(false);
        // The regular chrome, scrims and menu layer are hidden in PiP. The stats box returns on
        // exit only if stats are enabled.
        foreach (var c in new Control[] { _top, _bottom, _scrimTop, _scrimBottom, _menuLayer }) c.IsVisible = !on;
        _statBox.IsVisible = !on && _stats;
        _pipLayer.IsVisible = on;
        // Refreshing the activity time before SetVisible(true) shows the controls on every switch.
        _lastMove = DateTime.UtcNow;
        SetVisible(true);
        Render();
        Dispatcher.UIThread.Post(() => Activate(), DispatcherPriority.Background);
    }

    private static bool Inside(Visual? v, Visual box)
    {
        // Walks from v up through its visual parents; returns true if box is v itself or any
        // ancestor. A null v returns false.
        for (; v is not null && box is not null; v = v.GetVisualParent())
            if (ReferenceEquals(v, box)) return true;
        return false;
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Every key press counts as activity, even one that goes unhandled.
        Poke(); _s.UserActive();
        // Handled is set up front, and only the default branch clears it, so unmapped keys reach
        // other handlers.
        e.Handled = true;
        // While the next card is up, confirm keys start the next item and back keys dismiss the
        // card, before any menu or shortcut.
        if (_nextCard.IsVisible && e.Key is Key.Enter or Key.Space or Key.MediaNextTrack) { NextGo(false); return; }
        if (_nextCard.IsVisible && e.Key is Key.Back or Key.Escape or Key.BrowserBack) { NextAlt(); return; }
        // MenuKey returns false for keys it does not own, and those fall through to the global
        // shortcuts.
        if (_menu is not null && MenuKey(e.Key)) return;   // меню: стрелки/Enter/Esc — меню
        switch (e.Key)
        {
            case Key.Space or Key.K or Key.MediaPlayPause: _s.TogglePause(); break;
            // Seeking is asymmetric: Left steps back 10 s, Right forward 30 s, and with Shift both
            // step 60 s.
            case Key.Left: _s.SeekBy(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -60 : -10); break;
            case Key.Right: _s.SeekBy(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 60 : 30); break;
            case Key.J: _s.SeekBy(-10); break;
            case Key.L: _s.SeekBy(30); break;
            // Эфир — переключение канала, иначе громкость
            case Key.Up: if (_s.Request.IsLive) Zap(-1); else _s.SetVolume(_s.Volume + 5); break;
            case Key.Down: if (_s.Request.IsLive) Zap(1); else _s.SetVolume(_s.Volume - 5); break;
            case Key.PageUp: Zap(-1); break;
            case Key.PageDown: Zap(1); break;
            case Key.M: _s.ToggleMute(); break;
            case Key.A: _s.CycleAudio(); break;
            case Key.C or Key.S: _s.CycleSubtitle(); break;
            case Key.N: PlayNextNow(); break;
            case Key.Enter or Key.F or Key.F11: ToggleFullscreen(); break;
            case Key.P: TogglePip(); break;
            // Esc in PiP returns to the app, and Esc in fullscreen only leaves fullscreen. Any
            // other of these keys, or Esc in a normal window, closes the player.
            case Key.Back or Key.Escape or Key.BrowserBack or Key.MediaStop:
                // PiP: Esc возвращает в приложение; остальные клавиши закрывают плеер
                if (_pip && e.Key == Key.Escape) { MainWindow.Instance.ExitPip(false); break; }
                // Фуллскрин: Esc = вернуть размер
                if (MainWindow.Instance.WindowState == WindowState.FullScreen && e.Key == Key.Escape)
                    MainWindow.Instance.WindowState = WindowState.Normal;
                else _close();
                break;
            // G / I — программа передач
            case Key.G or Key.I: if (_guide.IsVisible) ToggleMenu("program", _guide, byKey: true); break;
            // скорость: . / ,
            case Key.OemPeriod: _s.SetSpeed(_s.Speed + .25); break;
            case Key.OemComma: _s.SetSpeed(_s.Speed - .25); break;
            default: e.Handled = false; break;
        }
    }

    /// <summary>Меню: стрелки — по пунктам, Enter/Space — выбор, ◀/▶ и Esc — уровень.</summary>
    private bool MenuKey(Key key)
    {
        // Returns true when the key was consumed by the menu.
        switch (key)
        {
            case Key.Up or Key.Down: MoveRow(key == Key.Down ? 1 : -1); return true;
            case Key.Enter or Key.Space:
                // Enter or Space clicks the focused menu row.
                if (FocusManager?.GetFocusedElement() is PlButton b && _menuRows.Contains(b)) { b.PerformClick(true); return true; }
                // With focus outside the rows, Enter moves into the list, landing on the selected
                // row or the first one. Space falls through to play/pause.
                if (key == Key.Enter) { MoveRow(1); return true; }        // из фокуса кнопки ▼ Enter входит в пункт
                return false;
            case Key.Right:
                // Right opens only rows with a chevron, but it is consumed either way.
                if (FocusManager?.GetFocusedElement() is PlButton r && _menuRows.Contains(r) && r.Chevron) r.PerformClick(true);
                return true;
            // Left goes up a level only inside a submenu; at the top level it does nothing.
            case Key.Left: if (_menuParent is not null) BackToParent(true); return true;
            case Key.Back or Key.Escape or Key.BrowserBack or Key.MediaStop: if (_menuParent is not null) BackToParent(true); else CloseMenu(); return true;
            // Returning false lets OnKey toggle the guide even while a menu is open.
            case Key.G or Key.I: return false;     // к открытию/закрытию гида
            default: return false;
        }
    }

    private void MoveRow(int dir)
    {
        // Only enabled, focusable rows take part in navigation.
        var rows = _menuRows.Where(b => b.IsEffectivelyEnabled && b.Focusable).ToList();
        if (rows.Count == 0) return;
        PlButton? focused = FocusManager?.GetFocusedElement() as PlButton;
        // From a focused row the move clamps at the ends instead of wrapping: with 5 rows and
        // index 4 focused, Down stays on index 4.
        int i = focused is null ? -1 : rows.IndexOf(focused);
        var target = i >= 0 ? rows[Math.Clamp(i + dir, 0, rows.Count - 1)]
            : rows.FirstOrDefault(b => b.Tag as string == "sel") ?? rows[0];
        FocusRow(target);
    }

    private static void FocusRow(PlButton? b)
    {
        if (b is null) return;
        b.Focus(NavigationMethod.Directional);
        b.BringIntoView();
    }

    private void ToggleMenu(string kind, PlButton anchor, bool? byKey = null)
    {
        // Pressing the same anchor for the same kind of menu closes it; any other combination
        // opens the new menu in its place.
        if (_menu == kind && ReferenceEquals(_menuAnchor, anchor)) { CloseMenu(); return; }
        OpenMenu(kind, anchor, byKey ?? anchor.ByKey);
    }

    private void OpenMenu(string kind, PlButton anchor, bool byKey, string? parent = null)
    {
        // An open menu is closed first without restoring focus, since the new menu takes focus
        // itself.
        CloseMenu(false);
        _menu = kind; _menuParent = parent; _menuAnchor = anchor;
        anchor.IsOpen = true;
        // пункты — в прокручиваемом списке
        _menuList = new StackPanel { Margin = new(Pk.P(8)) };
        _menuScroll = new ScrollViewer
        {
            Content = _menuList,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        _menuHead = new();
        _menuBox = new()
        {
            Width = kind switch { "more" or "channels" => Pk.P(500), "program" => Pk.P(620), "source" or "copyask" => Pk.P(660), _ => Pk.P(470) },
            Background = Pk.MenuBg, CornerRadius = new(Pk.P(30)),
            Padding = new(Pk.P(14) - Pk.P(8), Pk.P(16), Pk.P(14) - Pk.P(8), Pk.P(14) - Pk.P(8)),
            BoxShadow = Pk.MenuShadow, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom,
            Child = new StackPanel { Children = { _menuHead, _menuScroll } },
        };
        // Не даём колесу скроллить подложку панели во время открытого меню
        _menuBox.PointerWheelChanged += (_, e) => e.Handled = true;
        FillMenu();
        // The box is filled before it goes into the layer and is positioned.
        _menuLayer.Children.Add(_menuBox);
        PlaceMenu();
        SetDeep(true);
        UpdateDefault();
        // Focusing is posted at Loaded priority so the rows are in the visual tree before Focus is
        // called.
        if (byKey) // выбранный пункт, иначе первый доступный
            Dispatcher.UIThread.Post(() =>
            {
                var target = _menuRows.FirstOrDefault(b => b.Tag as string == "sel") ?? _menuRows.FirstOrDefault(b => b.IsEffectivelyEnabled);
                FocusRow(target);
            }, DispatcherPriority.Loaded);
        Render();
        Poke();      // открытое меню = интерфейс жив
    }

    private void CloseMenu(bool restoreFocus = true)
    {
        // Does nothing when no menu is open.
        if (_menu is null) return;
        var anchor = _menuAnchor;
        // Фокус возвращаем на якорь, только если он стоял на пункте меню не под указателем
        bool returnFocus = restoreFocus && FocusManager?.GetFocusedElement() is PlButton b
            && _menuRows.Contains(b) && b.Hot && !b.IsPointerOver;
        _menuLayer.Children.Clear();
        _menuBox = null; _menuScroll = null; _menuList = null;
        _menu = null; _menuParent = null; _menuAnchor = null; _menuRows.Clear();
        if (anchor is not null) anchor.IsOpen = false;
        // After closing, the scrim stays deep only while the track is dragged.
        SetDeep(_track.Dragging);
        UpdateDefault();
        // Focus goes back to the anchor only if it is still effectively visible.
        if (returnFocus && anchor is not null && anchor.IsEffectivelyVisible) anchor.Focus(NavigationMethod.Directional);
        Render();
    }

    private void BackToParent(bool byKey)
    {
        // Voice submenus return to the voice menu, focusing the "row-source" row when reached by
        // key.
        if (_menuParent == "voice")
        {
            OpenMenu("voice", _voice, false);
            if (byKey) Dispatcher.UIThread.Post(() =>
                FocusRow(_menuRows.FirstOrDefault(b => b.Name == "row-source") ?? _menuRows.FirstOrDefault()),
                DispatcherPriority.Loaded);
            return;
        }
        // Any parent other than "voice" or "more", including none, simply closes the menu.
        if (_menuParent != "more") { CloseMenu(); return; }
        // The current kind is saved before OpenMenu overwrites _menu. Coming back from "speed"
        // focuses "row-speed".
        var from = _menu;
        OpenMenu("more", _more, false);
        // фокус — на пункт, из которого пришли
        if (byKey) Dispatcher.UIThread.Post(() => FocusRow(_menuRows.FirstOrDefault(b => b.Name == "row-" + from) ?? _menuRows.FirstOrDefault()), DispatcherPriority.Loaded);
    }

    /// <summary>Меню над панелью, правым краем к кнопке-якорю; корректируем только Margin.</summary>
    private void PlaceMenu()
    {
        // Placement waits until the menu exists and the root has a nonzero size.
        if (_menuBox is null || _menuAnchor is null || _menuScroll is null) return;
        double w = _root.Bounds.Width, h = _root.Bounds.Height;
        if (w <= 0 || h <= 0) return;
        // Uses the anchor's top-right corner in root coordinates, with a fallback near the
        // bottom-right if translation fails.
        var a = _menuAnchor.TranslatePoint(new(_menuAnchor.Bounds.Width, 0), _root) ?? new(w - Pk.P(96), h);
        var p = _panel.TranslatePoint(new(0, 0), _root);
        double top = p?.Y ?? h - Pk.P(200);
        double width = _menuBox.Width;
        // Aligns the menu's right edge to the anchor's, keeping a P(96) margin on both sides. Root
        // 1920, width 470, margin 96, anchor right at 1800: min(1330, 1354) = 1330. If the bounds
        // conflict, the left margin wins.
        double left = Math.Max(Pk.P(96), Math.Min(a.X - width, w - Pk.P(96) - width));
        // The bottom margin puts the box P(18) above the panel's top edge.
        double bottom = h - top + Pk.P(18);
        _menuBox.Margin = new(Math.Max(0, left), 0, 0, bottom);
        // Высота списка — по числу рядов, но не выше места над панелью; больше — прокрутка
        double rowH = Pk.P(64) + Pk.P(4), safe = Pk.P(8);
        // скорость — до 10 рядов, остальные меню — до 8
        double rows = _menu == "speed" ? 10 : 8;
        // The cap is rows × (64 + 4) plus 16, limited by the space above the panel. It is never
        // less than two row heights.
        _menuScroll.MaxHeight = Math.Max(Pk.P(64) * 2,
            Math.Min(rows * rowH + 2 * safe, top - Pk.P(18) - Pk.P(64) - Pk.P(80)));
    }
}
