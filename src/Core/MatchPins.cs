/*
 * Stores per-title match confirmations as one JSON object under a single storage key. Each title
 * is keyed "type:id", and its entry holds a "pins" array, "ok" and "bad" server-id arrays, and an
 * "at" millisecond timestamp. Reads go through LoadAll and Entry without the lock and reparse the
 * stored text on each call. Every write goes through Update, which does the whole cycle under one
 * static lock: reload, mutate the entry, stamp it, trim the oldest titles above 400, and save.
 * Malformed storage never throws; readers return empty objects, sets or lists instead.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brivebex.Core;

// Users-solve-it confirmations for the cross-source matcher: lock ONE original-audio copy of
// a title and remember which server/uid gave it, so the player's lock-in pre-check stops
// guessing (year or identity) for that title. Per-title sets + locked-server pairs,
// self-pruned to the last 400 titles. '~' in the request header separates fields, set is
// "\u001E"-joined "server~year~title".
public static class MatchPins
{
    /// <summary>
    /// Serializes only the read-modify-write in Update; readers skip it, so a reader running
    /// alongside a write may see the state from before that write.
    /// </summary>
    private static readonly object Lock = new();
    private const string StoreKey = "match_pins";
    private const string AskKey = "match_confirm";
    private const int MaxTitles = 400;

    /// <summary>
    /// Pins parsing drops any pin whose Server is not positive or whose Title is empty; Year may be
    /// empty.
    /// </summary>
    public sealed record MatchPin(int Server, string Year, string Title);

    /// <summary>
    /// For example, ("tv", 1399) gives "tv:1399", so a movie and a show with the same id get
    /// separate entries.
    /// </summary>
    private static string TitleKey(string type, int id) => $"{type}:{id}";

    /// <summary>
    /// An empty stored string, unparsable JSON, or JSON that is not an object (for example an
    /// array) all yield a fresh empty object, so callers never get null.
    /// </summary>
    private static JsonObject LoadAll()
    {
        var raw = Storage.Get(StoreKey, "");
        if (raw == "")
        {
            return new JsonObject();
        }
        try
        {
            return JsonNode.Parse(raw) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// Gives null when the title has no entry or its value is not an object; callers use ?. to
    /// treat that as empty.
    /// </summary>
    private static JsonObject? Entry(string type, int id) => LoadAll()[TitleKey(type, id)] as JsonObject;

    /// <summary>
    /// mutate receives the entry already attached to the loaded map, so its changes are part of
    /// what gets saved.
    /// </summary>
    private static void Update(string type, int id, System.Action<JsonObject> mutate)
    {
        lock (Lock)
        {
            var all = LoadAll();
            var key = TitleKey(type, id);
            if (all[key] is not JsonObject entry)
            {
                entry = new JsonObject();
                all[key] = entry;
            }
            mutate(entry);
            // The stamp is set after mutate so the title just touched ranks newest and survives
            // the trim below.
            entry["at"] = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // With 401 titles, exactly one entry is removed: the one with the smallest "at".
            // Entries with a missing or unreadable stamp rank as 0 and go first.
            if (all.Count > MaxTitles)
            {
                // ToList copies the keys first, so the object is not changed while it is being
                // enumerated.
                foreach (var old in all.OrderBy(kv => At(kv.Value)).Take(all.Count - MaxTitles)
                                       .Select(kv => kv.Key).ToList())
                {
                    all.Remove(old);
                }
            }
            Storage.Set(StoreKey, all.Count == 0 ? null : all.ToJsonString());
        }
    }

    /// <summary>
    /// Gives 0 for a non-object entry or a missing or non-integer "at".
    /// </summary>
    private static long At(JsonNode? e) => e is JsonObject o && o["at"] is JsonValue v && v.TryGetValue<long>(out var t) ? t : 0;

    // Tolerant readers: hand-fixed or odd state files can carry numbers as strings or with
    // range issues; never throw.
    private static int Int(JsonNode? n) => n is JsonValue v
        ? (v.TryGetValue<int>(out var i) ? i : (v.TryGetValue<string>(out var s) && int.TryParse(s, out var p) ? p : 0)) : 0;

    /// <summary>
    /// A string is returned as-is, a number as its JSON text (2019 becomes "2019"), and anything
    /// else as "".
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v
        ? (v.TryGetValue<string>(out var s) ? s : (v.GetValueKind() == JsonValueKind.Number ? v.ToJsonString() : ""))
        : "";

    /// <summary>
    /// Unparsable items become 0 through Int and are dropped along with negatives, and the set
    /// removes duplicates; for example [3,"5","x",-1,3] gives {3,5}.
    /// </summary>
    private static HashSet<int> Ints(JsonNode? a) => a is JsonArray arr ? arr.Select(Int).Where(i => i > 0).ToHashSet() : [];

    private static JsonArray IntArray(IEnumerable<int> xs)
    {
        var a = new JsonArray();
        // Distinct keeps the first occurrence of each id, so earlier order is preserved.
        foreach (var i in xs.Distinct()) a.Add(i);
        return a;
    }

    private static List<MatchPin> Pins(JsonObject? e)
    {
        var list = new List<MatchPin>();
        if (e?["pins"] is not JsonArray arr)
        {
            return list;
        }
        foreach (var o in arr.OfType<JsonObject>())
        {
            var p = new MatchPin(Int(o["s"]), Str(o["y"]), Str(o["t"]));
            if (p.Server > 0 && p.Title != "")
            {
                list.Add(p);
            }
        }
        return list;
    }

    public static List<MatchPin> Pins(string type, int id) => Pins(Entry(type, id));

    // '~'-joined wire form for the per-segment header.
    public static string? Param(string type, int id)
    {
        // Pins (2,"2019","Dune") and (5,"","Dune") become "2~2019~Dune", then the separator, then
        // "5~~Dune"; an empty year leaves two tildes in a row.
        var s = string.Join("\u001E", Pins(type, id).Select(p => $"{p.Server}~{p.Year}~{p.Title}"));
        return s == "" ? null : s;
    }

    /// <summary>
    /// The ok and bad sets are independent: no writer removes a server from the other set, so one
    /// server can appear in both.
    /// </summary>
    public static HashSet<int> Confirmed(string type, int id) => Ints(Entry(type, id)?["ok"]);

    public static HashSet<int> Rejected(string type, int id) => Ints(Entry(type, id)?["bad"]);

    /// <summary>
    /// Rebuilds the pins while dropping any earlier pin for the same server, then appends the new
    /// one, so each server keeps at most one pin. A null Year is stored as "". The server is also
    /// added to ok, and bad is left unchanged.
    /// </summary>
    public static void Pin(string type, int id, int server, MatchCand c) => Update(type, id, e =>
    {
        var keep = new JsonArray();
        foreach (var p in Pins(e))
        {
            if (p.Server != server)
            {
                keep.Add(new JsonObject { ["s"] = p.Server, ["y"] = p.Year, ["t"] = p.Title });
            }
        }
        keep.Add(new JsonObject { ["s"] = server, ["y"] = c.Year ?? "", ["t"] = c.Title });
        e["pins"] = keep;
        e["ok"] = IntArray(Ints(e["ok"]).Append(server));
    });

    /// <summary>
    /// Adds the server to ok without creating a pin.
    /// </summary>
    public static void Confirm(string type, int id, int server) => Update(type, id, e =>
        e["ok"] = IntArray(Ints(e["ok"]).Append(server)));

    public static void Reject(string type, int id, int server) => Update(type, id, e =>
        e["bad"] = IntArray(Ints(e["bad"]).Append(server)));

    // On to guide before alternate-copy segments on unconfirmed titles.
    public static bool Asks
    {
        // Reads true when nothing has been stored yet.
        get => Storage.GetBool(AskKey, true);
        set => Storage.Set(AskKey, value);
    }
}
