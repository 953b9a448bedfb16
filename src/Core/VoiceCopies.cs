namespace Brivebex.Core;

/// Копии озвучки на разных серверах (VoiceOption.Variants): какая играет, в каком порядке
/// их пробовать, ссылка закреплённого сервера. Ярлык качества у копии может быть записан
/// иначе ("1080" вместо "1080p"): ячейку ищем по имени, затем по высоте кадра.
public static class VoiceCopies
{
    static int Rank(string q) => VoiceOption.QualityRank(q);

    static string? At(Dictionary<string, string> map, string q) =>
        map.TryGetValue(q, out var u) ? u
        : Rank(q) > 0 ? map.FirstOrDefault(x => Rank(x.Key) == Rank(q)).Value : null;

    /// Копия, которой принадлежит ссылка; null — ссылка не из копий.
    public static VoiceCopy? CopyOf(VoiceOption? v, string url) =>
        v?.Variants.FirstOrDefault(c => c.ByQuality.ContainsValue(url));

    /// Ссылки этого качества в порядке перебора: копии по номеру, затем своя ссылка озвучки; без повторов.
    public static List<string> Urls(VoiceOption v, string quality) =>
        v.Variants.OrderBy(c => c.N).Select(c => At(c.ByQuality, quality))
            .Append(At(v.ByQuality, quality))
            .OfType<string>().Where(u => u != "").Distinct().ToList();

    /// Первая по порядку ссылка этого качества.
    public static string? First(VoiceOption v, string quality) => Urls(v, quality).FirstOrDefault();

    /// Ссылка копии закреплённого сервера; null — не закреплено (0) или у копии нет такого качества.
    public static string? PinnedUrl(VoiceOption v, string quality, int server) =>
        server <= 0 ? null : v.Variants.FirstOrDefault(c => c.Server == server) is { } c ? At(c.ByQuality, quality) : null;

    /// Подпись копии в меню «Источник»: сервер и качество, которое она даст при выборе
    /// (как PickSource: это же, иначе ближайшее ниже, иначе лучшее), — "Сервер 3 · 720p, нет 1080p".
    public static string Meta(VoiceCopy c, string quality)
    {
        var q = At(c.ByQuality, quality) != null ? quality
            : c.ByQuality.Keys.Where(k => Rank(k) <= Rank(quality)).OrderByDescending(Rank).FirstOrDefault()
              ?? c.ByQuality.Keys.OrderByDescending(Rank).FirstOrDefault();
        var parts = new List<string>();
        if (c.Server > 0) parts.Add($"Сервер {c.Server}");
        if (q != null) parts.Add(q == quality || quality == "" ? q : $"{q}, нет {quality}");
        return string.Join(" · ", parts);
    }
}
