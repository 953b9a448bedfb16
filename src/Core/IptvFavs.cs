/*
 * Keeps favourite channels as a JSON array under one storage key, newest first, with an in-memory
 * cache. All parses storage once, drops entries without an id, and hands out copies. Toggle edits
 * such a copy, and Save rewrites both the cache and storage, then raises Changed. A parse failure
 * is logged and leaves an empty list.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brivebex.Core;

// Channel favourites. The stored shape is TvChannel's own (only Id/Name are load-bearing, the rest
// best-effort), newest first.
public static class IptvFavs
{
    private const string Key = "iptv_favs";
    private const int Max = 1000;

    private static List<TvChannel>? _cache;

    public static List<TvChannel> All()
    {
        // Copies the cache so callers such as Toggle can mutate the result without touching it.
        if (_cache != null) return _cache.ToList();
        var outList = new List<TvChannel>();
        try
        {
            if (JsonNode.Parse(Storage.Get(Key, "[]")) is JsonArray arr)
                foreach (var o in arr.OfType<JsonObject>())
                {
                    var id = Str(o, "id");
                    if (id == "") continue;
                    outList.Add(new TvChannel
                    {
                        Id = id,
                        Name = Str(o, "name"),
                        Logo = Str(o, "logo") is { Length: > 0 } l ? l : null,
                        Group = Str(o, "group"),
                        Genre = Str(o, "genre"),
                        TvgId = Str(o, "tvgId"),
                        Quality = Str(o, "quality") is { Length: > 0 } q ? q : null,
                        CatchupDays = o["catchupDays"] is JsonValue cv && cv.TryGetValue<int>(out var cd) ? cd : 0,
                    });
                }
        }
        catch (Exception ex) { Diag.Log("iptv", "избранное: " + ex.Message); }
        // Cached even after a parse failure, so storage is not read again.
        _cache = outList;
        return outList.ToList();
    }

    public static bool IsFav(string id) => All().Any(c => c.Id == id);

    /// <summary>True if just added, false if just removed. A new entry goes to the top.</summary>
    public static bool Toggle(TvChannel ch)
    {
        var list = All();
        // A count of zero means the id was absent. Otherwise every entry with that id is removed.
        var added = list.RemoveAll(c => c.Id == ch.Id) == 0;
        if (added) list.Insert(0, ch);
        // New entries go to index 0, so trimming drops the oldest from the end.
        if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
        Save(list);
        return added;
    }

    private static void Save(List<TvChannel> list)
    {
        _cache = list.ToList();
        var arr = new JsonArray([..list.Select(c => (JsonNode)new JsonObject
        {
            ["id"] = c.Id, ["name"] = c.Name, ["logo"] = c.Logo ?? "", ["group"] = c.Group,
            ["genre"] = c.Genre, ["tvgId"] = c.TvgId, ["quality"] = c.Quality ?? "", ["catchupDays"] = c.CatchupDays,
        })]);
        // An empty list is written as null. Relaxed escaping keeps non-ASCII names unescaped.
        Storage.Set(Key, list.Count == 0 ? null : arr.ToJsonString(new JsonSerializerOptions
        { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Changed?.Invoke();
    }

    /// <summary>
    /// A missing key or a non-string value gives "".
    /// </summary>
    private static string Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Fires whenever the list changes.</summary>
    public static event Action? Changed;
}
