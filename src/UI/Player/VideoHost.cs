using Avalonia.Controls;
using Avalonia.Platform;

namespace Brivebex.UI.Player;

/// <summary>
/// Нативное дочернее окно под видео: его handle уходит в mpv как wid.
/// Окно создаёт сама платформа (X11 / Win32) — мы только сообщаем о нём.
/// </summary>
public sealed class VideoHost : NativeControlHost
{
    /// <summary>Поднимается, когда платформа создала дочернее окно (handle — XID или HWND).</summary>
    public event Action<IPlatformHandle>? HandleCreated;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var h = base.CreateNativeControlCore(parent);
        HandleCreated?.Invoke(h);
        return h;
    }
}
