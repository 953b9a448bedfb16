using System.Security.Cryptography;
using System.Text;

namespace Brivebex.Core;

/// <summary>
/// PIN на настройки. Не для защиты от целенаправленной атаки — от случайных
/// изменений. Хэш с солью (PBKDF2), не plaintext.
/// </summary>
public static class SettingsLock
{
    private const string Key = "settings_pin";
    private const int Iterations = 200_000;

    public const int MaxFails = 5;
    private const int PauseMs = 60_000;
    /// <summary>
    /// Counters are static and in memory only, so an app restart clears both the failure count and
    /// the pause.
    /// </summary>
    private static int _fails;
    private static long _pauseUntil;

    /// <summary>Задан ли PIN.</summary>
    public static bool IsSet => Storage.GetSecret(Key) != "";

    public static int Fails => _fails;

    /// <summary>Сколько ещё не пускают; после паузы счёт начинается заново.</summary>
    public static TimeSpan PauseLeft => TimeSpan.FromMilliseconds(
        Math.Max(0, _pauseUntil - Environment.TickCount64));

    /// <summary>
    /// Four to eight ASCII digits only; Set itself does not check this.
    /// </summary>
    public static bool IsValid(string? pin) =>
        pin is { Length: >= 4 and <= 8 } && pin.All(char.IsAsciiDigit);

    /// <summary>Установить новый PIN (или заменить). Хэш с солью, не plaintext.</summary>
    public static async Task Set(string pin)
    {
        // Fresh random salt per Set, so equal PINs produce different stored strings.
        var salt = RandomNumberGenerator.GetBytes(16);
        // 200k итераций на слабом устройстве — сотни мс, поэтому не в потоке UI.
        var hash = await Task.Run(() => Derive(pin, salt, Iterations, 32));
        // Format pbkdf2$iterations$salt$hash; the iteration count is stored so Matches keeps
        // working if Iterations changes.
        Storage.SetSecret(Key, $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}");
        Reset();
    }

    /// <summary>Снять PIN — ключ исчез.</summary>
    public static void Clear()
    {
        Storage.SetSecret(Key, null);
        Reset();
    }

    public static async Task<bool> Verify(string? pin)
    {
        // During a pause no hash is computed and the failure count does not grow.
        if (PauseLeft > TimeSpan.Zero) return false;
        var stored = Storage.GetSecret(Key);
        var ok = await Task.Run(() => Matches(stored, pin));
        if (ok) Reset();
        else if (++_fails >= MaxFails)
        {
            // After the fifth wrong entry the count restarts and a 60 s pause begins.
            _fails = 0;
            _pauseUntil = Environment.TickCount64 + PauseMs;
        }
        return ok;
    }

    private static void Reset() { _fails = 0; _pauseUntil = 0; }

    private static bool Matches(string stored, string? pin)
    {
        var p = stored.Split('$');
        // Rejects malformed records and bounds the iteration count read from storage, so a
        // corrupted record cannot cause an excessively long derivation.
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var iter)
            || iter is < 1 or > 10_000_000) return false;
        try
        {
            var hash = Convert.FromBase64String(p[3]);
            // Hash length comes from the record, and the comparison runs in constant time for
            // equal lengths.
            return hash.Length > 0 && CryptographicOperations.FixedTimeEquals(
                Derive(pin!, Convert.FromBase64String(p[2]), iter, hash.Length), hash);
        }
        catch { return false; }
    }

    private static byte[] Derive(string pin, byte[] salt, int iter, int len) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, iter, HashAlgorithmName.SHA256, len);
}
