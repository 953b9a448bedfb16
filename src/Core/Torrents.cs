/*
 * Talks to a torrent search and streaming backend at Hosts.Current and analyses release titles.
 * SearchCard and Search turn JSON search results into Item objects. Files and Stat ask the stream
 * endpoint about one magnet, and PlayUrl builds a playback URL for one of its files. Every request
 * goes through GetBody, which applies a timeout and turns HTTP failures into exceptions. TagsOf,
 * NormTitle, MatchesCard, SeasonsOf and EpisodeOf read release titles and file names to find
 * quality tags, title matches, seasons and episodes. The only shared mutable state is NormCache,
 * and it is accessed only under a lock.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brivebex.Core;

public static class Torrents
{
    /// <summary>
    /// Shared by most tag and season regexes; the channel regexes and several season and episode
    /// regexes use Compiled alone.
    /// </summary>
    const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    public sealed record SwarmStat(long SpeedBps, int ActivePeers, int TotalPeers, int Seeds,
        long PreloadedBytes, long PreloadSize)
    {
        /// <summary>
        /// Reports 0 when PreloadSize is unknown (0 or negative), and clamps to 0..1 so that an
        /// overshoot still reads as 100%.
        /// </summary>
        public double Progress => PreloadSize > 0
            ? Math.Clamp((double)PreloadedBytes / PreloadSize, 0, 1) : 0;
    }

    /// <summary>
    /// Lowercase extensions without the dot; Files lowercases each extension before looking it up
    /// here.
    /// </summary>
    static readonly HashSet<string> VideoExt = new HashSet<string> { "mkv","mp4","avi","ts","m2ts","webm" };

    /// <summary>
    /// ResponseHeadersRead lets the status be checked before the body is read. The same token
    /// covers both steps, so timeoutSec bounds the whole request, and running out of time throws a
    /// cancellation exception instead of returning.
    /// </summary>
    async static Task<string> GetBody(string url, int timeoutSec)
    {
        using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        using HttpResponseMessage res = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        // A 403 gets its own exception type so callers can tell it apart from other HTTP errors.
        if (res.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new ForbiddenException();
        if (!res.IsSuccessStatusCode)
            throw new HttpError((int)res.StatusCode, url.Split('?')[0]);
        return await res.Content.ReadAsStringAsync(cts.Token);
    }

    public sealed class ForbiddenException : Exception
    {
        public ForbiddenException() : base("Торренты отключены для вашего аккаунта") { }
    }

    /// <summary>
    /// One search result. The constructor sets every string to "" and every list to empty, so the
    /// computed properties can run without null checks.
    /// </summary>
    public sealed class Item
    {
        public string Title { get; set; }
        public string Tracker { get; set; }
        public long Size { get; set; }
        public int Sid { get; set; }
        public int Pir { get; set; }
        public string Magnet { get; set; }
        public int Quality { get; set; }
        public List<string> Voices { get; set; }
        public List<string> Types { get; set; }
        public int Year { get; set; }
        public string CreateTime { get; set; }

        public string SizeText => Torrents.HumanSize(Size);
        /// <summary>
        /// Picks the badge from the vertical resolution, e.g. 1080 gives "FHD" and 2000 gives "HD".
        /// A Quality of 0 gives no badge.
        /// </summary>
        public string QualityBadge => Quality >= 2160 ? "4K" : Quality >= 1080 ? "FHD" : Quality >= 720 ? "HD" : Quality > 0 ? "SD" : "";
        /// <summary>
        /// Takes only the first 10 characters (the date part) and parses them with the current
        /// culture. Shorter or unparseable values give "".
        /// </summary>
        public string DateText => CreateTime.Length >= 10
                                  && DateTime.TryParse(CreateTime.Substring(0, 10), out DateTime d)
            ? d.ToString("d MMM yyyy") : "";
        private List<string> _tags;
        /// <summary>
        /// The tags are computed once, on first access. Changing Title after that leaves Tags out
        /// of date.
        /// </summary>
        public List<string> Tags => _tags ?? (_tags = TagsOf(Title));

        public Item() { Title = Tracker = Magnet = CreateTime = ""; Voices = new List<string>(); Types = new List<string>(); }
    }

    public sealed record TorrentFile(int Id, string Path, long Length)
    {
        /// <summary>
        /// Handles both separator styles, so a path like "Season 1/ep01.mkv" gives "ep01.mkv".
        /// </summary>
        public string Name => Path.Split('/', '\\').Last();
        public string SizeText => HumanSize(Length);
    }

    public async static Task<List<Item>> SearchCard(string title, string original, string year, bool serial)
    {
        // is_serial is 2 for a series and 1 otherwise. The year parameter is left out entirely
        // when year is "".
        string url = Hosts.Current + "/api/v2.0/indexers/all/results"
                     + "?title=" + Http.Enc(title)
                     + "&title_original=" + Http.Enc(original)
                     + (year != "" ? "&year=" + Http.Enc(year) : "")
                     + "&is_serial=" + (serial ? 2 : 1);
        // HTTP errors and timeouts from GetBody propagate. Only a body that is not valid JSON is
        // swallowed below and gives an empty list.
        string body = await GetBody(url, 25);
        List<Item> items = new List<Item>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            foreach (JsonElement r in JsonExt.Arr(doc.RootElement, "Results"))
            {
                string magnet = JsonExt.Str(r, "MagnetUri") ?? "";
                // Results without a magnet are dropped because they cannot be played.
                if (magnet == "") continue;
                // Quality, voices, types and year come from the nested info object. When it is
                // absent they fall back to 0 or to empty lists.
                JsonElement? info = JsonExt.Obj(r, "info");
                items.Add(new Item
                {
                    Title = JsonExt.Str(r, "Title") ?? "",
                    Tracker = JsonExt.Str(r, "Tracker") ?? "",
                    Size = r.TryGetProperty("Size", out JsonElement sz) && sz.TryGetInt64(out long szv) ? szv : 0,
                    Sid = JsonExt.Int(r, "Seeders"),
                    Pir = JsonExt.Int(r, "Peers"),
                    Magnet = magnet,
                    Quality = info != null ? JsonExt.Int(info.Value, "quality") : 0,
                    Voices = info != null ? JsonExt.Arr(info.Value, "voices").Select(v => v.GetString() ?? "").Where(v => v != "").ToList() : new List<string>(),
                    Types  = info != null ? JsonExt.Arr(info.Value, "types").Select(v => v.GetString() ?? "").Where(v => v != "").ToList() : new List<string>(),
                    Year = info != null ? JsonExt.Int(info.Value, "relased") : 0,
                    CreateTime = JsonExt.Str(r, "PublishDate") ?? "",
                });
            }
        }
        catch (JsonException) { }
        return items;
    }

    /// <summary>
    /// Same output shape as SearchCard, but it runs a free-text query against a different endpoint.
    /// That endpoint returns a bare array whose field names are lower-case.
    /// </summary>
    public async static Task<List<Item>> Search(string query)
    {
        string url = Hosts.Current + "/api/v1.0/torrents?search=" + Http.Enc(query);
        string body = await GetBody(url, 25);
        List<Item> items = new List<Item>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            // A non-array root, for example an error object, gives an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return items;
            foreach (JsonElement r in doc.RootElement.EnumerateArray())
            {
                string magnet = JsonExt.Str(r, "magnet") ?? "";
                if (magnet == "") continue;
                items.Add(new Item
                {
                    Title = JsonExt.Str(r, "title") ?? "",
                    Tracker = JsonExt.Str(r, "tracker") ?? "",
                    Size = r.TryGetProperty("size", out JsonElement sz) && sz.TryGetInt64(out long szv) ? szv : 0,
                    Sid = JsonExt.Int(r, "sid"),
                    Pir = JsonExt.Int(r, "pir"),
                    Magnet = magnet,
                    Quality = JsonExt.Int(r, "quality"),
                    Voices = JsonExt.Arr(r, "voices").Select(v => v.GetString() ?? "").Where(v => v != "").ToList(),
                    Types = JsonExt.Arr(r, "types").Select(v => v.GetString() ?? "").Where(v => v != "").ToList(),
                    Year = JsonExt.Int(r, "relased"),
                    CreateTime = JsonExt.Str(r, "createTime") ?? "",
                });
            }
        }
        catch (JsonException) { }
        return items;
    }

    /// <summary>Вернуть список видеофайлов внутри магнета.</summary>
    public async static Task<List<TorrentFile>> Files(string magnet)
    {
        // Uses the same stat request as Stat, with a longer timeout.
        string url = Hosts.Current + "/ts/stream?link=" + Http.Enc(magnet) + "&stat";
        string body = await GetBody(url, 60);
        List<TorrentFile> files = new List<TorrentFile>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            foreach (JsonElement f in JsonExt.Arr(doc.RootElement, "file_stats"))
            {
                string path = JsonExt.Str(f, "path") ?? "";
                // The extension is whatever follows the last dot. A name with no dot gives "" and
                // is dropped. A dot that only appears in a directory name gives a string
                // containing '/', which is also dropped.
                string ext = !path.Contains('.') ? "" : path[(path.LastIndexOf('.') + 1)..].ToLowerInvariant();
                if (!VideoExt.Contains(ext)) continue;
                files.Add(new TorrentFile(
                    JsonExt.Int(f, "id"),
                    path,
                    f.TryGetProperty("length", out JsonElement len) && len.TryGetInt64(out long l) ? l : 0
                ));
            }
        }
        catch (JsonException) { }
        // The sort ignores case, so "E02.mkv" and "e10.mkv" are ordered as the same kind of name.
        return files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns null for any failure (network, HTTP status or parsing), so callers must check for
    /// null. The speed arrives as a number that may be fractional and is truncated to whole bytes
    /// per second.
    /// </summary>
    public async static Task<SwarmStat> Stat(string magnet)
    {
        try
        {
            string url = Hosts.Current + "/ts/stream?link=" + Http.Enc(magnet) + "&stat";
            string body = await GetBody(url, 15);
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement r = doc.RootElement;
            return new SwarmStat(
                (long)JsonExt.Dbl(r, "download_speed"),
                JsonExt.Int(r, "active_peers"),
                JsonExt.Int(r, "total_peers"),
                JsonExt.Int(r, "connected_seeders"),
                r.TryGetProperty("preloaded_bytes", out JsonElement pb) && pb.TryGetInt64(out long pbv) ? pbv : 0,
                r.TryGetProperty("preload_size", out JsonElement ps) && ps.TryGetInt64(out long psv) ? psv : 0
            );
        }
        catch { return null; }
    }

    /// <summary>Прямой URL потока конкретного файла (для mpv) — как в дашборде.</summary>
    public static string PlayUrl(string magnet, TorrentFile f)
        => Hosts.Current + "/ts/stream/" + Http.Enc(f.Name)
           + "?link=" + Http.Enc(magnet) + "&index=" + f.Id + "&play";

    /// <summary>
    /// Uses binary units: 1073741824 is 2^30 and 1048576 is 2^20. Zero or negative sizes give "".
    /// </summary>
    public static string HumanSize(long bytes)
    {
        if (bytes <= 0) return "";
        double gib = bytes / 1073741824.0;
        // Switches to terabytes from 1000 GiB, so 1000 GiB prints as "0.98" with the TB suffix,
        // because 1000/1024 ≈ 0.977.
        if (gib >= 1000) return (gib / 1024).ToString("0.00") + " ТБ";
        if (gib >= 1.0) return gib.ToString("0.00") + " ГБ";
        // Below 1 GiB the value is in whole mebibytes, e.g. 734003200 bytes gives "700".
        return (bytes / 1048576.0).ToString("0") + " МБ";
    }

    public static string HumanBitrate(long bytes, int runtimeMin)
    {
        if (bytes <= 0 || runtimeMin <= 0) return null;
        // Average megabits per second over the runtime. For example, 4,000,000,000 bytes over 120
        // minutes is 32e9 / 7200 / 1e6 ≈ 4.44, printed "~4.4". Rates of 10 or more drop the
        // decimal.
        double rate = bytes * 8.0 / (runtimeMin * 60.0) / 1e6;
        return rate >= 10 ? "~" + rate.ToString("0") + " Мбит/с" : "~" + rate.ToString("0.0") + " Мбит/с";
    }

    public static readonly string[] TagsVideo = { "DV", "HDR10+", "HDR", "10bit" };
    public static readonly string[] TagsCodec = { "HEVC", "AV1", "H.264" };
    public static readonly string[] TagsRip = { "Remux", "BDRip", "WEB-DL", "WEBRip", "HDTV", "CAM" };
    public static readonly string[] TagsAudio = { "Atmos", "TrueHD", "DTS-HD", "DTS", "EAC3", "AC3" };
    public static readonly string[] TagsChannels = { "7.1", "5.1" };

    /// <summary>
    /// Keyed by the names in the Tags arrays above. WEB-DL rejects a following "rip", so
    /// "WEB-DLRip" counts as WEBRip. DTS rejects a following hd, ma or x, so DTS-HD titles are not
    /// also tagged DTS. The AC3 pattern excludes dd+ and ddp, which belong to EAC3. The channel
    /// patterns refuse neighbouring digits, so "15.1" is not read as 5.1.
    /// </summary>
    static readonly Dictionary<string, Regex> TagRes = new Dictionary<string, Regex>
    {
        ["DV"] = new Regex(@"dolby\s?vision|\bdv\b", IC),
        ["HDR10+"] = new Regex(@"hdr10\+", IC),
        ["HDR"] = new Regex(@"\bhdr\b|hdr10", IC),
        ["10bit"] = new Regex(@"10[\s-]?bit", IC),
        ["HEVC"] = new Regex(@"x\.?265|h\.?265|hevc", IC),
        ["AV1"] = new Regex(@"\bav1\b", IC),
        ["H.264"] = new Regex(@"x\.?264|h\.?264|\bavc\b", IC),
        ["Remux"] = new Regex(@"remux", IC),
        ["BDRip"] = new Regex(@"bdrip|blu-?ray", IC),
        ["WEB-DL"] = new Regex(@"web[\s.-]?dl(?!rip)", IC),
        ["WEBRip"] = new Regex(@"web[\s.-]?(dl)?rip", IC),
        ["HDTV"] = new Regex(@"hdtv", IC),
        ["CAM"] = new Regex(@"camrip|\bcam\b|telecine|telesync|\bts\b|экранка|телесин", IC),
        ["Atmos"] = new Regex(@"atmos|атмос", IC),
        ["TrueHD"] = new Regex(@"true[\s.-]?hd", IC),
        ["DTS-HD"] = new Regex(@"dts[\s.-]?hd|dts[\s.-]?ma", IC),
        ["DTS"] = new Regex(@"\bdts\b(?![\s.-]?(hd|ma|x))", IC),
        ["EAC3"] = new Regex(@"e[\s.-]?ac-?3|eac3|\bddp|dd\+|dolby\s?digital\s?plus|ддп", IC),
        ["AC3"] = new Regex(@"\bac-?3\b|\bdd\b(?![+p])|\bdd[257]\.[01]\b|dolby\s?digital(?!\s?plus)", IC),
        ["7.1"] = new Regex(@"(?<!\d)7[.,]1(?!\d)", RegexOptions.Compiled),
        ["5.1"] = new Regex(@"(?<!\d)5[.,]1(?!\d)", RegexOptions.Compiled),
    };

    /// <summary>
    /// Decides whether the text after a matched name is only technical detail: a year, a resolution
    /// such as 1080p (p in Latin or Cyrillic), 4k, uhd, a season marker like s01, or the season
    /// word.
    /// </summary>
    static readonly Regex TechToken = new Regex(
        @"^((19|20)\d{2}|\d{3,4}[pр]|4k|uhd|s\d{1,2}|сезон)", IC);
    static readonly Regex YearRe = new Regex(@"\b(19|20)\d{2}\b", RegexOptions.Compiled);
    /// <summary>
    /// Removes the combining marks left over after FormD decomposition.
    /// </summary>
    static readonly Regex MarksRe = new Regex(@"\p{Mn}+", RegexOptions.Compiled);
    static readonly Regex NonAlnumRe = new Regex(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);

    public static bool HasTag(string title, string tag)
    {
        if (!TagRes.TryGetValue(tag, out Regex re) || !re.IsMatch(title)) return false;
        // Blu-ray remux titles usually also mention BluRay, so BDRip is refused whenever Remux
        // matches. Unknown tag names give false.
        return tag != "BDRip" || !TagRes["Remux"].IsMatch(title);
    }

    /// <summary>
    /// Builds the tags in a fixed order: at most one rip type, at most one codec, any video tags,
    /// any audio tags, then at most one channel layout. The arrays list the preferred choices
    /// first, e.g. Remux before BDRip.
    /// </summary>
    public static List<string> TagsOf(string title)
    {
        List<string> list = new List<string>();
        string rip = TagsRip.FirstOrDefault(t => HasTag(title, t));
        if (rip != null) list.Add(rip);
        string codec = TagsCodec.FirstOrDefault(t => HasTag(title, t));
        if (codec != null) list.Add(codec);
        foreach (string v in TagsVideo)
        {
            // The HDR pattern also matches "hdr10", so HDR is skipped once HDR10+ is already in
            // the list.
            if (v == "HDR" && list.Contains("HDR10+")) continue;
            if (HasTag(title, v)) list.Add(v);
        }
        foreach (string a in TagsAudio)
        {
            // The AC3 pattern can match parts of EAC3 spellings such as "e-ac-3", so AC3 is
            // skipped once EAC3 has been added.
            if (a == "AC3" && list.Contains("EAC3")) continue;
            if (HasTag(title, a)) list.Add(a);
        }
        string ch = TagsChannels.FirstOrDefault(t => HasTag(title, t));
        if (ch != null) list.Add(ch);
        return list;
    }

    static readonly Dictionary<string, string> NormCache = new Dictionary<string, string>();

    /// <summary>
    /// Lowercases the text, folds ё to е, strips diacritics and turns every run of characters other
    /// than letters and digits into a single space. For example, "Amélie (2001)" becomes "amelie
    /// 2001".
    /// </summary>
    public static string NormTitle(string s)
    {
        lock (NormCache)
        {
            if (NormCache.TryGetValue(s, out string cached)) return cached;
        }
        // The work is done outside the lock, so two threads may compute the same key at the same
        // time. Both produce the same result, and the second write simply replaces the first.
        string noMarks = MarksRe
            .Replace(s.ToLowerInvariant().Replace('ё', 'е').Normalize(System.Text.NormalizationForm.FormD), "");
        string result = NonAlnumRe.Replace(noMarks, " ").Trim();
        lock (NormCache)
        {
            // The cache is emptied completely once it passes 8000 entries, which keeps memory
            // bounded without tracking how recently entries were used.
            if (NormCache.Count > 8000) NormCache.Clear();
            NormCache[s] = result;
        }
        return result;
    }

    /// <summary>
    /// The names are compared exactly as given, so callers must pass them already in NormTitle
    /// form. An empty list, after "" entries are removed, accepts every item.
    /// </summary>
    public static bool MatchesCard(Item item, List<string> names, int year, bool serial)
    {
        List<string> wanted = names.Where(n => n != "").ToList();
        if (wanted.Count == 0) return true;
        // Keeps only the part before the first '[' and the first '(', then treats each
        // '/'-separated alternative as a candidate title. For example, "Дюна / Dune (2021) 2160p"
        // gives "дюна" and "dune".
        List<string> segs = item.Title.Split('[')[0].Split('(')[0].Split('/').Select(NormTitle).ToList();
        // Without a '/', the whole normalized title is also tried, bracketed parts included, so
        // "Dune 2021" can match through the tech-token rule.
        if (!item.Title.Contains('/')) segs.Add(NormTitle(item.Title));
        // A segment matches when it equals a name, or when it is the name followed by a space and
        // a technical token. So "dune 2160p" matches "dune", but "dune part two" does not.
        bool nameOk = segs.Any(seg => wanted.Any(w =>
            seg == w || (seg.StartsWith(w + " ")
                         && TechToken.IsMatch(seg.Substring(w.Length + 1).Trim()))));
        if (!nameOk) return false;
        if (year <= 0) return true;
        // Years found in the title are combined with the item's own year, which is used only when
        // it falls between 1900 and 2100. A title with no year at all is accepted.
        List<int> ys = YearRe.Matches(item.Title).Select(m => int.Parse(m.Value)).ToList();
        if (item.Year >= 1900 && item.Year <= 2100) ys.Add(item.Year);
        if (ys.Count == 0) return true;
        // A film must be within one year of the wanted year, so 2021 accepts 2020 to 2022. A
        // series accepts any year from year-1 onward because later seasons come out later.
        return serial ? ys.Any(y => y >= year - 1) : ys.Any(y => y >= year - 1 && y <= year + 1);
    }

    /// <summary>
    /// The season patterns are: 2x05 (season only), S01 / S01-S03 / S01E05, a number or range
    /// before the season word, and the season word before a number or range. The last one is
    /// dropped when the stem сери follows within 12 characters that contain no comma, ']' or ')'.
    /// </summary>
    static readonly Regex[] SeasonRes =
    {
        new Regex(@"\b(\d{1,2})\s*[xх]\s*\d{1,3}", RegexOptions.Compiled),
        new Regex(@"\b[sS](\d{1,2})(?:\s*-\s*[sS]?(\d{1,2}))?\s*(?:[eE]\d{1,3})?\b", RegexOptions.Compiled),
        new Regex(@"(\d{1,2})\s*(?:-\s*(\d{1,2})\s*)?сезон", IC),
        new Regex(@"сезон[ыа]?\s*:?\s*(\d{1,2})(?:\s*-\s*(\d{1,2}))?(?![^,\]\)]{0,12}сери)", IC),
    };

    public static SortedSet<int> SeasonsOf(string title)
    {
        SortedSet<int> set = new SortedSet<int>();
        foreach (Regex re in SeasonRes)
            foreach (Match m in re.Matches(title))
            {
                if (!int.TryParse(m.Groups[1].Value, out int a) || a <= 0 || a > 60) continue;
                // Group 2 is used as the end of a range only when it parses, is at least the start
                // and is at most 60. Otherwise the match gives a single season. So "S01-S03" gives
                // 1 to 3, while "S03-S01" gives only 3. The SortedSet removes seasons matched by
                // more than one pattern.
                int b = m.Groups.Count > 2 && int.TryParse(m.Groups[2].Value, out int x) && x >= a && x <= 60 ? x : a;
                for (int s = a; s <= b; s++) set.Add(s);
            }
        return set;
    }

    /// <summary>
    /// The patterns are tried in order and the first hit wins. The first two capture season and
    /// episode, the rest capture only the episode. The last one is a loose fallback: a 1–2 digit
    /// number surrounded by separators, or one just before the extension.
    /// </summary>
    static readonly Regex[] EpRes =
    {
        new Regex(@"[sS](\d{1,2})\s*[._ -]?\s*[eE][pP]?\.?(\d{1,3})", RegexOptions.Compiled),
        new Regex(@"\b(\d{1,2})\s*[xх]\s*(\d{1,3})\b", RegexOptions.Compiled),
        new Regex(@"серия[\s._-]*(\d{1,3})", IC),
        new Regex(@"\b(\d{1,3})[\s._-]*серия", IC),
        new Regex(@"\b[eE][pP]?\.?\s?(\d{1,3})\b", RegexOptions.Compiled),
        new Regex(@"(?:^|[\s_(\[-]|(?<!\d)\.)(\d{1,2})(?=[\s._)\]-]|\.\w+$)", RegexOptions.Compiled),
    };

    public static (int Season, int Episode)? EpisodeOf(string path)
    {
        string name = path.Split('/', '\\').Last();
        for (int i = 0; i < EpRes.Length; i++)
        {
            Match m = EpRes[i].Match(name);
            if (m.Success)
                return i < 2
                    ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value))
                    : (0, int.Parse(m.Groups[1].Value));
        }
        return null;
    }
}
