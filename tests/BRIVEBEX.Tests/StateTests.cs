/*
 * Unit tests for the app's process-wide stores: title match pins, the settings PIN lock, family
 * mode, the quality badge cache and IPTV favourites. Static usings let members such as Pin, Verify
 * and Filter be called bare. Each test puts back the stored state it changes.
 */
using Brivebex;
using Brivebex.Core;
using static Brivebex.Core.Family;
using static Brivebex.Core.MatchPins;
using static Brivebex.Core.QualityBadges;
using static Brivebex.Core.SettingsLock;

namespace Brivebex.Tests;

// Storage, Family, SettingsLock and the caches are process-wide: these classes run one at a time.

[Collection("state")]
public class MatchPinsTests
{
    /// <summary>
    /// Random ids above 1000 keep entries from earlier runs in persistent storage from colliding.
    /// </summary>
    static int NewId() => Random.Shared.Next(1000, int.MaxValue);

    [Fact]
    public void PinConfirmRejectRoundTrip()
    {
        var id = NewId();
        Assert.Null(Param("movie", id));
        Pin("movie", id, 3, new MatchCand { Title = "X", Year = "2001" });
        // A pin is written as "source~year~title". A missing year leaves its field empty.
        Assert.Equal("3~2001~X", Param("movie", id));
        Pin("movie", id, 5, new MatchCand { Title = "Y" });
        Pin("movie", id, 3, new MatchCand { Title = "Z", Year = "2002" });
        // Pinning source 3 again replaces its candidate and moves it after 5. Pins are joined by a
        // separator character.
        Assert.Equal("5~~Y\u001E3~2002~Z", Param("movie", id));
        Assert.Null(Param("tv", id));
        Confirm("movie", id, 9);
        Reject("movie", id, 7);
        // Rejecting the same source twice still stores it once.
        Reject("movie", id, 7);
        Assert.Equal([3, 5, 9], Confirmed("movie", id).Order());
        Assert.Equal([7], Rejected("movie", id));
    }

    [Fact]
    public void OddStoredStateIsReadTolerantly()
    {
        // The reader is lenient. A quoted source "4" and a numeric year are accepted, while source
        // 0, an empty title and a bare number are dropped. In the confirmed list "2" parses, -1,
        // "x" and the duplicate 1 are dropped, and a non-array "bad" reads as empty.
        Storage.Set("match_pins", """
            {"tv:1":{"pins":[{"s":"4","y":1999,"t":"A"},{"s":0,"t":"B"},{"s":2,"t":""},5],"ok":[1,"2",-1,"x",1],"bad":"no"}}
            """);
        Assert.Equal("4~1999~A", Param("tv", 1));
        Assert.Equal([1, 2], Confirmed("tv", 1).Order());
        Assert.Empty(Rejected("tv", 1));
        // Unparseable JSON reads as an empty store, and Confirm then writes a fresh one.
        Storage.Set("match_pins", "{broken");
        Assert.Null(Param("tv", 1));
        Confirm("tv", 1, 4);
        Assert.Equal([4], Confirmed("tv", 1));
    }

    [Fact]
    public void StoreKeepsTheNewest400Titles()
    {
        // 400 titles with "at" from 1 to 400. Confirming movie 1 refreshes it, and the new series
        // makes 401 entries. The oldest, movie 2, is dropped, while movie 3 stays.
        Storage.Set("match_pins", "{" + string.Join(",", Enumerable.Range(1, 400).Select(i => $"\"movie:{i}\":{{\"ok\":[1],\"at\":{i}}}")) + "}");
        Confirm("movie", 1, 2);
        Confirm("tv", NewId(), 1);
        Assert.Equal([1, 2], Confirmed("movie", 1).Order());
        Assert.Empty(Confirmed("movie", 2));
        Assert.Equal([1], Confirmed("movie", 3));
        // Removes the store so later tests start with no pins.
        Storage.Set("match_pins", null);
    }
}

[Collection("state")]
public class SettingsLockTests
{
    /// <summary>
    /// Three digits are too short and nine too long. Letters and non-ASCII digits are refused.
    /// </summary>
    [Theory]
    [InlineData("1234", true)]
    [InlineData("123", false)]
    [InlineData("123456789", false)]
    [InlineData("12a4", false)]
    [InlineData("١٢٣٤", false)]
    [InlineData(null, false)]
    public void PinIsFourToEightAsciiDigits(string? pin, bool want) => Assert.Equal(want, IsValid(pin));

    [Fact]
    public async Task PinChecksLocksOutAndClears()
    {
        // The stored record is a "pbkdf2$" hash, never the PIN itself.
        await Set("1234");
        Assert.True(IsSet);
        Assert.StartsWith("pbkdf2$", Storage.Get("settings_pin"));
        Assert.False(await Verify("4321"));
        Assert.Equal(1, Fails);
        Assert.True(await Verify("1234"));
        Assert.Equal(0, Fails);
        // MaxFails wrong tries start a pause of over 50 s. During the pause even the right PIN
        // fails, and the fail counter restarts at 0.
        for (var i = 0; i < MaxFails; i++) Assert.False(await Verify("0000"));
        Assert.True(PauseLeft > TimeSpan.FromSeconds(50));
        Assert.False(await Verify("1234"));
        Assert.Equal(0, Fails);
        // Clear removes both the PIN and the pause. With no PIN set, Verify returns false.
        Clear();
        Assert.False(IsSet);
        Assert.Equal(TimeSpan.Zero, PauseLeft);
        Assert.False(await Verify("1234"));
    }

    /// <summary>
    /// Malformed or unknown records, and a plain PIN stored as is, must never verify.
    /// </summary>
    [Theory]
    [InlineData("pbkdf2$99999999$AAAA$AAAA")]
    [InlineData("pbkdf2$1$%%%$AAAA")]
    [InlineData("md5$1$AAAA$AAAA")]
    [InlineData("1234")]
    public async Task CorruptRecordNeverMatches(string stored)
    {
        Storage.SetSecret("settings_pin", stored);
        Assert.False(await Verify("1234"));
        Clear();
    }
}

[Collection("state")]
public class FamilyTests
{
    /// <summary>
    /// Genre 16 counts as kid-safe for movies but not series. One unsafe genre outweighs a safe
    /// one. No genres gives null, meaning unknown.
    /// </summary>
    [Theory]
    [InlineData("movie", new[] { 16 }, true)]
    [InlineData("tv", new[] { 16 }, false)]
    [InlineData("tv", new[] { 10762 }, true)]
    [InlineData("movie", new[] { 10751, 27 }, false)]
    [InlineData("movie", new[] { 18 }, false)]
    [InlineData("movie", new int[0], null)]
    public void KidSafeReadsGenres(string type, int[] genres, bool? want) =>
        Assert.Equal(want, KidSafe(new CatalogItem { Type = type, GenreIds = [.. genres] }));

    /// <summary>
    /// Input is trimmed and case-insensitive: R maps to 17 and "16+" to 16. Unrated and empty give
    /// null.
    /// </summary>
    [Theory]
    [InlineData(" pg-13 ", 13)]
    [InlineData("R", 17)]
    [InlineData("16+", 16)]
    [InlineData("NR", null)]
    [InlineData("", null)]
    public void CertAgeMapsRatings(string cert, int? age) => Assert.Equal(age, CertAge(cert));

    [Fact]
    public void KidsModeFiltersAndBlocks()
    {
        // A fresh profile id keeps stored toggles from earlier runs out of this test.
        var pid = "fam-" + Guid.NewGuid().ToString("N");
        CatalogItem cartoon = new() { GenreIds = [16] }, horror = new() { GenreIds = [27] }, unknown = new();
        Load(pid, false);
        Assert.False(KidsOnly);
        Assert.Equal(3, Filter([cartoon, horror, unknown]).Count);
        Assert.False(AgeBlocked("18+") || BlockedCard(unknown));

        // Items with unknown genres pass Filter but are still blocked as cards. "16+" is blocked,
        // while "12+" and unrated pass.
        SetToggle(pid, true);
        Assert.True(KidsOnly && Toggle(pid));
        Assert.Equal([cartoon, unknown], Filter([cartoon, horror, unknown]));
        Assert.True(BlockedCard(unknown));
        Assert.False(BlockedCard(cartoon));
        Assert.Equal((true, false, false), (AgeBlocked("16+"), AgeBlocked("12+"), AgeBlocked("NR")));

        SetToggle(pid, false);
        Assert.False(KidsOnly);
        // A kids profile stays kids-only even with its toggle off.
        Load(pid, kidsProfile: true);
        SetToggle(pid, false);
        Assert.True(KidsOnly);
        // RestoreLast reapplies the most recently loaded profile, so the result follows the last
        // Load.
        RestoreLast();
        Assert.True(KidsOnly);
        Load(pid, false);
        RestoreLast();
        Assert.False(KidsOnly);
    }

    /// <summary>
    /// Either the genre or the group can mark a channel as for kids.
    /// </summary>
    [Theory]
    [InlineData("Детские", "", true)]
    [InlineData("", "Cartoon Network", true)]
    [InlineData("Новости", "Россия", false)]
    public void KidsChannelByGenreOrGroup(string genre, string group, bool want) =>
        Assert.Equal(want, IsKidsChannel(new TvChannel { Genre = genre, Group = group }));
}

[Collection("state")]
public class CachesTests
{
    [Fact]
    public void QualityBadgesReadFreshEntriesFromDisk()
    {
        // Timestamps are Unix milliseconds, and a day is 86 400 000 of them.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), day = 86_400_000;
        Directory.CreateDirectory(Diag.Dir);
        // With $$$, only triple braces interpolate, so the JSON's own braces stay literal.
        File.WriteAllText(Path.Combine(Diag.Dir, "quality_cache.json"), $$$"""
            {"movie:1":{"badge":"4K","ts":{{{now}}}},"movie:2":{"badge":"CAM","ts":{{{now - 6 * day}}}},
             "movie:3":{"badge":"4K","ts":{{{now - 8 * day}}}},"movie:4":{"badge":"","ts":{{{now}}}},
             "movie:5":{"badge":"4K","ts":{{{now + 120_000}}}},"movie:6":{"badge":4,"ts":{{{now}}}},"movie:7":{"badge":"SD","ts":{{{now}}}}}
            """);
        Assert.Equal("4K", Peek("movie:1"));
        Assert.True(IsCam("movie:2"));
        Assert.False(IsCam("movie:7"));
        // Stale entries are rejected: 8 days old, an empty badge, a timestamp 2 minutes ahead, a
        // non-string badge and a missing key all give null. 6 days old is still fresh.
        Assert.All(new[] { "movie:3", "movie:4", "movie:5", "movie:6", "movie:9" }, k => Assert.Null(Peek(k)));
        // An item with no type keys as "movie:5". Id 0 and the person type have no key.
        Assert.Equal(["movie:5", null, null], new[] { new CatalogItem { Id = 5 }, new() { Id = 0 }, new() { Id = 5, Type = "person" } }.Select(Key));
    }

    [Fact]
    public void QualityBadgesEnabledNotifiesOnChangeOnly()
    {
        var calls = 0;
        // A null key set adds 1 and any other set adds 100. The expected 2 therefore means exactly
        // two whole-cache notifications.
        Action<IReadOnlySet<string>?> on = keys => calls += keys == null ? 1 : 100;
        Enabled = false;
        QualityBadges.Changed += on;
        // Setting true twice is one change, so true, true, false fires twice.
        Enabled = true; Enabled = true; Enabled = false;
        QualityBadges.Changed -= on;
        Assert.Equal(2, calls);
    }

    [Fact]
    public void IptvFavsToggleAndHomeAirChannels()
    {
        var changed = 0;
        Action on = () => changed++;
        IptvFavs.Changed += on;
        TvChannel a = new() { Id = "fav-a", Name = "Новости" }, b = new() { Id = "fav-b", Name = "Мульт", Genre = "Детские" };
        // Toggle returns true when it adds and false when it removes.
        Assert.True(IptvFavs.Toggle(a));
        Assert.True(IptvFavs.Toggle(b));
        // Favourites are listed newest first.
        Assert.Equal(["fav-b", "fav-a"], IptvFavs.All().Select(c => c.Id));
        Assert.Contains("fav-a", Storage.Get("iptv_favs"));
        // With kids set, only the kids channel airs on Home.
        Assert.Equal(["fav-b"], HomeAir.Channels(kids: true).Select(c => c.Id));
        var extra = Enumerable.Range(0, 8).Select(i => new TvChannel { Id = "fav-x" + i }).ToList();
        extra.ForEach(c => IptvFavs.Toggle(c));
        // After eight more favourites, Home shows exactly those eight, newest first, and the two
        // older ones drop off.
        Assert.Equal(extra.Select(c => c.Id).Reverse(), HomeAir.Channels(kids: false).Select(c => c.Id));
        Assert.False(IptvFavs.Toggle(a));
        Assert.False(IptvFavs.IsFav("fav-a"));
        Assert.True(IptvFavs.IsFav("fav-b"));
        foreach (var c in IptvFavs.All()) IptvFavs.Toggle(c);
        IptvFavs.Changed -= on;
        Assert.Empty(IptvFavs.All());
        // Changed fired 2 + 8 times for the adds, once for removing a, then 9 times while clearing
        // the rest: 20 in all.
        Assert.Equal(20, changed);
        // An emptied list is stored as an empty string.
        Assert.Equal("", Storage.Get("iptv_favs"));
    }
}
