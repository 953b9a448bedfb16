using System.Security.Cryptography;
using System.Text;

namespace Brivebex.Core;

/// Вход: токен аккаунта хранится в Storage.
public static class Auth
{
    public static string Token
    {
        get => Storage.Get("token", "");
        set => Storage.Set("token", string.IsNullOrEmpty(value) ? null : value);
    }

    public static bool IsAuthed => Token != "";

    /// Сервер сообщил, что устройство отвязано.
    public static bool Revoked { get; set; }

    public static Task Logout()
    {
        Token = "";
        Storage.Set("profile_id", null);
        Capi.Instance.ProfileId = "";
        Revoked = false;
        return Task.CompletedTask;
    }
}

/// Доказательство приложения для /api/iptv: ключ, выданный при привязке устройства,
/// подписывает путь запроса и время.
public static class AppProof
{
    public static void Save(string uid, string key)
    {
        Storage.Set("proof_uid", uid == "" ? null : uid);
        Storage.Set("proof_key", key == "" ? null : key);
    }

    /// "uid.время.подпись"; без ключа — пусто.
    public static string Make(string apiPath)
    {
        var uid = Storage.Get("proof_uid", ""); var key = Storage.Get("proof_key", "");
        if (uid == "" || key == "") return "";
        var ts = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)Clock.SkewMs) / 1000;
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var sig = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes($"{uid}:{ts}:{apiPath}"))).ToLowerInvariant();
        return $"{uid}.{ts}.{sig}";
    }
}

/// Расхождение часов ПК с сервером (по заголовку Date), мс: плюс — сервер впереди.
public static class Clock
{
    public static double SkewMs { get; set; }
}

public static class Config
{
    public static string Version { get; } =
        typeof(Config).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";
}
