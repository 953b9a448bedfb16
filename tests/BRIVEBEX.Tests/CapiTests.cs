/*
 * Runs the app's API client and the services on it against the running backend, checking status
 * codes, device revocation, stream links, the home feed, notifications and the updater. The tests
 * change shared static state such as Auth.Token and the client instance, so they sit in the state
 * collection to keep them from running alongside other tests in it.
 */
using Brivebex.Core;

namespace Brivebex.Tests;

/// Capi and the services on it against the backend stand-in, the way the app calls them.
[Collection("state")]
public class CapiTests
{
    [Fact]
    public async Task SubscriptionCheckStaysInForceUntilPaid()
    {
        // Clearing the token makes the 401 case independent of earlier tests; an unpaid account
        // must then give 402, not 401.
        Auth.Token = "";
        Assert.Equal(401, (await Assert.ThrowsAsync<HttpError>(() => Capi.Instance.GetMe())).Status);
        await Backend.SignIn(paid: false);
        Assert.Equal(402, (await Assert.ThrowsAsync<HttpError>(() => Capi.Instance.GetMe())).Status);
        await Backend.SignIn(paid: true);
        Assert.True((await Capi.Instance.GetMe()).Premium);
    }

    [Fact]
    public async Task ARevokedDeviceIsSignedOutOnceThenBindsAgain()
    {
        var token = await Backend.SignIn(paid: true);
        await Device.Bind(token);
        // Removing the bound device on the server makes the next Bind with the same token set
        // Auth.Revoked; only a logout and a fresh token clear it.
        Assert.True(await Capi.Instance.RemoveDevice(Device.Uid));
        await Device.Bind(token);
        Assert.True(Auth.Revoked);
        await Auth.Logout();
        Auth.Token = token;                       // signed in again to the same account
        await Device.Bind(token);
        Assert.False(Auth.Revoked);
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
        // The probe reads the backend's one sample video, which has a sine audio track; without
        // ffmpeg there, playable links answer 503 and this fails.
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
        Assert.True(await Updater.Download(r!, new Progress<double>(p => got = Math.Max(got, p))));
        // Progress<T> posts its callbacks asynchronously, so the final 1.0 can arrive after
        // Download returns; this waits up to 100 × 20 ms = 2 s for it.
        for (var i = 0; i < 100 && got < 1; i++) await Task.Delay(20);
        Assert.Equal(1, got);
    }
}
