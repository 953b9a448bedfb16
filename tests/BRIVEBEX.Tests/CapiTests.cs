using Brivebex.Core;

namespace Brivebex.Tests;

/// Capi and the services on it against the backend stand-in, the way the app calls them.
[Collection("state")]
public class CapiTests
{
    [Fact]
    public async Task SubscriptionCheckStaysInForceUntilPaid()
    {
        Auth.Token = "";
        Assert.Equal(401, (await Assert.ThrowsAsync<HttpError>(() => Capi.Instance.GetMe())).Status);
        await Backend.SignIn(paid: false);
        Assert.Equal(402, (await Assert.ThrowsAsync<HttpError>(() => Capi.Instance.GetMe())).Status);
        await Backend.SignIn(paid: true);
        Assert.True((await Capi.Instance.GetMe()).Premium);
    }

    [Fact]
    public async Task HistoryWrittenIsReadBackAndContinues()
    {
        await Backend.SignIn(paid: true);
        await Capi.Instance.PutHistory(201, "tv", "Сериал", null, 0.4, 600, 1, 2, "1:1", 8, "v1", "Дубляж");
        var h = Assert.Single(await Capi.Instance.GetHistoryItems());
        Assert.Equal((201, 1, 2, "Дубляж"), (h.TmdbId, h.Season, h.Episode, h.VoiceName));
        Assert.Contains("1:1", h.Watched);
        Assert.Equal(600, Assert.Single(await Capi.Instance.GetContinue(20)).Position);
        await Capi.Instance.UnwatchHistory(201, "tv", "1:1");
        Assert.Empty(Assert.Single(await Capi.Instance.GetHistoryItems()).Watched);
        await Capi.Instance.DeleteHistory(201, "tv");
        Assert.Empty(await Capi.Instance.GetHistoryItems());
    }

    [Fact]
    public async Task FavouriteAndBookmarkToggleShowInMarks()
    {
        await Backend.SignIn(paid: true);
        var film = new CatalogItem { Id = 105, Type = "movie", Title = "Фильм" };
        await Capi.Instance.ToggleFavorite(film);
        await Capi.Instance.ToggleBookmark(film);
        await Capi.Instance.ToggleBookmark(film);
        var m = await Capi.Instance.Marks(105, "movie");
        Assert.True(m.Favorite);
        Assert.False(m.Bookmark);
        Assert.Equal(105, Assert.Single(await Capi.Instance.GetFavorites()).Id);
    }

    [Fact]
    public async Task ProfilesSwitchOnlyWithTheRightPin()
    {
        await Backend.SignIn(paid: true);
        var (profiles, _, _) = await Capi.Instance.GetProfiles();
        var locked = profiles.First(p => p.Locked);
        Assert.Equal(403, (await Assert.ThrowsAsync<HttpError>(() => Capi.Instance.SetActiveProfile(locked.Id, "0000"))).Status);
        await Capi.Instance.SetActiveProfile(locked.Id, "1234");
        Assert.Equal(locked.Id, Capi.Instance.ProfileId);
        Assert.Equal(locked.Id, (await Capi.Instance.GetProfiles()).Item2);
    }

    [Fact]
    public async Task StreamsCarryVoicesWithPlayableQualities()
    {
        await Backend.SignIn(paid: true);
        var d = await Tmdb.Full("movie", 105);
        var s = await Capi.Instance.GetStreams(d, 0, 0, force: false);
        Assert.NotEmpty(s.Voices);
        var url = VoiceCopies.First(s.Voices[0], s.Qualities[0]);
        Assert.StartsWith(Hosts.Current, url);
        var probe = await Capi.Instance.Probe(url!);
        Assert.NotEmpty(probe!.Value.audio);
        // A pinned match (Cyrillic title) reaches the stand-in in the percent-encoded header.
        MatchPins.Pin("movie", 105, 3, new MatchCand { Title = "Стеклянный город", Year = "2022" });
        Assert.True(Assert.Single((await Capi.Instance.GetStreams(d, 0, 0, force: false)).Matches).Pinned);
    }

    [Fact]
    public async Task HomeFeedParsesFromTheServer()
    {
        await Backend.SignIn(paid: true);
        await Capi.Instance.PutHistory(101, "movie", "Фильм", null, 0.3, 900, 0, 0, null, 0, null, null);
        var resp = HomeFeed.Parse(await Capi.Instance.GetHome(true));
        Assert.Contains(resp.Continue, c => c.Id == 101);
        Assert.NotEmpty(resp.Popular.Items);
    }

    [Fact]
    public async Task SubscriptionTurnsIntoNotifications()
    {
        await Backend.SignIn(paid: true);
        Assert.True(await Notify.ToggleSubscription(201, "tv"));
        await Notify.LoadSubscriptions();
        Assert.True(Notify.IsSubscribed(201, "tv"));
        await Notify.Load();
        Assert.True(Notify.Unread > 0);
        await Notify.MarkRead();
        await Notify.Load();
        Assert.Equal(0, Notify.Unread);
    }

    [Fact]
    public async Task UpdaterFindsDownloadsAndVerifiesANewerRelease()
    {
        var r = await Updater.Check(manual: true);
        Assert.NotNull(r);
        var got = 0.0;
        Assert.True(await Updater.Download(r!, new Progress<double>(p => got = p)));
        Updater.Snooze(r!.Version);
        Assert.True(Updater.SnoozedFor(r.Version));
    }
}
