// Backend stand-in for BRIVEBEX tests/dev (not the real server): IPTV, YouTube, torrents, skip marks, weblog, device binding.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Stub;

public static class Legacy
{
	/// <summary>Signed in and paid? IPTV/YouTube answer {accsdb:true} without a known token (the app reads it as sign-in), others 401.</summary>
	static IResult? Gate(HttpContext c, bool accsdb)
	{
		lock (Store.L)
		{
			var a = Store.Acc(c);
			if (a == null) return accsdb ? H.J(new { accsdb = true, msg = "Требуется вход" }) : H.Err(401, "unauthorized");
			return a.Paid ? null : H.Err(402, "subscription required");
		}
	}

	// IPTV
	record Prog(DateTime Start, DateTime Stop, string Title, string Desc);
	static int ChIndex(string key) => Array.FindIndex(Data.Channels, x => x.Id == key || x.Tvg == key);
	static IEnumerable<Prog> Programs(int ci, DateTime from, DateTime to)
	{
		var ch = Data.Channels[ci];
		var pool = ch.Shows[0] == "*" ? Data.Titles.Where(t => !t.Tv && t.Released).Select(t => $"Х/ф «{t.Name}»").ToArray() : ch.Shows;
		long slot = ch.Slot, k = (long)Math.Floor((from - DateTime.UnixEpoch).TotalMinutes / slot);
		for (; ; k++)
		{
			var s = DateTime.UnixEpoch.AddMinutes(k * slot);
			if (s >= to) yield break;
			var title = pool[(int)((k + ci * 7) % pool.Length)];
			yield return new Prog(s, s.AddMinutes(slot), title, $"{title} — в эфире канала «{ch.Name}».");
		}
	}
	static object P(Prog p) => new { title = p.Title, desc = p.Desc, start = Data.IsoT(p.Start), stop = Data.IsoT(p.Stop) };
	static DateTime Unix(long s) => DateTime.UnixEpoch.AddSeconds(s);

	// torrents: made from the catalogue
	public sealed record Tor(string Hash, string Title, string Tracker, long Size, int Seeds, int Peers, DateTime Pub, int Q, string[] Voices, string[] Types, int Year, Title T, List<(string Path, long Len)> Files);
	public static List<Tor> Torrents()
	{
		var list = new List<Tor>();
		foreach (var t in Data.Titles.Where(t => t.Released))
			for (int i = 0; i < (t.MaxQ >= 1080 ? 2 : 1); i++)
			{
				int q = i == 0 ? t.MaxQ : 720;
				string rip = i == 0 && q == 2160 ? "UHD BDRemux HDR" : t.Cam ? "CAMRip" : t.Date.Year < 2020 ? "BDRip" : "WEB-DL";
				long mbMin = q switch { 2160 => 400, 1080 => 60, 720 => 25, _ => 8 };
				var eps = t.Episodes.Where(e => e.Air <= Data.Today).ToList();
				var files = t.Tv
					? eps.Select(e => ($"Season {e.S}/{t.Orig.Replace(' ', '.')}.S{e.S:00}E{e.E:00}.{q}p.mkv", t.Runtime * mbMin << 20)).ToList()
					: [($"{t.Orig.Replace(' ', '.')}.{t.Year}.{q}p.mkv", t.Runtime * mbMin << 20), ("Subs/rus.srt", 90_000L)];
				string orig = t.Orig != t.Name ? " / " + t.Orig : "";
				string name = t.Tv
					? $"{t.Name}{orig} / Сезон {(eps.Max(e => e.S) is var n and > 1 ? "1-" + n : "1")} ({t.Year}-{eps.Max(e => e.Air).Year}) {rip} {q}p"
					: $"{t.Name}{orig} ({t.Year}) {rip} {q}p";
				var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(name))).ToLowerInvariant();
				int seeds = (int)(t.Pop * (i == 0 ? 3 : 1)) + (int)(Data.Hash(name) % 20);
				var pub = new[] { (t.Tv ? eps.Max(e => e.Air) : t.Date).AddDays(1 + i * 30), DateTime.UtcNow.AddHours(-3) }.Min();
				list.Add(new Tor(hash, name, Data.Trackers[(t.Id + i) % 3], files.Sum(f => f.Item2), seeds, seeds / 3 + 1, pub, q,
					t.Lang == "ru" ? [] : i == 0 ? ["Дубляж", "Студия «Полночь»"] : ["Звукоряд"], [t.Tv ? "serial" : "movie"], t.Date.Year, t, files));
			}
		return list;
	}
	static Tor? ByMagnet(string link)
	{
		var m = Regex.Match(link, "btih:([0-9a-fA-F]{40})");
		var h = m.Success ? m.Groups[1].Value.ToLowerInvariant() : link.ToLowerInvariant();
		return Torrents().FirstOrDefault(t => t.Hash == h);
	}
	static string Magnet(Tor t) => $"magnet:?xt=urn:btih:{t.Hash}&dn={H.Enc(t.Title)}";

	// YouTube
	static object Yt(YtVideo v) => new
	{
		video_id = v.Id, title = v.Title, img = $"/tmdb/img/t/p/w500/y{v.Id}.png", channel = Data.YtChannels.First(c => c.Id == v.Channel).Title,
		channel_id = v.Channel, duration = v.Duration, published = Data.IsoT(DateTime.UtcNow.Date.AddDays(-v.Days)),
	};
	static object YtCh((string Id, string Title) c) => new { id = c.Id, title = c.Title, thumb = $"/tmdb/img/t/p/w185/c{c.Id}.png" };
	static IEnumerable<YtVideo> Fresh => Data.YtVideos.OrderBy(v => v.Days);

	public static void Map(WebApplication app)
	{
		// IPTV (X-App-Proof is accepted whatever it holds)
		app.MapGet("/api/iptv/playlists", (HttpContext c) => Gate(c, true) ?? H.J(new { playlists = Data.Playlists.Select(p => new { id = p.Id, name = p.Name }) }));
		app.MapGet("/api/iptv/channels", (HttpContext c) => Gate(c, true) ?? H.J(new
		{
			channels = Data.Channels.Where(x => x.Lists.Split(',').Contains(c.Q("playlist_id"))).Take(c.QI("limit", 3000))
				.Select(x => new { id = x.Id, name = x.Name, logo = $"/tmdb/img/t/p/w185/t{x.Id}.png", group = x.Group, genre = x.Genre, tvg_id = x.Tvg, catchup = new { days = x.Catchup }, quality = x.Q }),
		}));
		app.MapGet("/api/iptv/epg/now", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			var now = DateTime.UtcNow;
			return H.J(new
			{
				epg = c.Q("channel_ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(k => ChIndex(k) >= 0).Select(k =>
				{
					var two = Programs(ChIndex(k), now, now.AddMinutes(Data.Channels[ChIndex(k)].Slot + 1)).Take(2).ToList();
					return new { channel_id = k, title = two[0].Title, now = P(two[0]), next = two.Count > 1 ? P(two[1]) : null };
				}),
			});
		});
		app.MapGet("/api/iptv/epg/timeline", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			int ci = ChIndex(c.Q("channel_id"));
			if (ci < 0) return H.Err(404, "unknown channel");
			var (from, to) = Window(c);
			return H.J(new { channel_id = c.Q("channel_id"), programs = Programs(ci, from, to).Select(P) });
		});
		app.MapGet("/api/iptv/epg/range", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			var (from, to) = Window(c);
			return H.J(new
			{
				epg = c.Q("channel_ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(k => ChIndex(k) >= 0).Distinct()
					.ToDictionary(k => k, k => Programs(ChIndex(k), from, to).Select(P).ToList()),
			});
		});
		app.MapGet("/api/iptv/play", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			int ci = ChIndex(c.Q("channel_id"));
			if (ci < 0) return H.Err(404, "unknown channel");
			var ch = Data.Channels[ci];
			long start = c.QL("start");
			if (start <= 0) return H.J(new { url = $"/stub/media/live/{ch.Id}.mp4" });
			var at = Unix(start);
			if (at > DateTime.UtcNow || at < DateTime.UtcNow.AddDays(-ch.Catchup)) return H.Err(403, ch.Catchup == 0 ? "no archive on this channel" : $"archive keeps {ch.Catchup} days");
			return H.J(new { url = $"/stub/media/archive/{ch.Id}_{start}_{c.QL("duration")}.mp4" });
		});

		// YouTube
		Delegate resolve = (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			var id = c.Q("videoID");
			if (id == "") return H.Err(400, "videoID required");
			var v = Data.YtVideos.FirstOrDefault(x => x.Id == id);
			var trailer = Regex.Match(id, "^(trl|tsr)(\\d+)$") is { Success: true } m ? Data.Titles.FirstOrDefault(t => t.Id == int.Parse(m.Groups[2].Value)) : null;
			if (v == null && trailer == null) return H.J(new { data = Array.Empty<object>() });
			lock (Store.L) { var a = Store.Acc(c)!; a.YtSeen.Remove(id); a.YtSeen.Insert(0, id); }
			string[] langs = v?.Dub == true ? ["ru", "en"] : [trailer != null && id.StartsWith("tsr") ? "en" : "ru"];
			var alang = langs.Contains(c.Q("alang")) ? c.Q("alang") : langs[^1];
			string U(string q) => $"/stub/media/yt/{id}-{q}.mp4?a={alang}";
			double dur = Media.VideoSeconds;
			return H.J(new
			{
				data = new[]
				{
					new
					{
						stream = U("auto"), title = v?.Title ?? (trailer!.Name + (id.StartsWith("trl") ? " — трейлер" : " — тизер")), duration = dur, audio_lang = alang,
						qualitys = new Dictionary<string, string> { ["1080p"] = U("1080p"), ["720p"] = U("720p"), ["360p"] = U("360p") },
						sponsorblock = v?.Sponsor == true ? new object[] { new { category = "sponsor", start = 3.0, end = 7.0 }, new { category = "selfpromo", start = dur - 5, end = dur - 2 } } : [],
						audio_tracks = v?.Dub == true ? new object[] { new { lang = "ru", name = "Русский (перевод)", original = false }, new { lang = "en", name = "English", original = true } } : [],
					},
				},
			});
		};
		app.MapGet("/lite/youtube", resolve); // also answers /lite/youtube/
		app.MapGet("/lite/youtube/feed", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			var s = c.Q("search").Trim().ToLowerInvariant();
			if (s != "")
			{
				var hits = Fresh.Where(v => v.Title.ToLowerInvariant().Contains(s) || Data.YtChannels.First(x => x.Id == v.Channel).Title.ToLowerInvariant().Contains(s)).Select(Yt).ToList();
				return H.J(new { categories = new[] { new { title = $"Поиск: {c.Q("search").Trim()}", results = hits } } });
			}
			return H.J(new { categories = Fresh.GroupBy(v => v.Cat).Select(x => new { title = x.Key, results = x.Select(Yt) }) });
		});
		app.MapGet("/lite/youtube/recommend", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			List<string> seen; lock (Store.L) seen = Store.Acc(c)!.YtSeen.ToList();
			var chans = Data.YtVideos.Where(v => seen.Contains(v.Id)).Select(v => v.Channel).ToHashSet();
			return H.J(new { results = Fresh.Where(v => !seen.Contains(v.Id)).OrderByDescending(v => chans.Contains(v.Channel)).Select(Yt) });
		});
		app.MapGet("/lite/youtube/feed/subscriptions", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			HashSet<string> subs; lock (Store.L) subs = Store.Acc(c)!.YtSubs.ToHashSet();
			return H.J(new { results = Fresh.Where(v => subs.Contains(v.Channel)).Select(Yt) });
		});
		app.MapGet("/lite/youtube/channels", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			HashSet<string> subs; lock (Store.L) subs = Store.Acc(c)!.YtSubs.ToHashSet();
			return H.J(new { channels = Data.YtChannels.Where(x => subs.Contains(x.Id)).Select(YtCh) });
		});
		app.MapGet("/lite/youtube/channel", (HttpContext c) =>
		{
			if (Gate(c, true) is { } g) return g;
			var ch = Data.YtChannels.FirstOrDefault(x => x.Id == c.Q("id"));
			return ch.Id == null ? H.Err(404, "unknown channel") : H.J(new { channel = YtCh(ch), results = Fresh.Where(v => v.Channel == ch.Id).Select(Yt) });
		});
		app.MapGet("/lite/trailer/find", (HttpContext c) =>
		{
			var t = Data.Find(c.Q("type"), c.QI("id"))
				?? Data.Titles.FirstOrDefault(x => (x.Name.Equals(c.Q("title"), StringComparison.OrdinalIgnoreCase) || x.Orig.Equals(c.Q("original"), StringComparison.OrdinalIgnoreCase))
					&& (c.Q("year") == "" || x.Year == c.Q("year")));
			return H.J(new { key = t == null ? "" : "trl" + t.Id });
		});

		// torrents
		app.MapGet("/api/v2.0/indexers/all/results", (HttpContext c) =>
		{
			if (Gate(c, false) is { } g) return g;
			string ti = c.Q("title").ToLowerInvariant(), to = c.Q("title_original").ToLowerInvariant();
			int year = c.QI("year"); bool serial = c.Q("is_serial") == "2";
			var hits = Torrents().Where(t => t.T.Tv == serial && (ti != "" && t.Title.ToLowerInvariant().Contains(ti) || to != "" && t.Title.ToLowerInvariant().Contains(to))
				&& (year == 0 || serial || Math.Abs(t.Year - year) <= 1));
			return H.J(new Dictionary<string, object>
			{
				["Results"] = hits.Select(t => new Dictionary<string, object>
				{
					["MagnetUri"] = Magnet(t), ["Title"] = t.Title, ["Tracker"] = t.Tracker, ["Size"] = t.Size, ["Seeders"] = t.Seeds, ["Peers"] = t.Peers,
					["PublishDate"] = Data.IsoT(t.Pub), ["info"] = new { quality = t.Q, voices = t.Voices, types = t.Types, relased = t.Year },
				}).ToList(),
			});
		});
		app.MapGet("/api/v1.0/torrents", (HttpContext c) =>
		{
			if (Gate(c, false) is { } g) return g;
			var words = c.Q("search").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			return H.J(words.Length == 0 ? Array.Empty<object>() : Torrents().Where(t => words.All(w => t.Title.ToLowerInvariant().Contains(w))).OrderByDescending(t => t.Seeds).Select(t => new
			{
				magnet = Magnet(t), title = t.Title, tracker = t.Tracker, size = t.Size, sid = t.Seeds, pir = t.Peers, quality = t.Q,
				voices = t.Voices, types = t.Types, relased = t.Year, createTime = Data.IsoT(t.Pub),
			}).ToArray<object>());
		});
		app.MapGet("/ts/stream", (HttpContext c) =>
		{
			if (Gate(c, false) is { } g) return g;
			if (ByMagnet(c.Q("link")) is not { } t) return H.Err(404, "unknown torrent");
			DateTime first; lock (Store.L) first = Store.Swarm.TryGetValue(t.Hash, out var f) ? f : Store.Swarm[t.Hash] = DateTime.UtcNow;
			double sec = (DateTime.UtcNow - first).TotalSeconds;
			long speed = 2_000_000 + t.Seeds * 20_000L + (long)(Math.Sin(sec / 3) * 500_000), preload = 64L << 20;
			return H.J(new
			{
				title = t.Title, download_speed = (double)speed, active_peers = Math.Min(t.Peers + t.Seeds, 4 + (int)sec), total_peers = t.Peers + t.Seeds,
				connected_seeders = Math.Min(t.Seeds, 2 + (int)(sec / 2)), preloaded_bytes = Math.Min(preload, (long)(speed * sec)), preload_size = preload,
				file_stats = t.Files.Select((x, i) => new { id = i + 1, path = x.Path, length = x.Len }),
			});
		});
		app.MapMethods("/ts/stream/{name}", ["GET", "HEAD"], async (HttpContext c, string name) =>
		{
			if (Gate(c, false) is { } g) return g;
			return ByMagnet(c.Q("link")) is { } t && c.QI("index") is var i && i >= 1 && i <= t.Files.Count ? await Media.Video() : H.Err(404, "no such file");
		});

		// skip marks, weblog, device binding
		app.MapGet("/api/skip", (HttpContext c) =>
		{
			// Marks fall inside what every link serves (the sample), also when the app asks before it knows the length.
			var t = Data.Titles.FirstOrDefault(x => x.Imdb == c.Q("imdb_id")) ?? Data.Titles.FirstOrDefault(x => x.Id == c.QI("tmdb_id"));
			if (t == null || t.Tv && (c.QI("s") <= 0 || c.QI("e") <= 0)) return H.J(new { segments = Array.Empty<object>() });
			double dur = c.QI("duration") > 0 ? c.QI("duration") : Media.VideoSeconds;
			var segs = new List<object>();
			if (t.Tv) segs.Add(new { start = 1.0, end = 3.0, type = "intro" });
			segs.Add(new { start = dur - 4, end = dur, type = "credits" });
			return H.J(new { imdb_id = t.Imdb, segments = segs });
		});
		app.MapPost("/lite/weblog", H.A(async c => { app.Logger.LogInformation("weblog: {Body}", (await H.Body(c)).GetRawText()); return H.J(new { ok = true }); }));
		app.MapGet("/tg/auth/status", (HttpContext c) =>
		{
			lock (Store.L)
			{
				var a = Store.Acc(c);
				if (a == null) return H.J(new { authorized = false, revoked = false, uid_conflict = false, proof_uid = "", proof_key = "" }, 401);
				var uid = c.Q("uid");
				if (uid == "") return H.Err(400, "uid required");
				if (Store.UidOwner.TryGetValue(uid, out var owner) && owner != a)
					return H.J(new { authorized = false, revoked = false, uid_conflict = true, proof_uid = "", proof_key = "" });
				if (a.Revoked.Remove(uid)) // only the next check after a revoke; then the uid may bind again
					return H.J(new { authorized = false, revoked = true, uid_conflict = false, proof_uid = "", proof_key = "" });
				if (!a.Devices.TryGetValue(uid, out var d))
					a.Devices[uid] = d = new Dev { Uid = uid, Key = Store.Rand(16), BoundAt = DateTime.UtcNow };
				d.Label = c.Q("label"); d.Fp = c.Q("fp"); d.Sfp = c.Q("sfp"); d.LastSeen = DateTime.UtcNow;
				Store.UidOwner[uid] = a;
				Store.TokenUid[c.Token()] = uid;
				return H.J(new { authorized = true, revoked = false, uid_conflict = false, proof_uid = uid, proof_key = d.Key });
			}
		});
	}

	static (DateTime From, DateTime To) Window(HttpContext c)
	{
		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		long from = c.QL("from", now - 3600), to = c.QL("to", now + 3 * 3600);
		if (to <= from) to = from + 3600;
		if (to - from > 8 * 86400) to = from + 8 * 86400; // at most 8 days per answer
		return (Unix(from), Unix(to));
	}
}
