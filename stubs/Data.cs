// Backend stand-in for BRIVEBEX tests/dev (not the real server): the small catalogue every answer is computed from.
using System.Globalization;

namespace Stub;

public sealed record Person(int Id, string Name, string Dept);
public sealed record Season(int N, int Count, DateTime Start); // episodes air weekly from Start
public sealed record Ep(int S, int E, DateTime Air);
public sealed record Channel(string Id, string Name, string Group, string Genre, string Tvg, int Catchup, string Q, string Lists, int Slot, string[] Shows);
public sealed record YtVideo(string Id, string Title, string Channel, string Duration, string Cat, int Days, bool Sponsor, bool Dub);

public sealed class Title
{
	public string Type = "movie", Name = "", Orig = "", Lang = "ru", Overview = "", Age = "", CertUs = "", Status = "";
	public int Id, Runtime, Director, Writer, Studio, Collection, Votes, MaxQ = 1080;
	public double Vote, Pop;
	public DateTime Date;
	public int[] Genres = [], Cast = [], Also = []; // platforms' networks/companies
	public string[] Countries = [];
	public List<Season> Seasons = [];
	public bool Videos = true;

	public bool Tv => Type == "tv";
	public string Key => Type + ":" + Id;
	public string Imdb => "tt9" + Id.ToString("D6");
	public int KpId => 7_000_000 + Id;
	public string Year => Date.Year.ToString();
	public string D => Data.Iso(Date);
	public bool Released => Date <= Data.Today;
	public bool Cam => MaxQ < 720;
	public bool Kids => Genres.Any(g => g is 16 or 10751 or 10762) && Age is "0+" or "6+";
	public IEnumerable<int> Cos => Also.Prepend(Studio);
	public string Poster => $"/p{Id}.png";
	public string Backdrop => $"/b{Id}.png";
	public IEnumerable<Ep> Episodes => Seasons.SelectMany(s => Enumerable.Range(1, s.Count).Select(e => new Ep(s.N, e, s.Start.AddDays(7 * (e - 1)))));
	public Ep? NextEp => Episodes.FirstOrDefault(e => e.Air > Data.Today);
	public Ep? LastEp => Episodes.LastOrDefault(e => e.Air <= Data.Today);
	public string GenreText => string.Join(", ", Genres.Take(2).Select(g => Data.Genre(g)));
	public string Meta => string.Join(" · ", new[] { Year, GenreText, Tv ? $"{Seasons.Count} сез." : Data.Dur(Runtime) }.Where(s => s != ""));
	public string RuStatus => !Tv ? "" : Status switch
	{
		"Returning Series" => NextEp != null ? "Выходит" : "Продлён",
		"Ended" => "Завершён", "Canceled" => "Закрыт", _ => "",
	};
}

public static class Data
{
	public static DateTime Today => DateTime.UtcNow.Date;
	public static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	public static string IsoT(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
	public static string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
	public static string Dur(int min) => min <= 0 ? "" : min >= 60 ? $"{min / 60} ч {min % 60} мин" : $"{min} мин";
	/// <summary>"2021-03-12", or "+18"/"-25" days from today, so the catalogue always has something new and upcoming.</summary>
	static DateTime Day(string s) => s[0] is '+' or '-' ? Today.AddDays(int.Parse(s)) : DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
	static int[] Ids(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
	public static uint Hash(string s) { uint h = 2166136261; foreach (char c in s) h = (h ^ c) * 16777619; return h; }

	public static readonly Dictionary<int, string> Genres = new()
	{
		[28] = "Боевик", [12] = "Приключения", [16] = "Мультфильм", [35] = "Комедия", [80] = "Криминал", [99] = "Документальный",
		[18] = "Драма", [10751] = "Семейный", [14] = "Фэнтези", [36] = "История", [27] = "Ужасы", [9648] = "Детектив",
		[10749] = "Мелодрама", [878] = "Фантастика", [53] = "Триллер", [10752] = "Военный",
		[10759] = "Боевик и Приключения", [10762] = "Детский", [10765] = "НФ и Фэнтези", [10768] = "Война и Политика",
	};
	public static string Genre(int id) => Genres.GetValueOrDefault(id, "");
	public static readonly Dictionary<string, string> CountryNames = new()
	{ ["RU"] = "Россия", ["US"] = "США", ["GB"] = "Великобритания", ["FR"] = "Франция", ["NZ"] = "Новая Зеландия" };

	// Studios 5xx are film companies, 6xx are networks (series); platforms' ones added in Data().
	public static readonly Dictionary<int, (string Name, string Country)> Studios = new()
	{
		[501] = ("Северная студия", "RU"), [502] = ("Киностудия «Ладога»", "RU"), [503] = ("Brightline Pictures", "US"),
		[504] = ("Atelier Sept", "FR"), [601] = ("Первый стрим", "RU"), [602] = ("Nova+", "US"), [603] = ("Малыш ТВ", "RU"),
	};
	// The app's platforms: [id, TMDB networks (tv), companies (movies; "-" none), titles they carry, country, name].
	public static readonly Dictionary<string, string[]> Platforms = ("kinopoisk 3871 105339 101,110,201 RU Кинопоиск;okko 3923 118254 103,104,203 RU Okko;"
		+ "ivi 3827 121178 102,107,206 RU Иви;wink 4070 - 206 RU Wink;start 2859 111271 113,205 RU START;premier 2493 - 205 RU Premier;kion 4185 - 201 RU KION;"
		+ "netflix 213 178464 105,202 US Netflix;hbo 49|3186 3268 106,204 US HBO;apple 2552 194232 109,202 US Apple TV+;disney 2739 2 104,111,203 US Disney+;"
		+ "amazon 1024 20580 105,204 US Prime Video").Split(';').Select(s => s.Split(' ', 6)).ToDictionary(p => p[0]);
	static Data()
	{
		foreach (var p in Platforms.Values)
		{
			foreach (var n in (p[1] + "|" + p[2]).Split('|')) if (int.TryParse(n, out var i)) Studios[i] = (p[5], p[4]);
			foreach (var t in Titles.Where(t => p[3].Split(',').Contains(t.Id + ""))) t.Also = [.. t.Also, int.Parse(p[t.Tv ? 1 : 2].Split('|')[0])];
		}
	}
	public static readonly Dictionary<int, string> Collections = new() { [901] = "Северный ветер — коллекция" };

	public static readonly List<Person> People =
	[
		new(1001, "Анна Ветрова", "Acting"), new(1002, "Игорь Светлов", "Acting"), new(1003, "Мария Озёрная", "Acting"),
		new(1004, "Пётр Громов", "Acting"), new(1005, "Ольга Лесная", "Acting"), new(1006, "Денис Кравец", "Acting"),
		new(1007, "Elena Marsh", "Acting"), new(1008, "Tom Harlow", "Acting"), new(1009, "Вера Полозова", "Acting"),
		new(1010, "Алексей Туманов", "Directing"), new(1011, "Ирина Стужева", "Directing"), new(1012, "John Reddle", "Directing"),
		new(1013, "Сергей Ладогин", "Writing"), new(1014, "Nora Finch", "Writing"), new(1015, "Кирилл Дымов", "Directing"),
	];
	public static Person? Who(int id) => People.FirstOrDefault(p => p.Id == id);

	static Title M(int id, string name, string orig, string date, double vote, int votes, double pop, string genres, string countries,
		string lang, int rt, string cast, int dir, int wr, int studio, string age, string us, string overview, int coll = 0, int q = 1080, bool videos = true) => new()
	{
		Id = id, Name = name, Orig = orig, Date = Day(date), Vote = vote, Votes = votes, Pop = pop, Genres = Ids(genres),
		Countries = countries.Split(','), Lang = lang, Runtime = rt, Cast = Ids(cast), Director = dir, Writer = wr, Studio = studio,
		Age = age, CertUs = us, Overview = overview, Collection = coll, MaxQ = q, Videos = videos,
	};

	/// <summary>Series: seasons as "count@start" items, start absolute or relative to today.</summary>
	static Title S(int id, string name, string orig, string seasons, double vote, int votes, double pop, string genres, string countries,
		string lang, int rt, string cast, int creator, int wr, int network, string age, string status, string overview, int q = 1080, bool videos = true)
	{
		var ss = seasons.Split(',').Select((x, i) => { var p = x.Split('@'); return new Season(i + 1, int.Parse(p[0]), Day(p[1])); }).ToList();
		var t = M(id, name, orig, Iso(ss[0].Start), vote, votes, pop, genres, countries, lang, rt, cast, creator, wr, network, age, "", overview, 0, q, videos);
		t.Type = "tv"; t.Seasons = ss; t.Status = status;
		return t;
	}

	public static readonly List<Title> Titles =
	[
		M(101, "Тихая гавань", "Quiet Harbor", "2021-03-12", 7.4, 1520, 88, "18,53", "RU", "ru", 118, "1001,1002,1004", 1010, 1013, 501, "16+", "R",
			"Смотритель маяка находит в шторм лодку без экипажа."),
		M(102, "Тихая гавань", "Tikhaya gavan", "1998-10-02", 6.9, 420, 12, "18", "RU", "ru", 97, "1009,1004", 1015, 1013, 502, "12+", "PG-13",
			"Семья рыбаков остаётся в пустеющем посёлке.", q: 720, videos: false),
		M(103, "Северный ветер", "North Wind", "2019-11-20", 7.9, 3100, 64, "12,10751", "RU", "ru", 104, "1003,1006", 1011, 1013, 501, "6+", "PG",
			"Девочка и пёс ведут домой отбившегося оленёнка.", coll: 901),
		M(104, "Северный ветер 2", "North Wind 2", "2023-12-01", 7.2, 1800, 71, "12,10751,14", "RU", "ru", 110, "1003,1006,1005", 1011, 1013, 501, "6+", "PG",
			"Героиня ищет ветер, что приносит весну.", coll: 901),
		M(105, "Стеклянный город", "Glass City", "2022-06-17", 8.1, 9800, 140, "878,28,53", "US", "en", 136, "1007,1008", 1012, 1014, 503, "16+", "PG-13",
			"Инженер системы наблюдения становится её мишенью.", q: 2160),
		M(106, "Последний рейс", "The Last Run", "2020-02-14", 6.8, 2200, 40, "28,80", "US", "en", 101, "1008,1002", 1012, 1014, 503, "18+", "R",
			"Последний заказ дальнобойщика: груз ищут все."),
		M(107, "Лисий хвост", "Fox Tail", "2018-08-30", 7.6, 5400, 55, "16,10751,35", "RU", "ru", 82, "1005,1001", 1015, 1013, 502, "0+", "G",
			"Лисёнок спорит, что перехитрит весь лес."),
		M(108, "Дом у реки", "La maison près de la rivière", "2016-04-07", 7.0, 890, 20, "10749,18", "FR,RU", "fr", 112, "1009,1007", 1011, 1014, 504, "16+", "PG-13",
			"Две семьи наследуют один дом на Луаре.", videos: false),
		M(109, "Код молчания", "Code of Silence", "2024-09-05", 7.3, 2600, 95, "9648,80,53", "GB", "en", 124, "1007,1004", 1012, 1014, 503, "18+", "R",
			"Лингвист расшифровывает записки шантажиста.", q: 2160),
		M(110, "Полярная ночь", "Polar Night", "-25", 6.5, 300, 120, "27,53", "RU", "ru", 99, "1002,1009", 1010, 1013, 501, "18+", "R",
			"Зимовщики слышат по рации голос пропавшего.", q: 480),
		M(111, "Хроники Ледяного моря", "Ice Sea Chronicles", "+18", 0, 0, 60, "14,12", "US,NZ", "en", 148, "1008,1003", 1012, 1014, 503, "12+", "PG-13",
			"Картограф уходит за край известных карт."),
		M(112, "Фронтовой дневник", "Front Diary", "2015-05-08", 8.3, 4100, 30, "10752,18,36", "RU", "ru", 131, "1004,1006", 1010, 1013, 502, "16+", "R",
			"Правнучка находит дневник связиста.", videos: false),
		M(113, "Шумный праздник", "Noisy Holiday", "1997-12-21", 5.9, 700, 18, "35,10751", "RU", "ru", 95, "1001,1005,1006", 1015, 1013, 502, "12+", "PG",
			"Новый год в квартире, где идёт ремонт."),
		S(201, "Участок 9", "Precinct 9", "8@2019-09-15,8@2020-09-13,10@-21", 8.0, 4300, 110, "80,18,9648", "RU", "ru", 52, "1002,1003,1004", 1010, 1013, 601,
			"16+", "Returning Series", "Будни районного отдела полиции."),
		S(202, "Станция «Орбита»", "Orbit Station", "10@2020-01-10,10@2021-01-08", 7.7, 6100, 90, "10765,18", "US", "en", 45, "1007,1008", 1012, 1014, 602,
			"16+", "Ended", "Станция теряет связь с Землёй.", q: 2160),
		S(203, "Лесные друзья", "Forest Friends", "26@2021-02-01,26@2022-02-07", 7.1, 350, 35, "16,10762,10751", "RU", "ru", 11, "1005,1001", 1015, 1013, 603,
			"0+", "Returning Series", "Ёжик, белка и барсук изучают лес."),
		S(204, "Тёмные воды", "Dark Waters", "6@2022-10-03,6@+40", 7.9, 2900, 70, "9648,18", "GB", "en", 58, "1007,1009", 1014, 1014, 602,
			"18+", "Returning Series", "После шторма находят машину, пропавшую 20 лет назад."),
		S(205, "Большая перемена", "Big Break", "12@2018-03-05,12@2019-03-04,12@2020-03-02", 6.8, 800, 25, "35,10751", "RU", "ru", 24, "1001,1006", 1015, 1013, 601,
			"12+", "Ended", "Молодая учительница и её класс.", videos: false),
		S(206, "Рубеж", "The Line", "8@2023-05-20", 7.5, 1300, 50, "10768,18,10759", "RU", "ru", 48, "1004,1002,1006", 1010, 1013, 601,
			"16+", "Canceled", "Восемь дней на пограничной заставе."),
	];
	public static Title? Find(string type, int id) => Titles.FirstOrDefault(t => t.Type == type && t.Id == id);
	public static Title? Find(string key) { var p = key.Split(':'); return p.Length == 2 && int.TryParse(p[1], out var id) ? Find(p[0], id) : null; }

	public static readonly string[] Characters = ["Андрей", "Лиза", "Капитан Рябов", "Доктор Левина", "Марк", "Соня", "Инспектор Грей", "Ника", "Отец Фёдор", "Алиса"];
	public static string Character(Title t, int i) => Characters[(t.Id + i * 3) % Characters.Length];

	// Reviews: (author, rating 1..10, sentiment, text with {0} = title).
	public static readonly (string Author, int Rating, string Sentiment, string Text)[] ReviewPool =
	[
		("Кинокот", 9, "positive", "«{0}» держит в напряжении до конца."),
		("Марина_В", 7, "neutral", "У «{0}» отличная атмосфера, но середина провисает."),
		("filmbuff", 4, "negative", "От «{0}» ждал большего: финал скомкан."),
		("Сева Ночной", 8, "positive", "Пересматривал «{0}» дважды."),
		("Alex R.", 6, "neutral", "«{0}» — крепкое кино на вечер."),
	];
	public static IEnumerable<(string Id, string Author, int Rating, string Sentiment, string Text, DateTime Date)> Reviews(Title t) =>
		!t.Released ? [] : Enumerable.Range(0, 2 + t.Id % 2).Select(i =>
		{
			var r = ReviewPool[(t.Id + i * 2) % ReviewPool.Length];
			return ($"r{t.Id}_{i}", r.Author, r.Rating, r.Sentiment, string.Format(r.Text, t.Name), t.Date.AddDays(10 + 17 * i));
		});

	// Awards: (title id, ceremony, year, won, key, category).
	public static readonly (int Id, string Title, int Year, bool Won, string Key, string For)[] Awards =
	[
		(105, "Премия «Золотой объектив»", 2023, true, "vfx", "Лучшие визуальные эффекты"),
		(105, "Премия «Золотой объектив»", 2023, false, "picture", "Лучший фильм"),
		(105, "Фестиваль «Ночной экран»", 2022, true, "audience", "Приз зрительских симпатий"),
		(112, "Фестиваль «Северное сияние»", 2015, true, "director", "Лучшая режиссура"),
		(112, "Фестиваль «Северное сияние»", 2015, false, "actor", "Лучшая мужская роль"),
		(201, "Премия «Телеэкран»", 2021, false, "series", "Лучший драматический сериал"),
		(103, "Фестиваль детского кино «Компас»", 2020, true, "family", "Лучший семейный фильм"),
	];

	// Dubs offered by the stream servers: (name, other spellings, generic label?).
	public static readonly (string Name, string[] Names, bool Generic)[] Voices =
	[
		("Дубляж", ["Дубляж", "Полное дублирование"], true),
		("Студия «Полночь»", ["Студия «Полночь»", "Polnoch"], false),
		("Звукоряд", ["Звукоряд", "Zvukoryad"], false),
		("Оригинал", ["Оригинал", "Original"], true),
	];

	// Stream servers and other sources: (name, title, state). Down servers give no streams.
	public static readonly (string Name, string Title, string State)[] Sources =
	[
		("srv1", "Сервер 1", "ok"), ("srv2", "Сервер 2", "slow"), ("srv3", "Сервер 3 (поиск по названию)", "ok"), ("srv4", "Сервер 4", "down"),
		("torrents", "Торренты", "ok"), ("youtube", "YouTube", "ok"), ("iptv", "ТВ-каналы", "ok"), ("kp", "Рейтинги КП", "disabled"),
	];

	// IPTV: (id, name, group, genre, tvg, catchup days, quality, playlists, slot minutes, shows; "*" = catalogue films).
	public static readonly Channel[] Channels =
	[
		new("c1", "Стенд Первый", "Федеральные", "Общие", "stend1", 7, "FHD", "main", 60, ["Доброе утро", "Новости", "Ток-шоу «Вечер»"]),
		new("c2", "Новости 24", "Новости", "Новости", "news24", 3, "HD", "main", 30, ["Новости", "Погода", "Итоги часа"]),
		new("c3", "Кинозал", "Кино", "Фильмы", "kinozal", 7, "FHD", "main,local", 120, ["*"]),
		new("c4", "Мульт ТВ", "Детские", "Детские", "multtv", 0, "HD", "main", 30, ["Лесные друзья", "Мультпарад", "Сказка на ночь"]),
		new("c5", "Спорт Арена", "Спорт", "Спорт", "sportarena", 1, "FHD", "main", 90, ["Футбол", "Хоккей", "Биатлон"]),
		new("c6", "Музыка+", "Музыка", "Музыка", "musicplus", 0, "", "local", 60, ["Хит-парад", "Живой звук", "Ночной эфир"]),
		new("c7", "Городской", "Региональные", "Общие", "gorod", 2, "", "local", 45, ["Городские новости", "Пробки и погода", "Вечерний город"]),
		new("c8", "Наука и мир", "Познавательные", "Познавательные", "nauka", 3, "HD", "main", 60, ["Как это устроено", "Тайны космоса", "Дикая природа"]),
	];
	public static readonly (string Id, string Name)[] Playlists = [("main", "Основной"), ("local", "Региональные")];

	// YouTube: channels and videos (id, title, channel, duration, category, days ago, sponsor segments?, dubbed audio?).
	public static readonly (string Id, string Title)[] YtChannels =
		[("ch_kino", "Киноразбор"), ("ch_nauka", "Наука просто"), ("ch_games", "Игровая"), ("ch_travel", "Дороги")];
	public static readonly YtVideo[] YtVideos =
	[
		new("yt_a1", "Разбор «Стеклянного города»: что показали", "ch_kino", "14:32", "Кино", 2, true, false),
		new("yt_a2", "Десять фильмов на осень", "ch_kino", "21:05", "Кино", 9, false, false),
		new("yt_b1", "Почему небо голубое", "ch_nauka", "8:12", "Наука", 1, false, true),
		new("yt_b2", "Как устроен реактор", "ch_nauka", "17:40", "Наука", 15, true, true),
		new("yt_c1", "Обзор новой стратегии", "ch_games", "25:10", "Игры", 3, true, false),
		new("yt_c2", "Спидран за двадцать минут", "ch_games", "20:00", "Игры", 30, false, false),
		new("yt_d1", "Байкал зимой", "ch_travel", "12:00", "Путешествия", 5, false, true),
		new("yt_d2", "Дорога на Памир", "ch_travel", "31:15", "Путешествия", 40, false, false),
	];

	public static readonly string[] Trackers = ["Кинобаза", "OpenBay", "TrackerOne"];
}
