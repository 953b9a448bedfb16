// Backend stand-in for BRIVEBEX tests/dev (not the real server): TMDB-shaped API under /tmdb/api/3, computed from Data.
using System.Globalization;

namespace Stub;

/// <summary>
/// Answers TMDB v3-shaped JSON, computed on each request from the in-memory Data titles and people.
/// Item builds the list shape and Full the detail shape, with append_to_response parts taken from
/// Part, while Page slices any sequence 20 at a time. Discover applies the with_ and without_
/// filters, date bounds and a US certification cap, then sorts by popularity, rating or date with
/// id as tie-breaker. Unknown ids, types or parts answer TMDB's status 34 error with 404.
/// </summary>
public static class TmdbApi
{
	const int PerPage = 20;
	static IResult NotFound() => H.J(new { success = false, status_code = 34, status_message = "The resource you requested could not be found." }, 404);

	public static Dictionary<string, object?> Item(Title t)
	{
		var d = new Dictionary<string, object?>
		{
			["id"] = t.Id, ["media_type"] = t.Type, ["adult"] = false, ["poster_path"] = t.Poster, ["backdrop_path"] = t.Backdrop,
			["vote_average"] = t.Vote, ["vote_count"] = t.Votes, ["popularity"] = t.Pop, ["overview"] = t.Overview,
			["genre_ids"] = t.Genres, ["original_language"] = t.Lang, ["origin_country"] = t.Countries,
		};
		if (t.Tv) { d["name"] = t.Name; d["original_name"] = t.Orig; d["first_air_date"] = t.D; }
		else { d["title"] = t.Name; d["original_title"] = t.Orig; d["release_date"] = t.D; }
		return d;
	}

	public static Dictionary<string, object?> Page(IEnumerable<object> all, int page)
	{
		var list = all.ToList();
		page = Math.Max(1, page);
		// Unlike TMDB, which refuses page numbers above 500, any page is accepted in this stub; a
		// page past the end gives empty results.
		return new() { ["page"] = page, ["results"] = list.Skip((page - 1) * PerPage).Take(PerPage).ToList(), ["total_pages"] = Math.Max(1, (list.Count + PerPage - 1) / PerPage), ["total_results"] = list.Count };
	}

	static IEnumerable<Title> OfType(string type) => Data.Titles.Where(t => type == "all" || t.Type == type);
	static IEnumerable<Title> Recs(Title t) => Data.Titles.Where(x => x != t && x.Type == t.Type && x.Released && (x.Genres.Intersect(t.Genres).Any() || x.Director == t.Director))
		.OrderByDescending(x => (x.Collection == t.Collection && t.Collection > 0 ? 10 : 0) + x.Genres.Intersect(t.Genres).Count() + (x.Director == t.Director ? 2 : 0)).ThenByDescending(x => x.Pop);

	/// <summary>TMDB list semantics: "a,b" = all of, "a|b" = any of.</summary>
	static bool Match(string spec, Func<string, bool> has)
	{
		if (spec == "") return true;
		return spec.Contains('|') ? spec.Split('|').Any(has) : spec.Split(',').All(has);
	}
	static bool None(string spec, Func<string, bool> has) => spec == "" || !spec.Split(',', '|').Any(has);
	static readonly string[] UsCerts = ["G", "PG", "PG-13", "R", "NC-17"];

	static IEnumerable<Title> Discover(HttpContext c, string type)
	{
		var q = OfType(type);
		string P(string k) => c.Q(k);
		q = q.Where(t => Match(P("with_genres"), g => t.Genres.Contains(int.TryParse(g, out var i) ? i : -1))
			&& None(P("without_genres"), g => t.Genres.Contains(int.TryParse(g, out var i) ? i : -1))
			&& Match(P("with_origin_country"), x => t.Countries.Contains(x.ToUpperInvariant()))
			&& Match(P("with_original_language"), x => t.Lang == x)
			&& Match(P("with_crew"), x => x == t.Director.ToString() || x == t.Writer.ToString())
			&& Match(type == "tv" ? P("with_networks") : P("with_companies"), x => t.Cos.Any(i => i + "" == x))
			&& t.Votes >= c.QI("vote_count.gte", 0));
		var f = type == "tv" ? "first_air_date" : "primary_release_date";
		if (DateTime.TryParse(P(f + ".gte"), CultureInfo.InvariantCulture, out var gte)) q = q.Where(t => t.Date >= gte);
		if (DateTime.TryParse(P(f + ".lte"), CultureInfo.InvariantCulture, out var lte)) q = q.Where(t => t.Date <= lte);
		if (P("certification.lte") is { Length: > 0 } cl && Array.IndexOf(UsCerts, cl) is var ci and >= 0)
			q = q.Where(t => t.Tv || Array.IndexOf(UsCerts, t.CertUs) is >= 0 and var k && k <= ci);
		Func<Title, IComparable> key = P("sort_by") switch
		{
			"vote_average.desc" => t => t.Vote, "primary_release_date.desc" or "first_air_date.desc" => t => t.Date, _ => t => t.Pop,
		};
		return q.OrderByDescending(key).ThenBy(t => t.Id);
	}

	static object Credits(Title t) => new
	{
		id = t.Id,
		cast = t.Cast.Select((p, i) => new { id = p, name = Data.Who(p)?.Name, character = Data.Character(t, i), profile_path = $"/h{p}.png", order = i, known_for_department = "Acting" }),
		crew = new[] { (t.Director, t.Tv ? "Executive Producer" : "Director", "Directing"), (t.Writer, t.Tv ? "Writer" : "Screenplay", "Writing") }
			.Select(x => new { id = x.Item1, name = Data.Who(x.Item1)?.Name, job = x.Item2, department = x.Item3, profile_path = $"/h{x.Item1}.png" }),
	};

	static IEnumerable<object> Videos(Title t, string langs)
	{
		if (!t.Videos) return [];
		var all = new[]
		{
			new { id = "v" + t.Id + "ru", iso_639_1 = "ru", iso_3166_1 = "RU", name = "Официальный трейлер", key = "trl" + t.Id, site = "YouTube", type = "Trailer", official = true, size = 1080, published_at = Data.IsoT(t.Date.AddDays(-40)) },
			new { id = "v" + t.Id + "en", iso_639_1 = "en", iso_3166_1 = "US", name = "Teaser", key = "tsr" + t.Id, site = "YouTube", type = "Teaser", official = true, size = 1080, published_at = Data.IsoT(t.Date.AddDays(-90)) },
		};
		var ok = langs == "" ? null : langs.Split(',');
		return all.Where(v => ok == null || ok.Contains(v.iso_639_1));
	}

	static object Reviews(Title t) => Page(Data.Reviews(t).Select(r => (object)new
	{
		id = r.Id, author = r.Author, author_details = new { name = r.Author, username = r.Author.ToLowerInvariant().Replace(' ', '_'), avatar_path = (string?)null, rating = (double)r.Rating },
		content = r.Text, created_at = Data.IsoT(r.Date), url = "",
	}), 1);

	static Dictionary<string, object?> Full(HttpContext c, Title t)
	{
		var d = Item(t);
		d.Remove("genre_ids"); d.Remove("media_type");
		d["genres"] = t.Genres.Select(g => new { id = g, name = Data.Genre(g) });
		d["tagline"] = "";
		d["status"] = t.Tv ? t.Status : t.Released ? "Released" : "Post Production";
		var studio = t.Cos.Select(i => new { id = i, name = Data.Studios[i].Name, logo_path = (string?)null, origin_country = Data.Studios[i].Country }).ToArray();
		d["production_companies"] = t.Tv ? Array.Empty<object>() : studio;
		d["production_countries"] = t.Countries.Select(x => new { iso_3166_1 = x, name = Data.CountryNames.GetValueOrDefault(x, x) });
		if (t.Tv)
		{
			var next = t.NextEp; var last = t.LastEp;
			object? Ep(Ep? e) => e == null ? null : new { season_number = e.S, episode_number = e.E, air_date = Data.Iso(e.Air), name = $"Серия {e.E}", runtime = t.Runtime };
			d["networks"] = studio;
			d["created_by"] = new[] { new { id = t.Director, name = Data.Who(t.Director)?.Name, profile_path = $"/h{t.Director}.png" } };
			d["episode_run_time"] = new[] { t.Runtime };
			d["seasons"] = t.Seasons.Select(s => new { id = t.Id * 100 + s.N, season_number = s.N, name = $"Сезон {s.N}", episode_count = s.Count, air_date = Data.Iso(s.Start), poster_path = t.Poster });
			d["number_of_seasons"] = t.Seasons.Count; d["number_of_episodes"] = t.Seasons.Sum(s => s.Count);
			d["next_episode_to_air"] = Ep(next); d["last_episode_to_air"] = Ep(last);
			d["last_air_date"] = last == null ? null : Data.Iso(last.Air);
			d["in_production"] = t.Status == "Returning Series";
		}
		else
		{
			d["runtime"] = t.Runtime; d["imdb_id"] = t.Imdb;
			d["budget"] = t.Votes * 9000L; d["revenue"] = t.Released ? t.Votes * 31000L : 0;
			d["belongs_to_collection"] = t.Collection == 0 ? null : new { id = t.Collection, name = Data.Collections[t.Collection], poster_path = $"/p{t.Collection}.png", backdrop_path = $"/b{t.Collection}.png" };
		}
		foreach (var part in c.Q("append_to_response").Split(',', StringSplitOptions.RemoveEmptyEntries))
			if (Part(c, t, part) is { } v) d[part] = v;
		return d;
	}

	static object? Part(HttpContext c, Title t, string part) => part switch
	{
		"external_ids" => new { id = t.Id, imdb_id = t.Imdb, tvdb_id = t.Tv ? 80000 + t.Id : (int?)null },
		"credits" => Credits(t),
		"recommendations" => Page(Recs(t).Select(Item), 1),
		"videos" => new { id = t.Id, results = Videos(t, c.Q("include_video_language")) },
		"reviews" => Reviews(t),
		"content_ratings" when t.Tv => new { results = new[] { new { iso_3166_1 = "RU", rating = t.Age }, new { iso_3166_1 = "US", rating = t.Age == "0+" ? "TV-Y" : t.Age == "18+" ? "TV-MA" : "TV-14" } } },
		"release_dates" when !t.Tv => new
		{
			results = new[] { ("RU", t.Age), ("US", t.CertUs) }.Select(x => new { iso_3166_1 = x.Item1, release_dates = new[] { new { certification = x.Item2, type = 3, release_date = Data.IsoT(t.Date), note = "" } } }),
		},
		"images" => new
		{
			id = t.Id,
			logos = new[] { "ru", "en" }.Where(l => c.Q("include_image_language") is var f && (f == "" || f.Split(',').Contains(l)))
				.Select(l => new { file_path = $"/l{t.Id}{l}.png", iso_639_1 = l, aspect_ratio = 4.0, width = 800, height = 200 }),
		},
		_ => null,
	};

	static object PersonItem(Person p) => new
	{
		id = p.Id, media_type = "person", name = p.Name, known_for_department = p.Dept, profile_path = $"/h{p.Id}.png", adult = false,
		known_for = Works(p.Id).OrderByDescending(t => t.Pop).Take(3).Select(Item),
	};
	static IEnumerable<Title> Works(int pid) => Data.Titles.Where(t => t.Cast.Contains(pid) || t.Director == pid || t.Writer == pid);

	public static void Map(WebApplication app)
	{
		var g = app.MapGroup("/tmdb/api/3");
		// TMDB's trending/all also returns people; here every type, all included, yields only
		// titles. Week is not a weekly window but popularity, doubled for titles dated within the
		// last year.
		g.MapGet("/trending/{type}/week", (HttpContext c, string type) =>
			H.J(Page(OfType(type).Where(t => t.Released)
				.OrderByDescending(t => t.Pop * (t.Date > Data.Today.AddYears(-1) ? 2 : 1)).Select(Item), c.QI("page", 1))));
		g.MapGet("/{type}/popular", (HttpContext c, string type) => H.J(Page(OfType(type).Where(t => t.Released).OrderByDescending(t => t.Pop).Select(Item), c.QI("page", 1))));
		g.MapGet("/{type}/top_rated", (HttpContext c, string type) =>
			H.J(Page(OfType(type).Where(t => t.Votes >= 300).OrderByDescending(t => t.Vote).ThenByDescending(t => t.Votes).Select(Item), c.QI("page", 1))));
		g.MapGet("/movie/now_playing", (HttpContext c) =>
		{
			var from = Data.Today.AddDays(-90);
			var res = Page(Data.Titles.Where(t => !t.Tv && t.Released && t.Date >= from).OrderByDescending(t => t.Pop).Select(Item), c.QI("page", 1));
			res["dates"] = new { minimum = Data.Iso(from), maximum = Data.Iso(Data.Today) };
			return H.J(res);
		});
		g.MapGet("/discover/{type}", (HttpContext c, string type) => type is "movie" or "tv" ? H.J(Page(Discover(c, type).Select(Item), c.QI("page", 1))) : NotFound());
		g.MapGet("/search/multi", (HttpContext c) =>
		{
			var q = c.Q("query").Trim().ToLowerInvariant();
			if (q == "") return H.J(Page([], 1));
			var titles = Data.Titles.Where(t => t.Name.ToLowerInvariant().Contains(q) || t.Orig.ToLowerInvariant().Contains(q))
				.Select(t => (Pop: t.Pop, O: (object)Item(t)));
			var people = Data.People.Where(p => p.Name.ToLowerInvariant().Contains(q))
				.Select(p => (Pop: Works(p.Id).Sum(t => t.Pop) / 10, O: PersonItem(p)));
			return H.J(Page(titles.Concat(people).OrderByDescending(x => x.Pop).Select(x => x.O), c.QI("page", 1)));
		});
		g.MapGet("/collection/{id:int}", (int id) => !Data.Collections.TryGetValue(id, out var name) ? NotFound() : H.J(new
		{
			id, name, overview = "Все фильмы франшизы.", poster_path = $"/p{id}.png", backdrop_path = $"/b{id}.png",
			parts = Data.Titles.Where(t => t.Collection == id).OrderBy(t => t.Date).Select(Item),
		}));
		g.MapGet("/person/{id:int}", (int id) => Data.Who(id) is not { } p ? NotFound() : H.J(new
		{
			id, name = p.Name, known_for_department = p.Dept, profile_path = $"/h{id}.png", birthday = $"{1960 + id % 35}-0{1 + id % 9}-1{id % 10}", place_of_birth = p.Name.Any(char.IsAsciiLetter) ? "USA" : "Россия",
			biography = $"{p.Name} — {(p.Dept == "Acting" ? "актёр" : p.Dept == "Writing" ? "сценарист" : "режиссёр")}, известный по работам: {string.Join(", ", Works(id).Select(t => "«" + t.Name + "»"))}.",
			popularity = Works(id).Sum(t => t.Pop) / 10, imdb_id = "nm9" + id.ToString("D6"),
		}));
		g.MapGet("/person/{id:int}/combined_credits", (int id) => Data.Who(id) is null ? NotFound() : H.J(new
		{
			id,
			cast = Data.Titles.Where(t => t.Cast.Contains(id)).Select(t => { var d = Item(t); d["character"] = Data.Character(t, Array.IndexOf(t.Cast, id)); d["credit_id"] = $"c{t.Id}_{id}"; return d; }),
			crew = Data.Titles.Where(t => t.Director == id || t.Writer == id).Select(t => { var d = Item(t); d["job"] = t.Director == id ? (t.Tv ? "Executive Producer" : "Director") : "Screenplay"; d["credit_id"] = $"w{t.Id}_{id}"; return d; }),
		}));
		g.MapGet("/tv/{id:int}/season/{n:int}", (int id, int n) => Data.Find("tv", id) is not { } t || t.Seasons.FirstOrDefault(s => s.N == n) is not { } s ? NotFound() : H.J(new
		{
			id = id * 100 + n, name = $"Сезон {n}", season_number = n, air_date = Data.Iso(s.Start), poster_path = t.Poster, overview = $"{n}-й сезон сериала «{t.Name}».",
			episodes = t.Episodes.Where(e => e.S == n).Select(e => new
			{
				id = id * 10000 + n * 100 + e.E, episode_number = e.E, season_number = n, name = $"Серия {e.E}", air_date = Data.Iso(e.Air), runtime = t.Runtime,
				overview = e.Air <= Data.Today ? $"{t.Name}: сезон {n}, серия {e.E}." : "", still_path = $"/s{id}_{n}_{e.E}.png", vote_average = Math.Round(t.Vote - 0.3 + (e.E % 4) * 0.2, 1),
			}),
		}));
		g.MapGet("/{type}/{id:int}", (HttpContext c, string type, int id) => Data.Find(type, id) is { } t ? H.J(Full(c, t)) : NotFound());
		g.MapGet("/{type}/{id:int}/{part}", (HttpContext c, string type, int id, string part) =>
			Data.Find(type, id) is not { } t ? NotFound() :
			part switch
			{
				"recommendations" => H.J(Page(Recs(t).Select(Item), c.QI("page", 1))),
				_ => Part(c, t, part) is { } v ? H.J(v) : NotFound(),
			});
	}
}
