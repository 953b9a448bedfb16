/*
 * Builds Russian text: plural forms, numbers split into thousands, dates from ISO strings,
 * durations, ratings and money. The date helpers read "YYYY-MM-DD" through Ymd and return null or
 * an empty string for input they can't read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Brivebex.Core;

/// <summary>Русский — формы, даты и длительности.</summary>
public static class RuText
{
    /// <summary>
    /// Month names are in the genitive form used after a day number; Weekdays starts with Sunday to
    /// match DayOfWeek numbering.
    /// </summary>
    static readonly string[] Months = ["января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"];
    static readonly string[] MonthsShort = ["янв", "фев", "мар", "апр", "мая", "июн", "июл", "авг", "сен", "окт", "ноя", "дек"];
    static readonly string[] Weekdays = ["Вс", "Пн", "Вт", "Ср", "Чт", "Пт", "Сб"];

    /// <summary>Форма числительного: 1 → one, 2–4 → few, иначе many.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        // Examples: 21 → one, 11 → many, 22 → few, 12 → many, 5 → many.
        var m10 = Math.Abs(n) % 10;
        var m100 = Math.Abs(n) % 100;
        if (m10 == 1 && m100 != 11) return one;
        if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return few;
        return many;
    }

    /// <summary>5000 → «5 000», с неразрывным пробелом: число не разрывается переносом строки.</summary>
    public static string Count(int n)
    {
        // Zero and negative numbers give an empty string.
        if (n <= 0) return "";
        var s = n.ToString(CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            // Puts a space before each group of three digits counted from the right: 1234567 → "1
            // 234 567".
            if (i > 0 && (s.Length - i) % 3 == 0) sb.Append('\u00A0');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads only the first 10 characters, so "2024-07-03T10:00" gives (2024, 7, 3). Day and month
    /// are checked only against fixed ranges, not against each other, so callers that build a
    /// DateTime catch the error.
    /// </summary>
    public static (int Y, int M, int D)? Ymd(string? iso)
    {
        if (string.IsNullOrEmpty(iso) || iso.Length < 10) return null;
        var p = iso[..10].Split('-');
        if (p.Length != 3 || !int.TryParse(p[0], out var y) || !int.TryParse(p[1], out var m) || !int.TryParse(p[2], out var d)) return null;
        return m is >= 1 and <= 12 && d is >= 1 and <= 31 ? (y, m, d) : null;
    }

    public static int? DaysFromToday(string? iso)
    {
        if (Ymd(iso) is not var (y, m, d)) return null;
        // The result is negative for past dates; both sides are at midnight, so it is a whole
        // number of days.
        try { return (int)(new DateTime(y, m, d) - DateTime.Today).TotalDays; }
        catch { return null; }
    }

    public static string DayMonth(string? iso)
    {
        if (Ymd(iso) is not var (y, m, d)) return "";
        return $"{d} {Months[m - 1]}" + (y != DateTime.Today.Year ? $" {y}" : "");
    }

    public static string FullDate(string? iso)
    {
        if (Ymd(iso) is not var (y, m, d)) return "";
        return $"{d} {Months[m - 1]} {y}";
    }

    /// <summary>«3 июл»; год — только если не текущий.</summary>
    public static string ShortDate(string? iso)
    {
        if (Ymd(iso) is not var (y, m, d)) return "";
        return $"{d} {MonthsShort[m - 1]}" + (y != DateTime.Today.Year ? $" {y}" : "");
    }

    /// <summary>«Вт, 14 июля»; без разборчивой даты — сегодня.</summary>
    public static string TodayLabel(string iso)
    {
        var t = Ymd(iso);
        var dt = DateTime.Today;
        // A date that doesn't exist, such as 02-30, leaves today's date in place.
        if (t is var (y, m, d)) try { dt = new DateTime(y, m, d); } catch { }
        return $"{Weekdays[(int)dt.DayOfWeek]}, {dt.Day} {Months[dt.Month - 1]}";
    }

    /// <summary>168 мин → «2 ч 48 мин»; ровный час — одно число (дробить нечего).</summary>
    public static string Runtime(int min)
    {
        // Example: 168 gives h = 2 and m = 48.
        if (min <= 0) return "";
        var h = min / 60;
        var m = min % 60;
        if (h <= 0) return $"{m} мин";
        if (m <= 0) return $"{h} ч";
        return $"{h} ч {m} мин";
    }

    /// <summary>«1 ч 46 мин» → 106. Обратный к <see cref="Runtime"/>.</summary>
    public static int Minutes(string? s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        // Both parts are optional, so the pattern always matches at the start, and text that
        // doesn't begin with hours or minutes gives 0. "46 мин" gives 46.
        var m = Regex.Match(s, @"(?:(\d+)\s*ч)?\s*(?:(\d+)\s*мин)?");
        var h = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0;
        var mi = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        return h * 60 + mi;
    }

    /// <summary>Секунды → «4 ч», «1 ч 5 мин» или «3 мин»; не меньше минуты.</summary>
    public static string Duration(double sec)
    {
        // Rounds to the nearest minute, with 1 as the lowest value: 29 s gives 1 мин, and 3900 s
        // gives 65, which is "1 ч 5 мин".
        var min = Math.Max(1, (int)Math.Round(sec / 60));
        return min >= 60 ? $"{min / 60} ч" + (min % 60 > 0 ? $" {min % 60} мин" : "") : $"{min} мин";
    }

    /// <summary>7.5 → «7,5», 7.0 → «7,0».</summary>
    public static string Rating(double v) => v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');

    /// <summary>Сумма в долларах → «$1,7 млрд», «$250 млн», «$12 тыс»; меньше тысячи — пусто.</summary>
    public static string Money(long usd)
    {
        if (usd < 1_000) return "";
        // Billions keep one decimal with a comma: 1 700 000 000 gives "$1,7 млрд".
        if (usd >= 1_000_000_000) return "$" + ((usd / 1e9).ToString("0.0", CultureInfo.InvariantCulture)).Replace('.', ',') + " млрд";
        if (usd >= 1_000_000) return "$" + Math.Round(usd / 1e6) + " млн";
        return "$" + Math.Round(usd / 1e3) + " тыс";
    }

    /// <summary>Время «ЧЧ:мм».</summary>
    public static string Hm(DateTime local) => local.ToString("HH:mm", CultureInfo.InvariantCulture);
}
