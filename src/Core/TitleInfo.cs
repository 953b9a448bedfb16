/*
 * Turns a title JSON payload from the server into ratings, an age label, a Kinopoisk id and
 * release dates, and caches results in a process-wide dictionary keyed by "type:id". Load fetches
 * through Capi, parses with Parse and stores the result with a timestamp. Recall reads that cache
 * without any network call and honours a 30-minute freshness window. A 404 sets a static flag that
 * disables all later loads until the process restarts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivebex.Core;

/// <summary>Рейтинги тайтла с серверного агрегатора и текущие данные (кэш 30 минут на клиенте).</summary>
public sealed class TitleInfo
{
    /// <summary>
    /// Shared by Recall and Load; every read and write locks on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, (DateTime T, TitleInfo V)> Memo = new();
    private static bool _missing;
    /// <summary>Порядок площадок: сначала самые релевантные для ру-тайтлов, неизвестные — в конце.</summary>
    private static readonly string[] RatingOrder = ["КП", "IMDb"];

    public sealed record Rating(string V, string L);
    public sealed record Release(string Theatrical, string Region, string Digital, string Physical, bool Pending);

    public List<Rating> Ratings { get; init; } = [];
    /// <summary>Возрастной рейтинг вида «16+»/«18+»; прочее — пустая строка.</summary>
    public string Age { get; init; } = "";
    /// <summary>Идентификатор Кинопоиска из данных источника (для ссылки на страницу); 0 — неизвестен.</summary>
    public int KpId { get; init; }
    public Release? Rel { get; init; }
    public bool Partial { get; init; }

    private static string Day(JsonElement o, string k)
    {
        string v = (JsonExt.Str(o, k) ?? "").Trim();
        // A value with a time suffix is cut to its ten-character date part; anything shorter, or
        // rejected by RuText.Ymd, becomes an empty string.
        return v.Length >= 10 && RuText.Ymd(v) != null ? v[..10] : "";
    }

    public static TitleInfo Parse(JsonElement d)
    {
        var seen = new HashSet<string>();
        // Entries with an empty value or label are dropped, and a repeated label keeps only its
        // first entry. Known labels sort by their RatingOrder position, unknown ones after them in
        // arrival order, so IMDb, X, КП becomes КП, IMDb, X.
        var ratings = JsonExt.Arr(d, "ratings")
                             .Select(r => new Rating((JsonExt.Str(r, "v") ?? "").Trim(), (JsonExt.Str(r, "l") ?? "").Trim()))
                             .Where(r => r.V != "" && r.L != "" && seen.Add(r.L))
                             .Select((r, i) => (R: r, I: i))
                             .OrderBy(x => { int k = Array.IndexOf(RatingOrder, x.R.L); return k < 0 ? RatingOrder.Length : k; })
                             .ThenBy(x => x.I).Select(x => x.R).ToList();
        string age = (JsonExt.Str(d, "age") ?? "").Trim();
        Release? rel = null;
        if (JsonExt.Obj(d, "release") is { } rr)
            rel = new Release(Day(rr, "theatrical"), (JsonExt.Str(rr, "region") ?? "").Trim(), Day(rr, "digital"), Day(rr, "physical"), JsonExt.Bool(rr, "pending"));
        return new TitleInfo
        {
            Ratings = ratings,
            KpId = Math.Max(0, JsonExt.Int(d, "kpId")),
            Age = Regex.IsMatch(age, @"^\d{1,2}\+$") ? age : "",
            Rel = rel,
            Partial = JsonExt.Bool(d, "partial")
        };
    }

    /// <summary>Свежие данные из памяти (до 30 минут), иначе null — мгновенно, без сети.</summary>
    public static TitleInfo? Recall(string type, int id)
    {
        lock (Memo)
            return Memo.TryGetValue(type + ":" + id, out var e) && (DateTime.UtcNow - e.T).TotalMinutes < 30 ? e.V : null;
    }

    public static async Task<TitleInfo?> Load(string type, int id, bool fresh = false)
    {
        // A non-positive id or the missing flag returns null before any request is made.
        if (_missing || id <= 0) return null;
        try
        {
            var info = Parse(await Capi.Instance.GetTitle(type, id, fresh));
            lock (Memo)
            {
                // Past 200 entries the whole cache is wiped rather than evicting the oldest.
                if (Memo.Count > 200) Memo.Clear();
                Memo[type + ":" + id] = (DateTime.UtcNow, info);
            }
            return info;
        }
        catch (HttpError e) when (e.Status == 404)
        {
            _missing = true; // сервер без эндпоинта тайтлов — до перезапуска рейтинги не запрашиваем
            Diag.Log("title", "сервер без /capi/title (404) — карточка без КП/IMDb и дат релиза");
            return null;
        }
        catch (Exception e) { Diag.Log("title", e.Message); return null; }
    }
}
