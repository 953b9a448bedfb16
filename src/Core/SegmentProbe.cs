/*
 * Measures how fast a media source downloads compared with its playback length, all within one
 * time budget. Measure requests the URL and checks the content type and the first bytes. A plain
 * media file is timed directly through Drain. HLS text instead goes through VariantUri (master
 * playlist to its highest-bandwidth variant) and SegmentAt (the segment under the position), and
 * then that one segment is fetched, with a byte range when the playlist gives one. Drain reads up
 * to MaxBytes until the data ends or time runs out, and SpeedOf turns bytes, total size and
 * elapsed time into a multiple of real time.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Brivebex.Core;

/// <summary>
/// Замер перед переключением качества. Это не плеер и не загрузка: скачиваем
/// кусок (сегмент HLS или начало файла) и сравниваем скорость с длительностью
/// медиа. На всё одно ограничение по времени. Если источник не ответил,
/// результат — неудача со скоростью 0.
/// </summary>
public static class SegmentProbe
{
    /// <summary>
    /// Больше стольких копий за один раз не замеряем.
    /// </summary>
    public const int Max = 2;

    /// <summary>Лимит на весь замер.</summary>
    public const long BudgetMs = 5000;

    /// <summary>
    /// Запас буфера, при котором замеряем до Max копий; с меньшим — одну.
    /// </summary>
    public const long MinAheadMs = 15000;

    /// <summary>Копия выигрывает замер, если качается хотя бы во столько раз быстрее реального времени…</summary>
    public const double Win = 1.3;
    /// <summary>…и во столько раз быстрее нынешнего источника.</summary>
    public const double Gain = 1.3;

    /// <summary>Добавка к оставшемуся лимиту на скачивание сегмента.</summary>
    private const long GraceMs = 1500;

    /// <summary>Больше этого за один замер не скачиваем.</summary>
    private const int MaxBytes = 4 * 1024 * 1024;

    private static string Resolve(string baseUrl, string uri)
    {
        // If the base is not absolute or the two cannot be combined, the URI is returned
        // unchanged; otherwise a relative line is resolved against the playlist's own address.
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) &&
            Uri.TryCreate(b, uri, out var abs)) return abs.ToString();
        return uri;
    }

    /// <summary>Мастер-плейлист → вариант &lt;EXT-X-STREAM-INF&gt; с наибольшим BANDWIDTH.</summary>
    public static string? VariantUri(string playlist, string baseUrl)
    {
        // Without a stream tag the text is treated as a media playlist, and null tells Measure to
        // use it directly.
        if (!playlist.Contains("#EXT-X-STREAM-INF")) return null;
        // bw holds the bandwidth of a pending stream tag until the next URI line; null means no
        // tag is pending, so URI lines not preceded by a tag are ignored.
        string? best = null; long bestBw = -1; long? bw = null;
        foreach (var raw in playlist.Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith("#EXT-X-STREAM-INF"))
            {
                var m = Regex.Match(l, @"[:,]BANDWIDTH=(\d+)");
                // A missing or unparsable BANDWIDTH counts as 0, so such a variant still beats the
                // initial -1 and is chosen when no other variant has a bandwidth.
                bw = m.Success && long.TryParse(m.Groups[1].Value, out var b) ? b : 0;
            }
            else if (bw is not null && l.Length > 0 && l[0] != '#')
            {
                // Strict comparison keeps the first of several variants with equal bandwidth.
                if (bw > bestBw) { bestBw = bw.Value; best = Resolve(baseUrl, l); }
                bw = null;
            }
        }
        return best;
    }

    /// <summary>Медиаплейлист HLS → сегмент под позицией (мс); если позиция дальше конца — последний сегмент.</summary>
    public static Segment? SegmentAt(string playlist, string baseUrl, long posMs)
    {
        // t is the start time of the current segment; end is the byte after the last byte range,
        // used as the offset when a BYTERANGE tag has no @offset. dur, len and off are reset to -1
        // after each URI.
        long t = 0, dur = -1, len = -1, off = -1, end = 0;
        Segment? best = null;
        foreach (var raw in playlist.Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith("#EXTINF:"))
            {
                var v = l[8..];
                // Only the number before the comma is read, in invariant culture, so 6.006 becomes
                // 6006 ms; an unparsable value gives -1 and the following URI is skipped.
                dur = double.TryParse(v.Split(',')[0].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? (long)(d * 1000) : -1;
            }
            else if (l.StartsWith("#EXT-X-BYTERANGE:"))
            {
                var p = l[17..].Trim().Split('@');
                len = long.TryParse(p[0], out var n) ? n : -1;
                // Without @offset, the range continues from where the previous range ended.
                off = p.Length > 1 && long.TryParse(p[1], out var o) ? o : end;
            }
            else if (l.Length > 0 && l[0] != '#' && dur > 0)
            {
                var u = Resolve(baseUrl, l);
                var seg = len > 0 ? new Segment(u, dur, off, len) : new Segment(u, dur);
                if (len > 0) end = off + len;
                // Example with two 6000 ms segments and posMs 7000: the first check 7000 < 6000
                // fails, t becomes 6000, then 7000 < 12000 returns the second segment.
                if (posMs < t + dur) return seg;
                t += dur; best = seg;
                (dur, len, off) = (-1, -1, -1);
            }
        }
        // A position past the end yields the last segment; if no URI had a positive duration, the
        // result is null.
        return best;
    }

    /// <summary>Скорость относительно длительности медиа: 1 — скачивается в реальном времени.</summary>
    public static double SpeedOf(long got, long total, long ms, long mediaMs, bool eof)
    {
        // No data, no media length or no elapsed time gives 0, which Result treats as failure.
        if (got <= 0 || mediaMs <= 0 || ms <= 0) return 0;
        // A whole HLS segment or file: 6000 ms of media fetched in 2000 ms gives 3.0.
        if (eof) return (double)mediaMs / ms; // скачано целиком — точно
        // Partial download scaled by fraction received: 1 MB of 4 MB for 10000 ms media in 1000 ms
        // gives 2.5.
        if (total > got) return (double)got * mediaMs / (total * ms);
        // An unknown total (-1), or a total no larger than what was received without end of
        // stream, gives no estimate.
        return 0;
    }

    public readonly record struct Segment(string Url, long DurationMs,
        long Offset = -1, long Length = -1);
    public readonly record struct Result(double Speed, int Kbps, string Why)
    {
        /// <summary>
        /// A result counts as a success only when it has a positive speed.
        /// </summary>
        public bool Ok => Speed > 0;
    }

    private static Result Fail(string why) => new Result(0, 0, why);

    private static long Ms(long since) => (long)Stopwatch.GetElapsedTime(since).TotalMilliseconds;

    public static async Task<Result> Measure(HttpClient http, string url,
        long posMs, long durMs, long budgetMs = BudgetMs)
    {
        var t0 = Stopwatch.GetTimestamp();
        // This token covers the request and playlist stage; the segment download gets its own
        // token below.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(budgetMs));
        try
        {
            using var r0 = await http.SendAsync(
                new HttpRequestMessage(HttpMethod.Get, url),
                HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            if (!r0.IsSuccessStatusCode)
                return Fail($"HTTP {(int)r0.StatusCode}");
            var ct = (r0.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
            // The final request URI reflects any redirects, so relative playlist lines resolve
            // against the address that actually served them.
            var baseUrl = r0.RequestMessage?.RequestUri?.ToString() ?? url;
            await using var s0 = await r0.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            var head = new byte[64 * 1024];
            var n = await s0.ReadAsync(head, cts.Token).ConfigureAwait(false);
            // Only the first 16 bytes are decoded, after trimming a BOM and whitespace, to detect
            // a playlist signature.
            var sig = System.Text.Encoding.UTF8.GetString(head, 0, Math.Min(n, 16))
                .TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            var hls = ct.Contains("mpegurl") || sig.StartsWith("#EXTM3U");
            if (!hls)
            {
                // Markup, JSON, text and DASH bodies are rejected; anything else is timed as a
                // file from t0, with the bytes already read counted and eof set if the first read
                // was empty.
                if (sig.StartsWith('<') || sig.StartsWith('{') || sig.StartsWith('[') ||
                    ct.StartsWith("text/") || ct.Contains("xml") || ct.Contains("json") ||
                    ct.Contains("dash"))
                    return Fail("не HLS и не файл");
                // Файл, не плейлист: меряем скачивание самого файла.
                return await Drain(s0, n, n == 0,
                    r0.Content.Headers.ContentLength ?? -1, t0, budgetMs, durMs, true).ConfigureAwait(false);
            }
            var buf = new System.Text.StringBuilder(System.Text.Encoding.UTF8.GetString(head, 0, n));
            // The rest of the playlist is read fully, reusing the head buffer.
            while ((n = await s0.ReadAsync(head, cts.Token).ConfigureAwait(false)) > 0)
                buf.Append(System.Text.Encoding.UTF8.GetString(head, 0, n));
            var text = buf.ToString();

            // Мастер → вариант → сегмент.
            var variant = VariantUri(text, baseUrl);
            if (variant is not null)
            {
                using var rv = await http.SendAsync(
                    new HttpRequestMessage(HttpMethod.Get, variant),
                    HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                if (!rv.IsSuccessStatusCode)
                    return Fail($"вариант: HTTP {(int)rv.StatusCode}");
                baseUrl = rv.RequestMessage?.RequestUri?.ToString() ?? variant;
                text = await rv.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            }

            if (SegmentAt(text, baseUrl, posMs) is not { } seg)
                return Fail("в плейлисте нет сегментов");

            // Время на плейлисты вычитается из лимита, скорость сегмента меряется от его запроса.
            var ts = Stopwatch.GetTimestamp();
            // Example: with a budget of 5000 ms and 4000 ms spent on playlists, left is 5000 -
            // 4000 + 1500 = 2500 ms. Speed is timed from ts, so playlist time does not count
            // against the segment.
            var left = budgetMs - Ms(t0) + GraceMs;
            if (left <= 0) return Fail("сегмент: срок вышел");
            using var scts = new CancellationTokenSource(TimeSpan.FromMilliseconds(left));
            var req = new HttpRequestMessage(HttpMethod.Get, seg.Url);
            if (seg.Length > 0)
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(seg.Offset, seg.Offset + seg.Length - 1);
            using var rs = await http.SendAsync(req,
                HttpCompletionOption.ResponseHeadersRead, scts.Token).ConfigureAwait(false);
            if (!rs.IsSuccessStatusCode)
                return Fail($"сегмент: HTTP {(int)rs.StatusCode}");
            await using var ss = await rs.Content.ReadAsStreamAsync(scts.Token).ConfigureAwait(false);
            return await Drain(ss, 0, false,
                rs.Content.Headers.ContentLength ?? -1, ts, left, seg.DurationMs, false).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Either token's timeout lands here, but the message always cites the full budget.
            return Fail($"не уложились в {budgetMs / 1000L} с");
        }
        catch (Exception ex)
        {
            // Other errors are reported only by exception type name.
            return Fail(ex.GetType().Name);
        }
    }

    private static async Task<Result> Drain(Stream s, long got, bool eof, long total,
        long t0, long budgetMs, long mediaMs, bool file)
    {
        var buf = new byte[64 * 1024];
        var broke = "";
        // Time already spent since t0, including the request, is deducted before any further
        // reading.
        var left = budgetMs - Ms(t0);
        if (left > 0 && !eof)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(left));
            try
            {
                // Reading stops at 4 MB; without end of stream, speed then depends on a known
                // total length.
                while (got < MaxBytes)
                {
                    var n = await s.ReadAsync(buf, cts.Token).ConfigureAwait(false);
                    if (n <= 0) { eof = true; break; }
                    got += n;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { broke = ex.GetType().Name; }
        }
        // The value is at least 1 ms so that neither the speed nor the rate divides by zero.
        var ms = Math.Max(1, Ms(t0));
        var speed = SpeedOf(got, total, ms, mediaMs, eof);
        var unit = file ? "файл" : "сегмент";
        var desc = eof && !file
            ? $"{unit} целиком"
            : got > 0 && total > 0
                ? $"{unit}: {got / 1024} КБ из {total / 1024}"
                : $"{unit}: {got / 1024} КБ";
        // Bytes times 8 per millisecond equals kilobits per second: 1,000,000 bytes in 2000 ms
        // gives 4000.
        return new Result(speed, (int)(got * 8 / ms), broke == "" ? desc : $"{desc}, {broke}");
    }
}
