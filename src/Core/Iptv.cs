/*
 * Wraps the IPTV HTTP API and maps its JSON into the app's channel and programme types. Every
 * request goes through Get, which signs the API path with a proof header, turns an "accsdb" flag
 * into a 401 and returns a detached copy of the root. Playlists, Channels, EpgNowNext, Timeline
 * and Play return fixture data while DevFixtures.On is set; EpgRange has no such branch.
 * ApplyEpgNow builds on EpgNowNext and writes the current and next titles onto channel objects in
 * place, matching them by EpgKey. The EPG batch loops log a failed batch and keep going, so
 * callers can still get a partial answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brivebex.Core;

// /api/iptv/* — IPTV: плейлисты, каналы, телепрограмма и воспроизведение.
// Play отдаёт готовый http(s)-URL потока.
public static class Iptv
{
    /// <summary>
    /// Read on every call, so a change of Hosts.Current applies from the next request.
    /// </summary>
    private static string Base => Hosts.Current + "/api/iptv";

    private static async Task<JsonElement> Get(string path)
    {
        // The proof covers the path without the query string: "/channels?playlist_id=x" is signed
        // as "/api/iptv/channels".
        var apiPath = "/api/iptv" + path.Split('?', 2)[0];
        using var doc = await Http.GetJson(Base + path, new Dictionary<string, string> { ["X-App-Proof"] = AppProof.Make(apiPath) });
        // A true "accsdb" field in an otherwise successful response becomes the same HttpError 401
        // that a real status would give.
        if (JsonExt.Bool(doc.RootElement, "accsdb")) throw new HttpError(401, "требуется вход");
        // Clone detaches the element from doc, which is disposed when this method returns.
        return doc.RootElement.Clone();
    }

    // Плейлисты: id и название (без названия — id).
    public static async Task<List<(string Id, string Name)>> Playlists()
    {
        if (DevFixtures.On) return new() { ("dev-home", "Стенд") };
        var el = await Get("/playlists");
        // A missing id becomes "" and is filtered out after mapping, so the name fallback never
        // produces an entry with an empty id.
        return JsonExt.Arr(el, "playlists")
            .Select(p => (Id: JsonExt.Str(p, "id") ?? "", Name: JsonExt.Str(p, "name") ?? JsonExt.Str(p, "id") ?? ""))
            .Where(p => p.Id != "").ToList();
    }

    // Одним запросом тянутся все каналы плейлиста (до limit).
    public static async Task<List<TvChannel>> Channels(string playlist, int limit = 3000)
    {
        if (DevFixtures.On) return DevFixtures.AirChannels();
        var el = await Get($"/channels?playlist_id={Http.Enc(playlist)}&limit={limit}");
        // Channels without an id are dropped. Missing text fields become "", Logo and Quality stay
        // null when absent or empty, and CatchupDays is 0 unless a "catchup" object exists.
        return JsonExt.Arr(el, "channels").Select(o => new TvChannel
        {
            Id = JsonExt.Str(o, "id") ?? "",
            Name = JsonExt.Str(o, "name") ?? "",
            // Логотип может прийти относительным — Hosts.Abs делает его
            // абсолютным.
            Logo = string.IsNullOrEmpty(JsonExt.Str(o, "logo")) ? null : Hosts.Abs(JsonExt.Str(o, "logo")),
            Group = JsonExt.Str(o, "group") ?? "",
            Genre = JsonExt.Str(o, "genre") ?? "",
            TvgId = JsonExt.Str(o, "tvg_id") ?? "",
            CatchupDays = JsonExt.Obj(o, "catchup") is { } cu ? JsonExt.Int(cu, "days") : 0,
            Quality = string.IsNullOrEmpty(JsonExt.Str(o, "quality")) ? null : JsonExt.Str(o, "quality"),
        }).Where(c => c.Id != "").ToList();
    }

    // «Сейчас идёт» — общий вход для списка каналов, эфира и просмотра.
    public static async Task ApplyEpgNow(IList<TvChannel> channels)
    {
        Dictionary<string, (EpgProgram? Now, EpgProgram? Next)> now;
        // An EPG failure is only logged, so the channel list still shows without programme info;
        // this includes a 401/403 rethrown by EpgNowNext.
        try { now = await EpgNowNext(channels); }
        catch (Exception e) { Diag.Log("iptv", "epg/now: " + e.Message); return; }
        foreach (var c in channels)
        {
            // Channels with no entry, or with only a "next" programme, keep their earlier now/next
            // values rather than being cleared.
            if (!now.TryGetValue(c.EpgKey, out var np) || np.Now is null) continue;
            // A programme built from the flat "title" fallback keeps Start at DateTime.MinValue,
            // so its times become null instead of year 1.
            var known = np.Now.Start != DateTime.MinValue;
            c.NowTitle = np.Now.Title;
            c.NowStart = known ? np.Now.Start : null;
            c.NowStop = known ? np.Now.Stop : null;
            c.NextTitle = np.Next?.Title;
        }
    }

    // «Сейчас» и «далее» по каналам, пачками до 100 id. Сбой пачки
    // логируется, остальные пачки идут дальше.
    //
    // 401/403 прерывают проход; если к этому моменту ничего не получено,
    // отказ пробрасывается.
    public static async Task<Dictionary<string, (EpgProgram? Now, EpgProgram? Next)>> EpgNowNext(IEnumerable<TvChannel> channels)
    {
        if (DevFixtures.On) return DevFixtures.AirEpg(channels);
        // Empty keys are dropped and duplicates removed, so 250 channels sharing 120 distinct keys
        // cost two requests: 100 ids, then 20.
        var ids = channels.Select(c => c.EpgKey).Where(i => i != "").Distinct().ToList();
        var res = new Dictionary<string, (EpgProgram?, EpgProgram?)>();
        HttpError? denied = null;
        for (var i = 0; i < ids.Count; i += 100)
        {
            var batch = ids.Skip(i).Take(100);
            try
            {
                var doc = await Get("/epg/now?channel_ids=" + Http.Enc(string.Join(",", batch)));
                foreach (var e in JsonExt.Arr(doc, "epg"))
                {
                    var cid = JsonExt.Str(e, "channel_id") ?? "";
                    if (cid == "") continue;
                    // ParseProgram returns null for an invalid programme, so the flat-title
                    // fallback also applies when "now" exists but lacks a title or valid times.
                    var now = JsonExt.Obj(e, "now") is { } nv ? ParseProgram(nv) : null;
                    // Плоская «title» — фолбэк, когда разобранной программы нет.
                    now ??= JsonExt.Str(e, "title") is { Length: > 0 } t ? new EpgProgram { Title = t } : null;
                    var next = JsonExt.Obj(e, "next") is { } nx ? ParseProgram(nx) : null;
                    // A repeated channel_id overwrites the earlier entry.
                    if (now is not null || next is not null) res[cid] = (now, next);
                }
            }
            // 401/403 — отказ самой API: дальше не спрашиваем.
            catch (HttpError h) when (h.Status is 401 or 403) { denied = h; break; }
            catch (Exception e) { Diag.Log("iptv", "epg/now: " + e.Message); }
        }
        // If the first batch succeeds and the second gets 403, the partial result is returned and
        // the denial is dropped; if the first batch gets 403, it is thrown.
        if (denied != null && res.Count == 0) throw denied;
        return res;
    }

    // Программа канала на окно 48 ч назад и 12 ч вперёд.
    public static async Task<List<EpgProgram>> Timeline(string tvgId)
    {
        if (DevFixtures.On) return DevFixtures.AirTimeline(tvgId);
        // 172800 s is 48 h back and 43200 s is 12 h ahead.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var el = await Get($"/epg/timeline?channel_id={Http.Enc(tvgId)}&from={now - 172800}&to={now + 43200}");
        // Parsing is inline here rather than through ParseProgram, so a programme with a missing
        // stop, or a stop before its start, is kept. It is dropped only for a missing title or
        // start.
        return JsonExt.Arr(el, "programs").Select(o => new EpgProgram
        {
            Title = JsonExt.Str(o, "title") ?? "",
            Desc = JsonExt.Str(o, "desc"),
            Start = DateTime.TryParse(JsonExt.Str(o, "start"), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s : DateTime.MinValue,
            Stop = DateTime.TryParse(JsonExt.Str(o, "stop"), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue,
        }).Where(p => p.Title != "" && p.Start != DateTime.MinValue).ToList();
    }

    // /epg/range — программы каналов за окно [fromSec, toSec]:
    // {channel: [programs]}. Пачками по 60 id, сбойная пачка логируется
    // и пропускается.
    public static async Task<Dictionary<string, List<EpgProgram>>> EpgRange(IEnumerable<string> tvgIds, long fromSec, long toSec)
    {
        var ids = tvgIds.Where(i => i != "").Distinct().ToList();
        var res = new Dictionary<string, List<EpgProgram>>();
        for (var i = 0; i < ids.Count; i += 60)
        {
            try
            {
                // Batches hold 60 ids here, against 100 in EpgNowNext.
                var doc = await Get($"/epg/range?channel_ids={Http.Enc(string.Join(",", ids.Skip(i).Take(60)))}&from={fromSec}&to={toSec}");
                // A response without an "epg" object skips this batch without logging.
                if (JsonExt.Obj(doc, "epg") is not { } map) continue;
                foreach (var prop in map.EnumerateObject())
                {
                    // If a value is not an array, EnumerateArray throws and the whole batch is
                    // logged and lost. Channels whose programmes are all invalid are left out of
                    // the result.
                    var list = prop.Value.EnumerateArray().Select(ParseProgram).Where(p => p != null).Select(p => p!).ToList();
                    if (list.Count > 0) res[prop.Name] = list;
                }
            }
            catch (Exception e) { Diag.Log("iptv", "epg/range: " + e.Message); }
        }
        return res;
    }

    private static EpgProgram? ParseProgram(JsonElement o)
    {
        var p = new EpgProgram
        {
            Title = JsonExt.Str(o, "title") ?? "",
            Desc = JsonExt.Str(o, "desc"),
            Start = DateTime.TryParse(JsonExt.Str(o, "start"), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s : DateTime.MinValue,
            Stop = DateTime.TryParse(JsonExt.Str(o, "stop"), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue,
        };
        // An unparsed stop is DateTime.MinValue, which is never after a parsed start, so the
        // programme is rejected.
        return p.Title == "" || p.Start == DateTime.MinValue || p.Stop <= p.Start ? null : p;
    }

    // Playback-URL канала. startSec>0 — архив: к запросу добавляются
    // start и duration.
    public static async Task<string?> Play(string channelId, long startSec = 0, long durationSec = 0)
    {
        if (DevFixtures.On)
        {
            // В деве адрес потока берётся из переменной окружения.
            var dev = Environment.GetEnvironmentVariable("BRIVEBEX_DEV_STREAM");
            // An unset or empty variable gives null, the same result as a server answer without a
            // url.
            return dev is { Length: > 0 } ? dev : null;
        }
        var path = "/play?channel_id=" + Http.Enc(channelId);
        // duration is sent even when it is 0. A zero or negative startSec requests the live
        // stream.
        if (startSec > 0) path += $"&start={startSec}&duration={durationSec}";
        var el = await Get(path);
        var url = JsonExt.Str(el, "url") ?? "";
        // A relative url is resolved against the current host.
        return url == "" ? null : Hosts.Abs(url);
    }
}
