using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace Brivebex.UI;

/// <summary>
/// Simple stack-based navigation over a single host ContentControl.
/// Every screen opens in the SAME window; there are no extra windows.
/// </summary>
public static class Nav
{
    private static readonly Stack<Control> Stack = new();
    public static ContentControl Host { get; set; } = null!;

    /// <summary>Raised after the visible state changes (push / reset / back).</summary>
    public static event Action? Changed;

    public static Control? Current => Stack.Count > 0 ? Stack.Peek() : null;
    /// <summary>
    /// Snapshot in pop order, so index 0 is the current screen.
    /// </summary>
    public static IReadOnlyList<Control> All => Stack.ToArray();

    /// <summary>Whether the back button should be available.</summary>
    public static bool CanGoBack => Stack.Count > 1;

    public static void Push(Control screen)
    {
        // The covered screen is kept undisposed so Back can return to it.
        Stack.Push(screen);
        Show(screen);
    }

    /// <summary>Start over with a single screen.</summary>
    public static void Reset(Control screen)
    {
        foreach (var c in Stack) (c as IDisposable)?.Dispose();
        Stack.Clear();
        Push(screen);
    }

    /// <summary>
    /// Go back. If the current screen implements <see cref="IBackHandler"/>
    /// it gets first chance (e.g. one wizard step back before leaving the flow).
    /// Returns false if there was nowhere to go back to.
    /// </summary>
    public static bool Back()
    {
        // The handler is asked before the count check, so a lone screen can still step back
        // internally; then nothing is popped.
        if (Current is IBackHandler h && h.HandleBack())
        {
            Changed?.Invoke();
            return true;
        }
        if (Stack.Count <= 1) return false;
        (Stack.Pop() as IDisposable)?.Dispose();
        Show(Stack.Peek());
        return true;
    }

    private static void Show(Control c)
    {
        // Without a Host the stack still changes, but nothing is displayed.
        if (Host != null) Host.Content = c;
        // Subscribers run before the screen's own OnShown.
        Changed?.Invoke();
        (c as IScreen)?.OnShown();
    }

    /// <summary>Notify subscribers the visible state changed without a navigation.</summary>
    public static void NotifyChanged() => Changed?.Invoke();
}
