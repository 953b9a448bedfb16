/*
 * Keeps a random 8-character device ID in Storage, derives two fingerprints from it and from OS
 * data, and registers them with the server through Bind. Uid loads or generates the ID lazily and
 * caches it in _uid. Regenerate replaces the ID in both the cache and Storage, so Fingerprint, the
 * bind URL and later reads all see the new value. StableFingerprint uses only the OS-native ID,
 * which NativeId reads once, so it survives a regenerated UID. Bind sends both fingerprints with
 * the auth token, then stores the returned proof and the revocation flag.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Brivebex.Core;

/// <summary>ID устройства: один ID = один экземпляр приложения.</summary>
public static class Device
{
    /// <summary>
    /// An empty string means the ID has not been loaded yet in this process; Uid returns any
    /// non-empty value unchanged.
    /// </summary>
    private static string _uid = "";
    private const string UidKey = "device_uid";
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    public static string Uid
    {
        get
        {
            if (_uid != "") return _uid;
            var stored = Storage.Get(UidKey, "");
            // A stored value is accepted only if it is exactly 8 characters, the length Regenerate
            // produces; anything else, including a missing key, is replaced and persisted.
            return _uid = stored.Length == 8 ? stored : Regenerate();
        }
    }

    /// <summary>Выпустить новый ID: прежний (и привязку) больше никто не знает.</summary>
    public static string Regenerate()
    {
        // Each of the 8 random bytes picks a character by its remainder modulo the 36-character
        // alphabet; for example, byte 40 gives index 4, which is 'e'.
        string uid = new(RandomNumberGenerator.GetBytes(8)
            .Select(x => Alphabet[x % Alphabet.Length]).ToArray());
        Storage.Set(UidKey, uid);
        return _uid = uid;
    }

    /// <summary>Нативный ID ОС для <see cref="StableFingerprint"/>. Windows: MachineGuid. macOS: IOPlatformUUID.
    /// Linux: /etc/machine-id. Пусто — ID прочитать не удалось.</summary>
    private static string? _nativeId;
    /// <summary>
    /// ReadNativeId returns "" rather than null on failure, so a failed read is also cached and is
    /// not retried within the process.
    /// </summary>
    public static string NativeId => _nativeId ??= ReadNativeId();

    private static string ReadNativeId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return k?.GetValue("MachineGuid") as string ?? "";
            }
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                { RedirectStandardOutput = true, UseShellExecute = false };
                using var p = Process.Start(psi);
                var outv = p?.StandardOutput.ReadToEnd() ?? "";
                // The output is read to the end before waiting, so the child process cannot stall
                // on a full pipe; the wait itself is capped at 3000 ms.
                p?.WaitForExit(3000);
                var m = System.Text.RegularExpressions.Regex.Match(outv, "\"IOPlatformUUID\" = \"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : "";
            }
            // Any OS other than Windows and macOS falls through to this file; Trim removes the
            // trailing newline.
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch (Exception ex) { Diag.Log("device", "native id: " + ex.Message); return ""; }
    }

    /// <summary>Отпечаток устройства (fp) — UID + ключевые параметры ОС.</summary>
    public static string Fingerprint
        => Fold($"{Uid}|{Environment.MachineName}|{Environment.OSVersion.VersionString}|{RuntimeInfo}");

    /// <summary>Отпечаток по нативному ID ОС (sfp), не зависящий от UID. Пусто, если нативного ID нет.</summary>
    public static string StableFingerprint
    {
        get
        {
            var native = NativeId;
            // The "n:" prefix marks a value derived from the native ID, keeping it apart from
            // plain Fold output.
            return native == "" ? "" : "n:" + Fold($"{native}|{RuntimeInfo}");
        }
    }

    private static string RuntimeInfo => $"{RuntimeInformation.OSArchitecture}|{Environment.ProcessorCount}";

    public static string Label
    {
        get
        {
            // Any OS that is neither Windows nor macOS is labelled Linux.
            var os = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
            var name = Environment.MachineName;
            return string.IsNullOrEmpty(name) ? os + " ПК" : $"{os} ПК · {name}";
        }
    }

    /// <summary>Привязать ID устройства к аккаунту.</summary>
    public static async Task Bind(string token)
    {
        // Without a token, no request is made and nothing is saved.
        if (token == "") return;
        async Task<JsonElement?> BindOnce(string u)
        {
            var url = $"{Hosts.Current}/tg/auth/status?uid={Http.Enc(u)}&fp={Http.Enc(Fingerprint)}"
                + $"&sfp={Http.Enc(StableFingerprint)}&label={Http.Enc(Label)}";
            try
            {
                using var doc = await Http.GetJson(url, new Dictionary<string, string>
                {
                    ["Cookie"] = "lampac_token=" + token,
                    ["X-Lampac-Token"] = token,
                });
                // Clone keeps the element usable after the JsonDocument is disposed at the end of
                // the using scope.
                return doc.RootElement.Clone();
            }
            catch (Exception ex)
            {
                Diag.Log("device", "bind: " + ex.Message);
                // A network or parse failure yields null, which makes the caller skip saving the
                // proof and the revocation flag.
                return null;
            }
        }

        var res = await BindOnce(Uid);
        // There is only one retry: if the fresh UID also conflicts, its response is used as is.
        if (res is { } v && v.Bool("uid_conflict"))
        {
            // UID занят другим аккаунтом — не перехватываем его: новый UID и привязка заново.
            var fresh = Regenerate();
            Diag.Log("device", $"uid занят другим аккаунтом — перегенерирован: {fresh}");
            res = await BindOnce(fresh);
        }
        if (res is { } r)
        {
            // Missing proof fields are saved as empty strings.
            AppProof.Save(r.Str("proof_uid") ?? "", r.Str("proof_key") ?? "");
            if (r.Bool("revoked"))
            {
                Diag.Log("device", "устройство отозвано");
                Auth.Revoked = true;
            }
            // After a conflict, Uid here already holds the regenerated value, because Regenerate
            // updated _uid.
            Diag.Log("device", $"bind {Uid} → authorized={r.Bool("authorized")}");
        }
    }

    /// <summary>FNV-1a 32 бит — детерминированный хеш для отпечатка.</summary>
    public static string Fold(string s)
    {
        // Hashes the UTF-8 bytes one at a time, XOR then multiply with uint wraparound, and prints
        // 8 lowercase hex digits; an empty string leaves the start value, 811c9dc5.
        uint h = 2166136261;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s)) { h = (h ^ b) * 16777619; }
        return h.ToString("x8");
    }
}
