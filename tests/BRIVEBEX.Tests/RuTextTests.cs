/*
 * Checks RuText, the helpers that turn numbers, ISO dates, runtimes and dollar amounts into
 * Russian display text. Each theory pins single inputs to exact strings. The date fact builds
 * current-year inputs, because the current year is left out of printed dates while other years are
 * shown.
 */
using Brivebex.Core;

namespace Brivebex.Tests;

public class RuTextTests
{
    /// <summary>
    /// Formats today plus the given days as yyyy-MM-dd, so DaysFromToday and TodayLabel
    /// expectations hold on whatever day the tests run.
    /// </summary>
    static string Iso(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

    /// <summary>
    /// 1 and 21 end in 1 and take the singular, while 3 takes the few form. 11 and 112 end in a
    /// teen, so both take the many form, even though 112 ends in 2.
    /// </summary>
    [Theory]
    [InlineData(1, "сезон")]
    [InlineData(3, "сезона")]
    [InlineData(11, "сезонов")]
    [InlineData(21, "сезон")]
    [InlineData(112, "сезонов")]
    public void PluralPicksTheRussianForm(int n, string want) =>
        Assert.Equal(want, RuText.Plural(n, "сезон", "сезона", "сезонов"));

    /// <summary>
    /// Zero gives an empty string rather than "0". Groups of three digits are joined by U+00A0, so
    /// 1234567 prints as 1 234 567 and never wraps.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(999, "999")]
    [InlineData(5000, "5\u00A0000")]
    [InlineData(1234567, "1\u00A0234\u00A0567")]
    public void CountGroupsThousandsWithNoBreakSpace(int n, string want) => Assert.Equal(want, RuText.Count(n));

    /// <summary>
    /// Anything after the date, such as the T10:00 time, is ignored. Month 13 and unpadded "3-5"
    /// are refused.
    /// </summary>
    [Theory]
    [InlineData("2024-03-05T10:00", true)]
    [InlineData("2024-02-31", true)] // day is only checked against 1–31
    [InlineData("2024-13-01", false)]
    [InlineData("2024-3-5", false)]
    [InlineData(null, false)]
    public void YmdReadsOnlyTheDatePart(string? iso, bool ok) => Assert.Equal(ok, RuText.Ymd(iso) != null);

    [Fact]
    public void DatesPrintInRussian()
    {
        var y = DateTime.Today.Year;
        Assert.Equal("3 июля", RuText.DayMonth($"{y}-07-03"));
        Assert.Equal("3 июля 2001", RuText.DayMonth("2001-07-03"));
        Assert.Equal("3 июл", RuText.ShortDate($"{y}-07-03"));
        Assert.Equal("1 мая 2001", RuText.ShortDate("2001-05-01"));
        Assert.Equal("31 декабря 2030", RuText.FullDate("2030-12-31"));
        Assert.Equal("Вт, 16 июля", RuText.TodayLabel("2024-07-16"));
        // An impossible date falls back to today's label rather than throwing.
        Assert.Equal(RuText.TodayLabel(Iso(0)), RuText.TodayLabel("2023-02-31"));
        Assert.Equal(3, RuText.DaysFromToday(Iso(3)));
        // The time of day is dropped, so 23:59 two days ago still counts as -2.
        Assert.Equal(-2, RuText.DaysFromToday(Iso(-2) + "T23:59"));
        // Ymd accepts 31 February, but DaysFromToday returns null for it.
        Assert.Null(RuText.DaysFromToday("2023-02-31"));
    }

    /// <summary>
    /// 168 minutes is 2 h 48 min and must parse back to 168. An empty string maps to zero.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(45, "45 мин")]
    [InlineData(120, "2 ч")]
    [InlineData(168, "2 ч 48 мин")]
    public void RuntimeAndMinutesAreInverse(int min, string text)
    {
        Assert.Equal(text, RuText.Runtime(min));
        Assert.Equal(min, RuText.Minutes(text));
    }

    /// <summary>
    /// Input is in seconds. 20 s still shows 1 min, and 3900 s is 65 min, which prints as 1 h 5
    /// min.
    /// </summary>
    [Theory]
    [InlineData(20, "1 мин")]
    [InlineData(3900, "1 ч 5 мин")]
    [InlineData(7200, "2 ч")]
    public void DurationRoundsToMinutes(double sec, string want) => Assert.Equal(want, RuText.Duration(sec));

    /// <summary>
    /// Amounts under a thousand give an empty string. Billions keep one decimal with a comma.
    /// </summary>
    [Theory]
    [InlineData(999, "")]
    [InlineData(12_345, "$12 тыс")]
    [InlineData(250_000_000, "$250 млн")]
    [InlineData(1_700_000_000, "$1,7 млрд")]
    public void MoneyScales(long usd, string want) => Assert.Equal(want, RuText.Money(usd));
}
