/*
 * Checks how HomeFeed turns the server's home JSON into rows, merges partial answers and live
 * viewer snapshots, blocks cards in kids mode and keeps the feed in memory per profile. It also
 * checks the nav and text-size preferences. HomeStateTests share the "state" collection because
 * they change process-wide settings (Family, Storage, NavPrefs, UiPrefs and the remembered feed).
 * Every test there puts those settings back before it ends.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Brivebex.Core;
using HF = Brivebex.Core.HomeFeed;

namespace Brivebex.Tests;

/// <summary>
/// One full sample response and a parse helper shared by the tests below.
/// </summary>
static class HomeSample
{
    // Форма /capi/home, которую должен отдавать сервер (camelCase).
    public const string Json = """
    {
      "continue": [
        { "id": 1399, "type": "tv", "key": "tv:1399", "title": "Игра престолов", "line": "S2 E5", "note": "новая серия", "gold": true,
          "progress": 0.4, "genres": [18, 10765], "play": { "season": 2, "episode": 5, "position": 610.5, "resume": true, "label": "Продолжить" } },
        { "title": "без ключа" }
      ],
      "continueTitle": "Продолжить просмотр",
      "hero": { "key": "movie:550", "title": "Бойцовский клуб", "kind": "top", "kicker": "№1 за неделю", "tone": "gold",
                "ratings": [ { "v": "8.7", "l": "КП" } ], "meta": "1999 · драма" },
      "live": { "title": "Сейчас смотрят", "window": "now", "items": [ { "key": "movie:603", "title": "Матрица", "poster": "/m.jpg", "viewers": 12 } ] },
      "popular": { "items": [ { "id": 27205, "type": "movie", "title": "Начало", "rank": 1, "viewers": 40, "genres": [27] } ] },
      "series": [ { "key": "tv:1396", "title": "Во все тяжкие", "status": "Новая серия", "tone": "new" } ],
      "seriesTitle": "Ваши сериалы",
      "explore": [ { "key": "kind=movie&genre=35", "label": "Комедия" } ],
      "exploreTitle": "Подборки"
    }
    """;

    /// <summary>
    /// Parses the given JSON, or the sample by default, into a HomeFeed response.
    /// </summary>
    public static HF.Resp Parse(string json = Json) => HF.Parse(JsonDocument.Parse(json).RootElement);
}

public class HomeFeedParseTests
{
    [Fact]
    public void ParsesTheFeedIntoRows()
    {
        // The second continue item has neither key nor id, and only one item survives parsing.
        var r = HomeSample.Parse();
        var c = Assert.Single(r.Continue);
        Assert.Equal(("tv:1399", 2, 5, 610.5, true, "Продолжить"), (c.Key, c.Play.Season, c.Play.Episode, c.Play.Position, c.Play.Resume, c.Play.Label));
        Assert.Equal("Продолжить просмотр", r.ContinueTitle);
        // The hero type and id come from splitting its key "movie:550".
        Assert.Equal(("movie", 550, "top"), (r.Hero!.Type, r.Hero.Id, r.Hero.Kind));
        // Ratings are written as label then value, joined to the meta with " · ".
        Assert.Equal("КП 8.7 · 1999 · драма", HF.HeroMeta(r.Hero.Ratings, r.Hero.Meta));
        Assert.Equal(("№1 за неделю", "gold"), HF.ContinueKicker(r.Hero));
        var live = Assert.Single(r.Live.Items);
        Assert.Equal(("movie", 603, 12), (live.Type, live.Id, live.Viewers));
        // The popular item has no key in JSON, so it is built from type and id. The row title
        // falls back to "Популярное за неделю" because the JSON gives none.
        Assert.Equal(("movie:27205", 1, "Популярное за неделю"), (r.Popular.Items[0].Key, r.Popular.Items[0].Rank, r.Popular.Title));
        Assert.Equal(("Ваши сериалы", "tv", "Новая серия"), (r.SeriesTitle, r.Series[0].Type, r.Series[0].Status));
        // The explore key is split like a query string into name/value pairs.
        Assert.Equal(new Dictionary<string, string> { ["kind"] = "movie", ["genre"] = "35" }, HF.CatalogQuery(r.Explore[0]));
        Assert.False(r.Partial);
    }

    [Fact]
    public void PartialAnswerKeepsMissingSectionsFromThePrevious()
    {
        var prev = HomeSample.Parse();
        // A partial answer that carries only an empty continue section.
        var part = HomeSample.Parse("""{ "partial": true, "continue": [] }""");
        var r = HF.Fill(part, prev);
        // (checked) A section present but empty stays empty, and absent sections come from prev.
        Assert.Empty(r.Continue);                         // пришёл — пустой, значит пустой
        Assert.Equal("tv:1396", r.Series[0].Key);         // не пришёл — из прошлого
        Assert.Equal("movie:550", r.Hero!.Key);
    }

    [Fact]
    public void LiveSnapshotTakesDetailsFromKnownCards()
    {
        var r = HomeSample.Parse();
        // The snapshot holds only keys and viewer counts. movie:1 matches no card in the parsed
        // feed.
        var row = HF.ParseViewedRow(JsonDocument.Parse("""{ "items": [ { "key": "movie:27205", "viewers": 5 }, { "key": "movie:1", "viewers": 3 } ] }""").RootElement, "Сейчас смотрят");
        // Details come from the cards already known. The viewer count is the snapshot's 5, not the
        // 40 in the sample, and the unknown key is dropped.
        var merged = HF.MergeLive(row, HF.KnownViewed(r));
        var v = Assert.Single(merged.Items);              // без названия карточка не показывается
        Assert.Equal(("Начало", 5, "Сейчас смотрят"), (v.Title, v.Viewers, merged.Title));
    }
}

[Collection("state")]
public class HomeStateTests
{
    [Fact]
    public void KidsModeBlocksCardsByGenre()
    {
        var r = HomeSample.Parse();
        try
        {
            // Kids profile on. The finally block switches it off so later tests in the collection
            // see normal mode.
            Family.Load("kids-test", kidsProfile: true);
            Assert.True(HF.Blocked(r.Popular.Items[0]));  // 27 — ужасы
            Assert.True(HF.Blocked(r.Continue[0]));       // сериал без детского жанра
            Assert.False(HF.Blocked(r.Series[0]));        // жанров нет — проходит
        }
        finally { Family.Load("kids-test", false); }
        // After the reset the same horror card is no longer blocked.
        Assert.False(HF.Blocked(r.Popular.Items[0]));
    }

    [Fact]
    public void RecallReturnsTheRememberedFeed()
    {
        // Clears any feed a previous test remembered, so Recall starts empty.
        HF.Forget();
        Assert.Null(HF.Recall("p1"));
        HF.Remember("p1", HomeSample.Parse());
        // Recall returns the response together with the UTC time it was remembered.
        var (resp, at) = HF.Recall("p1")!.Value;
        Assert.InRange((DateTime.UtcNow - at).TotalSeconds, 0, 10);
        Assert.Equal(("tv:1399", 610.5, "movie:550"), (resp.Continue[0].Key, resp.Continue[0].Play.Position, resp.Hero!.Key));
        // Both genre ids of the first continue card survive the remember/recall round trip.
        Assert.Equal(2, resp.Continue[0].Genres.Count);
        Assert.Null(HF.Recall("p2"));
        // RememberLive replaces only the live row. The checks below show the stored time stays the
        // same.
        HF.RememberLive("p1", new HF.ViewedRow { Title = "Сейчас смотрят" });
        Assert.Empty(HF.Recall("p1")!.Value.Resp.Live.Items);
        Assert.Equal(at, HF.Recall("p1")!.Value.At);
        HF.Forget();
        Assert.Null(HF.Recall("p1"));
    }

    [Fact]
    public void NavEffectiveAddsKidsHiddenSections()
    {
        // Clears the stored hidden list so the test starts from nothing hidden.
        Storage.Set("nav_hidden", null);
        NavPrefs.SetHidden("soon", true);
        Assert.Equal(new[] { "soon" }, NavPrefs.Effective());
        try
        {
            Family.Load("kids-test", kidsProfile: true);
            // The kids profile adds youtube to the hidden sections. Order() makes the comparison
            // independent of the order they are returned in.
            Assert.Equal(new[] { "soon", "youtube" }, NavPrefs.Effective().Order());
        }
        finally { Family.Load("kids-test", false); }
        NavPrefs.SetHidden("soon", false);
        Assert.Empty(NavPrefs.Effective());
    }

    [AvaloniaFact]
    public void TextSizeScalesSmallTextAndInverts()
    {
        // At 130% a 10 px size becomes 13, but 52 is returned as is. InvFs undoes Fs for 12, 20
        // and 25. The size is set back to 100 at the end.
        UiPrefs.SetText(130);
        Assert.Equal(13, UiPrefs.Fs(10), 6);
        Assert.Equal(52, UiPrefs.Fs(52));                  // крупные заголовки — как есть
        foreach (var v in new[] { 12.0, 20, 25 }) Assert.Equal(v, UiPrefs.InvFs(UiPrefs.Fs(v)), 6);
        UiPrefs.SetText(100);
    }
}
