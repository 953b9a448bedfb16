using System.Globalization;

namespace Brivebex.Core;

/// Замеры скорости источников: в лог и в панель (Diag.Error; закрытая сборка — только лог).
public static class PlayReport
{
    /// kind: "probe" — замер копии перед переключением, "deficit" — канал не тянет и качество
    /// снижено до next. kbps — кбит/с, speed — во сколько раз быстрее реального времени.
    public static void Speed(string kind, string url, string quality, string voice, int kbps, double speed, string? next = null)
    {
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "?";
        Diag.Error("speed", $"{kind}: «{voice}» {quality}{(next != null ? " → " + next : "")} · ×{speed.ToString("0.00", CultureInfo.InvariantCulture)} · {kbps} кбит/с · {host}", url);
    }
}
