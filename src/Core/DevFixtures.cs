/*
 * Supplies channels, a generated programme guide and recommendation items from JSON files in the
 * folder named by BRIVEBEX_DEV_FIXTURES. Read parses one file and logs any failure, then Items
 * turns the root array into elements, so a missing or broken file reads as an empty list. Channel
 * ids get a "dev-" prefix, and AirTimeline and AirEpg use that prefixed id to find a channel's
 * "shows" again.
 */
using System.Text.Json;

namespace Brivebex.Core;

/// Режим без сервера и без входа: данные берутся из папки BRIVEBEX_DEV_FIXTURES
/// (channels.json, foryou.json, profiles.json — пример в fixtures/).
public static class DevFixtures
{
    /// <summary>
    /// Read once when the type is first used, so changing the variable later has no effect.
    /// </summary>
    public static string Dir { get; } = Environment.GetEnvironmentVariable("BRIVEBEX_DEV_FIXTURES") ?? "";
    /// <summary>
    /// The mode is on only when the variable is non-empty and names an existing directory.
    /// </summary>
    public static bool On => Dir != "" && Directory.Exists(Dir);

    static JsonElement Read(string name)
    {
        // Clone copies the root out of the parsed document so the element stands on its own. On
        // any error the default element is returned, and its kind is Undefined.
        try { return JsonDocument.Parse(File.ReadAllText(System.IO.Path.Combine(Dir, name))).RootElement.Clone(); }
        catch (Exception ex) { Diag.Log("dev", name + ": " + ex.Message); return default; }
    }

    /// <summary>
    /// Anything other than an array, including the default element from a failed Read, yields no
    /// items.
    /// </summary>
    internal static IEnumerable<JsonElement> Items(string name) =>
        Read(name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// Каналы стенда: id с префиксом "dev-".
    public static List<TvChannel> AirChannels() => Items("channels.json").Select(o => new TvChannel
    {
        Id = "dev-" + o.Str("id"),
        Name = o.Str("name") ?? "",
        Logo = o.Str("logo"),
        Group = o.Str("group") ?? "",
        Genre = o.Str("genre") ?? "",
        TvgId = "dev-" + o.Str("id"),
        Quality = o.Str("quality"),
    }).ToList();

    /// Передачи канала из списка "shows" идут по кругу получасовыми слотами от полуночи UTC.
    public static List<EpgProgram> AirTimeline(string tvgId)
    {
        // With no matching channel, FirstOrDefault gives a default element whose Arr is empty, so
        // the method returns an empty list. channels.json is read again on every call.
        var shows = Items("channels.json").FirstOrDefault(o => "dev-" + o.Str("id") == tvgId).Arr("shows")
            .Select(s => s.GetString() ?? "").Where(s => s != "").ToList();
        if (shows.Count == 0) return new();
        var day = DateTime.UtcNow.Date;
        // The index of the current half-hour slot since UTC midnight. At 13:47 UTC, 827 / 30 =
        // 27.57, which truncates to slot 27.
        var now = (int)((DateTime.UtcNow - day).TotalMinutes / 30);
        // Сутки назад и полсуток вперёд от текущего слота, как у настоящей программы.
        return Enumerable.Range(now - 48, 72).Select(i => new EpgProgram
        {
            Title = shows[((i % shows.Count) + shows.Count) % shows.Count],
            Start = day.AddMinutes(30 * i), Stop = day.AddMinutes(30 * (i + 1)),
        }).ToList();
    }

    /// <summary>
    /// The result is keyed by EpgKey. A channel gets an entry only when one of its slots covers the
    /// present moment. Next is null when the current slot is the last one.
    /// </summary>
    public static Dictionary<string, (EpgProgram? Now, EpgProgram? Next)> AirEpg(IEnumerable<TvChannel> channels)
    {
        var now = DateTime.UtcNow;
        var res = new Dictionary<string, (EpgProgram? Now, EpgProgram? Next)>();
        foreach (var c in channels)
        {
            var tl = AirTimeline(c.EpgKey);
            var i = tl.FindIndex(p => p.Start <= now && now < p.Stop);
            if (i >= 0) res[c.EpgKey] = (tl[i], i + 1 < tl.Count ? tl[i + 1] : null);
        }
        return res;
    }

    /// <summary>
    /// A missing type defaults to "movie". A non-empty poster is made absolute through Hosts.Abs,
    /// and an empty or missing poster becomes null.
    /// </summary>
    public static List<CatalogItem> ForYouDemo() => Items("foryou.json").Select(o => new CatalogItem
    {
        Id = o.Int("id"), Type = o.Str("type") ?? "movie", Title = o.Str("title") ?? "",
        Year = o.Str("year"), Poster = o.Str("poster") is { Length: > 0 } p ? Hosts.Abs(p) : null,
        Rating = o.Dbl("rating"),
    }).ToList();
}
