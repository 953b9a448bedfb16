/*
 * Defines data shapes for catalog cards and detail pages, stream aggregation, live TV and EPG,
 * YouTube, playback requests, watch history, profiles and import results. Most are mutable classes
 * whose strings and lists default to non-null empty values, so consumers can read them without
 * null checks. The little logic here is in computed properties: display labels, the quality-label
 * ranking used to compare stream heights, EPG time tests against the current UTC clock, and
 * PlayRequest flags. Those flags derive the playback mode from which optional fields are set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brivebex.Core;

/// <summary>
/// Base class for MediaDetails, so a detail object can be used wherever a list card is expected.
/// </summary>
public class CatalogItem
{
    public int Id { get; set; }
    public string Type { get; set; } = "movie"; // movie or tv
    public string Title { get; set; } = "";
    public string? OriginalTitle { get; set; }
    public string? Year { get; set; }
    public string? ReleaseDate { get; set; }
    public string? Poster { get; set; }
    public string? Backdrop { get; set; }
    public double Rating { get; set; }
    public string? Overview { get; set; }
    public List<int> GenreIds { get; set; } = [];
    public bool Adult { get; set; }
    public double Progress { get; set; } // 0..1 resume fraction
    public string? Badge { get; set; } // release marker ("CAM", "TS"); null for regular titles

    /// <summary>
    /// Compares against the exact lowercase "tv"; any other value, including "TV", is treated as
    /// not TV.
    /// </summary>
    public bool IsTv => Type == "tv";
    /// <summary>
    /// Zero or negative ratings give "". Other values are formatted to one decimal with the current
    /// culture, so 7.46 gives "7.5", or "7,5" under a comma-decimal culture.
    /// </summary>
    public string RatingText => Rating > 0 ? Rating.ToString("0.0") : "";
    /// <summary>
    /// Joins the non-empty values of Year and RatingText, giving "2019 · 7.5", just "2019" when
    /// unrated, or "" when both are missing.
    /// </summary>
    public string Subtitle => string.Join(" · ", new[] { Year, RatingText }.Where(s => !string.IsNullOrEmpty(s)));
}

public sealed class Franchise
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<CatalogItem> Parts { get; set; } = [];
}

public sealed class Episode
{
    public int Number { get; set; }
    public string Title { get; set; } = "";
    public string? Overview { get; set; }
    public string? Still { get; set; }
    public string? Runtime { get; set; }
    /// <summary>
    /// RuntimeMin and the Runtime text are set separately; nothing here keeps them consistent.
    /// </summary>
    public int RuntimeMin { get; set; }
    public string? AirDate { get; set; }
    public double Progress { get; set; } // 0..1
    public bool Watched { get; set; }
    /// <summary>
    /// For example, Number 3 and Title "Pilot" give "3. Pilot".
    /// </summary>
    public string Label => $"{Number}. {Title}";
}

public sealed class YtVideo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Channel { get; set; } = "";
    public string ChannelId { get; set; } = "";
    public string Duration { get; set; } = "";
    public string? Img { get; set; }
}

public sealed class Genre
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

/// Студия фильма или телеканал/платформа сериала (Network).
public sealed record Studio(int Id, string Name, bool Network);

/// <summary>
/// EpisodeCount is stored independently of Episodes, so an empty Episodes list does not mean zero
/// episodes.
/// </summary>
public sealed class Season
{
    public int Number { get; set; }
    public string Name { get; set; } = "";
    public int EpisodeCount { get; set; }
    public List<Episode> Episodes { get; set; } = [];
}

public sealed class CastMember
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Role { get; set; }
    public string? Photo { get; set; }
    public string? ProfilePath { get; set; }
    /// Роли через «/» или запятую («Тони Старк / Железный человек», «Режиссёр, Сценарист»).
    public IEnumerable<string> Roles => (Role ?? "").Split(['/', ','], StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>
/// Inherits every CatalogItem field, including IsTv and Subtitle, and adds the fields shown on a
/// detail page.
/// </summary>
public sealed class MediaDetails : CatalogItem
{
    public string? Tagline { get; set; }
    public string? OriginalLanguage { get; set; }
    public string? Imdb { get; set; }
    public int Votes { get; set; }
    public long Budget { get; set; }
    public long Revenue { get; set; }
    public List<Genre> Genres { get; set; } = [];
    public List<string> Countries { get; set; } = [];
    public int RuntimeMin { get; set; }
    public string? Runtime { get; set; }
    public string AgeRating { get; set; } = "";
    public string SeriesStatus { get; set; } = "";
    public List<CastMember> Cast { get; set; } = [];
    public List<CastMember> Crew { get; set; } = [];
    public List<CastMember> Directors { get; set; } = [];
    public List<CastMember> Writers { get; set; } = [];
    public List<Studio> Studios { get; set; } = [];
    public List<CatalogItem> Similar { get; set; } = [];
    public List<Season> Seasons { get; set; } = [];
    public string? TrailerKey { get; set; }
    public string? Logo { get; set; }
    public Franchise? Franchise { get; set; }
}

/// Одна копия озвучки на одном сервере-источнике (N — её номер для подписи «Источник N»).
public sealed class VoiceCopy
{
    public int N { get; set; }
    public int Server { get; set; }
    /// <summary>
    /// Uses the default comparer, so quality keys are case-sensitive: "1080p" and "1080P" would be
    /// separate entries.
    /// </summary>
    public Dictionary<string, string> ByQuality { get; set; } = new();
}

public sealed class VoiceOption
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// Все имена этой озвучки у разных источников (для VoiceMatch).
    public List<string> Names { get; set; } = [];
    public int Server { get; set; }
    public bool ByTitle { get; set; }
    public bool Generic { get; set; }
    public bool Torrent { get; set; }
    public string? Rip { get; set; }
    public bool Atmos { get; set; }
    public bool Hdr { get; set; }
    public bool Dv { get; set; }
    /// <summary>
    /// Case-sensitive keys, as in VoiceCopy.ByQuality; Variants holds further copies, each with its
    /// own Server and N.
    /// </summary>
    public Dictionary<string, string> ByQuality { get; set; } = new();
    public List<VoiceCopy> Variants { get; set; } = [];
    /// Язык → адрес субтитров.
    public Dictionary<string, string> Subtitles { get; set; } = new();

    /// Высота кадра из ярлыка качества: "1080p" → 1080, "4K" → 2160; непонятное — 0.
    public static int QualityRank(string q)
    {
        // A null label becomes "", and lowercasing makes the keyword checks case-insensitive, so
        // "4K", "Uhd" and "4k" all rank 2160.
        var s = (q ?? "").Trim().ToLowerInvariant();
        if (s is "4k" or "uhd") return 2160;
        if (s is "2k" or "qhd") return 1440;
        if (s is "fhd" or "fullhd") return 1080;
        if (s is "hd") return 720;
        if (s is "sd") return 480;
        // Only leading digits count: "1080p" gives 1080 and " 2160p60 " gives 2160 after trimming.
        // "p1080", "Full HD" (the space stops it from matching "fullhd") and "HDR" all give 0.
        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        // A digit run too long for an int fails TryParse and also ranks 0.
        return int.TryParse(digits, out var h) ? h : 0;
    }
}

/// <summary>
/// Year may be null; MatchPins.Pin stores a null Year as "".
/// </summary>
public sealed class MatchCand
{
    public string Title { get; set; } = "";
    public string? Year { get; set; }
    public string? Img { get; set; }
    public string? Details { get; set; }
}

/// Какой тайтл источник (Server) сопоставил карточке по названию.
public sealed class TitleMatch
{
    public int Server { get; set; }
    public MatchCand Chosen { get; set; } = new();
    public List<MatchCand> Candidates { get; set; } = [];
    public bool Ambiguous { get; set; }
    public bool Pinned { get; set; }
}

public sealed class AggregatedStreams
{
    public List<VoiceOption> Voices { get; set; } = [];
    public List<string> Qualities { get; set; } = [];
    public List<TitleMatch> Matches { get; set; } = [];
    public int CapHeight { get; set; } // потолок высоты кадра у ссылок (LinkCap), 0 — нет
}

public sealed class TvChannel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public string Group { get; set; } = "";
    public string Genre { get; set; } = "";
    public string TvgId { get; set; } = "";
    public int CatchupDays { get; set; }
    public string? Quality { get; set; }
    public string? NowTitle { get; set; }
    public DateTime? NowStart { get; set; }
    public DateTime? NowStop { get; set; }
    public string? NextTitle { get; set; }

    /// Ключ телепрограммы: tvg-id, без него — id канала.
    public string EpgKey => TvgId != "" ? TvgId : Id;
    /// <summary>
    /// Gives null when there is no title, and the title alone unless both start and stop are set.
    /// With both, it shows local times such as "20:00–21:30  ·  News". ToLocalTime treats an
    /// Unspecified-kind value as UTC.
    /// </summary>
    public string? NowLine => string.IsNullOrEmpty(NowTitle) ? null
        : NowStart is { } s && NowStop is { } e ? $"{s.ToLocalTime():HH:mm}–{e.ToLocalTime():HH:mm}  ·  {NowTitle}" : NowTitle;
}

public sealed class EpgProgram
{
    public string Title { get; set; } = "";
    public string? Desc { get; set; }
    public DateTime Start { get; set; } // UTC
    public DateTime Stop { get; set; }  // UTC

    /// <summary>
    /// SpecifyKind marks the value as UTC first. Without it, DateTimeOffset would read an
    /// Unspecified value as local time and shift the Unix seconds by the local offset.
    /// </summary>
    public long StartSec => new DateTimeOffset(DateTime.SpecifyKind(Start, DateTimeKind.Utc)).ToUnixTimeSeconds();
    /// <summary>
    /// Clamped to 0 when Stop precedes Start; fractional seconds are truncated.
    /// </summary>
    public long DurationSec => Math.Max(0, (long)(Stop - Start).TotalSeconds);
    /// <summary>
    /// The interval is half-open, start inclusive and stop exclusive, so at exactly Stop the
    /// program is past and not now. Back-to-back programs therefore never both count as now.
    /// </summary>
    public bool IsNow => DateTime.UtcNow >= Start && DateTime.UtcNow < Stop;
    public bool IsPast => Stop <= DateTime.UtcNow;
    public string TimeRange => $"{Start.ToLocalTime():HH:mm}–{Stop.ToLocalTime():HH:mm}";
    /// Запись есть у прошедшей программы в пределах глубины архива канала.
    public bool ArchiveAvailable(TvChannel ch) =>
        ch.CatchupDays > 0 && IsPast && Start >= DateTime.UtcNow.AddDays(-ch.CatchupDays);
}

public sealed record SponsorSegment(string Category, double Start, double End);
public sealed record YtAudioTrack(string Lang, string Name, bool Original);

public sealed class YtResolved
{
    public string Stream { get; set; } = "";
    public string Title { get; set; } = "";
    public double Duration { get; set; }
    public string? AudioLang { get; set; }
    public Dictionary<string, string> Qualities { get; set; } = new();
    public List<SponsorSegment> Sponsor { get; set; } = [];
    public List<YtAudioTrack> AudioTracks { get; set; } = [];
}

public sealed class YtChannel
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Thumb { get; set; }
}

public sealed class YtRow
{
    public string Title { get; set; } = "";
    public List<YtVideo> Videos { get; set; } = [];
}

public sealed class PlayRequest
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    /// <summary>
    /// The documented values are plain strings; nothing here validates them.
    /// </summary>
    public string Type { get; set; } = "movie"; // movie, tv, live, yt, torrent
    public int TmdbId { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    public double StartSeconds { get; set; }
    public string? Poster { get; set; }
    public string? Backdrop { get; set; }
    public MediaDetails? Details { get; set; }
    public AggregatedStreams? Streams { get; set; }
    public string? VoiceId { get; set; }
    public string? Quality { get; set; }
    public string? Notice { get; set; }
    public TvChannel? Channel { get; set; }
    public List<TvChannel>? ChannelList { get; set; }
    public EpgProgram? Archive { get; set; }
    public string? Magnet { get; set; }
    public List<Torrents.TorrentFile>? TorrentFiles { get; set; }
    /// <summary>
    /// Defaults to -1, which is not a valid list index, unlike 0, which would point at the first
    /// file.
    /// </summary>
    public int TorrentFileIndex { get; set; } = -1;
    public string? YtVideoId { get; set; }
    public List<YtAudioTrack> YtAudio { get; set; } = [];
    public string? YtAudioLang { get; set; }
    public List<SponsorSegment> Sponsor { get; set; } = [];

    /// <summary>
    /// A request with both Channel and Archive counts as archive, so IsLive and IsArchive are never
    /// both true; IsTorrent depends only on Magnet.
    /// </summary>
    public bool IsLive => Channel != null && Archive == null;
    public bool IsArchive => Archive != null;
    public bool IsTorrent => Magnet != null;
}

public sealed class HistoryItem
{
    public int TmdbId { get; set; }
    public string Type { get; set; } = "movie";
    public string Title { get; set; } = "";
    public string? Poster { get; set; }
    public double Progress { get; set; }
    public double Position { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    /// Просмотренные серии, ключи "s:e".
    public List<string> Watched { get; set; } = [];
    public string? Voice { get; set; }
    public string? VoiceName { get; set; }
    /// Жанры TMDB тайтла — для детского режима (Family).
    public List<int> GenreIds { get; set; } = [];
}

public sealed class ContinueItem
{
    public int TmdbId { get; set; }
    public string Type { get; set; } = "movie";
    public string Title { get; set; } = "";
    public string? Poster { get; set; }
    public string? Backdrop { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    public double Position { get; set; }
    public bool Resume { get; set; }
    /// <summary>
    /// ContinueItem keeps Progress and Position as separate values; nothing here derives one from
    /// the other.
    /// </summary>
    public double Progress { get; set; } // 0..1
    public int NextSeason { get; set; }
    public int NextEpisode { get; set; }
    /// «1 сезон, 5 серия» у сериала; у фильма пусто.
    public string EpisodeLabel => Season > 0 && Episode > 0 ? $"{Season} сезон, {Episode} серия" : "";
}

public sealed class TitleMarks
{
    public bool Favorite { get; set; }
    public bool Bookmark { get; set; }
}

public sealed class Profile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Avatar { get; set; }
    public string? Color { get; set; }
    public bool Kids { get; set; }
    public bool Locked { get; set; }
}

public sealed class Me
{
    public string Name { get; set; } = "";
    public bool Premium { get; set; }
    public string? PremiumUntil { get; set; }
    public int Devices { get; set; }
}

public sealed class ProbeTrack
{
    public string? Title { get; set; }
    public string? Lang { get; set; }
    public string? Codec { get; set; }
    public string? Profile { get; set; }
    public int Channels { get; set; }
    public bool Atmos { get; set; }
    /// <summary>
    /// Starts empty, so a track with no flags reads as an empty list rather than null.
    /// </summary>
    public List<string> Flags { get; set; } = [];
}

public sealed class CubProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// All counts start at zero and the lists start empty, so an untouched result reads as nothing
/// imported; CubProfile and CubProfiles are set independently.
/// </summary>
public sealed class ImportResult
{
    public int Favorites { get; set; }
    public int Bookmarks { get; set; }
    public int Present { get; set; }
    public int Full { get; set; }
    public int Skipped { get; set; }
    public int LampaOnly { get; set; }
    public List<string> Folders { get; set; } = [];
    public CubProfile? CubProfile { get; set; }
    public List<CubProfile> CubProfiles { get; set; } = [];
}
