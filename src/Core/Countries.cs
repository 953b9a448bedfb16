/*
 * Turns ISO 3166-1 two-letter codes into Russian country names for display. Name looks up one
 * code, and a null or unknown code gives an empty string. Join maps many codes, drops the unknown
 * ones before taking max, and separates the rest with a comma and a space. With codes XX, RU and
 * US and max 2, it returns the names for RU and US. A max of 0 gives an empty string.
 */
namespace Brivebex.Core;

/// Названия стран по коду ISO 3166-1.
public static class Countries
{
    /// <summary>
    /// OrdinalIgnoreCase makes "ru", "Ru" and "RU" find the same entry.
    /// </summary>
    static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RU"] = "Россия", ["SU"] = "СССР", ["US"] = "США", ["GB"] = "Великобритания", ["FR"] = "Франция",
        ["DE"] = "Германия", ["IT"] = "Италия", ["ES"] = "Испания", ["JP"] = "Япония", ["KR"] = "Южная Корея",
        ["CN"] = "Китай", ["HK"] = "Гонконг", ["TW"] = "Тайвань", ["IN"] = "Индия", ["CA"] = "Канада",
        ["AU"] = "Австралия", ["NZ"] = "Новая Зеландия", ["IE"] = "Ирландия", ["BE"] = "Бельгия", ["NL"] = "Нидерланды",
        ["DK"] = "Дания", ["SE"] = "Швеция", ["NO"] = "Норвегия", ["FI"] = "Финляндия", ["IS"] = "Исландия",
        ["PL"] = "Польша", ["CZ"] = "Чехия", ["AT"] = "Австрия", ["CH"] = "Швейцария", ["HU"] = "Венгрия",
        ["UA"] = "Украина", ["BY"] = "Беларусь", ["KZ"] = "Казахстан", ["TR"] = "Турция", ["IL"] = "Израиль",
        ["MX"] = "Мексика", ["BR"] = "Бразилия", ["AR"] = "Аргентина", ["ZA"] = "ЮАР", ["TH"] = "Таиланд",
        ["PT"] = "Португалия", ["GR"] = "Греция", ["RO"] = "Румыния", ["BG"] = "Болгария", ["RS"] = "Сербия",
    };

    /// Неизвестный код — пустая строка.
    public static string Name(string iso) => Names.TryGetValue(iso ?? "", out var n) ? n : "";

    /// Первые max известных стран через запятую.
    public static string Join(IEnumerable<string> codes, int max) =>
        string.Join(", ", codes.Select(Name).Where(n => n != "").Take(max));
}
