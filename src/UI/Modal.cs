using Brivebex.Core;
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace Brivebex.UI;

/// Modal host: dialog-card / side sheet / picker; dismiss by scrim or Esc. Occupies the
/// full content area so nothing behind it can be clicked.
/// Pick(): returns a Task with the chosen item (caller awaits — no re-entry).
public static class Modal
{
    /// <summary>
    /// Single shared overlay, so only one dialog can be open at a time.
    /// </summary>
    private static Grid? _layer;
    /// <summary>
    /// Callback for the dialog currently shown; cleared before it runs so it fires once.
    /// </summary>
    private static Action? _onClose;
    public static event Action? StateChanged;
    public static bool IsOpen => _layer?.IsVisible == true;

    public static void Attach(Grid layer)
    {
        _layer = layer;
        layer.IsVisible = false;
        layer.Background = Cards.Brush("#A60B0C10");
        // Only clicks landing on the layer itself close it; clicks inside a child have another
        // Source.
        layer.PointerPressed += (_, e) => { if (e.Source == layer) Close(); }; // click on scrim
        // Handled so the Escape press is not also processed by controls behind the layer.
        layer.KeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }

    /// Generic centered card over the whole window. Any interactive control inside must return
    /// e.Handled = true from its PointerPressed to keep clicks from reaching the scrim.
    public static void Show(Control card, Action? onClose = null, double width = 560)
    {
        // Without Attach every Show call is silently ignored, and a pending onClose is never
        // invoked.
        if (_layer is null) return;
        // Closing first runs the previous dialog's onClose, so an awaiting Pick or Prompt resolves
        // before being replaced.
        Close();
        _onClose = onClose;
        var wrap = new Border
        {
            Background = Cards.Brush("#F5161922"),
            CornerRadius = new CornerRadius(22),
            Width = width,
            MaxHeight = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(24, 20),
            Child = card
        };
        // Reset because ShowSheet sets a different scrim brush on the same layer.
        _layer.Background = Cards.Brush("#A60B0C10");
        _layer.Children.Clear();
        _layer.Children.Add(wrap);
        _layer.IsVisible = true;
        // The layer must be focusable to receive the Escape KeyDown.
        _layer.Focusable = true;
        _layer.Focus();
        StateChanged?.Invoke();
    }

    /// Side sheet docked to the right: a title, an optional subtitle and note, and a scrolling body.
    public static void ShowSheet(string title, string? sub, Control body, string? note = null, Action? onClosed = null, double width = 540)
    {
        if (_layer is null) return;
        Close();
        _onClose = onClosed;
        var dock = new DockPanel();
        var hdr = new StackPanel { Spacing = 4, Margin = new Thickness(40, 44, 40, 12) };
        hdr.Children.Add(Tv.T(title, 30, FontWeight.ExtraBold, Tv.White, -0.5));
        if (!string.IsNullOrEmpty(sub)) hdr.Children.Add(Tv.T(sub, 15, FontWeight.Medium, Tv.Muted2));
        DockPanel.SetDock(hdr, Dock.Top);
        dock.Children.Add(hdr);
        if (!string.IsNullOrEmpty(note))
        {
            var n = Tv.T(note, 13.5, FontWeight.Medium, Tv.Muted2, 0, 3);
            n.Margin = new Thickness(40, 10, 40, 30);
            DockPanel.SetDock(n, Dock.Bottom);
            dock.Children.Add(n);
        }
        // body claims the remaining height and scrolls on its own so the note always shows
        dock.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = new Border { Padding = new Thickness(40, 8, 40, 16), Child = body } });
        var wrap = new Border { Background = Cards.Brush("#F70E1018"), Width = width, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch, BoxShadow = BoxShadows.Parse("-24 0 60 0 #80000000"), Child = dock };
        // Sheet uses its own scrim brush; Show restores the card scrim.
        _layer.Background = Cards.Brush("#9E07080D");
        _layer.Children.Clear();
        _layer.Children.Add(wrap);
        _layer.IsVisible = true;
        _layer.Focusable = true;
        _layer.Focus();
        StateChanged?.Invoke();
    }

    public static void Close()
    {
        // Guarding on visibility makes repeated Close calls harmless and keeps onClose from firing
        // twice.
        if (_layer is null || !_layer.IsVisible) return;
        _layer.IsVisible = false;
        _layer.Children.Clear();
        // Swap before invoking so a callback that opens another dialog keeps its own onClose.
        var cb = _onClose; _onClose = null;
        // Listeners see IsOpen false before the callback runs.
        StateChanged?.Invoke();
        cb?.Invoke();
    }

    /// Picker: header + rows; each row returns its object. null on dismiss (scrim/Esc).
    public static Task<T?> Pick<T>(string caption, string title, IEnumerable<(T value, string name, string? meta, bool primary)> items) where T : class
    {
        // Async continuations stop awaiting code from running inside Close while the layer is
        // being torn down.
        var tcs = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = caption, Classes = { "caps" } });
        panel.Children.Add(new TextBlock { Text = title, Classes = { "h2" }, Margin = new Thickness(0, 0, 0, 8) });
        // Stays null unless a row is clicked, so dismissing by scrim or Escape yields null.
        T? chosen = null;
        foreach (var it in items)
        {
            // Copied into locals so each click handler captures its own row's value.
            var v = it.value; var name = it.name; var meta = it.meta; var primary = it.primary;
            var stack = new StackPanel();
            var n = new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, FontSize = 15 };
            stack.Children.Add(n);
            TextBlock? m = null;
            if (!string.IsNullOrEmpty(meta)) { m = new TextBlock { Text = meta, Classes = { "muted" }, FontSize = 12 }; stack.Children.Add(m); }
            var btn = new Button { Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 10) };
            btn.Classes.Set("primary", primary);
            if (primary) { n.Foreground = Cards.Brush("#0B0C10"); if (m is not null) m.Foreground = Cards.Brush("#4A4F5E"); } // dark-on-white contrast
            // Set the choice before Close, because Close triggers the callback that completes the
            // task.
            btn.Click += (_, _) => { chosen = v; Close(); };
            panel.Children.Add(btn);
        }
        var scroll = new ScrollViewer { Content = panel, MaxHeight = 660 };
        // An empty items sequence still opens a picker with only the header; it resolves null on
        // dismiss.
        Show(scroll, () => tcs.TrySetResult(chosen), 560);
        return tcs.Task;
    }

    /// Single-line text prompt (e.g. a PIN or a voice name). Returns null on dismiss; the entered text otherwise.
    public static Task<string?> Prompt(string title, string hint, bool secret = false)
    {
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Null on dismiss; an empty box submitted by OK or Enter can also give null or an empty
        // string.
        string? result = null;
        var box = new TextBox { Watermark = hint, FontSize = 22, TextAlignment = Avalonia.Media.TextAlignment.Center };
        if (secret) box.PasswordChar = '•';
        var ok = new Button { Classes = { "primary" }, Content = "Готово" };
        ok.Click += (_, _) => { result = box.Text; Close(); };
        // Enter submits just like the OK button.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { result = box.Text; Close(); e.Handled = true; } };
        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = title, Classes = { "h2" }, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        panel.Children.Add(ok);
        Show(panel, () => tcs.TrySetResult(result), 400);
        Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Background); // can't focus a not-yet-measured control
        // Dev mode (BRIVEBEX_DEV_PROMPT): fill after 2 s
        if (DevFixtures.On)
        {
            var dev = System.Environment.GetEnvironmentVariable("BRIVEBEX_DEV_PROMPT");
            if (!string.IsNullOrEmpty(dev))
            {
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                // Stopped on its first tick so it fills the value only once; a prompt already closed
                // is left alone, so a later dialog is not closed in its place.
                timer.Tick += (_, _) => { timer.Stop(); if (tcs.Task.IsCompleted) return; box.Text = dev; result = dev; Close(); };
                timer.Start();
            }
        }
        return tcs.Task;
    }
}
