/*
 * Checks pure parsing and formatting rules of the core library on hand-built inputs: TMDB item and
 * age-rating mapping, title info cleanup, HLS playlist probing, profile and device helpers, import
 * messages and the TV guide's now and next logic.
 */
using System.Text.Json;
using Brivebex.Core;
using static Brivebex.Core.HomeAir;
using static Brivebex.Core.LampaImport;
using static Brivebex.Core.ProfileLook;
using static Brivebex.Core.SegmentProbe;

namespace Brivebex.Tests;

public class TmdbAndTitleInfoTests
{
    static JsonElement J(string s) => JsonDocument.Parse(s).RootElement;

    [Fact]
    public void ToItemMapsMoviesAndSeries()
    {
        var tv = Tmdb.ToItem(J("""
            {"id":5,"name":"Шоу","original_name":"Show","first_air_date":"2020-05-01","poster_path":"/p.jpg",
             "vote_average":7.5,"genre_ids":[18,"x",10765]}
            """), "tv");
        Assert.Equal((5, "tv", "Шоу", "Show", "2020", "2020-05-01", 7.5), (tv.Id, tv.Type, tv.Title, tv.OriginalTitle, tv.Year, tv.ReleaseDate, tv.Rating));
        Assert.EndsWith("/t/p/w500/p.jpg", tv.Poster);
        Assert.Equal([18, 10765], tv.GenreIds);
        // Any type but tv maps as movie; a bare year fills Year but leaves ReleaseDate null.
        // Before that, the non-numeric "x" in genre_ids is expected to be dropped.
        var m = Tmdb.ToItem(J("""{"id":1,"title":"Фильм","release_date":"1999","adult":true}"""), "person");
        Assert.Equal(("movie", "1999", true), (m.Type, m.Year, m.Adult));
        Assert.Null(m.ReleaseDate ?? m.Poster);
    }

    [Theory]
    [InlineData("DE:|12 US:R RU:16+", "16+")]
    [InlineData("DE:12 US:R", "R")]
    [InlineData("GB: DE:12", "12")]
    public void AgeRatingPrefersRuThenUsThenFirst(string byCountry, string want)
    {
        // Each space-separated entry is country:certifications, with | between release dates, so
        // DE:|12 gives DE an empty and a 12 entry. In the last case GB has only an empty one, so
        // DE's 12 wins as the first non-empty.
        var rs = byCountry.Split(' ').Select(c => c.Split(':')).Select(c =>
            $"{{\"iso_3166_1\":\"{c[0]}\",\"release_dates\":[{string.Join(",", c[1].Split('|').Select(x => $"{{\"certification\":\"{x}\"}}"))}]}}");
        Assert.Equal(want, Tmdb.ParseAgeRating(J($"{{\"release_dates\":{{\"results\":[{string.Join(",", rs)}]}}}}"), "movie"));
    }

    [Fact]
    public void AgeRatingOfSeriesIsOnTheCountry()
    {
        Assert.Equal("TV-MA", Tmdb.ParseAgeRating(J("""{"content_ratings":{"results":[{"iso_3166_1":"US","rating":"TV-MA"}]}}"""), "tv"));
        Assert.Null(Tmdb.ParseAgeRating(J("""{"release_dates":{"results":[]}}"""), "tv"));
    }

    [Fact]
    public void TitleInfoParseOrdersRatingsAndCleansFields()
    {
        // Expected: the trimmed КП label first, then IMDb, then the rest as given, with the empty
        // Y and the second IMDb dropped. Age 100+ and kpId -3 reset to empty and 0, the theatrical
        // time is cut to its date, junk becomes empty and the region is trimmed.
        var t = TitleInfo.Parse(J("""
            {"ratings":[{"v":"7.1","l":"IMDb"},{"v":"8","l":"X"},{"v":"7.5","l":" КП "},{"v":"","l":"Y"},{"v":"9","l":"IMDb"},{"v":"6","l":"W"}],
             "age":"100+","kpId":-3,"partial":true,
             "release":{"theatrical":"2024-03-01T10:00","digital":"junk","region":" US ","pending":true}}
            """));
        Assert.Equal(["КП 7.5", "IMDb 7.1", "X 8", "W 6"], t.Ratings.Select(r => r.L + " " + r.V));
        Assert.Equal(("", 0, true), (t.Age, t.KpId, t.Partial));
        Assert.Equal(new TitleInfo.Release("2024-03-01", "US", "", "", true), t.Rel);
        var u = TitleInfo.Parse(J("""{"age":"16+","kpId":42}"""));
        Assert.Equal(("16+", 42), (u.Age, u.KpId));
        Assert.Null(u.Rel);
    }
}

public class SegmentProbeTests
{
    [Fact]
    public void VariantUriPicksHighestBandwidth()
    {
        // AVERAGE-BANDWIDTH=9000000 must not count as BANDWIDTH, so hi wins at 2500000 and keeps
        // its place over the equal same.m3u8; its URI resolves against the master's folder.
        const string m = "#EXTM3U\n#EXT-X-STREAM-INF:AVERAGE-BANDWIDTH=9000000,BANDWIDTH=800000\nlow/index.m3u8\n"
            + "#EXT-X-STREAM-INF:BANDWIDTH=2500000\nhi/index.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=2500000\nsame.m3u8\n";
        Assert.Equal("http://h/v/hi/index.m3u8", VariantUri(m, "http://h/v/master.m3u8"));
        Assert.Null(VariantUri("#EXTM3U\n#EXTINF:6,\na.ts", "http://h/"));
    }

    [Theory]
    [InlineData(0, "a.ts", 6000, -1, -1)]
    [InlineData(6000, "b.ts", 6000, 0, 1000)]
    [InlineData(99000, "c.ts", 4500, 1000, 500)] // past the end: last; BYTERANGE without @ continues
    public void SegmentAtFindsSegmentUnderPosition(long pos, string url, long dur, long off, long len)
    {
        // Segments span 0–6000, 6000–12000 and 12000–16500 ms. The BYTERANGE before b's EXTINF
        // gives it 1000 bytes at 0, and c's 500 has no @, so it starts where b ended, at 1000. A
        // playlist without EXTINF yields null.
        const string p = "#EXTM3U\n#EXTINF:6.0,\na.ts\n#EXT-X-BYTERANGE:1000@0\n#EXTINF:6,\nb.ts\n#EXT-X-BYTERANGE:500\n#EXTINF:4.5,\nc.ts\n";
        Assert.Equal(new Segment("http://h/" + url, dur, off, len), SegmentAt(p, "http://h/", pos));
        Assert.Null(SegmentAt("#EXTM3U\na.ts", "http://h/", 0));
    }

    /// <summary>
    /// Speed is media time covered per wall time. 500 of 500 bytes of 6000 ms in 2000 ms gives 3.0,
    /// and a quarter of 4 MiB covers 2500 of 10000 ms in 1000 ms, giving 2.5.
    /// </summary>
    [Theory]
    [InlineData(0, 100, 1000, 6000, true, 0)]
    [InlineData(500, 500, 2000, 6000, true, 3.0)]
    [InlineData(1 << 20, 4 << 20, 1000, 10000, false, 2.5)]
    [InlineData(4 << 20, 4 << 20, 1000, 10000, true, 10.0)] // a file read whole in time
    public void SpeedOfComparesDownloadToMedia(long got, long total, long ms, long media, bool eof, double want) =>
        Assert.Equal(want, SpeedOf(got, total, ms, media, eof), 3);
}

public class SmallRulesTests
{
    /// <summary>
    /// Expects 32-bit FNV-1a as eight lowercase hex digits; foobar is a standard check value.
    /// </summary>
    [Theory]
    [InlineData("", "811c9dc5")]
    [InlineData("foobar", "bf9cf968")]
    public void DeviceFoldIsFnv1a(string s, string want) => Assert.Equal(want, Device.Fold(s));

    /// <summary>
    /// -1 → 4 and 7 → 2 both fit wrapping over a five-entry Gradients, and non-numeric text falls
    /// to the first entry.
    /// </summary>
    [Theory]
    [InlineData("-1", 4)]
    [InlineData("7", 2)]
    [InlineData("red", 0)]
    public void ProfileGradientWraps(string color, int index) => Assert.Equal(Gradients[index], Gradient(color));

    [Fact]
    public void ProfileImageAndGlyph()
    {
        // Absolute http(s) URLs are kept after trimming, whatever the case of the scheme;
        // /capi/avatar/ paths become absolute, and other paths give null. Glyph falls back to the
        // upper-cased first letter after spaces and @.
        Assert.Equal("HTTPS://x/a.png", ImageUrl(" HTTPS://x/a.png "));
        Assert.EndsWith("/capi/avatar/7", ImageUrl("/capi/avatar/7"));
        Assert.Null(ImageUrl("/etc/a.png"));
        Assert.Equal("🦊", Glyph(new Profile { Name = "bob", Avatar = "🦊" }));
        Assert.Equal("B", Glyph(new Profile { Name = " @bob", Avatar = "/etc/a.png" }));
        Assert.Equal("?", Initial(" @ "));
        Assert.Equal("👩‍👧", Initial("👩‍👧 мама"));
    }

    [Fact]
    public async Task ForYouIsEmptyWithoutUsableHistory() =>
        Assert.Empty(await ForYou.Build("p", [new HistoryItem { TmdbId = 0 }]));
}

public class LampaImportTests
{
    [Fact]
    public void ErrorTextPerCode()
    {
        Assert.Equal("В этом профиле CUB закладок нет", ErrorText("no_data", true));
        Assert.Equal("Под этим ID закладок нет", ErrorText("no_data", false));
        Assert.Equal(Failed, ErrorText("??", true));
    }

    /// <summary>
    /// 404 reads as unsupported; 503, transport errors and timeouts read as no connection; anything
    /// else reads as a plain failure.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new HttpError(404), NotSupported },
        { new HttpError(503), NoConnection },
        { new HttpError(500), Failed },
        { new HttpRequestException(), NoConnection },
        { new TaskCanceledException(), NoConnection },
        { new InvalidOperationException(), Failed },
    };

    [Theory, MemberData(nameof(Failures))]
    public void FailureTextByException(Exception e, string want) => Assert.Equal(want, FailureText(e));

    /// <summary>
    /// Spaces and dashes are stripped and exactly six ASCII digits are required, so full-width
    /// digits and null give null.
    /// </summary>
    [Theory]
    [InlineData(" 123 456 ", "123456")]
    [InlineData("12-34-56", "123456")]
    [InlineData("12345", null)]
    [InlineData("１２３４５６", null)]
    [InlineData(null, null)]
    public void NormalizeCodeWantsSixDigits(string? s, string? want) => Assert.Equal(want, NormalizeCode(s!));

    [Fact]
    public void LinesSummariseTheImport()
    {
        Assert.Equal(["Всё уже было перенесено"], Lines(new ImportResult { Present = 4 }));
        Assert.Equal(["Переносить было нечего"], Lines(new ImportResult()));
        Assert.Equal(["В «Избранное»: 2", "Папки: A, B", "Уже были: 4"], Lines(new ImportResult { Favorites = 2, Present = 4, Folders = ["A", "B"] }));
        Assert.Equal(["Уже были: 4", "Не поместилось: 1 — списки вмещают до 1000"], Lines(new ImportResult { Present = 4, Full = 1 }));
    }

    [Fact]
    public void OtherCubProfilesSkipsCurrentImportedAndRepeats()
    {
        CubProfile C(string id) => new() { Id = id };
        // Drops the current profile 1, the imported 3, the empty id and the repeated 2, keeping
        // order.
        var r = new ImportResult { CubProfile = C("1"), CubProfiles = [C("1"), C("2"), C(""), C("3"), C("2"), C("4")] };
        Assert.Equal(["2", "4"], OtherCubProfiles(r, new HashSet<string> { "3" }).Select(p => p.Id));
    }
}

public class HomeAirTests
{
    static readonly DateTime T0 = new(2026, 1, 1, 23, 4, 0, DateTimeKind.Utc);
    static EpgProgram Pr(int from, int to, string title = "P") => new() { Title = title, Start = T0.AddMinutes(from), Stop = T0.AddMinutes(to) };

    [Fact]
    public void ItemsDropEndedProgrammes()
    {
        // Channel a is looked up through TvgId k. At 21 minutes the ended now gives way to next,
        // which has started, while late, starting at 26, leaves nothing. An untitled programme, or
        // channel b, which has no TvgId, gives no Now.
        var ch = new List<TvChannel> { new() { Id = "a", TvgId = "k" }, new() { Id = "b" } };
        EpgProgram now = Pr(0, 15), next = Pr(15, 46), late = Pr(26, 46);
        EpgProgram? At(EpgProgram? n, EpgProgram? x, int min) => Items(ch, new() { ["k"] = (n, x) }, T0.AddMinutes(min))[0].Now;
        Assert.Same(now, At(now, next, 5));
        Assert.Same(next, At(now, next, 21));
        Assert.Null(At(now, late, 21));
        Assert.Null(At(Pr(0, 15, ""), next, 5));
        Assert.Null(Items(ch, new() { ["k"] = (now, null) }, T0)[1].Now);
    }

    [Fact]
    public void ProgressClampsToTheProgramme()
    {
        // Elapsed share, 10 of 20 minutes = 0.5, is clamped to 0 before the start and 1 after the
        // end.
        Assert.Equal(0.5, Progress(Pr(0, 20), T0.AddMinutes(10)));
        Assert.Equal(0, Progress(Pr(0, 20), T0.AddMinutes(-5)));
        Assert.Equal(1, Progress(Pr(0, 20), T0.AddMinutes(25)));
    }

    /// <summary>
    /// Minutes round up (1.5 → 2), and zero reads as ending.
    /// </summary>
    [Theory]
    [InlineData(1.5, "осталось 2 мин")]
    [InlineData(0, "заканчивается")]
    [InlineData(120, "осталось 2 часа")]
    [InlineData(125, "осталось 2 ч 5 мин")]
    public void LeftRoundsUpMinutes(double min, string want) =>
        Assert.Equal(want, Left(new EpgProgram { Stop = T0.AddMinutes(min) }, T0));
}
