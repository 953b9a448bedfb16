namespace Brivebex.Core;

/// Стриминговые платформы: плитки экрана «Платформы» и их ряды из каталога TMDB
/// (сериалы — по телесети, фильмы — по студии платформы).
public static class Platforms
{
    /// Как перекрасить логотип под тёмный фон: Off — как есть, White — силуэт белым,
    /// WhiteBox — белым тёмные части, Flip — инверсия яркости.
    public enum Ink { Off, White, WhiteBox, Flip }

    /// Logo — путь картинки TMDB; C1/C2 — градиент плитки; Glow — цвет свечения выбранной.
    public sealed record Def(string Id, string Name, string? Logo, Ink Ink, string C1, string C2, (byte, byte, byte) Glow,
        string? Networks = null, string? Companies = null);

    public static readonly List<Def> All =
    [
        new("kinopoisk", "Кинопоиск", "/kinopoisk.png", Ink.White, "#1B1B1B", "#3A2A10", (255, 102, 0), "3871", "105339"),
        new("okko", "Okko", "/okko.png", Ink.White, "#2A1460", "#5B2BC4", (124, 77, 255), "3923", "118254"),
        new("ivi", "Иви", "/ivi.png", Ink.White, "#3B0A1E", "#E5004D", (234, 0, 61), "3827", "121178"),
        new("wink", "Wink", "/wink.png", Ink.Flip, "#1A1A1A", "#4A2E00", (255, 160, 0), "4070", null),
        new("start", "START", "/start.png", Ink.White, "#101418", "#2C3440", (255, 255, 255), "2859", "111271"),
        new("premier", "Premier", "/premier.png", Ink.White, "#0E0E12", "#2B2B35", (200, 200, 220), "2493", null),
        new("kion", "KION", "/kion.png", Ink.WhiteBox, "#3A0006", "#B3000F", (227, 6, 19), "4185", null),
        new("netflix", "Netflix", "/netflix.png", Ink.Off, "#140000", "#3D0007", (229, 9, 20), "213", "178464"),
        new("hbo", "HBO", "/hbo.png", Ink.White, "#0B0B1A", "#2D2A6E", (120, 90, 255), "49,3186", "3268"),
        new("apple", "Apple TV+", "/apple.png", Ink.White, "#111111", "#3A3A3A", (230, 230, 230), "2552", "194232"),
        new("disney", "Disney+", "/disney.png", Ink.White, "#04123A", "#0E3B8C", (17, 60, 207), "2739", "2"),
        new("amazon", "Prime Video", "/amazon.png", Ink.White, "#06182A", "#0F4B78", (0, 168, 225), "1024", "20580"),
    ];

    /// Ряды каждой платформы: заголовок, тип, «новинки» (иначе — популярное).
    public static readonly List<(string, string, bool)> Rows =
    [
        ("Новые сериалы", "tv", true),
        ("Популярные сериалы", "tv", false),
        ("Новые фильмы", "movie", true),
        ("Популярные фильмы", "movie", false),
    ];

    /// Параметры discover для ряда; null — у платформы нет таких тайтлов.
    public static Dictionary<string, string>? RowParams(Def p, string type, bool fresh)
    {
        var ids = type == "tv" ? p.Networks : p.Companies;
        if (string.IsNullOrEmpty(ids)) return null;
        var date = type == "tv" ? "first_air_date" : "primary_release_date";
        var q = new Dictionary<string, string>
        {
            [type == "tv" ? "with_networks" : "with_companies"] = ids.Replace(",", "|"),
            ["sort_by"] = fresh ? date + ".desc" : "popularity.desc",
        };
        // Новинки — уже вышедшие, с хоть какими-то оценками: без анонсов на годы вперёд.
        if (fresh) { q[date + ".lte"] = DateTime.UtcNow.ToString("yyyy-MM-dd"); q["vote_count.gte"] = "5"; }
        return q;
    }

    public static async Task<List<CatalogItem>> Row(Def p, string type, bool fresh)
    {
        var q = RowParams(p, type, fresh);
        return q == null ? new() : Family.Filter(await Tmdb.DiscoverRaw(type, q));
    }
}
