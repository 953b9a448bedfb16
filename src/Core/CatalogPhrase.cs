namespace Brivebex.Core;

/// Запрос, с которым открывается Каталог: из подборки главной, чипа жанра или студии, ряда платформы.
public static class CatalogPhrase
{
    /// Query — параметры каталога как есть ("kind", "platform", "sort", …);
    /// остальное — готовые фильтры: вид (movie/tv) и жанр TMDB, студия или телеканал (StudioNet).
    public sealed class Entry
    {
        public Dictionary<string, string> Query { get; set; } = new();
        public string? Kind { get; set; }
        public int GenreId { get; set; }
        public int StudioId { get; set; }
        public bool StudioNet { get; set; }
        public string? StudioName { get; set; }
    }
}
