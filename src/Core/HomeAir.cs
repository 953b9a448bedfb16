namespace Brivebex.Core;

// The "on air now" rail for the start screen: a handful of favourite channels and their now/next.
// Pure data — the page owns tiles, timers and poster lookups.
public static class HomeAir
{
    public const int MaxChannels = 8;

    /// <param name="kids">Kids mode hides non-kids channels.</param>
    public static List<TvChannel> Channels(bool kids)
    {
        var chs = IptvFavs.All();
        // Fixtures stand in only when there are no real favourites.
        if (chs.Count == 0 && DevFixtures.On) chs = DevFixtures.AirChannels();
        if (kids) chs = chs.Where(Family.IsKidsChannel).ToList();
        // Dedup keeps the first, newest, entry per id, after the kids filter and before the cap of
        // eight.
        return chs.GroupBy(c => c.Id).Select(g => g.First()).Take(MaxChannels).ToList();
    }

    public static Task<Dictionary<string, (EpgProgram? Now, EpgProgram? Next)>> Epg(List<TvChannel> chs)
        => DevFixtures.On && chs.All(c => c.Id.StartsWith("dev-"))
            ? Task.FromResult(DevFixtures.AirEpg(chs))
            : Iptv.EpgNowNext(chs);

    public sealed record Item(TvChannel Ch, EpgProgram? Now);

    /// <summary>Now-playing per channel. A programme that already ended is no programme at all — the
    /// "next" slot becomes the "now" slot if it has started (a tile is never a *preview* of something
    /// that hasn't begun), and otherwise no programme is given instead of a stale 23:04–23:19.</summary>
    public static List<Item> Items(List<TvChannel> chs, Dictionary<string, (EpgProgram? Now, EpgProgram? Next)> epg, DateTime nowUtc)
        => chs.Select(ch =>
        {
            // A missing key leaves both slots null, so the tile shows no programme.
            epg.TryGetValue(ch.EpgKey, out var p);
            var now = Timed(p.Now) ? p.Now : null;
            var next = Timed(p.Next) ? p.Next : null;
            // With now 23:04–23:19, next 23:19–23:50 and the clock at 23:25, next becomes now. If
            // next started at 23:30, the result is null.
            if (now != null && nowUtc >= now.Stop) now = next is { } n && nowUtc >= n.Start && nowUtc < n.Stop ? n : null;
            return new Item(ch, now);
        }).ToList();

    private static bool Timed(EpgProgram? p) => p != null && p.Title != "" && p.Start != DateTime.MinValue && p.Stop > p.Start;

    public static string Span(EpgProgram? p) => p == null ? "" : $"{p.Start.ToLocalTime():HH:mm}–{p.Stop.ToLocalTime():HH:mm}";

    public static double Progress(EpgProgram? p, DateTime nowUtc)
        => p == null ? 0 : Math.Clamp((nowUtc - p.Start).TotalSeconds / Math.Max(1, (p.Stop - p.Start).TotalSeconds), 0, 1);

    public static string Left(EpgProgram? p, DateTime nowUtc)
    {
        if (p == null) return "";
        // Rounds up, so 90 seconds left shows 2 min. 120 gives "осталось 2 часа" and 125 gives
        // "осталось 2 ч 5 мин".
        var mins = (int)Math.Ceiling((p.Stop - nowUtc).TotalMinutes);
        if (mins <= 0) return "заканчивается";
        if (mins < 60) return $"осталось {mins} мин";
        var h = mins / 60; var m = mins % 60;
        return m <= 0 ? $"осталось {h} {RuText.Plural(h, "час", "часа", "часов")}" : $"осталось {h} ч {m} мин";
    }
}
