/*
 * Wraps the TMDB v3 API, reached through the current host, and turns its JSON into the app's
 * catalog, detail, episode, review and person models. Every request goes through Get, which adds
 * Russian as the default language, URL-encodes the values and returns a detached copy of the root
 * element. List and ToItem turn result arrays into CatalogItem objects. Full builds the detail
 * card from one request with appended sub-resources, plus a follow-up collection request when the
 * title belongs to one. Backdrop keeps a process-wide cache guarded by a lock, and TrailerKey
 * falls back from TMDB videos to the host's own trailer lookup.
 */
using System.Text.Json;

namespace Brivebex.Core;

public static class Tmdb
{
    // Ключевые слова для исключения эротики: это не влияет на обычное аниме/мульт.
    const string EroticKeywords = "190370,155477,158431,190178,190364,264386,209714,193373,222811,258201,283419,288010,290106,310237,190397";
    /// <summary>
    /// Both base URLs are rebuilt from Hosts.Current on every access, so a host switch applies to
    /// the next request.
    /// </summary>
    static string Api => Hosts.Current + "/tmdb/api/3";
    static string Img => Hosts.Current + "/tmdb/img/t/p";

    /// <summary>Фото людей на плитках 112×168: w185 хватает и на плотных экранах.</summary>
    public static class PersonPhoto
    {
        /// <summary>
        /// A missing or empty path gives null, as ImgUrl does.
        /// </summary>
        public static string? W(string? path) => ImgUrl(path, "w185");
    }

    /// <summary>
    /// The size segment goes before the raw TMDB path, so a path like /abc.jpg with size w500
    /// becomes Img + "/w500/abc.jpg". Null or empty input gives null, so callers can treat "no
    /// image" the same way everywhere.
    /// </summary>
    public static string? ImgUrl(string? path, string size) =>
        string.IsNullOrEmpty(path) ? null : Img + "/" + size + path;

    static async Task<JsonElement> Get(string path, IDictionary<string, string>? p = null)
    {
        // Caller parameters are copied over this default, so a caller that passes "language" (as
        // Reviews does with en-US) replaces ru-RU instead of adding a second key.
        var q = new Dictionary<string, string> { ["language"] = "ru-RU" };
        if (p != null) foreach (var kv in p) q[kv.Key] = kv.Value;
        // Only the values are encoded; keys are written as they are, so they must already be
        // URL-safe.
        using var doc = await Http.GetJson(Api + path + "?" + string.Join("&", q.Select(kv => kv.Key + "=" + Http.Enc(kv.Value))));
        // Clone detaches the element from the JsonDocument, which the using declaration disposes
        // when the method returns. Without it, the returned element would refer to released
        // memory.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Keyed by "type/id". Null results are stored too, so an item with no backdrop, or a failed
    /// lookup, is not requested again for the life of the process.
    /// </summary>
    static readonly Dictionary<string, string?> BackdropCache = new();

    public static async Task<string?> Backdrop(string type, int id)
    {
        var key = type + "/" + id;
        // The lock guards only the dictionary; the HTTP call below runs unlocked, so other lookups
        // are not blocked while it waits.
        lock (BackdropCache) if (BackdropCache.TryGetValue(key, out var cached)) return cached;
        string? url = null;
        // Any exception from the request or from parsing leaves url null, and that null is cached
        // like a real result.
        try { url = ImgUrl(JsonExt.Str(await Get($"/{type}/{id}"), "backdrop_path"), "w780"); }
        catch { /* без бэкдропа — просто полупрозрачное стекло */ }
        lock (BackdropCache) BackdropCache[key] = url;
        return url;
    }

    /// <summary>
    /// type is also the fallback media type for results without media_type; with "all", results
    /// carry their own media_type, and List prefers that.
    /// </summary>
    public static async Task<List<CatalogItem>> Trending(string type = "all") =>
        List(await Get("/trending/" + type + "/week"), type);

    public static async Task<List<CatalogItem>> Popular(string type) =>
        List(await Get("/" + type + "/popular"), type);

    public static async Task<List<CatalogItem>> TopRated(string type) =>
        List(await Get("/" + type + "/top_rated"), type);

    /// <summary>
    /// Always movies; region RU limits now-playing titles to that region.
    /// </summary>
    public static async Task<List<CatalogItem>> NowPlaying() =>
        List(await Get("/movie/now_playing", new Dictionary<string, string> { ["region"] = "RU" }), "movie");

    /// <summary>
    /// Returns the page's filtered items together with TMDB's total_pages, for paging.
    /// </summary>
    public static async Task<(List<CatalogItem> Items, int Pages)> Discover(
        string type, int? genre = null, string sort = "popularity.desc", int page = 1,
        (int From, int To)? years = null, string? country = null)
    {
        // The default threshold of 30 votes keeps barely rated titles out of the popularity and
        // rating sorts.
        var q = new Dictionary<string, string>
        {
            ["sort_by"] = sort,
            ["page"] = page.ToString(),
            ["vote_count.gte"] = "30",
            ["without_keywords"] = EroticKeywords,
        };
        // Only one genre id can be set here; DiscoverRaw takes arbitrary parameters for anything
        // more.
        if (genre is int g) q["with_genres"] = g.ToString();
        if (country is not null)
        {
            q["with_origin_country"] = country;
            // При фильтре по стране ослабляем порог оценок, оставляя сортировку по рейтингу:
            // иначе топ по странам пустой (у национального кино мало голосов).
            if (sort.StartsWith("vote_average")) q["vote_count.gte"] = "10";
            else q.Remove("vote_count.gte");
        }
        // Example: years (From 1990, To 1999) on a movie adds primary_release_date.gte for the
        // first day of 1990 and .lte for the last day of 1999. Series filter on first_air_date
        // instead.
        if (years is (int a, int b))
        {
            var f = type == "tv" ? "first_air_date" : "primary_release_date";
            q[f + ".gte"] = a + "-01-01";
            q[f + ".lte"] = b + "-12-31";
        }
        var doc = await Get("/discover/" + type, q);
        return (List(doc, type), JsonExt.Int(doc, "total_pages", 1));
    }

    public static async Task<List<CatalogItem>> DiscoverRaw(string type, IDictionary<string, string> p) =>
        List(await Get("/discover/" + type, p), type);

    /// <summary>
    /// Everything except the franchise comes from a single request. append_to_response pulls in
    /// ids, credits, recommendations, videos, images and the per-country ratings, so only the
    /// collection needs a second call.
    /// </summary>
    public static async Task<MediaDetails> Full(string type, int id)
    {
        // release_dates (фильм) и content_ratings (сериал) — возрастной рейтинг (0+ / 12+ / 16+ / 18+).
        // images — логотипы с языковой разметкой RU/EN.
        string append = type == "tv"
            ? "external_ids,credits,recommendations,videos,content_ratings,images"
            : "external_ids,credits,recommendations,videos,release_dates,images";
        var j = await Get($"/{type}/{id}", new Dictionary<string, string>
        {
            ["append_to_response"] = append,
            ["include_image_language"] = "ru,en,null",
            ["include_video_language"] = "ru,en,null",
        });
        // ToItem supplies the shared fields, so the card and the list tiles derive title, year,
        // release date and rating in the same way. The card then uses a larger poster (w780) and
        // the original-size backdrop.
        var item = ToItem(j, type);
        var d = new MediaDetails
        {
            Id = item.Id, Type = item.Type, Title = item.Title, OriginalTitle = item.OriginalTitle,
            Year = item.Year, ReleaseDate = item.ReleaseDate,
            Poster = ImgUrl(JsonExt.Str(j, "poster_path"), "w780"),
            Backdrop = ImgUrl(JsonExt.Str(j, "backdrop_path"), "original"),
            Rating = item.Rating, Overview = item.Overview, Adult = JsonExt.Bool(j, "adult"),
            Tagline = JsonExt.Str(j, "tagline") is { Length: > 0 } tg ? tg.Trim() : null,
            OriginalLanguage = JsonExt.Str(j, "original_language"),
            Imdb = JsonExt.Obj(j, "external_ids") is JsonElement ext ? JsonExt.Str(ext, "imdb_id") : null,
            Votes = JsonExt.Int(j, "vote_count"),
            Budget = j.TryGetProperty("budget", out var bg) && bg.TryGetInt64(out var bgv) ? bgv : 0,
            Revenue = j.TryGetProperty("revenue", out var rv) && rv.TryGetInt64(out var rvv) ? rvv : 0,
        };
        // GenreIds is derived from Genres, so both hold the same ids in the same order.
        d.Genres = JsonExt.Arr(j, "genres").Select(g => new Genre { Id = JsonExt.Int(g, "id"), Name = JsonExt.Str(g, "name") ?? "" }).ToList();
        d.GenreIds = d.Genres.Select(g => g.Id).ToList();
        // Movies read ISO codes from production_countries objects, and series read plain strings
        // from origin_country; empty codes are dropped.
        d.Countries = (type == "tv"
            ? JsonExt.Arr(j, "origin_country").Select(c => c.GetString() ?? "")
            : JsonExt.Arr(j, "production_countries").Select(c => JsonExt.Str(c, "iso_3166_1") ?? ""))
            .Where(c => c != "").ToList();
        // Фолбек: если production_countries пуст — берём из origin_country.
        if (d.Countries.Count == 0)
            d.Countries = JsonExt.Arr(j, "origin_country").Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "").Where(c => c != "").ToList();
        // runtime: фильм — целое число минут, сериал — первая серия (First(), не [0]: длительность серий бывает пустой).
        int rt = type == "tv"
            ? (JsonExt.Arr(j, "episode_run_time").FirstOrDefault().ValueKind == JsonValueKind.Number ? JsonExt.Arr(j, "episode_run_time").First().GetInt32() : 0)
            : JsonExt.Int(j, "runtime");
        d.RuntimeMin = Math.Max(0, rt);
        // Example: a runtime of 135 gives RuntimeMin 135 and Runtime "2 ч 15 мин", and 45 gives
        // "45 мин". A runtime of 0 or below gives RuntimeMin 0 and Runtime null.
        d.Runtime = rt <= 0 ? null : rt >= 60 ? (rt / 60) + " ч " + (rt % 60) + " мин" : rt + " мин";

        d.AgeRating = ParseAgeRating(j, type);
        d.SeriesStatus = SeriesStatus(j, type);

        // When credits is absent, movies get no cast, crew, directors or writers; only series fall
        // back to created_by, below.
        if (JsonExt.Obj(j, "credits") is JsonElement cr)
        {
            // TMDB отдаёт роли многосезонных сериалов на каждую серию → дубликаты; схлопываем по person id (первый = главный/старший).
            d.Cast = JsonExt.Arr(cr, "cast").GroupBy(c => JsonExt.Int(c, "id")).Select(g => g.First()).Take(20)
                .Select(c => new CastMember { Id = JsonExt.Int(c, "id"), Name = JsonExt.Str(c, "name") ?? "", Role = JsonExt.Str(c, "character"), Photo = ImgUrl(JsonExt.Str(c, "profile_path"), "w300"), ProfilePath = JsonExt.Str(c, "profile_path") })
                .ToList();
            // crew is materialized once because both picks and the movie directors scan it.
            var crew = JsonExt.Arr(cr, "crew").ToList();
            // Up to 3 creators, 3 directors and 2 writers are joined in that order. The grouping
            // below keeps each person once and joins their distinct roles, so someone listed as
            // both creator and director gets "Создатель, Режиссёр".
            var picks = JsonExt.Arr(j, "created_by").Take(3).Select(c => (c, "Создатель"))
                .Concat(crew.Where(c => JsonExt.Str(c, "job") == "Director").Take(3).Select(c => (c, "Режиссёр")))
                .Concat(crew.Where(c => JsonExt.Str(c, "job") is "Screenplay" or "Writer" or "Story").Take(2).Select(c => (c, "Сценарист")));
            // То же дедуплицирование crew-списка по person id: создатель мог проявиться и в crew.
            d.Crew = picks.GroupBy(x => JsonExt.Int(x.c, "id"))
                .Select(g => new CastMember { Id = g.Key, Name = JsonExt.Str(g.First().c, "name") ?? "", Role = string.Join(", ", g.Select(x => x.Item2).Distinct()), Photo = ImgUrl(JsonExt.Str(g.First().c, "profile_path"), "w300"), ProfilePath = JsonExt.Str(g.First().c, "profile_path") })
                .ToList();
            // Movie directors come from crew jobs and series creators from created_by. Ids of 0 or
            // below are skipped, duplicates collapse to their first entry, and at most three are
            // kept.
            var dirs = type == "movie"
                ? crew.Where(c => JsonExt.Str(c, "job") == "Director").ToList()
                : JsonExt.Arr(j, "created_by").ToList();
            d.Directors = dirs.Where(c => JsonExt.Int(c, "id") > 0).GroupBy(c => JsonExt.Int(c, "id")).Select(g => g.First()).Take(3)
                .Select(c => new CastMember { Id = JsonExt.Int(c, "id"), Name = JsonExt.Str(c, "name") ?? "", Role = type == "movie" ? "Режиссёр" : "Создатель", Photo = ImgUrl(JsonExt.Str(c, "profile_path"), "w300"), ProfilePath = JsonExt.Str(c, "profile_path") })
                .ToList();
            // Сценаристы: Screenplay, затем Writer и Story,
            // без тех, кто уже в режиссёрах.
            var dirIds = d.Directors.Select(x => x.Id).ToHashSet();
            // Array position sets the priority: OrderBy on the index puts Screenplay before Writer
            // before Story, and because OrderBy is stable, TMDB order is kept within each job.
            var jobs = new[] { "Screenplay", "Writer", "Story" };
            // HashSet.Add returns false for ids already present, so this filter both excludes
            // directors and drops a writer credited under several jobs. Because it changes dirIds,
            // the query must be enumerated only once, which ToList does.
            d.Writers = JsonExt.Arr(cr, "crew")
                .Where(c => Array.IndexOf(jobs, JsonExt.Str(c, "job")) >= 0)
                .OrderBy(c => Array.IndexOf(jobs, JsonExt.Str(c, "job")))
                .Where(c => dirIds.Add(JsonExt.Int(c, "id")))
                .Take(2)
                .Select(c => new CastMember { Id = JsonExt.Int(c, "id"), Name = JsonExt.Str(c, "name") ?? "", Role = "Сценарист", Photo = ImgUrl(JsonExt.Str(c, "profile_path"), "w300"), ProfilePath = JsonExt.Str(c, "profile_path") })
                .ToList();
        }
        else if (type == "tv")
            // Без credits у сериала создатели берутся из created_by.
            d.Directors = JsonExt.Arr(j, "created_by").Take(3).Select(c => new CastMember { Id = JsonExt.Int(c, "id"), Name = JsonExt.Str(c, "name") ?? "", Role = "Создатель", Photo = ImgUrl(JsonExt.Str(c, "profile_path"), "w300"), ProfilePath = JsonExt.Str(c, "profile_path") }).ToList();

        // Студия/платформа: для сериалов — телеканал/платформа (networks), иначе — киностудия.
        bool nets = type == "tv" && JsonExt.Arr(j, "networks").Any();
        // Series with a non-empty networks array list networks; everything else lists production
        // companies, and the nets flag passed to Studio records which source was used. Entries
        // need a positive id and a non-blank name, and at most three are kept.
        d.Studios = JsonExt.Arr(j, nets ? "networks" : "production_companies")
            .Where(c => JsonExt.Int(c, "id") > 0 && !string.IsNullOrWhiteSpace(JsonExt.Str(c, "name")))
            .Take(3)
            .Select(c => new Studio(JsonExt.Int(c, "id"), JsonExt.Str(c, "name")!.Trim(), nets))
            .ToList();

        // recommendations is preferred; similar is read only when recommendations is absent from
        // the response.
        if (JsonExt.Obj(j, "recommendations") is JsonElement rec) d.Similar = List(rec, type);
        else if (JsonExt.Obj(j, "similar") is JsonElement sim) d.Similar = List(sim, type);

        // Entries with season number 0 or below are left out, and a missing name becomes "Сезон
        // N".
        if (type == "tv")
            d.Seasons = JsonExt.Arr(j, "seasons")
                .Where(s => JsonExt.Int(s, "season_number") > 0)
                .Select(s => new Season
                {
                    Number = JsonExt.Int(s, "season_number"),
                    Name = JsonExt.Str(s, "name") ?? "Сезон " + JsonExt.Int(s, "season_number"),
                    EpisodeCount = JsonExt.Int(s, "episode_count"),
                })
                .ToList();

        // When videos is missing, an empty sequence is passed and PickTrailer returns null.
        d.TrailerKey = PickTrailer(JsonExt.Obj(j, "videos") is JsonElement vid ? JsonExt.Arr(vid, "results") : Enumerable.Empty<JsonElement>());

        // Логотип — PNG.
        // Приоритет: RU PNG → EN PNG → первый PNG. SVG отбрасываются (рендер не поддерживает).
        if (JsonExt.Obj(j, "images") is JsonElement img)
        {
            // Only file paths ending in ".png" qualify, and the comparison is case-sensitive.
            var logos = JsonExt.Arr(img, "logos").Where(l => (JsonExt.Str(l, "file_path") ?? "").EndsWith(".png")).ToList();
            var best = logos.FirstOrDefault(l => JsonExt.Str(l, "iso_639_1") == "ru");
            // FirstOrDefault on this struct returns default(JsonElement), whose ValueKind is
            // Undefined, so the Object check is how "not found" is detected before trying the next
            // language.
            if (best.ValueKind != JsonValueKind.Object) best = logos.FirstOrDefault(l => JsonExt.Str(l, "iso_639_1") == "en");
            if (best.ValueKind != JsonValueKind.Object && logos.Count > 0) best = logos[0];
            if (best.ValueKind == JsonValueKind.Object) d.Logo = ImgUrl(JsonExt.Str(best, "file_path"), "w500");
        }

        // Франшиза.
        if (JsonExt.Obj(j, "belongs_to_collection") is JsonElement col && JsonExt.Int(col, "id") > 0)
        {
            // A failed collection request is logged and leaves Franchise unset, instead of failing
            // the whole card.
            try { d.Franchise = await Collection(JsonExt.Int(col, "id")); }
            catch (Exception ex) { Diag.Log("tmdb", "collection: " + ex.Message); }
        }
        return d;
    }

    static string? PickTrailer(IEnumerable<JsonElement> videos)
    {
        // Only YouTube entries with a non-empty key qualify.
        var vids = videos.Where(v => JsonExt.Str(v, "site") == "YouTube" && !string.IsNullOrEmpty(JsonExt.Str(v, "key"))).ToList();
        JsonElement? Pick(Func<JsonElement, bool> p) { foreach (var v in vids) if (p(v)) return v; return null; }
        // Each Pick returns the first match in TMDB order. The chain tries an official Russian
        // trailer, any Russian trailer, an official trailer, any trailer and a teaser, then falls
        // back to the first qualifying video of any type.
        var t = Pick(v => JsonExt.Str(v, "type") == "Trailer" && JsonExt.Bool(v, "official") && JsonExt.Str(v, "iso_639_1") == "ru")
                ?? Pick(v => JsonExt.Str(v, "type") == "Trailer" && JsonExt.Str(v, "iso_639_1") == "ru")
                ?? Pick(v => JsonExt.Str(v, "type") == "Trailer" && JsonExt.Bool(v, "official"))
                ?? Pick(v => JsonExt.Str(v, "type") == "Trailer")
                ?? Pick(v => JsonExt.Str(v, "type") == "Teaser")
                ?? (vids.Count > 0 ? vids[0] : null);
        return t is { } x ? JsonExt.Str(x, "key") : null;
    }

    /// <summary>
    /// Ключ YouTube-трейлера: сначала TMDB (его видео), но если их нет — наш резолвер /lite/trailer/find.
    /// </summary>
    public static async Task<string?> TrailerKey(string type, int id, string? title = null, string? original = null, string? year = null)
    {
        try
        {
            var v = JsonExt.Arr(await Get($"/{type}/{id}/videos", new Dictionary<string, string> { ["include_video_language"] = "ru,en,null" }), "results");
            // A TMDB error is logged and falls through to the resolver, the same as an empty or
            // unusable video list.
            if (PickTrailer(v) is { } k) return k;
        }
        catch (Exception ex) { Diag.Log("tmdb", "videos: " + ex.Message); }
        // With DevFixtures.On, the resolver is never queried and the result is null.
        if (DevFixtures.On) return null;
        try
        {
            var q = new Dictionary<string, string> { ["type"] = type, ["id"] = id.ToString() };
            // title, original and year are sent only when they are non-empty.
            if (!string.IsNullOrEmpty(title)) q["title"] = title!;
            if (!string.IsNullOrEmpty(original)) q["original"] = original!;
            if (!string.IsNullOrEmpty(year)) q["year"] = year!;
            using var doc = await Http.GetJson(Hosts.Current + "/lite/trailer/find?" + string.Join("&", q.Select(kv => kv.Key + "=" + Http.Enc(kv.Value))));
            var k = JsonExt.Str(doc.RootElement, "key");
            // An empty key from the resolver is returned as null; any request error is logged and
            // also gives null.
            return string.IsNullOrEmpty(k) ? null : k;
        }
        catch (Exception ex) { Diag.Log("tmdb", "trailer/find: " + ex.Message); return null; }
    }

    public static async Task<List<CatalogItem>> Recommendations(string type, int id) =>
        List(await Get($"/{type}/{id}/recommendations"), type);

    public static async Task<List<Review>> Reviews(string type, int id)
    {
        // en-US overrides Get's ru-RU default.
        var j = await Get($"/{type}/{id}/reviews", new Dictionary<string, string> { ["language"] = "en-US" });
        return JsonExt.Arr(j, "results").Select(r =>
        {
            var a = JsonExt.Obj(r, "author_details");
            var name = a is JsonElement ad ? JsonExt.Str(ad, "name") : null;
            // The name falls back from author_details.name to author, then to "Аноним".
            if (string.IsNullOrEmpty(name)) name = JsonExt.Str(r, "author");
            if (string.IsNullOrEmpty(name)) name = "Аноним";
            var av = a is JsonElement ad2 ? JsonExt.Str(ad2, "avatar_path") ?? "" : "";
            // A value beginning "/http" loses its leading slash, one beginning "http" is kept, a
            // path like /abc.jpg becomes a w185 TMDB image URL, and an empty path becomes ""
            // because ImgUrl returns null.
            av = av.StartsWith("/http") ? av[1..] : (av.StartsWith("http") ? av : (ImgUrl(av, "w185") ?? ""));
            var date = JsonExt.Str(r, "created_at") ?? "";
            // A missing review id is replaced with a fresh GUID. created_at is cut to its first 10
            // characters, the date part of an ISO timestamp. Reviews whose trimmed content is
            // empty are dropped.
            return new Review(
                JsonExt.Str(r, "id") ?? Guid.NewGuid().ToString("N"),
                name,
                av,
                a is JsonElement ad3 ? JsonExt.Dbl(ad3, "rating") : 0,
                (JsonExt.Str(r, "content") ?? "").Trim(),
                date.Length >= 10 ? date[..10] : date,
                ""); // ссылку на отзыв не передаём
        }).Where(x => x.Content != "").ToList();
    }

    /// <summary>Фильмы, где участвуют указанные люди (продюсер, оператор, художник), без самой карточки.</summary>
    public static async Task<List<CatalogItem>> CrewCollab(IEnumerable<int> personIds, int excludeId)
    {
        // Non-positive and duplicate ids are removed; if none remain, an empty list is returned
        // without a request.
        var ids = personIds.Where(i => i > 0).Distinct().ToList();
        if (ids.Count == 0) return new();
        var doc = await Get("/discover/movie", new Dictionary<string, string>
        {
            ["with_crew"] = string.Join(",", ids),
            ["sort_by"] = "popularity.desc",
        });
        // Results go through List, so adult and posterless entries are removed before the current
        // card is excluded.
        return List(doc, "movie").Where(t => t.Id != excludeId).ToList();
    }

    public static async Task<Franchise?> Collection(int id)
    {
        var j = await Get($"/collection/{id}");
        var parts = JsonExt.Arr(j, "parts")
            .Select(p =>
            {
                var mt = JsonExt.Str(p, "media_type");
                // A part without media_type is typed by its fields: no title but a name or
                // first_air_date means tv; anything else is a movie.
                var t = mt is "tv" or "movie" ? mt : (JsonExt.Str(p, "title") == null && (JsonExt.Str(p, "name") != null || JsonExt.Str(p, "first_air_date") != null) ? "tv" : "movie");
                return ToItem(p, t);
            })
            .Where(p => p.Id > 0 && p.Poster != null)
            .OrderBy(p => p.ReleaseDate ?? "~", StringComparer.Ordinal)
            .ToList();
        return new Franchise { Id = JsonExt.Int(j, "id"), Name = JsonExt.Str(j, "name") ?? "", Parts = parts };
    }

    /// <summary>Статус сериала бейджем: «В производстве», «Выходит», «Завершён» и т.п. У фильмов поля нет.</summary>
    static string? SeriesStatus(JsonElement j, string type)
    {
        if (type != "tv") return null;
        // "Returning Series" becomes "Выходит" when next_episode_to_air is present and "Продлён"
        // otherwise. An unknown or missing status falls back to the in_production flag, and null
        // means no badge.
        bool next = JsonExt.Obj(j, "next_episode_to_air") is not null;
        return (JsonExt.Str(j, "status") ?? "") switch
        {
            "Returning Series" => next ? "Выходит" : "Продлён",
            "Ended" => "Завершён",
            "Canceled" or "Cancelled" => "Закрыт",
            "In Production" => "В производстве",
            "Planned" => "Анонсирован",
            "Pilot" => "Пилот",
            _ => JsonExt.Bool(j, "in_production") ? "В производстве" : null,
        };
    }

    public static async Task<List<Episode>> SeasonEpisodes(int tvId, int season)
    {
        var j = await Get($"/tv/{tvId}/season/{season}");
        // Episodes keep TMDB order; a runtime of 0 gives Runtime null and RuntimeMin 0.
        return JsonExt.Arr(j, "episodes").Select(e => new Episode
        {
            Number = JsonExt.Int(e, "episode_number"),
            Title = JsonExt.Str(e, "name") ?? "",
            Overview = JsonExt.Str(e, "overview"),
            Still = ImgUrl(JsonExt.Str(e, "still_path"), "w300"),
            Runtime = JsonExt.Int(e, "runtime") > 0 ? JsonExt.Int(e, "runtime") + " мин" : null,
            RuntimeMin = Math.Max(0, JsonExt.Int(e, "runtime")),
            AirDate = JsonExt.Str(e, "air_date"),
        }).ToList();
    }

    /// <summary>
    /// Мультипоиск: видео (фильмы/сериалы) + люди (персоны).
    /// Порядок — как у TMDB (по его релевантности).
    /// </summary>
    public static async Task<(List<CatalogItem> Items, List<CastMember> People)> Search(string q)
    {
        // Unlike List, this does not filter items by poster or adult flag; filtering relies on
        // include_adult=false, and results keep TMDB's relevance order.
        var j = await Get("/search/multi", new Dictionary<string, string> { ["query"] = q, ["include_adult"] = "false" });
        var results = JsonExt.Arr(j, "results").ToList();
        // The null-forgiving operator holds because the Where only passes movie or tv.
        var items = results.Where(o => JsonExt.Str(o, "media_type") is "movie" or "tv").Select(o => ToItem(o, JsonExt.Str(o, "media_type")!)).ToList();
        var people = results.Where(o => JsonExt.Str(o, "media_type") == "person")
            .Select(o => new CastMember { Id = JsonExt.Int(o, "id"), Name = JsonExt.Str(o, "name") ?? "", Role = JsonExt.Str(o, "known_for_department"), Photo = ImgUrl(JsonExt.Str(o, "profile_path"), "w300") })
            .ToList();
        return (items, people);
    }

    /// <summary>Фильмография персоны: актёрские работы (movie/tv) без повторов, новые сверху.</summary>
    public static async Task<List<CatalogItem>> PersonCredits(int id)
    {
        var j = await Get($"/person/{id}/combined_credits");
        // Deduplicating by (Type, Id) keeps the first credit when a person has several roles in
        // one title. OrderByDescending on the four-digit Year string puts the newest first and
        // items with a null Year last.
        return JsonExt.Arr(j, "cast")
            .Where(o => JsonExt.Str(o, "media_type") is "movie" or "tv")
            .Select(o => ToItem(o, JsonExt.Str(o, "media_type")!))
            .GroupBy(t => (t.Type, t.Id))
            .Select(g => g.First())
            .OrderByDescending(t => t.Year)
            .ToList();
    }

    // Страна → возрастной рейтинг (0+/12+/16+ / 18+). Приоритет: RU → US → любой.
    // Формат ключа JSON: "RU" (ISO-код), значение: "16+", "18+" и т.п.
    public static string? ParseAgeRating(JsonElement j, string type)
    {
        // Movies read release_dates.results and series read content_ratings.results; if that
        // object is missing, the method returns null.
        IEnumerable<JsonElement>? results = type == "tv"
            ? JsonExt.Obj(j, "content_ratings") is JsonElement tv ? JsonExt.Arr(tv, "results") : null
            : JsonExt.Obj(j, "release_dates") is JsonElement mv ? JsonExt.Arr(mv, "results") : null;
        if (results == null) return null;
        var byCountry = new Dictionary<string, string>();
        // Фильм: cert лежит внутри release_dates страны — берём первый непустой.
        // Сериал: cert лежит прямо на объекте страны.
        string? firstCert = null;
        foreach (var po in results)
        {
            // For movies, the first non-empty certification among that country's release entries
            // is used.
            string? cert = type == "tv" ? JsonExt.Str(po, "rating")
                : JsonExt.Arr(po, "release_dates").Select(x => JsonExt.Str(x, "certification")).FirstOrDefault(c => !string.IsNullOrEmpty(c));
            if (!string.IsNullOrEmpty(cert))
            {
                // Example: US "PG-13" followed by RU "16+" returns "16+", while a lone DE "12"
                // returns "12" through firstCert. A repeated country code overwrites the earlier
                // entry, and a missing code is stored under "".
                byCountry[JsonExt.Str(po, "iso_3166_1") ?? ""] = cert;
                firstCert ??= cert;
            }
        }
        return byCountry.GetValueOrDefault("RU") ?? byCountry.GetValueOrDefault("US") ?? firstCert;
    }

    /// <summary>
    /// A result's own movie or tv media_type wins over type, which fills in only when media_type is
    /// missing or has another value, such as person. Entries without a positive id, marked adult or
    /// lacking a poster are dropped.
    /// </summary>
    static List<CatalogItem> List(JsonElement j, string type) =>
        JsonExt.Arr(j, "results")
            .Select(o => ToItem(o, JsonExt.Str(o, "media_type") is "movie" or "tv" ? JsonExt.Str(o, "media_type")! : type))
            .Where(t => t.Id > 0 && !t.Adult && t.Poster != null)
            .ToList();

    public static CatalogItem ToItem(JsonElement o, string type)
    {
        // release_date is preferred over first_air_date. Year takes the first four characters, and
        // ReleaseDate is set only for a full 10-character date, so a bare "2001" gives a Year but
        // no ReleaseDate.
        var date = JsonExt.Str(o, "release_date") ?? JsonExt.Str(o, "first_air_date") ?? "";
        // A type of "person" is stored as "movie"; every other type passes through unchanged.
        return new CatalogItem
        {
            Id = JsonExt.Int(o, "id"),
            Type = type == "person" ? "movie" : type,
            Title = JsonExt.Str(o, "title") ?? JsonExt.Str(o, "name") ?? "",
            OriginalTitle = JsonExt.Str(o, "original_title") ?? JsonExt.Str(o, "original_name"),
            Year = date.Length >= 4 ? date[..4] : null,
            ReleaseDate = date.Length >= 10 ? date : null,
            Poster = ImgUrl(JsonExt.Str(o, "poster_path"), "w500"),
            Backdrop = ImgUrl(JsonExt.Str(o, "backdrop_path"), "w1280"),
            Rating = JsonExt.Dbl(o, "vote_average"),
            Overview = JsonExt.Str(o, "overview"),
            Adult = JsonExt.Bool(o, "adult"),
            GenreIds = JsonExt.Arr(o, "genre_ids").Where(g => g.ValueKind == JsonValueKind.Number).Select(g => g.GetInt32()).ToList(),
        };
    }
}
