// Backend stand-in for BRIVEBEX tests/dev (not the real server): shared helpers and media (sample video, PNG pictures, subtitles, update package).
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Stub;

/// <summary>
/// Serves every playable link with one sample video, which ffmpeg makes once in the background
/// after Init, caches on disk and streams with range support; until Init runs, or if ffmpeg fails,
/// Video answers 503. It also serves fixed WebVTT subtitles, gradient PNGs coloured from a hash of
/// the file name, and a zip update package built once, along with small JSON and query helpers.
/// </summary>
public static class H
{
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	public static IResult J(object? o, int status = 200) => Results.Json(o, Json, statusCode: status);
	public static IResult Err(int status, string error) => J(new { error }, status);
	/// <summary>Async handler taking only HttpContext, typed so minimal APIs write its result (not a bare RequestDelegate).</summary>
	public static Delegate A(Func<HttpContext, Task<IResult>> f) => f;
	public static string Q(this HttpContext c, string k) => c.Request.Query[k].ToString();
	public static int QI(this HttpContext c, string k, int def = 0) => int.TryParse(c.Q(k), out var v) ? v : def;
	public static long QL(this HttpContext c, string k, long def = 0) => long.TryParse(c.Q(k), out var v) ? v : def;
	/// <summary>Token from header X-Lampac-Token or cookie lampac_token.</summary>
	public static string Token(this HttpContext c)
	{
		var h = c.Request.Headers["X-Lampac-Token"].ToString();
		return h != "" ? h : c.Request.Cookies["lampac_token"] ?? "";
	}
	/// <summary>This server's own address as the client reached it (from --urls), for absolute links.</summary>
	public static string Base(this HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
	public static string Enc(string s) => Uri.EscapeDataString(s);
	public static async Task<JsonElement> Body(HttpContext c)
	{
		try { return await JsonSerializer.DeserializeAsync<JsonElement>(c.Request.Body); }
		catch { return JsonDocument.Parse("{}").RootElement; }
	}
	public static string S(this JsonElement e, string k) =>
		e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) ? v.ValueKind switch
		{ JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" } : "";
	public static int I(this JsonElement e, string k) => int.TryParse(e.S(k), out var v) ? v : (int)e.D(k);
	public static double D(this JsonElement e, string k) =>
		double.TryParse(e.S(k), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}

/// <summary>The one sample video every playable link serves, generated PNG pictures, subtitles and the update package.</summary>
public static class Media
{
	static ILogger _log = null!;
	static Task<string?> _video = Task.FromResult<string?>(null);
	public static string UpdateVersion = "99.0.0";
	public static double VideoSeconds = 20;
	static readonly Dictionary<string, byte[]> Pngs = new();

	public static void Init(ILogger log, string version)
	{
		_log = log; UpdateVersion = version;
		_video = Task.Run(MakeVideo);
	}

	static string? MakeVideo()
	{
		var dir = Path.Combine(Directory.GetCurrentDirectory(), ".cache");
		try { Directory.CreateDirectory(dir); } catch { dir = Path.Combine(Path.GetTempPath(), "brivebex-stub"); Directory.CreateDirectory(dir); }
		var file = Path.Combine(dir, "sample.mp4");
		if (File.Exists(file) && new FileInfo(file).Length > 0) { _log.LogInformation("sample video: {File} (cached)", file); return file; }
		var tmp = file + ".part.mp4";
		try
		{
			var psi = new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 " +
				$"-t {VideoSeconds} -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest -movflags +faststart \"{tmp}\"")
			{ RedirectStandardError = true, UseShellExecute = false };
			using var p = Process.Start(psi)!;
			var err = p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0) { _log.LogError("ffmpeg failed ({Code}): {Err} — playable links will answer 503", p.ExitCode, err); return null; }
			File.Move(tmp, file, true);
			_log.LogInformation("sample video generated: {File}", file);
			return file;
		}
		catch (Exception e)
		{
			_log.LogError("ffmpeg is not installed ({Msg}): playable links will answer 503. Install it: apt-get install -y ffmpeg", e.Message);
			return null;
		}
	}

	public static async Task<IResult> Video()
	{
		var f = await _video;
		return f == null ? H.Err(503, "no sample video: ffmpeg missing") : Results.File(f, "video/mp4", enableRangeProcessing: true);
	}
	public static async Task<string?> VideoPath() => await _video;

	public static void Map(WebApplication app)
	{
		// Every playable link of the stand-in ends here: /stub/media/<anything>.
		app.MapMethods("/stub/media/{**name}", ["GET", "HEAD"], (string name) => Video());
		app.MapGet("/stub/subs/{lang}.vtt", (string lang) => Results.Text(Vtt(lang), "text/vtt; charset=utf-8"));
		// Unlike the TMDB image service, which returns the stored image for a known path and 404
		// otherwise, this route answers any size and file name with a generated PNG, even .jpg
		// names. A size that is not w or h followed by a number, such as original, gives 1280
		// pixels wide rather than the source resolution.
		app.MapGet("/tmdb/img/t/p/{size}/{file}", (string size, string file) => Results.Bytes(Picture(size, file), "image/png"));
	}

	static string Vtt(string lang)
	{
		var words = lang.StartsWith("en") ? new[] { "Hello", "Anyone there?", "Let's go" } : ["Привет", "Есть кто?", "Поехали"];
		return "WEBVTT\n\n" + string.Concat(Enumerable.Range(0, 6).Select(i => $"00:00:{i * 3:00}.500 --> 00:00:{i * 3 + 2:00}.500\n{words[i % 3]}\n\n"));
	}

	/// <summary>A plain PNG for a TMDB-style file name: first letter gives the shape (p poster, b/s/y wide, l logo), the name gives the colour.</summary>
	public static byte[] Picture(string size, string file)
	{
		var key = size + "/" + file;
		lock (Pngs) if (Pngs.TryGetValue(key, out var hit)) return hit;
		int w = size.StartsWith('w') && int.TryParse(size[1..], out var sw) ? Math.Clamp(sw, 16, 1280) : size.StartsWith('h') && int.TryParse(size[1..], out var sh) ? Math.Clamp(sh, 16, 1280) : 1280;
		double aspect = char.ToLowerInvariant(file.FirstOrDefault()) switch { 'p' or 'h' => 1.5, 'b' or 's' or 'y' => 0.5625, 'l' => 0.25, _ => 1 };
		int ht = Math.Max(8, (int)(w * aspect));
		var png = Solid(w, ht, file);
		lock (Pngs) { if (Pngs.Count > 500) Pngs.Clear(); Pngs[key] = png; }
		return png;
	}

	public static byte[] Solid(int w, int h, string name) { uint x = Data.Hash(name); return Png(w, h, (byte)(60 + x % 160), (byte)(60 + (x >> 8) % 160), (byte)(60 + (x >> 16) % 160)); }

	/// <summary>Minimal PNG encoder: RGB, vertical gradient of one colour.</summary>
	public static byte[] Png(int w, int h, byte r, byte g, byte b)
	{
		var raw = new MemoryStream();
		using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
		{
			var row = new byte[1 + w * 3];
			for (int y = 0; y < h; y++)
			{
				double k = 1 - 0.45 * y / h;
				for (int x = 0; x < w; x++) { row[1 + x * 3] = (byte)(r * k); row[2 + x * 3] = (byte)(g * k); row[3 + x * 3] = (byte)(b * k); }
				z.Write(row);
			}
		}
		var o = new MemoryStream();
		o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
		var ihdr = new byte[13];
		BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 2;
		Chunk(o, "IHDR", ihdr); Chunk(o, "IDAT", raw.ToArray()); Chunk(o, "IEND", []);
		return o.ToArray();
	}
	static void BE(byte[] a, int i, uint v) { a[i] = (byte)(v >> 24); a[i + 1] = (byte)(v >> 16); a[i + 2] = (byte)(v >> 8); a[i + 3] = (byte)v; }
	static void Chunk(Stream o, string type, byte[] data)
	{
		var head = new byte[8]; BE(head, 0, (uint)data.Length);
		for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
		o.Write(head); o.Write(data);
		uint c = 0xFFFFFFFF;
		foreach (var x in head.Skip(4).Concat(data)) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; }
		var crc = new byte[4]; BE(crc, 0, ~c); o.Write(crc);
	}

	/// <summary>The "newer release" package: a small zip whose content names the version.</summary>
	static byte[]? _pkg;
	public static byte[] Package(string version)
	{
		if (_pkg != null) return _pkg;
		var ms = new MemoryStream();
		using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
		{
			var e = zip.CreateEntry("BRIVEBEX-" + version + ".txt");
			e.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
			using var w = new StreamWriter(e.Open());
			w.Write($"BRIVEBEX {version}: stand-in update package (tests/dev, not a real release).\n");
		}
		return _pkg = ms.ToArray();
	}
}
