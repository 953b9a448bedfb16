/*
 * Wraps a backend JSON API for video feeds, channels and playback. Each public method builds a
 * path and fetches it through Get, which throws a 401 HttpError when the response sets accsdb. The
 * JSON is then mapped to model objects, and items without ids are dropped. Feed, Channel and
 * Resolve let errors propagate, while Recommend, Subscriptions and Channels turn any exception
 * into an empty list. Resolve turns a video id into a stream URL plus a quality map, sponsor
 * segments and audio tracks. ToPlayRequest then packs these into a PlayRequest, choosing one
 * quality under the stored player_quality ceiling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Brivebex.Core;

public static class Youtube {
    /// <summary>
    /// The base is rebuilt from Hosts.Current on every access, so a host change applies to the next
    /// request.
    /// </summary>
    private static string Lite => Hosts.Current + "/lite/youtube";

    private static async Task<JsonElement> Get(string path) {
        using var d = await Http.GetJson(Lite + path);
        if (JsonExt.Bool(d.RootElement, "accsdb"))
            throw new HttpError(401, "требуется вход");
        // The clone is needed because the using declaration disposes the document when the method
        // returns, and the returned element must outlive it.
        return d.RootElement.Clone();
    }

    private static YtVideo? Video(JsonElement c) {
        // The id falls back from video_id to youtube; an entry with neither becomes null and is
        // filtered out by Videos.
        var id = JsonExt.Str(c, "video_id") ?? JsonExt.Str(c, "youtube") ?? "";
        if (id == "") return null;
        // A relative img is made absolute through Hosts.Abs, and an empty one leaves Img null.
        var img = JsonExt.Str(c, "img") ?? "";
        return new YtVideo {
            Id = id, Title = JsonExt.Str(c, "title") ?? "",
            Img = img == "" ? null : Hosts.Abs(img),
            Channel = JsonExt.Str(c, "channel") ?? "", ChannelId = JsonExt.Str(c, "channel_id") ?? "",
            Duration = JsonExt.Str(c, "duration") ?? "",
        };
    }

    /// <summary>
    /// Entries that Video rejects are dropped, so the list can be shorter than the JSON array.
    /// </summary>
    private static List<YtVideo> Videos(JsonElement j, string key = "results") =>
        JsonExt.Arr(j, key).Select(Video).Where(v => v != null).Select(v => v!).ToList();

    // вкладки главной — нативные, каждая со своим источником. search → сетка с бэка
    // ([] → компонент покажет «ничего не найдено»); иначе ВСЕ категории из /feed
    public static async Task<List<YtRow>> Feed(string? search = null) {
        var s = (search ?? "").Trim();
        var j = await Get(s == "" ? "/feed" : "/feed?search=" + Http.Enc(s));
        // A category whose videos all lack ids ends up with zero videos and is removed, so the
        // result can be empty even when the backend sent categories.
        return JsonExt.Arr(j, "categories")
            .Select(c => new YtRow { Title = JsonExt.Str(c, "title") ?? "", Videos = Videos(c) })
            .Where(r => r.Videos.Count > 0).ToList();
    }

    // /recommend — персональные («Рекомендации», под плеером); не выдача главной
    public static async Task<List<YtVideo>> Recommend() {
        // Any failure, including the 401 from Get, yields an empty list instead of an exception.
        try { return Videos(await Get("/recommend")); } catch { return new(); }
    }

    // /feed/subscriptions — видео каналов, на которые подписан (вкладка «Подписки»)
    public static async Task<List<YtVideo>> Subscriptions() {
        try { return Videos(await Get("/feed/subscriptions")); } catch { return new(); }
    }

    // GET /channels — каналы, на которые подписан юзер (закладки на вкладке «Каналы»)
    public static async Task<List<YtChannel>> Channels() {
        try {
            var j = await Get("/channels");
            return JsonExt.Arr(j, "channels")
                .Select(c => new YtChannel {
                    Id = JsonExt.Str(c, "id") ?? "", Title = JsonExt.Str(c, "title") ?? "",
                    Thumb = string.IsNullOrEmpty(JsonExt.Str(c, "thumb")) ? null : Hosts.Abs(JsonExt.Str(c, "thumb")!),
                }).Where(c => c.Id != "").ToList();
        } catch { return new(); }
    }

    // страница канала: { channel:{id,title,thumb}, results:[video] } — «Ошибочка» на нездоровый
    public static async Task<(YtChannel? Channel, List<YtVideo> Videos)> Channel(string id) {
        var j = await Get("/channel?id=" + Http.Enc(id));
        var c = JsonExt.Obj(j, "channel");
        // A channel object is built only when it has a non-empty id; otherwise Channel is null
        // while the videos are still returned.
        YtChannel? ch = c is { } ce && JsonExt.Str(ce, "id") is { Length: >0 } ci ? new YtChannel {
            Id = ci, Title = JsonExt.Str(ce, "title") ?? "",
            Thumb = string.IsNullOrEmpty(JsonExt.Str(ce, "thumb")) ? null : Hosts.Abs(JsonExt.Str(ce, "thumb")!),
        } : null;
        return (ch, Videos(j));
    }

    // GET /lite/youtube/?videoID&title&rjson=true → { data:[{stream,...}] }
    public static async Task<YtResolved?> Resolve(string videoId, string title = "", string alang = "", bool refresh = false) {
        var t0 = DateTime.UtcNow;
        // a= = язык тревожки (aud_cache бэка); refresh — форс свежего резолва
        var j = await Get($"?videoID={Http.Enc(videoId)}&title={Http.Enc(title)}&rjson=true"
            + (alang != "" ? "&alang=" + Http.Enc(alang) : "") + (refresh ? "&refresh=1" : ""));
        // Only the first data entry is used, and an empty array or a non-object entry returns
        // null.
        JsonElement? entry = JsonExt.Arr(j, "data").FirstOrDefault();
        if (entry is not { ValueKind: JsonValueKind.Object }) return null;
        var c = entry.GetValueOrDefault();
        // stream — SABR-прокси RU-VPS — относительный: абсолютизируем до резолва плеером
        var stream = JsonExt.Str(c, "stream") ?? JsonExt.Str(c, "url") ?? "";
        if (stream == "") { Diag.Log("yt", $"resolve {videoId}: нет потока"); return null; }
        var r = new YtResolved {
            Stream = Hosts.Abs(stream),
            Title = JsonExt.Str(c, "title") ?? title,
            Duration = JsonExt.Dbl(c, "duration"),
            AudioLang = JsonExt.Str(c, "audio_lang") ?? alang, // бэк мог откатиться на оригинал
        };
        // qualitys takes precedence over quality, and only names like 720p or 2160p HDR with
        // non-empty string values are kept.
        if ((JsonExt.Obj(c, "qualitys") ?? JsonExt.Obj(c, "quality")) is { } qs)
            foreach (var p in qs.EnumerateObject())
                if (Regex.IsMatch(p.Name, @"^\d+p( HDR)?$") && p.Value is { ValueKind: JsonValueKind.String }
                        && p.Value.GetString() is { Length: > 0 } u)
                    r.Qualities[p.Name] = Hosts.Abs(u);
        foreach (var s in JsonExt.Arr(c, "sponsorblock")) {
            // A missing start or end defaults to -1 and the segment is skipped, as is an inverted
            // one such as start 10 and end 5.
            var start = JsonExt.Dbl(s, "start", -1); var end = JsonExt.Dbl(s, "end", -1);
            if (start >= 0 && end > start) r.Sponsor.Add(new SponsorSegment(JsonExt.Str(s, "category") ?? "sponsor", start, end));
        }
        foreach (var a in JsonExt.Arr(c, "audio_tracks")) {
            var lng = JsonExt.Str(a, "lang");
            // Tracks without a lang are skipped, and a missing name falls back to the lang code.
            if (!string.IsNullOrEmpty(lng)) r.AudioTracks.Add(new YtAudioTrack(lng, JsonExt.Str(a, "name") ?? lng, JsonExt.Bool(a, "original")));
        }
        // The elapsed time is measured from t0, taken before the request.
        Diag.Log("yt", $"{videoId} ok за {(DateTime.UtcNow - t0).TotalMilliseconds:0}мс, q={r.Qualities.Count}, sponsor={r.Sponsor.Count}, audio={r.AudioTracks.Count}");
        return r;
    }

    // как makePlayItem: одно качество выбранное, остальное — для пикера (vol-highest-quality).
    // alang — язык дорожки, которую резолвили (плеер знает язык звука только как request.YtAudioLang)
    public static PlayRequest ToPlayRequest(YtResolved r, YtVideo v, string alang = "") {
        var yt = new VoiceOption { Id = "yt", Name = "YouTube",
            ByQuality = r.Qualities.Count > 0 ? new(r.Qualities) : new() { ["auto"] = r.Stream } };
        var q = PlayerQualityPick(yt);
        return new PlayRequest {
            Url = yt.ByQuality[q], Title = r.Title == "" ? v.Title : r.Title, Subtitle = v.Channel,
            Type = "yt", Poster = v.Img,
            Streams = new() { Qualities = yt.ByQuality.Keys.OrderByDescending(VoiceOption.QualityRank).ToList(), Voices = new() { yt } },
            VoiceId = "yt", Quality = q, YtVideoId = v.Id,
            Sponsor = r.Sponsor, YtAudio = r.AudioTracks, YtAudioLang = alang != "" ? alang : r.AudioLang,
        };
    }

    // лучшее качество не выше сохранённого потолка player_quality; если такого нет — самое низкое
    private static string PlayerQualityPick(VoiceOption v) {
        var pref = Storage.Get("player_quality", "max");
        // The value max removes the cap; any other stored label is capped at its own rank.
        var cap = pref == "max" ? int.MaxValue : VoiceOption.QualityRank(pref);
        var qs = v.ByQuality.Keys.OrderByDescending(VoiceOption.QualityRank).ToList();
        // Keys are scanned from the highest rank down, and the first at or below the cap wins;
        // with ranks 3, 2 and 1 and a cap of 2, the rank 2 key is chosen, and if none fits, Last
        // gives the lowest.
        return qs.FirstOrDefault(q => VoiceOption.QualityRank(q) <= cap) ?? qs.Last();
    }
}
