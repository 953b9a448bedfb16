using System.Collections.Generic;
using System.Linq;

namespace Brivebex.Core;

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
    /// <summary>
    /// Resume fraction; 0 means not started.
    /// </summary>
    public double Progress { get; set; } // 0..1 resume fraction
    public string? Badge { get; set; } // release marker ("CAM", "TS"); null for regular titles

    public bool IsTv => Type == "tv";
    /// <summary>
    /// A zero or negative rating shows as blank; 7.25 shows as "7.3".
    /// </summary>
    public string RatingText => Rating > 0 ? Rating.ToString("0.0") : "";
    /// <summary>
    /// Empty parts are left out, so a title with only a year shows just the year with no separator.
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
    public int RuntimeMin { get; set; }
    public string? AirDate { get; set; }
    public double Progress { get; set; } // 0..1
    public bool Watched { get; set; }
    /// <summary>
    /// Number and title, for example "3. Pilot".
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
