using System.Text.Json;

namespace Brivebex.Core;

/// Лента главной с сервера (GET /capi/home): разбор, подписи героя и кеш последней ленты по профилю.
/// Кеш — файл в Diag.Dir в той же форме JSON, что и ответ сервера: читается тем же Parse.
public static class HomeFeed
{

    /// Общее у карточек ленты: тайтл, картинки, описание, оценки и жанры (для детского режима).
    public abstract class Item
    {
        public int Id { get; set; }
        public string Type { get; set; } = "movie";
        /// "type:id" — ключ карточки в ряду и для бейджей качества.
        public string Key { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Poster { get; set; }
        public string? Backdrop { get; set; }
        public string Overview { get; set; } = "";
        /// Строка сведений от сервера: «2023 · драма · 2 ч».
        public string Meta { get; set; } = "";
        public List<TitleInfo.Rating> Ratings { get; set; } = new();
        public List<int> Genres { get; set; } = new();
    }

    /// Позиция просмотра: с чего продолжить; Label — надпись основной кнопки.
    public sealed class Play
    {
        public int Season { get; set; }
        public int Episode { get; set; }
        public double Position { get; set; }
        public bool Resume { get; set; }
        public string Label { get; set; } = "";
    }

    /// Карточка «Продолжить» и герой. Line/Note — подпись (Gold — Note золотом), Progress 0..1;
    /// у героя ещё Kind (ряд: continue/top/live), Kicker и Tone.
    public sealed class Card : Item
    {
        public string Line { get; set; } = "";
        public string Note { get; set; } = "";
        public string? Image { get; set; }
        public string Badge { get; set; } = "";
        public bool Gold { get; set; }
        public double Progress { get; set; }
        public Play Play { get; set; } = new();
        public string Kind { get; set; } = "";
        public string Kicker { get; set; } = "";
        public string Tone { get; set; } = "";
    }

    /// Карточка «Сейчас смотрят» / «Популярное»: место в топе и число зрителей.
    public sealed class Viewed : Item
    {
        public int Rank { get; set; }
        public int Viewers { get; set; }
    }

    /// Сериал: статус («Новая серия», «Через 3 дня») и его тон (new / soon).
    public sealed class Show : Item
    {
        public string Status { get; set; } = "";
        public string Tone { get; set; } = "";
    }

    /// Подборка каталога: Key — запрос каталога ("kind=movie&genre=35"), Label — слово.
    public sealed class Phrase
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// Ряд зрителей; Window — за какое время ("now" — прямо сейчас).
    public sealed class ViewedRow
    {
        public string Title { get; set; } = "";
        public string Sub { get; set; } = "";
        public string Window { get; set; } = "now";
        public List<Viewed> Items { get; set; } = new();
    }

    public sealed class Resp
    {
        public List<Card> Continue { get; set; } = new();
        public string ContinueTitle { get; set; } = "Продолжить";
        public string ContinueSub { get; set; } = "";
        public Card? Hero { get; set; }
        public ViewedRow Live { get; set; } = new() { Title = "Сейчас смотрят" };
        public ViewedRow Popular { get; set; } = new() { Title = "Популярное за неделю" };
        public List<Show> Series { get; set; } = new();
        public string SeriesTitle { get; set; } = "Сериалы";
        public string SeriesSub { get; set; } = "";
        public List<Phrase> Explore { get; set; } = new();
        public string ExploreTitle { get; set; } = "Подборки Каталога";
        /// Сервер собрал не всё: отсутствующие разделы берутся из прошлого ответа (Fill).
        public bool Partial { get; set; }
        internal HashSet<string> Got = new();
    }

    // ----- разбор -----

    static T Base<T>(T x, JsonElement e) where T : Item
    {
        x.Id = e.Int("id");
        x.Type = e.Str("type") ?? "";
        x.Key = e.Str("key") ?? "";
        // Ключ и тип/id дополняют друг друга: "tv:1399" ⇄ type "tv", id 1399.
        if (x.Key == "" && x.Id > 0) x.Key = (x.Type == "" ? "movie" : x.Type) + ":" + x.Id;
        var k = x.Key.Split(':');
        if (x.Type == "" && k.Length == 2) x.Type = k[0];
        if (x.Id <= 0 && k.Length == 2 && int.TryParse(k[1], out var id)) x.Id = id;
        if (x.Type == "") x.Type = "movie";
        x.Title = e.Str("title") ?? "";
        x.Poster = e.Str("poster");
        x.Backdrop = e.Str("backdrop");
        x.Overview = e.Str("overview") ?? "";
        x.Meta = e.Str("meta") ?? "";
        x.Ratings = e.Arr("ratings").Select(r => new TitleInfo.Rating(r.Str("v") ?? "", r.Str("l") ?? ""))
            .Where(r => r.V != "" && r.L != "").ToList();
        x.Genres = e.Arr("genres").Where(g => g.ValueKind == JsonValueKind.Number && g.TryGetInt32(out _)).Select(g => g.GetInt32()).ToList();
        return x;
    }

    static Card ParseCard(JsonElement e)
    {
        var c = Base(new Card(), e);
        c.Line = e.Str("line") ?? ""; c.Note = e.Str("note") ?? ""; c.Image = e.Str("image");
        c.Badge = e.Str("badge") ?? ""; c.Gold = e.Bool("gold"); c.Progress = Math.Clamp(e.Dbl("progress"), 0, 1);
        c.Kind = e.Str("kind") ?? ""; c.Kicker = e.Str("kicker") ?? ""; c.Tone = e.Str("tone") ?? "";
        if (e.Obj("play") is { } p)
            c.Play = new Play { Season = p.Int("season"), Episode = p.Int("episode"), Position = p.Dbl("position"),
                Resume = p.Bool("resume"), Label = p.Str("label") ?? "" };
        return c;
    }

    static Viewed ParseViewed(JsonElement e)
    {
        var v = Base(new Viewed(), e);
        v.Rank = e.Int("rank"); v.Viewers = e.Int("viewers");
        return v;
    }

    /// Ряд зрителей: объект {title, sub, window, items[]} или просто массив карточек; title — если сервер не дал.
    public static ViewedRow ParseViewedRow(JsonElement e, string title) => new()
    {
        Title = e.Str("title") ?? title,
        Sub = e.Str("sub") ?? "",
        Window = e.Str("window") ?? "now",
        Items = (e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : e.Arr("items"))
            .Select(ParseViewed).Where(v => v.Key != "").ToList(),
    };

    /// Ответ /capi/home. Карточки без ключа отбрасываются; какие разделы пришли — помнит для Fill.
    public static Resp Parse(JsonElement e)
    {
        var r = new Resp { Partial = e.Bool("partial") };
        foreach (var s in new[] { "continue", "hero", "live", "popular", "series", "explore" })
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(s, out var v) && v.ValueKind != JsonValueKind.Null) r.Got.Add(s);
        r.Continue = e.Arr("continue").Select(ParseCard).Where(c => c.Key != "").ToList();
        r.ContinueTitle = e.Str("continueTitle") ?? r.ContinueTitle;
        r.ContinueSub = e.Str("continueSub") ?? "";
        r.Hero = e.Obj("hero") is { } h && ParseCard(h) is { Key: not "" } hc ? hc : null;
        if (e.Obj("live") is { } l) r.Live = ParseViewedRow(l, r.Live.Title);
        if (e.Obj("popular") is { } p) r.Popular = ParseViewedRow(p, r.Popular.Title);
        r.Series = e.Arr("series").Select(s => { var x = Base(new Show(), s); x.Status = s.Str("status") ?? ""; x.Tone = s.Str("tone") ?? ""; return x; })
            .Where(s => s.Key != "").ToList();
        r.SeriesTitle = e.Str("seriesTitle") ?? r.SeriesTitle;
        r.SeriesSub = e.Str("seriesSub") ?? "";
        r.Explore = e.Arr("explore").Select(x => new Phrase { Key = x.Str("key") ?? "", Label = x.Str("label") ?? "" })
            .Where(x => x.Key != "" && x.Label != "").ToList();
        r.ExploreTitle = e.Str("exploreTitle") ?? r.ExploreTitle;
        return r;
    }

    /// Неполный ответ дополняется разделами прошлого: чего сервер не прислал — остаётся как было.
    public static Resp Fill(Resp resp, Resp? prev)
    {
        if (prev is null || !resp.Partial) return resp;
        bool Miss(string s) => !resp.Got.Contains(s);
        if (Miss("continue")) { resp.Continue = prev.Continue; resp.ContinueTitle = prev.ContinueTitle; resp.ContinueSub = prev.ContinueSub; }
        if (Miss("hero")) resp.Hero = prev.Hero;
        if (Miss("live")) resp.Live = prev.Live;
        if (Miss("popular")) resp.Popular = prev.Popular;
        if (Miss("series")) { resp.Series = prev.Series; resp.SeriesTitle = prev.SeriesTitle; resp.SeriesSub = prev.SeriesSub; }
        if (Miss("explore")) { resp.Explore = prev.Explore; resp.ExploreTitle = prev.ExploreTitle; }
        return resp;
    }

    /// Уже известные зрительские карточки по ключу: сначала «Сейчас смотрят», затем «Популярное».
    public static Dictionary<string, Viewed> KnownViewed(Resp r)
    {
        var d = new Dictionary<string, Viewed>();
        foreach (var v in r.Live.Items.Concat(r.Popular.Items)) d.TryAdd(v.Key, v);
        return d;
    }

    /// Свежий снимок «Сейчас смотрят»: пустые поля берутся у известной карточки; без названия карточка не показывается.
    public static ViewedRow MergeLive(ViewedRow row, Dictionary<string, Viewed> known)
    {
        foreach (var v in row.Items)
        {
            if (!known.TryGetValue(v.Key, out var k)) continue;
            if (v.Title == "") v.Title = k.Title;
            v.Poster ??= k.Poster; v.Backdrop ??= k.Backdrop;
            if (v.Overview == "") v.Overview = k.Overview;
            if (v.Meta == "") v.Meta = k.Meta;
            if (v.Ratings.Count == 0) v.Ratings = k.Ratings;
            if (v.Genres.Count == 0) v.Genres = k.Genres;
        }
        row.Items = row.Items.Where(v => v.Title != "").ToList();
        return row;
    }

    /// Не для детского режима: жанры как в Family.Blocked (неизвестные жанры проходят).
    public static bool Blocked(Item x) => Family.Blocked(new CatalogItem { Type = x.Type, GenreIds = x.Genres });

    // ----- кеш последней ленты по профилю -----

    static string CacheFile(string profile)
    {
        var id = profile == "" ? "_default" : string.Concat(profile.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        return System.IO.Path.Combine(Diag.Dir, "home-" + id + ".json");
    }

    /// Последняя лента профиля и когда она получена; null — кеша нет.
    public static (Resp Resp, DateTime At)? Recall(string profile)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(CacheFile(profile)));
            var root = doc.RootElement;
            if (root.Obj("resp") is not { } r || !DateTime.TryParse(root.Str("at"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at)) return null;
            return (Parse(r), at.ToUniversalTime());
        }
        catch { return null; }
    }

    static void Save(string profile, Resp resp, DateTime at)
    {
        try
        {
            Directory.CreateDirectory(Diag.Dir);
            var f = CacheFile(profile);
            File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(new { at = at.ToString("O"), resp }, Capi.Web));
            File.Move(f + ".tmp", f, true);
        }
        catch (Exception ex) { Diag.Log("home", "кеш: " + ex.Message); }
    }

    /// Запомнить ленту профиля (время — сейчас).
    public static void Remember(string profile, Resp resp) => Save(profile, resp, DateTime.UtcNow);

    /// Обновить в кеше только «Сейчас смотрят»; время ленты не меняется.
    public static void RememberLive(string profile, ViewedRow live)
    {
        if (Recall(profile) is not (var resp, var at)) return;
        resp.Live = live;
        Save(profile, resp, at);
    }

    /// Забыть закешированные ленты всех профилей.
    public static void Forget()
    {
        try { foreach (var f in Directory.EnumerateFiles(Diag.Dir, "home-*.json")) File.Delete(f); }
        catch (Exception ex) { Diag.Log("home", "кеш: " + ex.Message); }
    }

    // ----- подписи -----

    /// Картинка: полный адрес — как есть, "/abc.jpg" — TMDB нужного размера, прочий путь — от сервера; нет — "".
    public static string Img(string? path, string size)
    {
        if (string.IsNullOrEmpty(path)) return "";
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return path;
        return path.StartsWith('/') && path.IndexOf('/', 1) < 0 ? Tmdb.ImgUrl(path, size) ?? "" : Hosts.Abs(path);
    }

    /// «1 234 зрителя»; 0 — пусто.
    public static string ViewersText(int n) => n <= 0 ? "" : RuText.Count(n) + " " + RuText.Plural(n, "зритель", "зрителя", "зрителей");

    /// Запрос каталога из ключа подборки: "kind=movie&genre=35" → словарь; ключ без "=" уходит как phrase.
    public static Dictionary<string, string> CatalogQuery(Phrase p)
    {
        if (!p.Key.Contains('=')) return new() { ["phrase"] = p.Key };
        var q = new Dictionary<string, string>();
        foreach (var part in p.Key.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && kv[0] != "") q[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
        }
        return q;
    }

    /// Приветствие по времени суток: «Добрый вечер, Аня».
    public static string Greeting(DateTime now, string? name)
    {
        var g = now.Hour switch { >= 5 and < 12 => "Доброе утро", >= 12 and < 18 => "Добрый день", >= 18 and < 23 => "Добрый вечер", _ => "Доброй ночи" };
        return string.IsNullOrWhiteSpace(name) ? g : g + ", " + name.Trim();
    }

    /// Тон сервера → тон подзаголовка (Tv.Kicker): new/gold — золотой, live — эфир, прочее — plain.
    public static string ToneOf(string? tone) => tone switch { "new" or "gold" => "gold", "live" => "live", _ => "plain" };

    /// Строка сведений героя: оценки («КП 7.8») и сведения сервера через « · ».
    public static string HeroMeta(List<TitleInfo.Rating> ratings, string meta) =>
        string.Join(" · ", ratings.Select(r => r.L + " " + r.V).Append(meta).Where(s => !string.IsNullOrWhiteSpace(s)));

    /// Вторая кнопка героя — страница тайтла.
    public static string SecondLabel(string type) => type == "tv" ? "О сериале" : "О фильме";

    /// Оценка TMDB для карточек с устройства; 0 — пусто.
    public static string TmdbRating(double rating) => rating > 0 ? "TMDB " + RuText.Rating(rating) : "";

    public static (string Text, string Tone) ContinueKicker(Card c) =>
        c.Kicker != "" ? (c.Kicker, ToneOf(c.Tone))
        : c.Gold && c.Note != "" ? (c.Note, "gold")
        : ("Продолжить просмотр", "plain");

    public static (string Text, string Tone) LiveKicker(Viewed v, string window)
    {
        var who = ViewersText(v.Viewers);
        var head = window == "now" ? "Сейчас смотрят" : "Смотрели недавно";
        return (who == "" ? head : head + " · " + who, window == "now" ? "live" : "plain");
    }

    public static (string Text, string Tone) PopularKicker(Viewed v) =>
        v.Rank > 0 ? ($"№{v.Rank} за неделю", v.Rank <= 3 ? "gold" : "plain") : ("Популярное за неделю", "plain");

    public static (string Text, string Tone) ShowKicker(Show s) =>
        s.Status != "" ? (s.Status, ToneOf(s.Tone)) : ("Сериал", "plain");

    /// Карточки с устройства («Для вас», избранное): вид и год.
    public static (string Text, string Tone) ClientKicker(CatalogItem it) =>
        ((it.IsTv ? "Сериал" : "Фильм") + (string.IsNullOrEmpty(it.Year) ? "" : " · " + it.Year), "plain");
}
