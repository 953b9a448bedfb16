using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brivebex.Core;

/// Клиентский API нашего сервера: /capi/… на Hosts.Current. Токен добавляет Http,
/// активный профиль уходит заголовком X-Profile-Id. Не 2xx → HttpError.
public sealed class Capi
{
    public static Capi Instance { get; } = new();

    /// Активный профиль; при старте — сохранённый "profile_id".
    public string ProfileId { get; set; } = Storage.Get("profile_id", "");

    internal static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal async Task<JsonElement> Send(HttpMethod method, string path, object? body = null, Dictionary<string, string>? headers = null)
    {
        // Режим стенда: ответы — файлы capi/<путь>.json в папке DevFixtures, записи никуда не уходят.
        if (DevFixtures.On)
        {
            if (method != HttpMethod.Get) return default;
            var file = System.IO.Path.Combine(DevFixtures.Dir, "capi", path.Split('?')[0].Trim('/').Replace('/', '_') + ".json");
            if (!File.Exists(file)) throw new HttpError(404, "/capi" + path.Split('?')[0]);
            return JsonDocument.Parse(await File.ReadAllTextAsync(file)).RootElement.Clone();
        }
        using var req = new HttpRequestMessage(method, Hosts.Current + "/capi" + path);
        if (ProfileId != "") req.Headers.TryAddWithoutValidation("X-Profile-Id", ProfileId);
        foreach (var (k, v) in headers ?? new()) req.Headers.TryAddWithoutValidation(k, v);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body, Web), Encoding.UTF8, "application/json");
        using var res = await Http.Client.SendAsync(req);
        if (!res.IsSuccessStatusCode) throw new HttpError((int)res.StatusCode, "/capi" + path.Split('?')[0]);
        var text = await res.Content.ReadAsStringAsync();
        return text == "" ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    internal Task<JsonElement> Get(string path, Dictionary<string, string>? headers = null) => Send(HttpMethod.Get, path, null, headers);
    static T? As<T>(JsonElement e) => e.ValueKind == JsonValueKind.Undefined ? default : e.Deserialize<T>(Web);

    public sealed class Dev
    {
        public string Uid { get; set; } = "";
        public string Label { get; set; } = "";
        public bool Current { get; set; }
        public DateTime? LastSeen { get; set; }
        public DateTime? BoundAt { get; set; }
        /// «был сегодня в 12:30» / «был 3 дня назад».
        public string? LastSeenLabel => LastSeen is not { } t ? null
            : (DateTime.UtcNow - t).TotalDays < 1 ? "был сегодня в " + t.ToLocalTime().ToString("HH:mm")
            : $"был {RuText.Count((int)(DateTime.UtcNow - t).TotalDays)} {RuText.Plural((int)(DateTime.UtcNow - t).TotalDays, "день", "дня", "дней")} назад";
    }

    public sealed class SourceHealth
    {
        public string Name { get; set; } = "";
        public string? Title { get; set; }
        public string State { get; set; } = ""; // ok, slow, down, disabled
    }

    public sealed class WatchStats
    {
        public List<int> Years { get; set; } = [];
        public int Movies { get; set; }
        public int Shows { get; set; }
        public int Episodes { get; set; }
        public int Minutes { get; set; }
        public string? LongestBinge { get; set; }
        public int LongestBingeEps { get; set; }
        [System.Text.Json.Serialization.JsonIgnore] public List<(string, int)> TopGenres { get; set; } = [];
        [System.Text.Json.Serialization.JsonIgnore] public List<(string, int)> TopActors { get; set; } = [];
        [System.Text.Json.Serialization.JsonIgnore] public List<(string, int)> TopDirectors { get; set; } = [];
        public bool Incomplete { get; set; }
    }

    /// Аккаунт; 401/403 — вход нужен заново, 402 — подписка не оплачена.
    public async Task<Me> GetMe() => As<Me>(await Get("/me")) ?? new();

    /// Профили аккаунта, активный и chosen — спросить ли, какой профиль смотрит на этом устройстве.
    public async Task<(List<Profile>, string active, bool chosen)> GetProfiles()
    {
        var j = await Get("/profiles");
        return (j.Arr("profiles").Select(p => p.Deserialize<Profile>(Web)!).ToList(), j.Str("active") ?? "", j.Bool("chosen"));
    }

    /// Сменить профиль; неверный PIN — 401/403.
    public async Task SetActiveProfile(string id, string? pin)
    {
        await Send(HttpMethod.Post, "/profiles/active", new { id, pin });
        ProfileId = id;
    }

    public Task<JsonElement> GetHome(bool fresh) => Get("/home" + (fresh ? "?fresh=1" : ""));
    public Task<JsonElement> GetHomeLive() => Get("/home/live");

    public async Task<List<HistoryItem>> GetHistoryItems() => As<List<HistoryItem>>(await Get("/history")) ?? new();
    public async Task<List<CatalogItem>> GetFavorites() => As<List<CatalogItem>>(await Get("/favorites")) ?? new();
    public async Task<List<ContinueItem>> GetContinue(int limit) => As<List<ContinueItem>>(await Get("/continue?limit=" + limit)) ?? new();
    public async Task<TitleMarks> Marks(int id, string type) => As<TitleMarks>(await Get($"/marks?id={id}&type={Http.Enc(type)}")) ?? new();

    static object Item(CatalogItem t) => new { t.Id, t.Type, t.Title, t.Poster, t.Backdrop, t.Year, t.Rating };
    public Task ToggleFavorite(CatalogItem t) => Send(HttpMethod.Post, "/favorites/toggle", Item(t));
    public Task ToggleBookmark(CatalogItem t) => Send(HttpMethod.Post, "/bookmarks/toggle", Item(t));

    public Task DeleteHistory(int id, string type) => Send(HttpMethod.Delete, $"/history?id={id}&type={Http.Enc(type)}");
    /// Снять отметку «просмотрено» с серии key = "s:e".
    public Task UnwatchHistory(int id, string type, string key) => Send(HttpMethod.Post, "/history/unwatch", new { id, type, key });

    /// Прогресс просмотра; watchedKey — серия "s:e", досмотренная до конца.
    public Task PutHistory(int tmdbId, string type, string title, string? poster, double progress, double positionSec,
        int season, int episode, string? watchedKey, int totalEpisodes, string? voiceId, string? voiceName) =>
        Send(HttpMethod.Put, "/history", new { tmdbId, type, title, poster, progress, positionSec, season, episode, watchedKey, totalEpisodes, voiceId, voiceName });

    /// Озвучки и качества со всех источников; закреплённые сопоставления — заголовком X-Match-Pins.
    public async Task<AggregatedStreams> GetStreams(MediaDetails d, int season, int episode, bool force)
    {
        var q = $"/streams?id={d.Id}&type={Http.Enc(d.Type)}&title={Http.Enc(d.Title)}&original={Http.Enc(d.OriginalTitle)}"
            + $"&year={Http.Enc(d.Year)}&imdb={Http.Enc(d.Imdb)}&s={season}&e={episode}" + (force ? "&force=1" : "");
        var pins = MatchPins.Param(d.Type, d.Id);
        return As<AggregatedStreams>(await Get(q, pins == null ? null : new() { ["X-Match-Pins"] = Http.Enc(pins) })) ?? new();
    }

    /// Дорожки файла по разбору на сервере; не вышло — null.
    public async Task<(List<ProbeTrack> audio, List<ProbeTrack> subs)?> Probe(string url)
    {
        try
        {
            var j = await Get("/probe?url=" + Http.Enc(url));
            List<ProbeTrack> L(string k) => j.TryGetProperty(k, out var a) ? As<List<ProbeTrack>>(a) ?? new() : new();
            return (L("audio"), L("subs"));
        }
        catch (Exception ex) { Diag.Log("probe", ex.Message); return null; }
    }

    public Task<JsonElement> GetReviews(string? imdb, string title, string? year, string? kpId) =>
        Get($"/reviews?imdb={Http.Enc(imdb)}&title={Http.Enc(title)}&year={Http.Enc(year)}&kp={Http.Enc(kpId)}");
    public Task<JsonElement> GetAwards(string imdb) => Get("/awards?imdb=" + Http.Enc(imdb));

    /// Привязанные устройства и предел их числа (0 — без предела).
    public async Task<(List<Dev>, int total)> GetDevices()
    {
        var j = await Get("/devices");
        return (j.Arr("devices").Select(x => x.Deserialize<Dev>(Web)!).ToList(), j.Int("total"));
    }

    public async Task<bool> RemoveDevice(string uid)
    {
        try { await Send(HttpMethod.Delete, "/devices/" + Http.Enc(uid)); return true; }
        catch (HttpError e) when (e.Status == 404) { return false; }
    }

    public async Task<List<SourceHealth>> GetSourcesHealth() => As<List<SourceHealth>>(await Get("/sources/health")) ?? new();

    /// Итоги просмотра: year "" — этот год, "all" — всё время.
    public async Task<WatchStats> GetWatchStats(string year)
    {
        var j = await Get("/stats?year=" + Http.Enc(year));
        static List<(string, int)> Top(JsonElement j, string k) => j.Arr(k).Select(x => (x.Str("name") ?? "", x.Int("count"))).ToList();
        var s = As<WatchStats>(j) ?? new();
        s.TopGenres = Top(j, "topGenres"); s.TopActors = Top(j, "topActors"); s.TopDirectors = Top(j, "topDirectors");
        return s;
    }

    /// Рейтинги, возраст, даты релиза тайтла (TitleInfo.Parse).
    public Task<JsonElement> GetTitle(string type, int id, bool fresh) =>
        Get($"/title?type={Http.Enc(type)}&id={id}" + (fresh ? "&fresh=1" : ""));

    /// Бейджи качества пачкой: "movie:123" → "4K".
    public async Task<Dictionary<string, string>> GetQualityBadges(List<string> keys) =>
        As<Dictionary<string, string>>(await Send(HttpMethod.Post, "/quality/batch", new { keys })) ?? new();

    public async Task<List<CatalogItem>> GetBookmarks() => As<List<CatalogItem>>(await Get("/bookmarks")) ?? new();

    /// Вход по устройству: код, ссылка на Telegram-бота с ним и срок кода. Токена ещё нет.
    public async Task<(string code, string url, DateTime? expires)> AuthStart()
    {
        var j = await Send(HttpMethod.Post, "/auth/start");
        var exp = DateTime.TryParse(j.Str("expires"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var t) ? t : (DateTime?)null;
        return (j.Str("code") ?? "", j.Str("url") ?? "", exp);
    }

    /// Токен, когда вход подтверждён в боте; пока ждём — null. Код неизвестен или устарел — HttpError 404/410.
    public async Task<string?> AuthPoll(string code) =>
        (await Get("/auth/poll?code=" + Http.Enc(code))).Str("token") is { Length: > 0 } t ? t : null;

    /// Перенос из Лампы: {server, id} или {code, profile} (профиль CUB). Сервер отвечает итогом
    /// или {error: код} — код для LampaImport.ErrorText.
    public async Task<(ImportResult? result, string? error)> ImportLampa(string? server, string? id, string? code, string? cubProfile = null)
    {
        object body = code != null ? new { code, profile = cubProfile } : new { server, id };
        var j = await Send(HttpMethod.Post, "/import/lampa", body);
        return j.Str("error") is { Length: > 0 } err ? (null, err) : (As<ImportResult>(j), null);
    }
    /// Страница каталога: Title — заголовок запроса от сервера (для фразы), Query — как сервер понял запрос.
    public sealed record CatalogPage(List<CatalogItem> Items, int Pages, string? Title, Dictionary<string, string> Query);

    /// Каталог сервера: параметры как есть (kind, genre, country, year, platform, sort, phrase, studio, network);
    /// сервер без каталога — 404.
    public async Task<CatalogPage> GetCatalog(IReadOnlyDictionary<string, string> query, int page)
    {
        var q = string.Join("&", query.Where(kv => kv.Value != "").Select(kv => Http.Enc(kv.Key) + "=" + Http.Enc(kv.Value)).Append("page=" + page));
        var j = await Get("/catalog?" + q);
        var echo = j.Obj("query") is { } o ? o.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.ToString()) : new();
        return new(j.Arr("items").Select(x => x.Deserialize<CatalogItem>(Web)!).ToList(), j.Int("pages", 1), j.Str("title"), echo);
    }

    /// Что скоро выйдет: серия ("episode"), новый сезон ("season") или релиз фильма ("release"); Date — "yyyy-MM-dd".
    public sealed class SoonItem
    {
        public int TmdbId { get; set; }
        public string Type { get; set; } = "movie";
        public string Title { get; set; } = "";
        public string? Poster { get; set; }
        public string? Backdrop { get; set; }
        public string Date { get; set; } = "";
        public int Season { get; set; }
        public int Episode { get; set; }
        public string? EpisodeTitle { get; set; }
        public string Kind { get; set; } = "";
    }

    /// Календарь: ближайшие серии и релизы того, на что подписан профиль, и его избранного.
    public async Task<List<SoonItem>> GetSoon() => (await Get("/soon")).Arr("items").Select(x => x.Deserialize<SoonItem>(Web)!).ToList();
}
