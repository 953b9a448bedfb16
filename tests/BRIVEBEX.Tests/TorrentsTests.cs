/*
 * Pins down the release-name helpers in Torrents with literal inputs and exact expected outputs.
 * The helpers cover episode and season extraction from paths and titles, matching a search result
 * to a card by folded name and year, title folding, release tag detection, and the size and
 * bitrate text. The cases double as the list of naming styles that are accepted.
 */
using Brivebex.Core;
using static Brivebex.Core.Torrents;

namespace Brivebex.Tests;

public class TorrentsTests
{
    /// <summary>
    /// When a name carries only an episode number, the season comes back as 0, as the last four
    /// cases expect.
    /// </summary>
    [Theory]
    [InlineData("Show/Season 2/Show.S02E05.1080p.mkv", 2, 5)]
    [InlineData("Шоу 3х07.avi", 3, 7)]
    [InlineData("Серия 7.mkv", 0, 7)]
    [InlineData("07 серия.mkv", 0, 7)]
    [InlineData("Show.E12.mkv", 0, 12)]
    [InlineData("Show.04.mkv", 0, 4)]
    public void EpisodeOfReadsFileNames(string path, int s, int e) => Assert.Equal((s, e), EpisodeOf(path));

    /// <summary>
    /// Neither the year nor the S05 folder counts as an episode marker, so the result is null.
    /// </summary>
    [Fact]
    public void EpisodeOfIsNullWithoutANumber() => Assert.Null(EpisodeOf("S05/Movie.2019.1080p.mkv"));

    /// <summary>
    /// Ranges expand to every season in between and repeated mentions collapse to one. A reversed
    /// range such as S03-S01 yields only its first season, and a title with no season gives an
    /// empty list.
    /// </summary>
    [Theory]
    [InlineData("Show S01-S03 1080p", "1,2,3")]
    [InlineData("Show S02 / 2 сезон (2020)", "2")]
    [InlineData("Шоу [1-4 сезон]", "1,2,3,4")]
    [InlineData("Шоу Сезон: 5 WEB-DL", "5")]
    [InlineData("Шоу 2x05", "2")]
    [InlineData("Show S03-S01", "3")]
    [InlineData("Movie 2019 1080p", "")]
    public void SeasonsOfMergesPatterns(string title, string want) => Assert.Equal(want, string.Join(",", SeasonsOf(title)));

    /// <summary>
    /// A title without a year matches on name alone, and a sequel name fails even with year 0. For
    /// serials a later year still matches a 1999 card but an earlier one does not. An indexer year
    /// of 2010 rejects the match, while a small value like 3 is ignored.
    /// </summary>
    [Theory]
    [InlineData("Матрица / The Matrix (1999) BDRip 1080p", 1999, false, true)]
    [InlineData("The Matrix 1999 1080p", 1999, false, true)]
    [InlineData("The Matrix Reloaded (2003)", 0, false, false)]
    [InlineData("The Matrix (2001)", 1999, false, false)]
    [InlineData("The Matrix [1080p]", 1999, false, true)]
    [InlineData("The Matrix / S05 (2004)", 1999, true, true)]
    [InlineData("The Matrix / S01 (1997)", 1999, true, false)]
    [InlineData("The Matrix", 1999, false, false, 2010)] // indexer year
    [InlineData("The Matrix", 1999, false, true, 3)] // junk indexer year ignored
    public void MatchesCardChecksNameAndYear(string title, int year, bool serial, bool want, int itemYear = 0) =>
        Assert.Equal(want, MatchesCard(new Item { Title = title, Year = itemYear }, [NormTitle("Матрица"), NormTitle("The Matrix")], year, serial));

    /// <summary>
    /// Hyphens and colons become single spaces, ё folds to е and accents are dropped, all in
    /// lowercase.
    /// </summary>
    [Theory]
    [InlineData("Spider-Man: Homecoming", "spider man homecoming")]
    [InlineData("Ёлки", "елки")]
    [InlineData("Amélie", "amelie")]
    public void NormTitleFoldsCaseMarksAndPunctuation(string s, string want) => Assert.Equal(want, NormTitle(s));

    /// <summary>
    /// Tags come out in a fixed order regardless of where they sit in the title. Spellings are
    /// normalized, E-AC3 to EAC3 and 10-bit to 10bit, and TS is reported as CAM. Resolutions are
    /// never tagged.
    /// </summary>
    [Theory]
    [InlineData("Movie.2020.2160p.UHD.BluRay.Remux.HDR10+.HEVC.TrueHD.Atmos.7.1", "Remux,HEVC,HDR10+,Atmos,TrueHD,7.1")]
    [InlineData("Film.2019.WEB-DL.1080p.H.264.E-AC3.5.1", "WEB-DL,H.264,EAC3,5.1")]
    [InlineData("Film 2019 WEBRip 10-bit DV HDR DTS-HD MA", "WEBRip,DV,HDR,10bit,DTS-HD")]
    [InlineData("Film.2024.TS.AC3", "CAM,AC3")]
    public void TagsOfReadsReleaseTags(string title, string want) => Assert.Equal(want, string.Join(",", TagsOf(title)));

    [Fact]
    public void RemuxIsNotTaggedAsBdrip()
    {
        // BluRay alone counts as BDRip, but a Remux marker suppresses it.
        Assert.False(HasTag("Film BluRay Remux", "BDRip"));
        Assert.True(HasTag("Film BluRay", "BDRip"));
    }

    [Fact]
    public void SizesAndBitrates()
    {
        // Zero bytes give an empty string, below 1 GiB whole megabytes are shown, and 1000 GiB
        // already switches to terabytes as 1000/1024.
        Assert.Equal("", HumanSize(0));
        Assert.Equal($"{500:0} МБ", HumanSize(500L << 20));
        Assert.Equal($"{1.5:0.00} ГБ", HumanSize(1_610_612_736));
        Assert.Equal($"{1000.0 / 1024:0.00} ТБ", HumanSize(1000L << 30));
        // The duration is in minutes, so 4 GiB is 34,359,738,368 bits over 7200 s, about 4.77
        // million bits per second, shown as 4.8. 9e9 bytes over 6000 s is exactly 12, shown
        // without a decimal. A zero duration gives null.
        Assert.Equal($"~{4.8:0.0} Мбит/с", HumanBitrate(4L << 30, 120));
        Assert.Equal("~12 Мбит/с", HumanBitrate(9_000_000_000, 100));
        Assert.Null(HumanBitrate(1, 0));
    }
}
