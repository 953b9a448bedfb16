/*
 * Builds a personalised row of catalog items from recent watch history. Recent entries are
 * weighted by recency and progress, and some become seeds. TMDB recommendations are fetched for
 * each seed, at most three at a time. Candidates the profile has already watched are dropped, and
 * the rest are scored and pooled. The pool is then sampled by weight, with items shown recently
 * damped using per-profile timestamps in foryou.json. The returned items are written back to that
 * file, which FileLock serialises between ReadShown and RememberShown.
 */
using System.Text.Json.Nodes;

namespace Brivebex.Core;

/// <summary>Вам в ленте — рекомендации TMDB по недавней истории просмотра. Уже просмотренное отсекается,
/// недавно показанное понижается в весе.</summary>
public static class ForYou
{
    /// <summary>Размер ленты.</summary>
    private const int Row = 24;
    /// <summary>Сколько последних записей истории берём.</summary>
    private const int HistWindow = 30;
    /// <summary>
    /// Two freshest entries always seed, four more are sampled; a pool with fewer than 8 unwatched
    /// candidates yields an empty row.
    /// </summary>
    private const int SeedsAlways = 2, SeedsSampled = 4, MinPool = 8;
    /// <summary>Сколько показанных ключей держим на профиль.</summary>
    private const int ShownKeep = 300;

    public static async Task<List<CatalogItem>> Build(string profileId, List<HistoryItem> hist)
    {
        // Take runs before the filter, so entries without a TMDB ID still use up the 30-entry
        // window.
        var recent = hist.Take(HistWindow).Where(h => h.TmdbId > 0).ToList();
        if (recent.Count == 0) return new();

        // Weight falls with position and rises with clamped progress: index 0 at full progress
        // gives 1.0, while index 8 at zero progress gives e^-1 × 0.4 ≈ 0.15.
        var weighted = recent
            .Select((h, i) => (h, w: Math.Exp(-i / 8.0) * (0.4 + 0.6 * Math.Clamp(h.Progress, 0, 1))))
            .ToList();
        // Два самых свежих — всегда, остальные семена — взвешенной выборкой.
        var seeds = weighted.Take(SeedsAlways)
            .Concat(WeightedSample(weighted.Skip(SeedsAlways).ToList(), x => x.w, SeedsSampled)).ToList();

        // Не больше трёх запросов к TMDB одновременно.
        var gate = new SemaphoreSlim(3);
        try
        {
        // A failed fetch counts as an empty list, so one bad seed doesn't sink the row; the gate
        // is disposed only after WhenAll completes.
        var pulled = await Task.WhenAll(seeds.Select(async s =>
        {
            await gate.WaitAsync();
            try { var res = await Tmdb.Recommendations(s.h.Type, s.h.TmdbId); return (s.w, res); }
            catch { return (s.w, new List<CatalogItem>()); }
            finally { gate.Release(); }
        }));

        // Счёт: вес семени × позиция в рекомендациях × рейтинг.
        var pool = new Dictionary<string, (CatalogItem t, double score)>();
        // Exclusion uses the whole history, not just the 30-entry window.
        var seen = hist.Select(h => $"{h.Type}:{h.TmdbId}").ToHashSet();
        foreach (var (w, res) in pulled)
            for (var i = 0; i < res.Count; i++)
            {
                var t = res[i];
                var key = $"{t.Type}:{t.Id}";
                // An item returned by several seeds accumulates score but keeps its first
                // instance; for example, weight 1, position 10 and rating 8 add 1 × 0.5 × 0.8 =
                // 0.4, and a missing rating counts as 6.
                if (!seen.Contains(key))
                    pool[key] = pool.TryGetValue(key, out var p)
                        ? (p.t, p.score + w * (1.0 / (1 + i / 10.0)) * ((t.Rating > 0 ? t.Rating : 6) / 10))
                        : (t, w * (1.0 / (1 + i / 10.0)) * ((t.Rating > 0 ? t.Rating : 6) / 10));
            }
        // Returning here skips RememberShown, so nothing is recorded as shown.
        if (pool.Count < MinPool) return new();

        var shown = ReadShown(profileId);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // WeightedSample gives each item the key u^(1/w) and keeps the largest, so heavier items
        // tend to win; it returns everything when fewer than n items exist, and weights are
        // floored at 1e-6.
        var row = WeightedSample(pool.Values.Select(p =>
            {
                // A key that was never shown defaults to 0, so since becomes huge and the factor
                // stays 1.0.
                var since = now - shown.GetValueOrDefault($"{p.t.Type}:{p.t.Id}");
                // Недавно показанное не убираем, а понижаем в весе.
                var f = since < 6 * 3_600_000L ? 0.15 : since < 24 * 3_600_000L ? 0.35 : 1.0;
                return (p.t, score: p.score * f);
            }).ToList(), x => x.score, Row)
            .Select(x => x.t).ToList();
        // Only the items actually returned are stamped as shown.
        RememberShown(profileId, row.Select(t => $"{t.Type}:{t.Id}"), now);
        return row;
        }
        finally { gate.Dispose(); }
    }

    // --- что уже показывали ---

    private static readonly string ShownPath = Path.Combine(Diag.Dir, "foryou.json");
    private static readonly object FileLock = new();

    private static string Pid(string profileId) => string.IsNullOrEmpty(profileId) ? "_default" : profileId;

    /// <summary>
    /// Any read or parse failure gives an empty map; non-scalar entries are skipped.
    /// </summary>
    private static Dictionary<string, long> ReadShown(string profileId)
    {
        try
        {
            lock (FileLock)
            {
                if (!File.Exists(ShownPath)) return new();
                var root = JsonNode.Parse(File.ReadAllText(ShownPath)) as JsonObject;
                var o = root?[Pid(profileId)] as JsonObject;
                return o == null ? new() : o
                    .Where(kv => kv.Value is JsonValue)
                    .ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<long>());
            }
        }
        catch { return new(); }
    }

    private static void RememberShown(string profileId, IEnumerable<string> keys, long now)
    {
        try
        {
            lock (FileLock)
            {
                // Invalid JSON throws and is logged with nothing written, while a root that is not
                // an object is replaced, dropping the other profiles.
                var root = File.Exists(ShownPath) ? JsonNode.Parse(File.ReadAllText(ShownPath)) as JsonObject : null;
                root ??= new JsonObject();
                // У каждого профиля свой список показанного.
                var keep = ReadObj(root[Pid(profileId)] as JsonObject);
                foreach (var k in keys) keep[k] = now; // повторный показ переписывает метку
                var o = new JsonObject();
                // Храним неделю, не больше ShownKeep самых свежих.
                foreach (var kv in keep.Where(kv => now - kv.Value < 7 * 24 * 3_600_000L)
                                       .OrderByDescending(kv => kv.Value).Take(ShownKeep))
                    o[kv.Key] = kv.Value;
                // Entries older than seven days are pruned, and at most the 300 newest are kept
                // for this profile.
                root[Pid(profileId)] = o;
                // The directory is created before the first write.
                Directory.CreateDirectory(Diag.Dir);
                File.WriteAllText(ShownPath, root.ToJsonString());
            }
        }
        catch (Exception ex) { Diag.Log("foryou", "shown: " + ex.Message); }
    }

    /// <summary>
    /// Applies the same scalar-only filter as ReadShown to an already parsed profile object.
    /// </summary>
    private static Dictionary<string, long> ReadObj(JsonObject? o) =>
        o == null ? new() : o.Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<long>());

    /// <summary>
    /// Взвешенная выборка n элементов без повторов: ключ u^(1/w), берём наибольшие.
    /// </summary>
    private static List<T> WeightedSample<T>(List<T> items, Func<T, double> weight, int n) =>
        items
            .Select(x => (x, key: Math.Pow(Random.Shared.NextDouble(), 1.0 / Math.Max(weight(x), 1e-6))))
            .OrderByDescending(x => x.key).Take(n).Select(x => x.x).ToList();
}
