/*
 * Checks the playback helpers that run without a player. BufferGuard turns throughput samples,
 * rebuffers and seeks into Wait, Ok or Deficit verdicts against a clock passed in milliseconds.
 * VoiceCopies orders a voice's server copies and picks links by quality; LinkCap reports when a
 * height cap lowered the choice; SourcePins remembers a server per title and voice.
 * SourcePinsTests run in the "state" collection because pins are shared state.
 */
using Brivebex.Core;

namespace Brivebex.Tests;

public class BufferGuardTests
{
    // 7.5 с медиа за 5 с — ×1.5; 3.5 с за 5 с — ×0.7.
    static BufferGuard Guard(long mediaMs)
    {
        // Starts at time 0 and feeds one 5000 ms window of 625 000 bytes, which is 5 Mbit/s, i.e.
        // the 1000 kbps checked below. The media speed is mediaMs / 5000, so 7500 gives ×1.5.
        var g = new BufferGuard();
        g.Reset(0);
        g.OnSample(625_000, 5000, mediaMs);
        return g;
    }

    [Fact]
    public void FastLinkIsHealthyAfterTheStartGrace()
    {
        var g = Guard(7500);
        // At 5 s the start grace still gives Wait; by 30 s the fast link is Ok.
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(5_000, true, 3_000));
        Assert.Equal(BufferGuard.Verdict.Ok, g.Tick(30_000, true, 3_000));
        Assert.Equal(1000, g.ThroughputKbps);
    }

    [Fact]
    public void SlowLinkWithShortBufferBecomesDeficitOnlyAfterItHolds()
    {
        var g = Guard(3500);
        // At ×0.7 with a 10 s buffer, the verdict is still Wait at 30 s and becomes Deficit by 41
        // s.
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(30_000, true, 10_000));
        Assert.Equal(BufferGuard.Verdict.Deficit, g.Tick(41_000, true, 10_000));
        // Запас на 100 с при ×0.7 — ещё не беда.
        Assert.Equal(BufferGuard.Verdict.Ok, g.Tick(42_000, true, 100_000));
        // Не смотрят (пауза) — не судим.
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(60_000, false, 1_000));
    }

    [Fact]
    public void RepeatedRebuffersAreADeficitUntilAFastWindowRecovers()
    {
        var g = new BufferGuard();
        g.Reset(0);
        // A single rebuffer at 25 s leaves the verdict Ok.
        g.OnRebuffer(25_000);
        Assert.Equal(BufferGuard.Verdict.Ok, g.Tick(26_000, true, 0));
        // A second rebuffer gives Wait, then Deficit 10 s later.
        g.OnRebuffer(30_000);
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(31_000, true, 0));
        Assert.Equal(BufferGuard.Verdict.Deficit, g.Tick(41_000, true, 0));
        // A fast window of 9000 ms of media in 5000 ms (×1.8) brings the verdict back to Ok at
        // once.
        g.OnSample(1_000_000, 5000, 9000);
        Assert.Equal(BufferGuard.Verdict.Ok, g.Tick(42_000, true, 5_000));
    }

    [Fact]
    public void SlowThenFastRecovers()
    {
        var g = Guard(3500);
        g.Tick(30_000, true, 5_000);
        Assert.Equal(BufferGuard.Verdict.Deficit, g.Tick(40_000, true, 5_000));
        // 15 000 ms of media in 5000 ms is ×3, which lifts SpeedFactor above 1.
        g.OnSample(625_000, 5000, 15_000);
        Assert.True(g.SpeedFactor > 1);
        Assert.Equal(BufferGuard.Verdict.Ok, g.Tick(41_000, true, 5_000));
    }

    [Fact]
    public void SeekRestartsTheGrace()
    {
        var g = Guard(3500);
        // After a seek the slow link is judged again from scratch: Wait up to 51 s, Deficit only
        // at 61 s.
        g.OnSeek();
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(30_000, true, 1_000));
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(45_000, true, 1_000));
        Assert.Equal(BufferGuard.Verdict.Wait, g.Tick(51_000, true, 1_000));
        Assert.Equal(BufferGuard.Verdict.Deficit, g.Tick(61_000, true, 1_000));
    }
}

public class VoiceCopiesTests
{
    /// <summary>
    /// The variants are listed out of number order, and copy 2 labels its quality "1080" without
    /// the p.
    /// </summary>
    static VoiceOption Voice() => new()
    {
        Id = "v1", Name = "Дубляж",
        ByQuality = { ["1080p"] = "a1080", ["720p"] = "a720" },
        Variants =
        {
            new VoiceCopy { N = 2, Server = 7, ByQuality = { ["1080"] = "b1080" } },
            new VoiceCopy { N = 1, Server = 5, ByQuality = { ["1080p"] = "a1080", ["720p"] = "a720" } },
            new VoiceCopy { N = 3, Server = 9, ByQuality = { ["720p"] = "c720" } },
        },
    };

    [Fact]
    public void CopiesGoInNumberOrderAndMatchLabelsByHeight()
    {
        var v = Voice();
        // URLs follow copy number N. "1080p" matches copy 2's "1080" by height. The voice's own
        // links equal copy 1's and appear only once.
        Assert.Equal(new[] { "a1080", "b1080" }, VoiceCopies.Urls(v, "1080p"));
        Assert.Equal(new[] { "a720", "c720" }, VoiceCopies.Urls(v, "720p"));
        // CopyOf finds the copy that owns a URL, or null for an unknown one.
        Assert.Equal(2, VoiceCopies.CopyOf(v, "b1080")?.N);
        Assert.Null(VoiceCopies.CopyOf(v, "zzz"));
    }

    [Fact]
    public void VoiceWithoutCopiesOffersItsOwnLink()
    {
        // A voice with no copies falls back to its own ByQuality links, and a missing quality
        // gives an empty list.
        var v = new VoiceOption { Server = 3, ByQuality = { ["480p"] = "x" } };
        Assert.Equal(new[] { "x" }, VoiceCopies.Urls(v, "480p"));
        Assert.Empty(VoiceCopies.Urls(v, "1080p"));
    }

    [Fact]
    public void MetaNamesServerAndTheQualityThePickGives()
    {
        var v = Voice();
        // Copy 1 (server 5) has 1080p. Copy 3 (server 9) has only 720p, and its meta says so.
        Assert.Equal("Сервер 5 · 1080p", VoiceCopies.Meta(v.Variants[1], "1080p"));
        Assert.Equal("Сервер 9 · 720p, нет 1080p", VoiceCopies.Meta(v.Variants[2], "1080p"));
    }
}

public class LinkCapTests
{
    [Fact]
    public void NoteOnlyWhenTheCapLoweredTheChoice()
    {
        var s = new AggregatedStreams { CapHeight = 1080 };
        Assert.Equal(1080, LinkCap.Height(s));
        // A note mentioning 1080p appears only when 2160p was asked for and 1080p chosen. An equal
        // pick or an uncapped stream gives "", and null streams give height 0.
        Assert.Contains("1080p", LinkCap.Note(s, "2160p", "1080p"));
        Assert.Equal("", LinkCap.Note(s, "1080p", "1080p"));
        Assert.Equal("", LinkCap.Note(new AggregatedStreams(), "2160p", "1080p"));
        Assert.Equal(0, LinkCap.Height(null));
    }
}

[Collection("state")]
public class SourcePinsTests
{
    [Fact]
    public void PinIsKeptPerTitleAndVoiceAndZeroClearsIt()
    {
        // Pins are keyed by title (type plus id) and voice. The same id under movie, another voice
        // or a null voice reads 0, and setting 0 clears the pin.
        var t = SourcePins.Title("tv", 1399);
        SourcePins.Set(t, "dub", 7);
        Assert.Equal(7, SourcePins.Get(t, "dub"));
        Assert.Equal(0, SourcePins.Get(t, "mvo"));
        Assert.Equal(0, SourcePins.Get(SourcePins.Title("movie", 1399), "dub"));
        Assert.Equal(0, SourcePins.Get(t, null));
        SourcePins.Set(t, "dub", 0);
        Assert.Equal(0, SourcePins.Get(t, "dub"));
    }
}
