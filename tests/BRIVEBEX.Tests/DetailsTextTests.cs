/*
 * Checks the DetailsText helpers that turn title data into the Russian strings of a details page:
 * its kicker line, air day, rating tiles, episode rows, quality and voice labels and facts list.
 * Each test builds MediaDetails in memory, and parses TitleInfo from inline JSON through Info, so
 * nothing touches storage or the network. Dates are made relative to DateTime.Today through Iso,
 * so wording such as "yesterday" or a weekday stays right on any run day.
 */
using System.Text.Json;
using Brivebex.Core;
using static Brivebex.Core.DetailsText;

namespace Brivebex.Tests;

public class DetailsTextTests
{
    /// <summary>
    /// Today plus the given number of days in yyyy-MM-dd form, so Iso(-1) is yesterday and Iso(7)
    /// is a week ahead. It is computed from the local date at run time.
    /// </summary>
    static string Iso(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
    /// <summary>
    /// Parses the JSON text and hands its root element to TitleInfo.Parse.
    /// </summary>
    static TitleInfo Info(string json) => TitleInfo.Parse(JsonDocument.Parse(json).RootElement);
    /// <summary>
    /// A cast member with only a name set, used to fill director lists.
    /// </summary>
    static CastMember P(string n) => new() { Name = n };

    [Fact]
    public void KickerJoinsKindYearCountriesRuntimeAgeAndAirDay()
    {
        // Four country codes go in, but the expected kicker names only США and Канада, so XX and
        // FR do not appear. 106 minutes renders as "1 ч 46 мин" (60 + 46). The "16+" from
        // TitleInfo appears in place of the R rating.
        var film = new MediaDetails { Year = "2024", Countries = ["US", "XX", "CA", "FR"], RuntimeMin = 106, AgeRating = "R" };
        Assert.Equal("Фильм · 2024 · США, Канада · 1 ч 46 мин · 16+", Kicker(film, Info("""{"age":"16+"}"""), ""));
        // For a series the expected text has no runtime even though RuntimeMin is 50. The raw
        // TV-14 is shown because no TitleInfo is passed, and the third argument is appended after
        // "новые серии по".
        var tv = new MediaDetails { Type = "tv", RuntimeMin = 50, AgeRating = "TV-14" };
        Assert.Equal("Сериал · TV-14 · новые серии по вторникам", Kicker(tv, null, "вторникам"));
    }

    [Fact]
    public void WeeklyDayNeedsTwoPastEpisodesAWeekApart()
    {
        // A series with one season whose episodes air at the given day offsets from today.
        MediaDetails D(string status, params int[] days) => new()
        {
            Type = "tv", SeriesStatus = status,
            Seasons = [new() { Episodes = [.. days.Select(d => new Episode { AirDate = Iso(d) })] }],
        };
        // Indexes the Russian day plurals by the DayOfWeek of today + 7, Sunday first, which
        // matches .NET DayOfWeek numbering where Sunday is 0.
        var want = new[] { "воскресеньям", "понедельникам", "вторникам", "средам", "четвергам", "пятницам", "субботам" }
            [(int)DateTime.Today.AddDays(7).DayOfWeek];
        // Three past episodes 7 days apart (-21, -14, -7) give the weekday. Since every offset is
        // a multiple of 7, it is the same weekday as the +7 episode.
        Assert.Equal(want, WeeklyDay(D("Выходит", -21, -14, -7, 7)));
        // Past episodes only 3 days apart (-10, -7) give no day; a single past episode gives none;
        // and the status Продлён gives none even with a weekly pattern.
        Assert.Equal("", WeeklyDay(D("Выходит", -10, -7, 7)));
        Assert.Equal("", WeeklyDay(D("Выходит", -7, 7)));
        Assert.Equal("", WeeklyDay(D("Продлён", -14, -7, 7)));
    }

    [Fact]
    public void TilesKeepSourcesThenTmdbWithVotesThenMyShows()
    {
        // The source ratings come in the order IMDb, X, КП.
        var t = Info("""{"ratings":[{"v":"7.1","l":"IMDb"},{"v":"8","l":"X"},{"v":"7.5","l":"КП"}]}""");
        var tiles = Tiles(t, new MediaDetails { Rating = 7.5, Votes = 10 }, 8);
        // КП is moved to the front, IMDb and X keep their source order, then comes the tmdb tile
        // from MediaDetails, then ms from the third argument 8.
        Assert.Equal(["kp", "imdb", "x", "tmdb", "ms"], tiles.Select(x => x.Kind));
        // The tmdb rating 7.5 is formatted with a comma decimal separator.
        Assert.Equal("7,5", tiles[3].Value);
        // With a null TitleInfo and 0 as the third argument, no tiles come back, even though
        // Rating and Votes are both 9.
        Assert.Empty(Tiles(null, new MediaDetails { Rating = 9, Votes = 9 }, 0));
    }

    [Theory]
    [InlineData("Выходит", "live")]
    [InlineData("Закрыт", "axed")]
    [InlineData("Пилот", "soon")]
    [InlineData("Завершён", "ended")]
    public void StatusKindGroupsStatuses(string s, string want) => Assert.Equal(want, StatusKind(s));

    /// <summary>
    /// Position is in seconds and runtime in minutes. 600 s of a 6000 s (100 min) title leaves 5400
    /// s, which is "1 ч 30 мин". 5990 s leaves 10 s and 0 s has not started; both give "". With
    /// runtime 0, the position itself is shown: 4442 s is 1:14:02 and 75 s is 1:15.
    /// </summary>
    [Theory]
    [InlineData(0, 100, "")]
    [InlineData(600, 100, "осталось 1 ч 30 мин")]
    [InlineData(5990, 100, "")]
    [InlineData(4442, 0, "с 1:14:02")]
    [InlineData(75, 0, "с 1:15")]
    public void ResumeLeftShowsTimeLeftOrPosition(double pos, int rt, string want) => Assert.Equal(want, ResumeLeft(pos, rt));

    [Fact]
    public void EpisodeViewStates()
    {
        // Watched episodes are keyed "season:episode", so "1:9" marks S1E9.
        var watched = new HashSet<string> { "1:9" };
        // Episode n of season 1, 45 minutes long, airing the given days from today unless an
        // explicit date overrides it.
        EpisodeView V(int days, int n = 2, HistoryItem? h = null, string? date = null) =>
            Episode(new Episode { Number = n, AirDate = date ?? Iso(days), Runtime = "45 мин", RuntimeMin = 45 }, 1, h, watched);

        // An air date 3 days ahead gives the Soon state with "выйдет" plus the day and month.
        var soon = V(3);
        Assert.Equal((EpState.Soon, "выйдет " + RuText.DayMonth(Iso(3))), (soon.State, soon.Meta));
        Assert.Equal(EpState.Watched, V(-1, 9).State);
        // Progress 0.4 of 45 minutes leaves 45 × 0.6 = 27 minutes.
        var prog = V(-30, h: new HistoryItem { Season = 1, Episode = 2, Progress = 0.4 });
        Assert.Equal((EpState.Progress, "осталось 27 мин", 0.4), (prog.State, prog.Meta, prog.Progress));
        // At progress 0.97 the state is Normal rather than Progress.
        Assert.Equal(EpState.Normal, V(-30, h: new HistoryItem { Season = 1, Episode = 2, Progress = 0.97 }).State);
        // An episode aired yesterday counts as new, and its meta is highlighted gold.
        var fresh = V(-1);
        Assert.Equal((true, "вышла вчера · 45 мин", true), (fresh.IsNew, fresh.Meta, fresh.MetaGold));
        Assert.Equal("вышла сегодня · 45 мин", V(0).Meta);
        Assert.Equal("вышла 3 дня назад · 45 мин", V(-3).Meta);
        // Seven days back it is no longer new, and the meta switches to a short date.
        var old = V(-7);
        Assert.Equal((false, RuText.ShortDate(Iso(-7)) + " · 45 мин"), (old.IsNew, old.Meta));
        // An empty air date gives Normal, not new, with the runtime alone as meta.
        var unknown = V(0, date: "");
        Assert.Equal((EpState.Normal, false, "45 мин"), (unknown.State, unknown.IsNew, unknown.Meta));
    }

    [Fact]
    public void SeriesSubCountsSeasonsAndEpisodes()
    {
        // The first season counts through its EpisodeCount of 8 and the second through its three
        // Episodes: 8 + 3 = 11.
        var d = new MediaDetails { Seasons = [new() { EpisodeCount = 8 }, new() { Episodes = [new(), new(), new()] }] };
        Assert.Equal("2 сезона · 11 серий", SeriesSub(d));
    }

    /// <summary>
    /// "uhd" keeps its own text as the label but ranks as the 4K tier. "auto" is labelled Авто and
    /// ranks as SD.
    /// </summary>
    [Theory]
    [InlineData("2160p", "4K", "4K")]
    [InlineData("1440p", "2K", "2K")]
    [InlineData("1080p", "FHD", "FHD")]
    [InlineData("720p", "HD", "HD")]
    [InlineData("480p", "SD", "SD")]
    [InlineData("uhd", "uhd", "4K")]
    [InlineData("auto", "Авто", "SD")]
    public void QualityLabelAndTier(string q, string label, string tier) => Assert.Equal((label, tier), (QLabel(q), QTier(q)));

    [Fact]
    public void RipsAndVoiceButton()
    {
        // WEB-DL wins over CAM, the unknown "Odd" and an entry with no rip.
        Assert.Equal("WEB-DL", BestRip([new() { Rip = "CAM" }, new() { Rip = "Odd" }, new() { Rip = "WEB-DL" }, new()]));
        var cam = new VoiceOption { Name = "LostFilm", Rip = "CAM" };
        // With 2 as the last argument the voice name leads. With 1 the quality label takes its
        // place. A CAM rip is shown instead of the quality, while WEB-DL shows the quality tier
        // (4K for 2160p).
        Assert.Equal("LostFilm · CAM", VoiceButton(cam, "1080p", 2));
        Assert.Equal("LostFilm · 4K", VoiceButton(new() { Name = "LostFilm", Rip = "WEB-DL" }, "2160p", 2));
        Assert.Equal("FHD · CAM", VoiceButton(cam, "1080p", 1));
        Assert.Equal("", VoiceButton(null, "1080p", 1));
    }

    [Fact]
    public void FactsListWhatIsKnown()
    {
        // The empty director name and the XX country are expected to drop out. Title and
        // OriginalTitle differ only in case, and no original-title row is expected for this film.
        var d = new MediaDetails
        {
            Title = "Matrix", OriginalTitle = "MATRIX", Directors = [P("A"), P(""), P("B"), P("C")], Countries = ["US", "XX"],
            Studios = [new(1, "WB", false)], ReleaseDate = "1999-03-31", Budget = 50_000_000, Revenue = 150_000_000, Tagline = "short",
        };
        var t = Info("""{"release":{"theatrical":"1999-03-31","region":"US","digital":"1999-09-21","pending":true}}""");
        // Revenue 150 M over budget 50 M gives the note "3,0× бюджета". The theatrical row carries
        // the region US as its note, and the tagline produces no row.
        Assert.Equal(
            ["Режиссёры|A, B, C|", "Страна|США|", "Студия|WB|", "Премьера в кино|31 марта 1999|US", "Цифровой релиз|21 сентября 1999|",
             "Бюджет|$50 млн|", "Сборы|$150 млн|3,0× бюджета"],
            Facts(d, t).Select(f => $"{f.Label}|{f.Value}|{f.Note}"));
        // The fifth row, the digital release, is flagged Gold. The JSON marks the release pending.
        Assert.True(Facts(d, t)[4].Gold);
        // For a series the first director is labelled Создатель. The premiere comes from
        // ReleaseDate instead of the theatrical date in TitleInfo, and a revenue of 50 000 prints
        // as "$50 тыс" with no budget row.
        var tv = new MediaDetails { Type = "tv", Title = "A", OriginalTitle = "B", Directors = [P("X")], ReleaseDate = "2020-01-02", Revenue = 50_000 };
        Assert.Equal(["Оригинальное название|B", "Создатель|X", "Премьера|2 января 2020", "Сборы|$50 тыс"],
            Facts(tv, Info("""{"release":{"theatrical":"1999-03-31"}}""")).Select(f => $"{f.Label}|{f.Value}"));
        // The empty name is skipped and only the first two directors, A and B, are listed.
        Assert.Equal("режиссёры — A, B", CastSub(d));
    }
}
