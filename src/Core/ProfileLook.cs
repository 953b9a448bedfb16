using System.Globalization;
using System.Text.RegularExpressions;

namespace Brivebex.Core;

/// <summary>Образ профиля на экране: картинка, градиент и глиф.</summary>
public static partial class ProfileLook
{
    /// <summary>Пары цветов градиента; пара выбирается по номеру из строки цвета.</summary>
    public static readonly (string Lo, string Hi)[] Gradients =
    [
        ("#7C5CFF", "#FF5CA8"),
        ("#21D4FD", "#2152FF"),
        ("#F6C453", "#FF8A3D"),
        ("#0BAB64", "#3BB78F"),
        ("#FF5C5C", "#A8327D"),
    ];
    /// <summary>
    /// An unparsable string leaves i at 0, so it gets the first pair. The double modulo keeps
    /// negative numbers in range: -1 picks the last pair, 7 picks the third.
    /// </summary>
    public static (string Lo, string Hi) Gradient(string color)
    {
        int.TryParse(color, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i);
        return Gradients[((i % Gradients.Length) + Gradients.Length) % Gradients.Length];
    }

    // URL картинки: http(s)://… — как есть, ключ /capi/avatar/… — через Hosts.Abs. Всё остальное — не картинка.
    [GeneratedRegex("^https?://", RegexOptions.IgnoreCase)] private static partial Regex HttpRx();
    /// <summary>
    /// Returns null for anything that is not a picture, so callers can fall back to Glyph.
    /// </summary>
    public static string? ImageUrl(string? avatar)
    {
        var av = (avatar ?? "").Trim();
        if (av == "") return null;
        if (HttpRx().IsMatch(av)) return av;
        if (av.StartsWith("/capi/avatar/", StringComparison.Ordinal)) return Hosts.Abs(av);
        return null;
    }

    /// <summary>Подпись аватара, если это не картинка и не путь; иначе — инициал имени.</summary>
    public static string Glyph(Profile p)
    {
        var av = (p.Avatar ?? "").Trim();
        // Text that is not a URL and does not start with "/" is shown as typed. An unrecognised
        // path falls through to the initial.
        if (av != "" && ImageUrl(av) is null && !av.StartsWith('/')) return av;
        return Initial(p.Name);
    }

    /// <summary>Подпись — не инициал имени?</summary>
    public static bool IsEmoji(Profile p) => Glyph(p) != Initial(p.Name);

    /// <summary>Первый знак имени без «@», заглавный; пустое имя — «?».</summary>
    public static string Initial(string? name)
    {
        var n = (name ?? "").Trim().TrimStart('@').Trim();
        if (n == "") return "?";
        // Takes one text element rather than one char, so a surrogate pair or combining sequence
        // stays whole.
        return StringInfo.GetNextTextElement(n).ToUpperInvariant();
    }
}
