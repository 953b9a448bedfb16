/*
 * Fetches quality badges for movie and TV card keys from the server in batches and keeps them in
 * memory and in a JSON file. Request queues a key unless it is fresh in the cache, already queued
 * or in flight, or waiting out a retry delay. Then either a full batch or a 120 ms debounce timer
 * hands work to TakeBatches, which keeps at most two batches in flight. Each Resolve records its
 * results, frees its slot and starts the next batches itself, so the queue drains without further
 * Requests. Lock guards the queue, the key sets and the cache, and a 404 stops all requests until
 * restart.
 */
using System.Text.Json;

namespace Brivebex.Core;

/// <summary>Бейджи качества на карточках фильмов и сериалов: сервер спрашивается пачками, ответы держатся в кэше на диске.</summary>
public static class QualityBadges
{
    const string SettingKey = "cards_quality_badge";
    /// <summary>
    /// Entries with a badge stay fresh for 7 days, entries with an empty badge for 1 hour, and keys
    /// from a failed batch are not asked again for 5 minutes.
    /// </summary>
    const long OkTtlMs = 604_800_000L;
    const long MissTtlMs = 3_600_000L;
    const long RetryMs = 300_000L;
    const int DebounceMs = 120;
    const int BatchMax = 40;
    const int MaxBatches = 2;
    const int MaxEntries = 5000;
    const int SaveDelayMs = 5000;
    public const string Cam = "CAM";

    static readonly string CachePath = Path.Combine(Diag.Dir, "quality_cache.json");
    static readonly object Lock = new();
    static readonly object SaveLock = new();
    /// <summary>
    /// Pending keeps queue order, and Queued holds the same keys for a fast duplicate check; the
    /// two must change together.
    /// </summary>
    static readonly Queue<string> Pending = new();
    static readonly HashSet<string> Queued = new();
    static readonly HashSet<string> Inflight = new();
    static readonly Dictionary<string, long> RetryAfter = new();
    static Dictionary<string, Entry>? _cache;
    /// <summary>
    /// Batches started and not yet resolved; TakeBatches never lets it exceed MaxBatches.
    /// </summary>
    static int _batches;
    /// <summary>
    /// _dirty means the cache changed since the last save, and it also keeps ScheduleSave from
    /// restarting the save timer.
    /// </summary>
    static bool _flushArmed, _unsupported, _dirty;
    static Timer? _flushTimer, _saveTimer;

    readonly record struct Entry(string Badge, long Ts);

    public static event Action<IReadOnlySet<string>?>? Changed; // null — всё; иначе — только эти ключи.
    public static bool Enabled
    {
        get => Storage.GetBool(SettingKey);
        set
        {
            // Returns early so that setting the current value raises no Changed.
            if (value == Enabled) return; Storage.Set(SettingKey, value);
            // Queued keys are dropped only when HideCam is also off; with HideCam on they stay
            // queued.
            if (!value && !HideCam)
            {
                lock (Lock) { Pending.Clear(); Queued.Clear(); }
            }
            // A null argument tells subscribers that every card may have changed.
            Changed?.Invoke(null);
        }
    }
    public static bool HideCam
    {
        get => Storage.GetBool("home_hide_cam");
        set => Storage.Set("home_hide_cam", value);
    }
    public static bool IsCam(string key) => Peek(key) == Cam;

    /// <summary>Ключ карточки «movie:123» / «tv:123»; для прочего — null.</summary>
    public static string? Key(CatalogItem it) => it.Type is "movie" or "tv" && it.Id > 0 ? $"{it.Type}:{it.Id}" : null;

    /// <summary>
    /// Returns null both for unknown keys and for entries where the server had no badge, and it
    /// does not check freshness or start a request.
    /// </summary>
    public static string? Peek(string key)
    {
        lock (Lock) return Cache.TryGetValue(key, out var e) && e.Badge != "" ? e.Badge : null;
    }

    /// <summary>
    /// force lets a caller fetch while Enabled is off.
    /// </summary>
    public static void Request(string key, bool force = false)
    {
        if (!Enabled && !force) return;
        List<List<string>>? batches = null;
        lock (Lock)
        {
            if (_unsupported || Queued.Contains(key) || Inflight.Contains(key)) return;
            var now = Now;
            if (Cache.TryGetValue(key, out var e) && Fresh(e, now)) return;
            if (RetryAfter.TryGetValue(key, out var after))
            {
                if (now < after) return;
                // The retry window has passed, so the key is treated like a new one.
                RetryAfter.Remove(key);
            }
            Queued.Add(key);
            Pending.Enqueue(key);
            // A full batch is flushed at once, and the pending debounce timer is cancelled.
            if (Pending.Count >= BatchMax)
            {
                _flushArmed = false;
                _flushTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                batches = TakeBatches();
            }
            else if (!_flushArmed)
            {
                // The first queued key arms a one-shot 120 ms timer, and keys queued before it
                // fires join the same flush.
                _flushArmed = true;
                (_flushTimer ??= new Timer(_ => OnFlushTimer())).Change(DebounceMs, Timeout.Infinite);
            }
        }
        // Start runs outside the lock, so the launched tasks never start while Lock is held.
        if (batches is not null) Start(batches);
    }

    static void OnFlushTimer()
    {
        List<List<string>> batches;
        lock (Lock)
        {
            _flushArmed = false;
            batches = TakeBatches();
        }
        Start(batches);
    }

    /// <summary>
    /// Runs under Lock and re-checks in-flight and freshness, because either may have changed since
    /// the key was queued. Example: 100 pending keys with none in flight give two batches of 40,
    /// and the last 20 wait until a batch finishes.
    /// </summary>
    static List<List<string>> TakeBatches()
    {
        var res = new List<List<string>>();
        var now = Now;
        while (_batches < MaxBatches && Pending.Count > 0)
        {
            var batch = new List<string>(BatchMax);
            while (batch.Count < BatchMax && Pending.TryDequeue(out var k))
            {
                Queued.Remove(k);
                if (Inflight.Contains(k)) continue;
                if (Cache.TryGetValue(k, out var e) && Fresh(e, now)) continue;
                Inflight.Add(k);
                batch.Add(k);
            }
            // A batch whose keys were all skipped takes no slot.
            if (batch.Count != 0)
            {
                _batches++;
                res.Add(batch);
            }
        }
        return res;
    }

    static void Start(List<List<string>> batches)
    {
        foreach (var keys in batches) Task.Run(() => Resolve(keys));
    }

    /// <summary>
    /// On success each key is cached, and a key missing from the reply is stored with an empty
    /// badge. A 404 leaves no retry time, and any other error gives each key a retry time 5 minutes
    /// ahead.
    /// </summary>
    static async Task Resolve(List<string> keys)
    {
        Dictionary<string, string>? got = null;
        var gone = false;
        try { got = await Capi.Instance.GetQualityBadges(keys); }
        catch (HttpError e) when (e.Status == 404) { gone = true; }
        catch (Exception e) { Diag.Log("quality", $"пачка из {keys.Count}: {e.Message} — эти карточки спросим не раньше чем через 5 мин"); }

        var disabled = false;
        List<List<string>> next;
        lock (Lock)
        {
            // The slot is freed before TakeBatches below, so the next batch can start.
            _batches--;
            var now = Now;
            foreach (var k in keys)
            {
                Inflight.Remove(k);
                if (got is not null) Cache[k] = new Entry(got.TryGetValue(k, out var b) ? b : "", now);
                else if (!gone) RetryAfter[k] = now + RetryMs;
            }
            if (got is not null) ScheduleSave();
            // Expired retry times are only cleared once there are more than 2000 of them.
            if (RetryAfter.Count > 2000)
                foreach (var k in RetryAfter.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList()) RetryAfter.Remove(k);
            // Only the first 404 disables requests; _unsupported makes Request return early from
            // then on.
            if (gone && !_unsupported)
            {
                _unsupported = disabled = true;
                Pending.Clear();
                Queued.Clear();
            }
            next = TakeBatches();
        }
        if (disabled) Diag.Log("quality", "сервер без /capi/quality/batch (404) — бейджи качества не спрашиваем до перезапуска");
        Start(next);
        // Subscribers hear only about this batch's keys, and only when the server answered.
        if (got is not null) Changed?.Invoke(keys.ToHashSet());
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// An age above −60 s allows timestamps up to a minute in the future; further ahead counts as
    /// stale. Example: an empty entry 30 minutes old is fresh, and one 2 hours old is not.
    /// </summary>
    static bool Fresh(Entry e, long now)
    {
        var age = now - e.Ts;
        return age > -60_000L && age < (e.Badge != "" ? OkTtlMs : MissTtlMs);
    }

    /// <summary>
    /// Loads lazily on first use. Every caller holds Lock, so the load happens once.
    /// </summary>
    static Dictionary<string, Entry> Cache => _cache ??= Load();

    /// <summary>
    /// Keeps only fresh entries that have a string badge and an integer ts, and skips malformed
    /// ones. A read or parse error is logged and leaves the cache empty. The exit hook is added
    /// here, so a cache that is still dirty gets written on exit.
    /// </summary>
    static Dictionary<string, Entry> Load()
    {
        var c = new Dictionary<string, Entry>();
        try
        {
            if (File.Exists(CachePath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllBytes(CachePath));
                var now = Now;
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var p in doc.RootElement.EnumerateObject())
                    {
                        var v = p.Value;
                        if (v.ValueKind == JsonValueKind.Object
                            && v.TryGetProperty("badge", out var badge) && badge.ValueKind == JsonValueKind.String
                            && v.TryGetProperty("ts", out var ts) && ts.ValueKind == JsonValueKind.Number && ts.TryGetInt64(out var t))
                        {
                            var entry = new Entry(badge.GetString() ?? "", t);
                            if (Fresh(entry, now)) c[p.Name] = entry;
                        }
                    }
            }
        }
        catch (Exception e) { Diag.Log("quality", "read: " + e.Message); }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Save();
        return c;
    }

    static void ScheduleSave()
    {
        // Only the first change after a save arms the timer, so the next save comes 5 s after that
        // change.
        if (_dirty) return;
        _dirty = true;
        (_saveTimer ??= new Timer(_ => Save())).Change(SaveDelayMs, Timeout.Infinite);
    }

    static void Save()
    {
        // SaveLock keeps the timer save and the exit save from writing the temp file at the same
        // time. The snapshot is taken under Lock, and the file is written after Lock is released.
        lock (SaveLock)
        {
            List<KeyValuePair<string, Entry>> keep;
            lock (Lock)
            {
                if (!_dirty || _cache is null) return;
                _dirty = false;
                var now = Now;
                // Keeps the newest fresh entries, at most 5000; the in-memory cache is only
                // rebuilt from them when it is larger than that.
                keep = _cache.Where(kv => Fresh(kv.Value, now)).OrderByDescending(kv => kv.Value.Ts).Take(MaxEntries).ToList();
                if (_cache.Count > MaxEntries)
                {
                    _cache.Clear();
                    foreach (var (k, v) in keep) _cache[k] = v;
                }
            }
            try
            {
                Directory.CreateDirectory(Diag.Dir);
                // Writing to a temp file and then moving it over the cache file keeps a
                // half-written file from replacing the old one.
                var tmp = CachePath + ".tmp";
                using (var fs = File.Create(tmp))
                using (var w = new Utf8JsonWriter(fs))
                {
                    w.WriteStartObject();
                    foreach (var (k, v) in keep)
                    {
                        w.WriteStartObject(k);
                        w.WriteString("badge", v.Badge);
                        w.WriteNumber("ts", v.Ts);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                File.Move(tmp, CachePath, true);
            }
            catch (Exception e) { Diag.Log("quality", "save: " + e.Message); }
        }
    }
}
