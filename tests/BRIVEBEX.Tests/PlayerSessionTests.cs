/*
 * Starts PlayerSession on a clip that ffmpeg generates once, then checks what it reports:
 * positions, tracks, toasts, next-episode offers, the chosen voice and history writes. Play
 * subscribes to the session's events, starts at 0 and polls until Ended or NextOffer arrives.
 * Everything the test needs is copied into a Run before the session is disposed. Some tests sign
 * in through Backend and take titles and streams from Tmdb and Capi, so they need that backend as
 * well as ffmpeg and libmpv.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Brivebex.Core;
using Brivebex.UI.Player;

namespace Brivebex.Tests;

/// Сеанс плеера на настоящей libmpv: двухсекундный ролик (ffmpeg: видео, звук и субтитры) без окна;
/// сигналы mpv сеанс переносит в UI-поток, поэтому тесты идут на нём (AvaloniaFact).
[Collection("state")]
public class PlayerSessionTests
{

    /// <summary>
    /// Lazy, so ffmpeg runs only on first use and every test shares the clip. s.srt is written
    /// first because ffmpeg reads it relative to WorkingDirectory. -t 2 limits the clip to two
    /// seconds.
    /// </summary>
    static readonly Lazy<string> Clip = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("brivebex-clip").FullName;
        File.WriteAllText(Path.Combine(dir, "s.srt"), "1\n00:00:00,000 --> 00:00:02,000\nПривет\n");
        var clip = Path.Combine(dir, "clip.mkv");
        var ff = Process.Start(new ProcessStartInfo("ffmpeg",
            "-v error -y -f lavfi -i testsrc2=size=320x180:rate=25 -f lavfi -i sine -i s.srt -t 2 -g 5 -c:v mpeg4 -c:a mp2 -c:s srt clip.mkv")
            { WorkingDirectory = dir, RedirectStandardError = true })!;
        // Stderr is read to the end before WaitForExit, so a full redirected pipe cannot block
        // ffmpeg.
        var err = ff.StandardError.ReadToEnd();
        ff.WaitForExit();
        // Fails with ffmpeg's error text if it exited non-zero or wrote no file.
        Assert.True(ff.ExitCode == 0 && File.Exists(clip), "ffmpeg: " + err);
        return clip;
    });

    /// Что сеанс сообщил, пока играл: позиции, дорожки, тосты, предложение следующей серии.
    sealed record Run(List<double> Positions, List<string> Tracks, List<string> Toasts, string? Offer, bool Ended,
        string? Voice, string Next, string? Error);

    /// Играет запрос до конца файла (Ended или NextOffer), не дольше 20 с.
    static async Task<Run> Play(PlayRequest req)
    {
        // Fails at once, with a clear message, when libmpv cannot be loaded.
        Assert.True(Brivebex.Player.Mpv.IsAvailable, "libmpv не найдена");
        var s = new PlayerSession(req);
        var pos = new List<double>();
        var toasts = new List<string>();
        string? offer = null;
        bool ended = false;
        // A position is added only when positive and different from the last one, so repeated
        // Changed events do not inflate the count checked later.
        s.Changed += () => { if (s.Position > 0 && (pos.Count == 0 || pos[^1] != s.Position)) pos.Add(s.Position); };
        s.Toast += toasts.Add;
        s.NextOffer += k => offer = k;
        s.Ended += () => ended = true;
        await s.Start(0);
        var tracks = new List<string>();
        // Polls every 50 ms for up to 20 s. The track list is replaced whenever the session
        // reports more tracks than were seen.
        for (var t = Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 20 && !ended && offer == null;)
        {
            await Task.Delay(50);
            if (s.Tracks.Count > tracks.Count) tracks = s.Tracks.Select(x => x.Type).ToList();
        }
        // Snapshot taken before Dispose, while the session's properties are still live.
        var run = new Run(pos, tracks, toasts, offer, ended, s.CurrentVoice?.Name, s.NextLabel, s.Error);
        s.Dispose();
        return run;
    }

    [AvaloniaFact]
    public async Task AFilmPlaysToItsEndAndIsWrittenToHistoryAsSeen()
    {
        // A paid sign-in is needed so the history read through Capi works.
        await Backend.SignIn(paid: true);
        var r = await Play(new PlayRequest { Url = Clip.Value, Title = "Тихая гавань", Type = "movie", TmdbId = 101 });
        Assert.True(r.Ended, "конец файла не пришёл");
        Assert.Null(r.Error);
        Assert.Contains("video", r.Tracks);
        Assert.Contains("audio", r.Tracks);
        Assert.Contains("sub", r.Tracks);
        // Позиция шла вперёд и дошла почти до конца двухсекундного ролика.
        Assert.True(r.Positions.Count >= 3, string.Join(" ", r.Positions));
        Assert.True(r.Positions[^1] > 1.5, string.Join(" ", r.Positions));
        // Seen means a history entry for id 101 with progress exactly 1. The write lands
        // asynchronously, so the loop polls up to 100 × 20 ms ≈ 2 s.
        async Task<bool> Seen() => (await Capi.Instance.GetHistoryItems()).Any(h => h.TmdbId == 101 && h.Progress == 1);
        for (var i = 0; i < 100 && !await Seen(); i++) await Task.Delay(20);
        Assert.True(await Seen(), "история не записана");
    }

    [AvaloniaFact]
    public async Task SwitchingVoiceTakesThePinnedServersCopyFirst()
    {
        // Pins server 7 for voice B on movie 9001 before the session exists.
        SourcePins.Set(SourcePins.Title("movie", 9001), "B", 7);
        // B has its own 1080p link, copy 1 on server 5 and copy 2 on the pinned server 7. Only
        // copy 2 points at the playable clip.
        var b = new VoiceOption
        {
            Id = "B", Name = "B", ByQuality = { ["1080p"] = "own" },
            Variants = { new() { N = 1, Server = 5, ByQuality = { ["1080p"] = "first" } }, new() { N = 2, Server = 7, ByQuality = { ["1080"] = Clip.Value } } },
        };
        var s = new PlayerSession(new PlayRequest
        {
            Url = Clip.Value, Type = "movie", TmdbId = 9001, VoiceId = "A", Quality = "1080p",
            Streams = new AggregatedStreams { Voices = { Voice("A", Clip.Value), b } },
        });
        await s.Start(0);
        // Switching to B must take the pinned copy, though copy 1 comes first and B has a link of
        // its own.
        s.SwitchVoice(b);
        Assert.Equal(Clip.Value, s.Request.Url);
        s.Dispose();
    }

    static VoiceOption Voice(string id, string url) => new() { Id = id, Name = id, ByQuality = { ["1080p"] = url } };

    [AvaloniaFact]
    public async Task ADeadLinkFallsDownTheLadderToTheNextVoice()
    {
        // A path in the temp folder that is not created, so loading it fails.
        var dead = Path.Combine(Path.GetTempPath(), "brivebex-no-such-clip.mkv");
        var r = await Play(new PlayRequest
        {
            Url = dead, Title = "ladder", Type = "movie", VoiceId = "A", Quality = "1080p",
            Streams = new AggregatedStreams { Voices = { Voice("A", dead), Voice("B", Clip.Value) } },
        });
        // The session falls to the next voice at the same quality, says so in a toast and plays B
        // to the end.
        Assert.Contains("Источник не отвечает — пробую B · 1080p", r.Toasts);
        Assert.Equal("B", r.Voice);
        Assert.True(r.Ended, "запасная озвучка не доиграла");
        Assert.Null(r.Error);
    }

    [AvaloniaFact]
    public async Task AnEpisodeThatEndsOffersTheNextOne()
    {
        // Season 1 has two episodes, so at the end of episode 1 the session offers "end" with
        // S1:E2 as the next label and does not raise Ended.
        var details = new MediaDetails { Seasons = { new Season { Number = 1, EpisodeCount = 2 } } };
        var r = await Play(new PlayRequest { Url = Clip.Value, Title = "show", Type = "tv", Season = 1, Episode = 1, Details = details });
        Assert.Equal("end", r.Offer);
        Assert.Equal("S1:E2", r.Next);
        Assert.False(r.Ended);
    }

    [AvaloniaFact]
    public async Task AStandInEpisodeOffersTheNextOneAtItsCredits()
    {
        await Backend.SignIn(paid: true);
        var d = await Tmdb.Full("tv", 201);
        var s = await Capi.Instance.GetStreams(d, 1, 1, force: false);
        // Starts 12 s in, on the first copy link of the first voice and quality that Capi returns
        // for tv 201 S1E1. The expected offer kind is "credits".
        var r = await Play(new PlayRequest { Url = VoiceCopies.First(s.Voices[0], s.Qualities[0])!, Title = d.Title, Type = "tv",
            TmdbId = 201, Season = 1, Episode = 1, StartSeconds = 12, Details = d, Streams = s, VoiceId = s.Voices[0].Id });
        Assert.Equal("credits", r.Offer);
    }

    [AvaloniaFact]
    public async Task AVoiceChosenWhileTheLinkIsRefreshedStays()
    {
        await Backend.SignIn(paid: true);
        var d = await Tmdb.Full("tv", 201);
        var v0 = (await Capi.Instance.GetStreams(d, 1, 1, force: false)).Voices[0];
        // 70 s по заголовку, а данных на ~5 с: поток обрывается посреди серии, ссылку перевыпускают.
        var cut = Path.Combine(Path.GetDirectoryName(Clip.Value)!, "cut.mkv");
        // 70 / 14 = 5, so keeping the first fourteenth of the bytes leaves about the 5 s of data
        // the comment above describes.
        Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc2=size=320x180:rate=25 -t 70 -g 25 -c:v mpeg4 {cut}")!.WaitForExit();
        var bytes = File.ReadAllBytes(cut);
        File.WriteAllBytes(cut, bytes[..(bytes.Length / 14)]);
        var b = Voice("B", Clip.Value);
        var s = new PlayerSession(new PlayRequest
        {
            Url = cut, Title = d.Title, Type = "tv", TmdbId = 201, Season = 1, Episode = 1, Details = d, VoiceId = v0.Id, Quality = "1080p",
            Streams = new AggregatedStreams { Voices = { new() { Id = v0.Id, Name = v0.Name, ByQuality = { ["1080p"] = cut } }, b } },
        });
        bool asked = false;
        // Зритель выбирает озвучку B, пока ответ с новыми ссылками ещё в пути.
        s.Toast += t => { if (t.StartsWith("Ссылка устарела")) { asked = true; Avalonia.Threading.Dispatcher.UIThread.Post(() => s.SwitchVoice(b)); } };
        await s.Start(0);
        // First waits up to 20 s for B to become current.
        for (var t = Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 20 && s.CurrentVoice != b;) await Task.Delay(50);
        Assert.True(asked, "перевыпуск не начался");
        // Then watches for 2 s that B stays current, leaving early if it reverts, so the asserts
        // catch a late overwrite.
        for (var t = Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 2 && s.CurrentVoice == b;) await Task.Delay(50);
        Assert.Equal("B", s.CurrentVoice?.Name);
        Assert.Equal(Clip.Value, s.Request.Url);
        s.Dispose();
    }

    [AvaloniaFact]
    public async Task ASubtitleKeepsItsOwnLabelBesideTheProbedAudio()
    {
        await Backend.SignIn(paid: true);
        // A stub media URL whose query carries the audio language and a voice name encoded with
        // Http.Enc.
        var url = Hosts.Current + "/stub/media/movie105/srv1-v0-1080p.mp4?a=en&v=" + Http.Enc("Оригинал");
        var voice = Voice("v0", url);
        voice.Subtitles["ru"] = Hosts.Current + "/stub/subs/ru.vtt";
        var s = new PlayerSession(new PlayRequest { Url = url, Title = "t", Type = "movie", VoiceId = "v0", Quality = "1080p", Streams = new() { Voices = { voice } } });
        await s.Start(0);
        // Label of the first track of a type, as TrackLabel formats it, or "" when there is none.
        string Label(string type) => s.Tracks.Where(t => t.Type == type).Select(s.TrackLabel).FirstOrDefault() ?? "";
        // Waits until the audio label starts with the voice name and a subtitle label has
        // appeared.
        for (var t = Stopwatch.StartNew(); t.Elapsed.TotalSeconds < 20 && !(Label("audio").StartsWith("Оригинал") && Label("sub") != "");)
            await Task.Delay(50);
        Assert.StartsWith("Оригинал · English", Label("audio"));   // the probe's name for audio track 1
        Assert.StartsWith("Русский", Label("sub"));               // subtitle track 1 keeps its own
        s.Dispose();
    }
}
