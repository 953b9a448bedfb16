// Backend stand-in for BRIVEBEX tests/dev (not the real server): the app's own client API under /capi.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stub;

public static class CapiApi
{
	sealed class X
	{
		public Account A = null!; public PState P = null!; public Prof Prof = null!; public HttpContext C = null!; public JsonElement B;
		public string Q(string k) => C.Q(k);
		public int QI(string k, int d = 0) => C.QI(k, d);
		/// <summary>Absolute picture URL for a catalogue file ("/p101.png"); posted URLs stay as they are.</summary>
		public string? Img(string? path, string size = "w500") => path == null || path.StartsWith("http") ? path : $"{C.Base()}/tmdb/img/t/p/{size}{path}";
	}

	/// <summary>Token → account (401), paid (402), profile from X-Profile-Id or the active one; answer serialised under the lock.</summary>
	static IResult Run(HttpContext c, JsonElement b, Func<X, object?> f, bool paid = true)
	{
		lock (Store.L)
		{
			var a = Store.Acc(c);
			if (a == null) return H.Err(401, "unauthorized");
			if (paid && !a.Paid) return H.J(new { error = "subscription required", premium = false, name = a.Name }, 402);
			var pid = c.Request.Headers["X-Profile-Id"].ToString();
			var prof = a.Profiles.FirstOrDefault(p => p.Id == pid && (p.Pin == "" || p.Id == a.Active)) ?? a.Profiles.First(p => p.Id == a.Active);
			var r = f(new X { A = a, P = a.Of(prof.Id), Prof = prof, C = c, B = b });
			return r as IResult ?? Results.Content(JsonSerializer.Serialize(r, H.Json), "application/json; charset=utf-8");
		}
	}
	static void Get(WebApplication app, string path, Func<X, object?> f) => app.MapGet(path, (HttpContext c) => Run(c, default, f));
	static void Send(WebApplication app, string method, string path, Func<X, object?> f) =>
		app.MapMethods(path, [method], H.A(async c => Run(c, await H.Body(c), f)));

	static readonly string[] Months = ["января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря"];
	static string RuDate(DateTime d) => $"{d.Day} {Months[d.Month - 1]}";
	/// <summary>
	/// The КП and IMDb values are not looked up anywhere. They are the title's own vote shifted by
	/// its id and clamped to 1..10: КП adds (Id%5−2)/10 and IMDb subtracts (Id%3)/10. For example,
	/// vote 7.0 with id 13 gives КП 7.1 and IMDb 6.9.
	/// </summary>
	static object[] Ratings(Title? t) => t == null || !t.Released || t.Votes == 0 ? [] :
	[
		new { v = Data.F1(Math.Clamp(t.Vote + (t.Id % 5 - 2) / 10.0, 1, 10)), l = "КП" },
		new { v = Data.F1(Math.Clamp(t.Vote - t.Id % 3 / 10.0, 1, 10)), l = "IMDb" },
	];
	static bool Kind(string type) => type is "movie" or "tv";

	// continue watching, from the profile's history
	sealed record Cont(Hist H, Title? T, bool Resume, double Position, double Progress, int S, int E, bool Fresh);
	static List<Cont> Continue(PState p)
	{
		var list = new List<Cont>();
		foreach (var h in p.Hist.Values.OrderByDescending(h => h.Updated))
		{
			var t = Data.Find(h.Type, h.TmdbId);
			bool mid = h.Progress is >= 0.02 and < 0.95;
			if (h.Type == "movie") { if (mid && h.Finished == null) list.Add(new(h, t, true, h.Position, h.Progress, 0, 0, false)); continue; }
			if (mid && !h.Watched.ContainsKey($"{h.Season}:{h.Episode}")) { list.Add(new(h, t, true, h.Position, h.Progress, h.Season, h.Episode, false)); continue; }
			if (t != null)
			{
				var ep = t.Episodes.FirstOrDefault(x => x.Air <= Data.Today && (x.S > h.Season || x.S == h.Season && x.E > h.Episode) && !h.Watched.ContainsKey($"{x.S}:{x.E}"));
				if (ep != null) list.Add(new(h, t, false, 0, 0, ep.S, ep.E, ep.Air > Data.Today.AddDays(-7)));
			}
			else if (h.Total > 0 && h.Watched.Count < h.Total) list.Add(new(h, null, false, 0, 0, h.Season, h.Episode + 1, false));
		}
		return list;
	}
	static object Play(Cont c) => new
	{
		label = c.Resume ? "Продолжить" : c.H.Type == "tv" ? $"Смотреть {c.E} серию" : "Смотреть", resume = c.Resume, position = c.Position, season = c.S, episode = c.E,
	};
	static object ContItem(X x, Cont c) => new
	{
		tmdbId = c.H.TmdbId, type = c.H.Type, title = c.H.Title, poster = c.H.Poster ?? x.Img(c.T?.Poster), backdrop = x.Img(c.T?.Backdrop, "w1280"),
		season = c.Resume ? c.S : c.H.Season, episode = c.Resume ? c.E : c.H.Episode, position = c.Position, progress = c.Progress, resume = c.Resume,
		nextSeason = c.S, nextEpisode = c.E, updated = Data.IsoT(c.H.Updated),
	};

	// home feed
	static object Card(Cont c)
	{
		var t = c.T;
		int left = t != null && c.Resume ? (int)Math.Round(t.Runtime * (1 - c.Progress)) : 0;
		return new
		{
			key = c.H.Key, id = c.H.TmdbId, type = c.H.Type, title = c.H.Title,
			image = t == null ? null : t.Tv ? $"/s{t.Id}_{c.S}_{c.E}.png" : t.Backdrop, backdrop = t?.Backdrop, poster = t?.Poster ?? c.H.Poster,
			badge = c.Fresh ? "новая" : "", line = c.H.Type == "tv" ? $"{c.S} сезон · {c.E} серия" : t?.Meta ?? "Фильм",
			note = c.Resume ? (left > 0 ? "осталось " + Data.Dur(left) : "") : c.Fresh ? "новая серия" : "следующая серия", gold = c.Fresh,
			progress = c.Resume ? c.Progress : 0, ratings = Ratings(t), meta = t?.Meta ?? "", overview = t?.Overview ?? "", genres = t?.Genres ?? [], play = Play(c),
		};
	}
	static object Viewed(Title t, int rank, int viewers) => new
	{ key = t.Key, id = t.Id, type = t.Type, title = t.Name, poster = t.Poster, backdrop = t.Backdrop, rank, viewers, ratings = Ratings(t), meta = t.Meta, overview = t.Overview, genres = t.Genres };

	/// <summary>Viewers = distinct profiles (all accounts) active on the title in the window + an audience modelled from its popularity.</summary>
	static List<(Title T, int N)> Audience(bool kids, TimeSpan window, Func<Title, double> model)
	{
		var since = DateTime.UtcNow - window;
		var real = Store.AllHistory().Where(w => w.H.Updated > since).GroupBy(w => w.H.Key).ToDictionary(g => g.Key, g => g.Select(w => w.Who).Distinct().Count());
		return Data.Titles.Where(t => t.Released && (!kids || t.Kids)).Select(t => (T: t, N: real.GetValueOrDefault(t.Key) + (int)model(t)))
			.Where(x => x.N > 0).OrderByDescending(x => x.N).ThenBy(x => x.T.Id).Take(10).ToList();
	}
	static object LiveRow(bool kids)
	{
		double m = DateTime.UtcNow.TimeOfDay.TotalMinutes;
		var items = Audience(kids, TimeSpan.FromMinutes(30), t => t.Pop / 8 * (1 + 0.5 * Math.Sin((m + t.Id * 37) / 45))).Select(x => Viewed(x.T, 0, x.N)).ToList();
		return new { title = "Сейчас смотрят", sub = "за последние 30 минут", window = "now", items };
	}
	static object PopularRow(bool kids)
	{
		var items = Week(kids).Select((x, i) => Viewed(x.T, i + 1, x.N)).ToList();
		return new { title = "Популярное за неделю", sub = "топ-10 по просмотрам", window = "week", items };
	}
	static object Show(PState p, Title t)
	{
		var h = p.Hist.GetValueOrDefault(t.Key);
		var fresh = t.Episodes.FirstOrDefault(e => e.Air <= Data.Today && e.Air > Data.Today.AddDays(-7) && !(h?.Watched.ContainsKey($"{e.S}:{e.E}") ?? false));
		var next = t.NextEp;
		var (status, tone) = fresh != null ? ($"Новая серия · {fresh.S} сезон, {fresh.E} серия", "new")
			: next != null ? ($"{next.S} сезон, {next.E} серия — {RuDate(next.Air)}", "soon") : (t.RuStatus, "");
		return new { key = t.Key, id = t.Id, type = t.Type, title = t.Name, poster = t.Poster, backdrop = t.Backdrop, status, tone, ratings = Ratings(t), meta = t.Meta, overview = t.Overview, genres = t.Genres };
	}
	static List<object> Phrases()
	{
		var genres = Data.Titles.SelectMany(t => t.Genres.Select(g => (G: g, t.Type))).GroupBy(x => x.G).Where(g => g.Count() >= 2).OrderByDescending(g => g.Count()).Take(8)
			.Select(g => (object)new { key = $"kind={(g.Count(x => x.Type == "tv") > g.Count() / 2 ? "tv" : "movie")}&genre={g.Key}", label = Data.Genre(g.Key) });
		var studios = Data.Titles.GroupBy(t => t.Studio).Where(g => g.Count() >= 2).OrderByDescending(g => g.Count())
			.Select(g => (object)new { key = $"kind={g.First().Type}&{(g.Key >= 600 ? "network" : "studio")}={g.Key}", label = Data.Studios[g.Key].Name });
		return genres.Concat(studios).ToList();
	}
	static JsonNode Node(object card, string kind, string kicker, string tone)
	{
		var n = JsonSerializer.SerializeToNode(card, H.Json)!;
		n["kind"] = kind; n["kicker"] = kicker; n["tone"] = tone;
		return n;
	}
	static List<(Title T, int N)> Week(bool kids) => Audience(kids, TimeSpan.FromDays(7), t => t.Pop * 12 + t.Votes / 50.0);
	static object Home(X x)
	{
		bool kids = x.Prof.Kids;
		var cont = Continue(x.P).Where(c => !kids || c.T?.Kids == true).Take(20).ToList();
		var popular = PopularRow(kids);
		var series = x.P.Hist.Values.Where(h => h.Type == "tv").OrderByDescending(h => h.Updated).Select(h => h.Key)
			.Concat(x.P.Subs.Keys).Concat(x.P.Favs.Select(f => f.Key)).Distinct().Select(k => Data.Find(k))
			.Where(t => t is { Tv: true } && (!kids || t.Kids)).Select(t => Show(x.P, t!)).ToList();
		// Hero: the first card to continue (kind "continue"), else the week's №1 (kind "top"); row card fields + kind, kicker, tone.
		JsonNode? hero = null;
		if ((cont.FirstOrDefault(c => c.T != null) ?? cont.FirstOrDefault()) is { } c0)
			hero = Node(Card(c0), "continue", c0.Resume ? "Продолжите просмотр" : c0.Fresh ? "Вышла новая серия" : "Следующая серия", c0.Fresh ? "new" : "plain");
		else if (Week(kids).FirstOrDefault() is { T: not null } top)
		{
			hero = Node(Viewed(top.T, 1, top.N), "top", "№1 за неделю", "gold");
			hero["progress"] = 0; hero["play"] = JsonSerializer.SerializeToNode(new { label = "Смотреть", resume = false, position = 0, season = 0, episode = 0 }, H.Json);
		}
		return new
		{
			continueTitle = "Продолжить просмотр", continueSub = cont.Count > 0 ? $"начато: {cont.Count}" : "", @continue = cont.Select(Card).ToList(),
			live = LiveRow(kids), popular, seriesTitle = "Ваши сериалы", seriesSub = "новые серии и статусы", series,
			exploreTitle = "Подборки каталога", explore = kids ? [] : Phrases(), hero, partial = false, profile = x.Prof.Id, generated = Data.IsoT(DateTime.UtcNow),
		};
	}

	// catalogue browser: query filters plus those a phrase names («комедии 90-х»); explicit ones win
	static object Catalog(X x)
	{
		var f = "kind genre country year platform sort studio network".Split().Where(k => x.Q(k).Trim() != "").ToDictionary(k => k, k => x.Q(k).Trim());
		string F(string k) => f.GetValueOrDefault(k, "");
		int I(string k) => int.TryParse(F(k), out var i) ? i : 0;
		string phrase = x.Q("phrase").Trim(), title = "";
		if (phrase != "")
		{
			var said = phrase.Split().Where(w =>
			{
				var l = w.ToLower().Trim(",.!?«»".ToCharArray());
				var g = Data.Genres.FirstOrDefault(g => l.StartsWith(g.Value.ToLowerInvariant()[..Math.Clamp(g.Value.Length - 2, 4, 6)]));
				var c = Regex.Match(l, "^(?:(?<RU>рус|рос|сов)|(?<US>амер)|(?<GB>брит|англ)|(?<FR>фран))");
				var m = Regex.Match(l, @"^(\d\d|\d{4})-?[хx]$");
				int d = m.Success ? int.Parse(m.Groups[1].Value) : 0;
				d += d > 99 ? 0 : d < 30 ? 2000 : 1900;
				(string, string)? u = m.Success ? ("year", $"{d}-{d + 9}") : Regex.IsMatch(l, @"^\d{4}(-\d{4})?$") ? ("year", l)
					: l.StartsWith("сериал") ? ("kind", "tv") : l.StartsWith("фильм") ? ("kind", "movie") : g.Value != null ? ("genre", g.Key + "")
					: c.Success ? ("country", c.Groups.Values.Last(v => v.Success).Name) : l is "новые" or "новинки" ? ("sort", "new") : l.StartsWith("лучш") ? ("sort", "rating") : null;
				if (u is { } v) f.TryAdd(v.Item1, v.Item2);
				return u != null;
			}).ToList();
			if (said.Count == 0) f["text"] = phrase;
			title = string.Join(" ", said.Count > 0 ? said : [phrase]);
			title = char.ToUpper(title[0]) + title[1..];
		}
		f["sort"] = F("sort") is "new" or "rating" ? F("sort") : "pop";
		var yr = F("year").Split('-').Select(s => int.TryParse(s, out var i) ? i : 0).ToArray();
		int y0 = yr[0], y1 = yr[^1] > 0 ? yr[^1] : 9999;
		var pl = Data.Platforms.GetValueOrDefault(F("platform"));
		var all = Data.Titles.Where(t => t.Released && (!x.Prof.Kids || t.Kids) && (F("kind") == "" || t.Type == F("kind"))
			&& (I("genre") == 0 || t.Genres.Contains(I("genre"))) && (F("country") == "" || t.Countries.Contains(F("country").ToUpperInvariant()))
			&& t.Date.Year >= y0 && t.Date.Year <= y1 && new[] { I("studio"), I("network") }.All(i => i == 0 || t.Cos.Contains(i))
			&& (F("platform") == "" || (pl?[t.Tv ? 1 : 2] ?? "").Split('|').Any(s => t.Cos.Any(i => i + "" == s)))
			&& (F("text") == "" || (t.Name + " " + t.Orig).Contains(F("text"), StringComparison.OrdinalIgnoreCase)));
		var list = all.OrderByDescending<Title, IComparable>(t => F("sort") switch { "new" => t.Date, "rating" => t.Vote, _ => t.Pop }).ThenBy(t => t.Id).ToList();
		if (title == "") title = pl?[5] ?? Data.Studios.GetValueOrDefault(I("studio") + I("network")).Name ?? Data.Genre(I("genre"));
		int page = Math.Max(1, x.QI("page", 1));
		return new
		{
			items = list.Skip((page - 1) * 20).Take(20).Select(t => Item(x, t)), page, pages = Math.Max(1, (list.Count + 19) / 20), title, query = f,
		};
	}

	// streams
	/// <summary>Which stream server carries which dub: server 3 finds titles by name, server 4 is down (see /capi/sources/health).</summary>
	static bool Carries(Title t, int vi, int n) => vi switch
	{
		0 => n == 3 || n == (t.Id % 2 == 0 ? 1 : 2),
		1 => n == 2 || n == 3 && t.Id % 3 == 0,
		2 => n == 3,
		_ => n == 1 || n == 2 && t.Id % 2 == 1 || n == 3 && t.Lang == "ru",
	};
	static object Streams(X x)
	{
		var t = Data.Find(x.Q("type"), x.QI("id"));
		int s = x.QI("s"), e = x.QI("e");
		if (t == null || !t.Released || t.Tv && !t.Episodes.Any(ep => ep.S == s && ep.E == e && ep.Air <= Data.Today))
			return new { voices = Array.Empty<object>(), qualities = Array.Empty<string>(), matches = Array.Empty<object>() };
		var servers = Data.Sources.Where(z => z.Name.StartsWith("srv") && z.State != "down").Select(z => int.Parse(z.Name[3..])).ToList();
		var quals = new[] { 2160, 1080, 720, 480 }.Where(q => q <= t.MaxQ).Take(3).Select(q => q + "p").ToList();
		// Server 3 matches by title: the candidates are catalogue titles with the same name; a pin (X-Match-Pins) picks one.
		var cands = Data.Titles.Where(z => z.Type == t.Type && z.Released && (z.Name == t.Name || z.Orig.Equals(t.Orig, StringComparison.OrdinalIgnoreCase)))
			.OrderBy(z => Math.Abs(z.Date.Year - t.Date.Year)).ToList();
		var pins = Uri.UnescapeDataString(x.C.Request.Headers["X-Match-Pins"].ToString()).Split('\u001E', StringSplitOptions.RemoveEmptyEntries)
			.Select(p => p.Split('~')).Where(p => p.Length >= 3 && p[0] == "3").ToList();
		var pinned = cands.FirstOrDefault(z => pins.Any(p => p[1] == z.Year && p[2] == z.Name));
		var by3 = pinned ?? cands[0];
		var voices = new List<object>();
		foreach (var vi in t.Lang == "ru" ? [3] : new[] { 0, 1, 2, 3 })
		{
			// Server 3 comes first for Russian titles' original, so that voice reaches the app matched by title.
			var on = servers.Where(n => Carries(t, vi, n)).OrderBy(n => n == 3 && t.Lang == "ru" ? 0 : n).ToList();
			if (on.Count == 0) continue;
			var (name, names, generic) = Data.Voices[vi];
			string lang = vi == 3 ? t.Lang : "ru";
			string Url(int n, string q)
			{
				var src = n == 3 ? by3 : t;
				// Every link points at this stub's own /stub/media route, never at an outside
				// stream server. Server, dub and quality only change the file name and query in
				// the URL.
				return $"{x.C.Base()}/stub/media/{src.Type}{src.Id}{(src.Tv ? $"s{s}e{e}" : "")}/srv{n}-v{vi}-{q}.mp4?a={lang}&v={H.Enc(name)}";
			}
			var variants = on.Select((n, i) => new { server = n, n = i + 1, byQuality = quals.Where(q => n != 3 || q != "2160p").ToDictionary(q => q, q => Url(n, q)) }).ToList();
			voices.Add(new
			{
				id = "v" + vi, name, server = on[0], names, byTitle = on[0] == 3, variants, byQuality = variants[0].byQuality, lang,
				subtitles = vi == 3 && t.Lang != "ru" ? new Dictionary<string, string> { ["ru"] = $"{x.C.Base()}/stub/subs/ru.vtt", ["en"] = $"{x.C.Base()}/stub/subs/en.vtt" } : new(),
				atmos = t.MaxQ == 2160 && vi == 0, hdr = t.MaxQ == 2160, dv = t.MaxQ == 2160 && vi == 0,
				rip = t.Cam ? "CAM" : t.MaxQ == 2160 ? "BDRemux" : t.Date.Year < 2020 ? "BDRip" : "WEB-DL", torrent = false, generic,
			});
		}
		var used3 = servers.Contains(3) && voices.Count > 0;
		object Cand(Title z) => new { title = z.Name, year = z.Year, img = x.Img(z.Poster, "w185"), details = $"{z.Orig} · {z.Meta}" };
		return new
		{
			voices, qualities = quals,
			matches = !used3 ? [] : new[]
			{
				new
				{
					server = 3, ambiguous = cands.Count > 1, pinned = pinned != null,
					candidates = cands.Select(Cand).ToList(), chosen = Cand(by3),
				},
			},
		};
	}

	/// <summary>Real ffprobe of the file behind a stand-in media link; the audio track is labelled with the dub named in the link.</summary>
	static async Task<IResult> Probe(HttpContext c)
	{
		lock (Store.L) { var a = Store.Acc(c); if (a == null) return H.Err(401, "unauthorized"); if (!a.Paid) return H.Err(402, "subscription required"); }
		if (!Uri.TryCreate(c.Q("url"), UriKind.Absolute, out var u) || !u.AbsolutePath.StartsWith("/stub/media/")) return H.Err(404, "not a stand-in media link");
		if (await Media.VideoPath() is not { } file) return H.Err(503, "no sample video: ffmpeg missing");
		var q = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(u.Query);
		try
		{
			using var p = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -print_format json -show_streams \"{file}\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
			var json = await p.StandardOutput.ReadToEndAsync();
			await p.WaitForExitAsync();
			var streams = JsonDocument.Parse(json).RootElement.GetProperty("streams").EnumerateArray().ToList();
			List<object> Tracks(string kind) => streams.Where(s => s.S("codec_type") == kind).Select((st, i) =>
			{
				var tags = st.TryGetProperty("tags", out var tg) ? tg : default;
				bool audio = kind == "audio", def = st.TryGetProperty("disposition", out var d) && d.I("default") == 1;
				return (object)new
				{
					title = audio && q.TryGetValue("v", out var v) ? v.ToString() : tags.S("title") is { Length: > 0 } tt ? tt : $"Дорожка {i + 1}",
					lang = audio && q.TryGetValue("a", out var l) ? l.ToString() : tags.S("language"), codec = st.S("codec_name"), channels = st.I("channels"),
					atmos = st.S("profile").Contains("Atmos"), profile = st.S("profile"), flags = def ? new[] { "default" } : [],
				};
			}).ToList();
			return H.J(new { audio = Tracks("audio"), subs = Tracks("subtitle") });
		}
		catch (Exception ex) { return H.Err(503, "ffprobe failed: " + ex.Message); }
	}

	// watch statistics
	static object Stats(X x)
	{
		var y = x.Q("year");
		int? year = y == "all" ? null : int.TryParse(y, out var yy) ? yy : DateTime.UtcNow.Year;
		var events = new List<(Hist H, Title? T, DateTime When, bool Ep, double Min)>();
		foreach (var h in x.P.Hist.Values)
		{
			var t = Data.Find(h.Type, h.TmdbId);
			if (h.Type == "movie") { if (h.Progress >= 0.02 || h.Finished != null) events.Add((h, t, h.Finished ?? h.Updated, false, (t?.Runtime ?? 100) * (h.Finished != null ? 1 : h.Progress))); }
			else foreach (var w in h.Watched) events.Add((h, t, w.Value, true, t?.Runtime ?? 45));
		}
		var ev = events.Where(e => year == null || e.When.Year == year).ToList();
		(string? Title, int Eps) binge = (null, 0);
		foreach (var g in ev.Where(e => e.Ep).GroupBy(e => e.H.Key))
		{
			int run = 0; DateTime last = DateTime.MinValue;
			foreach (var e in g.OrderBy(e => e.When)) { run = e.When - last <= TimeSpan.FromHours(3) ? run + 1 : 1; last = e.When; if (run > binge.Eps) binge = (g.First().H.Title, run); }
		}
		var titles = ev.Where(e => e.T != null).GroupBy(e => e.H.Key).Select(g => (T: g.First().T!, N: g.Count())).ToList();
		object Top(IEnumerable<(string Name, int N)> src) => src.GroupBy(z => z.Name).Select(g => new { name = g.Key, count = g.Sum(z => z.N) }).OrderByDescending(z => z.count).ThenBy(z => z.name).Take(6).ToList();
		return new
		{
			years = events.Select(e => e.When.Year).Distinct().OrderByDescending(v => v).ToList(),
			movies = ev.Count(e => !e.Ep && e.H.Finished != null), shows = ev.Where(e => e.Ep).Select(e => e.H.Key).Distinct().Count(), episodes = ev.Count(e => e.Ep),
			minutes = (int)ev.Sum(e => e.Min), longestBinge = binge.Eps >= 2 ? binge.Title : null, longestBingeEps = binge.Eps >= 2 ? binge.Eps : 0,
			topGenres = Top(titles.SelectMany(z => z.T.Genres.Select(g => (Data.Genre(g), z.N)))),
			topActors = Top(titles.SelectMany(z => z.T.Cast.Take(3).Select(p => (Data.Who(p)?.Name ?? "", 1)))),
			topDirectors = Top(titles.Select(z => (Data.Who(z.T.Director)?.Name ?? "", 1))),
			incomplete = ev.Any(e => e.T == null),
		};
	}

	// notifications from subscriptions
	static List<(string Id, string Title, string Text, DateTime Date, Title T)> Notes(PState p)
	{
		var list = new List<(string, string, string, DateTime, Title)>();
		foreach (var (key, since) in p.Subs)
		{
			if (Data.Find(key) is not { } t) continue;
			var from = since.Date.AddDays(-14);
			if (t.Tv) list.AddRange(t.Episodes.Where(e => e.Air > from && e.Air <= Data.Today).Select(e => ($"{key}:{e.S}:{e.E}", t.Name, $"Вышла {e.E} серия {e.S} сезона", e.Air, t)));
			else if (t.Released && t.Date > from) list.Add(($"{key}:release", t.Name, "Фильм вышел — уже можно смотреть", t.Date, t));
		}
		return list.OrderByDescending(n => n.Item4).ToList();
	}

	// Lampa / CUB import
	static object Import(X x)
	{
		x.A.Imports.RemoveAll(d => d < DateTime.UtcNow.AddHours(-1));
		if (x.A.Imports.Count >= 10) return new { error = "rate" };
		string server = x.B.S("server").Trim(), id = x.B.S("id").Trim(), code = new string(x.B.S("code").Where(char.IsAsciiDigit).ToArray());
		bool cub = x.B.S("code") != "";
		object? cubProfile = null; object[] cubProfiles = [];
		uint h;
		if (cub)
		{
			if (code.Length != 6 || code == "000000") return new { error = "bad_code" };
			var profs = new[] { ("cub" + code + "_1", "Основной"), ("cub" + code + "_2", "Дети") };
			cubProfiles = profs.Select(p => (object)new { id = p.Item1, name = p.Item2 }).ToArray();
			var pick = profs.FirstOrDefault(p => p.Item1 == x.B.S("profile"));
			if (pick.Item1 == null) pick = profs[0];
			cubProfile = new { id = pick.Item1, name = pick.Item2 };
			h = Data.Hash(pick.Item1);
		}
		else
		{
			if (!Uri.TryCreate(server, UriKind.Absolute, out var su) || su.Scheme is not ("http" or "https") || su.IsLoopback
				|| Regex.IsMatch(su.Host, @"^(10\.|192\.168\.|172\.(1[6-9]|2\d|3[01])\.|localhost$)")) return new { error = "bad_server" };
			if (!Regex.IsMatch(id, @"^[A-Za-z0-9_\-]{3,40}$")) return new { error = "bad_id" };
			h = Data.Hash(su.Host + "/" + id);
		}
		// The other side's lists, derived from the address and id (or CUB profile): each catalogue title is a favourite, a bookmark or absent.
		var fav = Data.Titles.Where((t, i) => (h >> (i % 28)) % 4 == 0).ToList();
		var book = Data.Titles.Where((t, i) => (h >> (i % 28)) % 4 == 1).ToList();
		if (fav.Count + book.Count == 0) return new { error = "no_data" };
		x.A.Imports.Add(DateTime.UtcNow);
		int present = 0, full = 0;
		int Add(List<Fav> into, List<Title> from)
		{
			int n = 0;
			foreach (var t in from)
				if (into.Any(f => f.Key == t.Key)) present++;
				else if (into.Count >= 1000) full++;
				else
				{
					into.Insert(0, Item(x, t));
					n++;
				}
			return n;
		}
		int favorites = Add(x.P.Favs, fav), bookmarks = Add(x.P.Books, book);
		var folders = new List<string>();
		if (book.Count > 0) folders.Add("Посмотреть позже");
		if (book.Any(t => t.Tv)) folders.Add("Сериалы");
		// skipped and lampaOnly are also taken from bits of the same hash, not counted from
		// anything read.
		return new
		{
			favorites, bookmarks, folders, present, full, skipped = (int)(h >> 7) % 3, lampaOnly = cub ? 0 : (int)(h % 5),
			cubProfile, cubProfiles, profile = x.Prof.Id,
		};
	}

	/// <summary>A catalogue title as the app's CatalogItem, with absolute picture URLs.</summary>
	static Fav Item(X x, Title t) => new() { Id = t.Id, Type = t.Type, Title = t.Name, OriginalTitle = t.Orig, Year = t.Year, ReleaseDate = t.D, Poster = x.Img(t.Poster),
		Backdrop = x.Img(t.Backdrop, "w1280"), Rating = t.Vote, Overview = t.Overview, GenreIds = t.Genres.ToList() };
	static List<Fav> List(X x, string which) => which == "favorites" ? x.P.Favs : x.P.Books;

	public static void Map(WebApplication app)
	{
		// sign-in (no token yet)
		app.MapPost("/capi/auth/start", () =>
		{
			lock (Store.L)
			{
				foreach (var k in Store.Codes.Where(kv => kv.Value.Expires < DateTime.UtcNow).Select(kv => kv.Key).ToList()) Store.Codes.Remove(k);
				const string abc = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
				var code = new string(Enumerable.Range(0, 6).Select(_ => abc[Random.Shared.Next(abc.Length)]).ToArray());
				var exp = DateTime.UtcNow.AddMinutes(10);
				Store.Codes[code] = (exp, 0, null);
				return H.J(new { code, url = $"https://t.me/BrivebexStubBot?start={code}", expires = Data.IsoT(exp) });
			}
		});
		app.MapGet("/capi/auth/poll", (HttpContext c) =>
		{
			lock (Store.L)
			{
				var code = c.Q("code").Trim().ToUpperInvariant();
				if (!Store.Codes.TryGetValue(code, out var st)) return H.Err(404, "unknown_code");
				if (st.Expires < DateTime.UtcNow) { Store.Codes.Remove(code); return H.Err(410, "expired"); }
				if (st.Token == null)
				{
					// A plain stand-in: the first poll sees "pending", the next one gets the device authorised.
					if (st.Polls == 0) { Store.Codes[code] = (st.Expires, 1, null); return H.J(new { pending = true }, 202); }
					Store.Codes[code] = st = (st.Expires, st.Polls + 1, Store.NewAccount());
				}
				return H.J(new { token = st.Token });
			}
		});
		// Test-only control (outside /capi): mark an account paid for N days (days=0 → unpaid again).
		app.MapPost("/_stub/paid", (HttpContext c) =>
		{
			lock (Store.L)
			{
				if (!Store.Tokens.TryGetValue(c.Q("token"), out var a)) return H.Err(404, "unknown token");
				int days = c.QI("days", 30);
				a.PaidUntil = days > 0 ? DateTime.UtcNow.AddDays(days) : null;
				return H.J(new { premium = a.Paid, premiumUntil = a.PaidUntil is { } u ? Data.IsoT(u) : null });
			}
		});
		app.MapGet("/capi/avatar/{name}", (string name) => Results.Bytes(Media.Solid(256, 256, Path.GetFileNameWithoutExtension(name)), "image/png"));
		app.MapGet("/capi/update", (HttpContext c) =>
		{
			var pkg = Media.Package(Media.UpdateVersion);
			return H.J(new
			{
				version = Media.UpdateVersion, size = pkg.Length, notes = $"BRIVEBEX {Media.UpdateVersion}: стенд проверки обновлений.",
				url = $"{c.Base()}/capi/update/package/BRIVEBEX-{Media.UpdateVersion}.zip", sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pkg)).ToLowerInvariant(),
			});
		});
		app.MapGet("/capi/update/package/{file}", (string file) =>
			file == $"BRIVEBEX-{Media.UpdateVersion}.zip" ? Results.File(Media.Package(Media.UpdateVersion), "application/zip", file) : H.Err(404, "no such package"));

		// account, profiles
		app.MapGet("/capi/me", (HttpContext c) => Run(c, default, x => new
		{ name = x.A.Name, premium = true, premiumUntil = Data.IsoT(x.A.PaidUntil!.Value), devices = x.A.Devices.Count }));
		Get(app, "/capi/profiles", x => new
		{
			profiles = x.A.Profiles.Select(p => new { id = p.Id, name = p.Name, avatar = p.Avatar, color = p.Color, kids = p.Kids, locked = p.Pin != "" }),
			active = x.A.Active, chosen = !x.A.Chosen, // true: the app asks which profile watches on this device
		});
		Send(app, "POST", "/capi/profiles/active", x =>
		{
			if (x.A.Profiles.FirstOrDefault(p => p.Id == x.B.S("id")) is not { } p) return H.Err(404, "unknown profile");
			if (p.Pin != "" && x.B.S("pin") != p.Pin) return H.Err(403, "wrong_pin");
			(x.A.Active, x.A.Chosen) = (p.Id, true);
			return new { active = p.Id, chosen = true };
		});

		// home
		Get(app, "/capi/home", Home);
		Get(app, "/capi/home/live", x => LiveRow(x.Prof.Kids));
		Get(app, "/capi/catalog", Catalog);

		// history, continue
		Get(app, "/capi/history", x => x.P.Hist.Values.OrderByDescending(h => h.Updated).Select(h => new
		{
			tmdbId = h.TmdbId, type = h.Type, title = h.Title, poster = h.Poster, progress = h.Progress, position = h.Position, season = h.Season, episode = h.Episode,
			watched = h.Watched.Keys.ToList(), voice = h.Voice, voiceName = h.VoiceName, totalEpisodes = h.Total, updated = Data.IsoT(h.Updated),
			genreIds = Data.Find(h.Type, h.TmdbId)?.Genres ?? [],
		}).ToList());
		Send(app, "PUT", "/capi/history", x =>
		{
			var b = x.B; var type = b.S("type"); int id = b.I("tmdbId");
			if (id <= 0 || !Kind(type)) return H.Err(400, "tmdbId and type (movie|tv) required");
			var key = type + ":" + id;
			if (!x.P.Hist.TryGetValue(key, out var h)) x.P.Hist[key] = h = new Hist { TmdbId = id, Type = type };
			h.Title = b.S("title") is { Length: > 0 } ti ? ti : h.Title;
			h.Poster = b.S("poster") is { Length: > 0 } po ? po : h.Poster;
			h.Progress = Math.Clamp(b.D("progress"), 0, 1); h.Position = Math.Max(0, b.D("positionSec"));
			h.Season = b.I("season"); h.Episode = b.I("episode"); h.Total = Math.Max(h.Total, b.I("totalEpisodes"));
			if (b.S("voiceId") is { Length: > 0 } vo) { h.Voice = vo; h.VoiceName = b.S("voiceName"); }
			if (b.S("watchedKey") is { Length: > 0 } wk && Regex.IsMatch(wk, @"^\d+:\d+$")) h.Watched.TryAdd(wk, DateTime.UtcNow);
			if (type == "movie" && h.Progress >= 0.95) h.Finished ??= DateTime.UtcNow;
			h.Updated = DateTime.UtcNow;
			return new { ok = true };
		});
		Send(app, "DELETE", "/capi/history", x => new { ok = x.P.Hist.Remove(x.Q("type") + ":" + x.Q("id")) });
		Send(app, "POST", "/capi/history/unwatch", x =>
			x.P.Hist.TryGetValue(x.B.S("type") + ":" + x.B.I("id"), out var h) ? new { ok = h.Watched.Remove(x.B.S("key")) } : H.Err(404, "not in history"));
		Get(app, "/capi/continue", x => Continue(x.P).Take(x.QI("limit", 20)).Select(c => ContItem(x, c)).ToList());

		// favourites, bookmarks, marks
		foreach (var which in new[] { "favorites", "bookmarks" })
		{
			Get(app, "/capi/" + which, x => List(x, which).ToList());
			Send(app, "POST", $"/capi/{which}/toggle", x =>
			{
				Fav? f = null;
				try { f = x.B.Deserialize<Fav>(H.Json); } catch { }
				if (f == null || f.Id <= 0 || !Kind(f.Type)) return H.Err(400, "CatalogItem with id and type (movie|tv) required");
				var list = List(x, which);
				if (list.RemoveAll(z => z.Key == f.Key) > 0) return new { on = false };
				list.Insert(0, f);
				return new { on = true };
			});
		}
		Get(app, "/capi/marks", x =>
		{
			var key = x.Q("type") + ":" + x.Q("id");
			return new { favorite = x.P.Favs.Any(f => f.Key == key), bookmark = x.P.Books.Any(f => f.Key == key) };
		});

		// playback
		Get(app, "/capi/streams", Streams);
		app.MapGet("/capi/probe", H.A(Probe));

		// title page
		Get(app, "/capi/title", x => Data.Find(x.Q("type"), x.QI("id")) is not { } t
			? new { ratings = Array.Empty<object>(), age = "", kpId = 0, release = (object?)null, partial = false }
			: new
			{
				ratings = Ratings(t), age = t.Age, kpId = t.KpId, partial = false,
				release = (object?)new { theatrical = t.D, region = "RU", digital = t.Tv ? "" : Data.Iso(t.Date.AddDays(45)), physical = t.Tv ? "" : Data.Iso(t.Date.AddDays(120)), pending = !t.Tv && t.Date.AddDays(45) > Data.Today },
			});
		Send(app, "POST", "/capi/quality/batch", x =>
		{
			var res = new Dictionary<string, string>();
			if (x.B.ValueKind == JsonValueKind.Object && x.B.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
				foreach (var k in keys.EnumerateArray().Select(k => k.GetString() ?? "").Distinct())
					if (Data.Find(k) is { Released: true } t) res[k] = t.Cam ? "CAM" : t.MaxQ >= 2160 ? "4K" : "HD";
			return res;
		});
		Get(app, "/capi/reviews", x =>
		{
			var t = Data.Titles.FirstOrDefault(z => x.QI("kp") > 0 && z.KpId == x.QI("kp") || x.Q("imdb") != "" && z.Imdb == x.Q("imdb"))
				?? Data.Titles.FirstOrDefault(z => z.Name == x.Q("title") && (x.Q("year") == "" || z.Year == x.Q("year")));
			var rs = t == null ? [] : Data.Reviews(t).ToList();
			return new
			{
				rating = rs.Count == 0 ? null : new { value = Math.Round(rs.Average(r => r.Rating) / 2, 1), scale = 5 }, source = rs.Count == 0 ? "" : "stand-in",
				items = rs.Select(r => new { id = r.Id, author = r.Author, avatar = $"{x.C.Base()}/capi/avatar/{Data.Hash(r.Author)}.png", rating = r.Rating / 2.0, content = r.Text, date = Data.Iso(r.Date), sentiment = r.Sentiment }),
			};
		});
		Get(app, "/capi/awards", x =>
		{
			var t = Data.Titles.FirstOrDefault(z => z.Imdb == x.Q("imdb"));
			var items = Data.Awards.Where(a => a.Id == t?.Id).ToList();
			return new { items = items.Select(a => new { title = a.Title, year = a.Year, won = a.Won, key = a.Key, @for = a.For }), wins = items.Count(a => a.Won), noms = items.Count };
		});

		// devices, sources, statistics
		Get(app, "/capi/devices", x =>
		{
			var cur = Store.TokenUid.GetValueOrDefault(x.C.Token());
			var list = x.A.Devices.Values.OrderByDescending(d => d.LastSeen)
				.Select(d => new { uid = d.Uid, label = d.Label, current = d.Uid == cur, lastSeen = Data.IsoT(d.LastSeen), boundAt = Data.IsoT(d.BoundAt) }).ToList();
			return new { devices = list, total = x.A.DeviceLimit };
		});
		Send(app, "DELETE", "/capi/devices/{uid}", x =>
		{
			var uid = x.C.Request.RouteValues["uid"]?.ToString() ?? "";
			if (!x.A.Devices.Remove(uid)) return H.Err(404, "unknown device");
			x.A.Revoked.Add(uid); Store.UidOwner.Remove(uid); // its next /tg/auth/status answers revoked
			return new { ok = true };
		});
		Get(app, "/capi/sources/health", x => Data.Sources.Select(s => new { name = s.Name, title = s.Title, state = s.State }).ToList());
		Get(app, "/capi/stats", Stats);

		// notifications, subscriptions, "soon"
		Get(app, "/capi/notify", x =>
		{
			var items = Notes(x.P).Select(n => new { id = n.Id, title = n.Title, text = n.Text, date = Data.Iso(n.Date), read = x.P.Read.Contains(n.Id), tmdbId = n.T.Id, type = n.T.Type, poster = x.Img(n.T.Poster) }).ToList();
			return new { items, unread = items.Count(i => !i.read) };
		});
		Send(app, "POST", "/capi/notify/read", x =>
		{
			var all = Notes(x.P).Select(n => n.Id).ToList();
			var ids = x.B.ValueKind == JsonValueKind.Object && x.B.TryGetProperty("ids", out var a) && a.ValueKind == JsonValueKind.Array
				? a.EnumerateArray().Select(i => i.GetString() ?? "").ToList() : all;
			x.P.Read.UnionWith(ids);
			return new { unread = all.Count(i => !x.P.Read.Contains(i)) };
		});
		Get(app, "/capi/subscriptions", x => x.P.Subs.Keys.Select(k => k.Split(':')).Select(k => new { id = int.Parse(k[1]), type = k[0] }).ToList());
		Send(app, "POST", "/capi/subscriptions/toggle", x =>
		{
			var key = x.B.S("type") + ":" + x.B.I("id");
			if (x.B.I("id") <= 0 || !Kind(x.B.S("type"))) return H.Err(400, "id and type (movie|tv) required");
			if (x.P.Subs.Remove(key)) return new { on = false };
			x.P.Subs[key] = DateTime.UtcNow;
			return new { on = true };
		});
		Get(app, "/capi/soon", x =>
		{
			var followed = x.P.Subs.Keys.Concat(x.P.Favs.Select(f => f.Key)).Concat(x.P.Books.Select(f => f.Key)).ToHashSet();
			var items = Data.Titles.Where(t => followed.Contains(t.Key)).SelectMany(t => t.Tv
					? t.Episodes.Where(e => e.Air > Data.Today && e.Air <= Data.Today.AddDays(120)).Take(3).Select(e => (T: t, Air: e.Air, e.S, e.E, Kind: e.E == 1 ? "season" : "episode"))
					: t.Released ? [] : new[] { (T: t, Air: t.Date, S: 0, E: 0, Kind: "release") })
				.OrderBy(z => z.Air).ThenBy(z => z.T.Id)
				.Select(z => new
				{
					tmdbId = z.T.Id, type = z.T.Type, title = z.T.Name, poster = x.Img(z.T.Poster), backdrop = x.Img(z.T.Backdrop, "w1280"), date = Data.Iso(z.Air),
					season = z.S, episode = z.E, episodeTitle = z.S > 0 ? $"Серия {z.E}" : "", kind = z.Kind,
				}).ToList();
			return new { items };
		});

		Send(app, "POST", "/capi/import/lampa", Import);
	}
}
