/*
 * Extension readers over JsonElement that return a default instead of throwing. Prop is the single
 * gate: it returns a value only for an existing, non-null property of an object. Each reader then
 * matches on the value's kind. Str returns numbers as their raw text, so 12.50 gives "12.50". Int
 * accepts numeric strings and cuts fractions off, so 12.9 gives 12.
 */
using System.Text.Json;

namespace Brivebex.Core;

/// Терпимое чтение JSON: поле нет или не того типа — значение по умолчанию, а не исключение.
public static class JsonExt
{
    /// <summary>
    /// A non-object element, a missing property and a JSON null all give null, so the readers fall
    /// back to their default.
    /// </summary>
    static JsonElement? Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    /// Строка; число отдаётся своим текстом.
    public static string? Str(this JsonElement e, string name) => Prop(e, name) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString(),
        { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
        _ => null,
    };

    /// Целое; строка "12" и дробное 12.0 тоже читаются.
    public static int Int(this JsonElement e, string name, int def = 0) => Prop(e, name) switch
    {
        { ValueKind: JsonValueKind.Number } v => v.TryGetInt32(out var i) ? i : v.TryGetDouble(out var d) ? (int)d : def,
        { ValueKind: JsonValueKind.String } v => int.TryParse(v.GetString(), out var i) ? i : def,
        _ => def,
    };

    /// <summary>
    /// Strings are parsed with the invariant culture, so "7.5" reads as 7.5 whatever the system
    /// locale is.
    /// </summary>
    public static double Dbl(this JsonElement e, string name, double def = 0) => Prop(e, name) switch
    {
        { ValueKind: JsonValueKind.Number } v => v.GetDouble(),
        { ValueKind: JsonValueKind.String } v => double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def,
        _ => def,
    };

    /// <summary>
    /// Only JSON true and false count. A string "true" or the number 1 gives def.
    /// </summary>
    public static bool Bool(this JsonElement e, string name, bool def = false) => Prop(e, name) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        _ => def,
    };

    /// Вложенный объект или null.
    public static JsonElement? Obj(this JsonElement e, string name) =>
        Prop(e, name) is { ValueKind: JsonValueKind.Object } v ? v : null;

    /// Элементы массива; нет массива — пусто.
    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name) =>
        Prop(e, name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
}
