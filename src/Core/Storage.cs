/*
 * A string key-value settings store kept as one JSON object in settings.json under Diag.Dir. Map
 * loads the file lazily on first use and caches it. Every Set changes the cached map and then
 * rewrites the whole file. A single lock covers loading, reading and writing. Bool and int values
 * are stored as strings.
 */
using System.Text.Json;

namespace Brivebex.Core;

/// Настройки приложения: ключ → строка, один JSON-файл в Diag.Dir. Null удаляет ключ.
public static class Storage
{
    static readonly object Lock = new();
    static string PathFile => System.IO.Path.Combine(Diag.Dir, "settings.json");
    static Dictionary<string, string>? _map;

    static Dictionary<string, string> Map()
    {
        // After the first load the file is never read again; later changes exist only in the
        // cached map and the writes made by Save.
        if (_map != null) return _map;
        // A missing or unreadable file, or JSON that is not a string map, leaves _map null, and
        // the next line turns it into an empty map.
        try { _map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathFile)); } catch { }
        return _map ??= new();
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Diag.Dir);
            // The data is written to a .tmp file first and then moved over settings.json, so the
            // file is replaced whole rather than partly rewritten.
            File.WriteAllText(PathFile + ".tmp", JsonSerializer.Serialize(_map));
            File.Move(PathFile + ".tmp", PathFile, true);
        }
        catch (Exception ex) { Diag.Log("storage", ex.Message); }
    }

    public static string Get(string key, string def = "")
    {
        // The lock also covers the lazy load, so only one thread reads the file.
        lock (Lock) return Map().TryGetValue(key, out var v) ? v : def;
    }

    /// <summary>
    /// Booleans are stored as "1" and "0"; any other stored text, or a missing key, gives def.
    /// </summary>
    public static bool GetBool(string key, bool def = false) => Get(key, "") switch { "1" => true, "0" => false, _ => def };
    public static int GetInt(string key, int def = 0) => int.TryParse(Get(key, ""), out var v) ? v : def;

    public static void Set(string key, string? value)
    {
        lock (Lock)
        {
            // A null value removes the key. Every call rewrites the file, even when the value is
            // unchanged.
            if (value == null) Map().Remove(key); else Map()[key] = value;
            Save();
        }
    }

    public static void Set(string key, bool value) => Set(key, value ? "1" : "0");
    public static void Set(string key, int value) => Set(key, value.ToString());

    /// Секрет (хеш PIN) лежит в том же файле.
    public static void SetSecret(string key, string? value) => Set(key, value);
    public static string GetSecret(string key) => Get(key, "");
}
