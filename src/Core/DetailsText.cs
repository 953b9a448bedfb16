namespace Brivebex.Core;

/// <summary>
/// Чистые решения про то, как окно деталей печатает факты о тайтле: категория с
/// годом, разбор оценок по площадкам, состояние серии в списке, строка прогресса.
/// </summary>
public static class DetailsText
{
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the array must start with Sunday.
    /// </summary>
    static readonly string[] WeekdaysDat = ["воскресеньям", "понедельникам", "вторникам", "средам", "четвергам", "пятницам", "субботам"];

    /// <summary>«Сериал · 2026 · США, Канада · TV-14 · новые серии по вторникам».</summary>
    public static string Kicker(MediaDetails d, TitleInfo? t, string airDay)
    {
        var parts = new List<string> { d.IsTv ? "Сериал" : "Фильм" };
        if (!string.IsNullOrEmpty(d.Year)) parts.Add(d.Year);
        var c = Countries.Join(d.Countries, 2);
        if (c != "") parts.Add(c);
        // Runtime is shown for films only.
        if (!d.IsTv && d.RuntimeMin > 0) parts.Add(RuText.Runtime(d.RuntimeMin));
        // A non-empty age from TitleInfo wins over d.AgeRating.
        string rating = t?.Age is { Length: > 0 } a ? a : d.AgeRating;
        if (!string.IsNullOrEmpty(rating)) parts.Add(rating);
        if (airDay != "") parts.Add("новые серии по " + airDay);
        return string.Join(" · ", parts);
    }

    /// <summary>День недели, в который идёт следующая серия — по двум последним эпизодам
    /// сезона с известной датой выхода.</summary>
    public static string WeeklyDay(MediaDetails d)
    {
        if (d.SeriesStatus != "Выходит") return "";
        foreach (var s in d.Seasons)
        {
            // Only parseable dates are kept, which is what lets WeekdayOf below dereference Ymd
            // with "!".
            var dated = s.Episodes.Where(e => RuText.Ymd(e.AirDate) != null).ToList();
            // The first season that has a future dated episode decides the result. Later seasons
            // are never checked.
            var next = dated.FirstOrDefault(e => RuText.DaysFromToday(e.AirDate) > 0);
            if (next == null) continue;
            // TakeLast(2) picks the last two in list order. These are the latest aired only when
            // episodes are listed by air date.
            var past = dated.Where(e => RuText.DaysFromToday(e.AirDate) <= 0).TakeLast(2).ToList();
            if (past.Count < 2) return "";
            var day = WeekdayOf(next.AirDate!);
            // Both past episodes must be exactly 7 days apart and fall on the same weekday as the
            // next one. For example, offsets of -14 and -7 give a gap of 7.
            return RuText.DaysFromToday(past[1].AirDate) - RuText.DaysFromToday(past[0].AirDate) == 7
                && past.All(e => WeekdayOf(e.AirDate!) == day) ? WeekdaysDat[(int)day] : "";
        }
        return "";
    }

    /// <summary>Плитка с оценкой: вид, площадка, значение.</summary>
    public sealed record Tile(string Kind, string Label, string Value);

    /// <summary>Плитки с оценками: площадки из справки, затем TMDB (от 10 голосов) и
    /// MyShows — только там, где есть оценка.</summary>
    public static List<Tile> Tiles(TitleInfo? t, MediaDetails d, double myShows10)
    {
        var tiles = new List<Tile>();
        foreach (var r in t?.Ratings ?? [])
            tiles.Add(new Tile(r.L == "КП" ? "kp" : r.L == "IMDb" ? "imdb" : "x", r.L, r.V));
        // A TMDB score with fewer than 10 votes is left out.
        if (d.Rating > 0 && d.Votes >= 10)
            tiles.Add(new Tile("tmdb", "TMDB", RuText.Rating(d.Rating)));
        if (myShows10 > 0) tiles.Add(new Tile("ms", "MyShows", RuText.Rating(myShows10)));
        return tiles;
    }

    /// <summary>Статус сериала → вид: live / axed / soon / ended.</summary>
    public static string StatusKind(string s) => s switch
    {
        "Выходит" or "Продлён" => "live",
        "Закрыт" => "axed",
        "В производстве" or "Анонсирован" or "Пилот" => "soon",
        _ => "ended",
    };

    /// <summary>Первая непустая роль человека; нет — пусто.</summary>
    public static string FirstRole(IEnumerable<string> roles) => roles.Select(r => r.Trim()).FirstOrDefault(r => r != "") ?? "";

    /// <summary>«1 сезон, 5 серия» / «5 серия».</summary>
    public static string EpWord(MediaDetails d, int s, int e) =>
        d.Seasons.Count > 1 ? $"{s} сезон, {e} серия" : $"{e} серия";

    /// <summary>Строка на «Смотреть дальше»: «осталось ~1 ч 17 мин» или, когда длительность
    /// неизвестна, «с 1:14:02».</summary>
    public static string ResumeLeft(double posSec, int runtimeMin)
    {
        if (posSec <= 0) return "";
        // An unknown runtime (0) makes total 0. Only the timestamp branch can then produce text.
        double total = runtimeMin * 60;
        // Time left is shown only when more than 30 seconds remain.
        if (total > posSec + 30) return "осталось " + RuText.Duration(total - posSec);
        // When the runtime is known and under 30 seconds remain, or the position is past the end,
        // nothing is shown.
        if (runtimeMin > 0) return "";
        var ts = TimeSpan.FromSeconds(posSec);
        // For example, 4442 s gives "1:14:02". Under an hour the format is "m:ss".
        return "с " + (ts.Hours > 0 ? $"{ts.Hours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes}:{ts.Seconds:00}");
    }

    /// <summary>Состояние серии — что показывает её строка в списке.</summary>
    public enum EpState { Soon, Watched, Progress, Normal }

    /// <summary>Строка серии: дата · длительность, или «выйдет …» (предстоящая),
    /// «вышла сегодня / вчера / N дней назад» (свежая), или «осталось …» с полоской прогресса
    /// у незавершённой. MetaGold — подпись выделена золотым.</summary>
    public sealed record EpisodeView(EpState State, bool IsNew, string Meta, bool MetaGold,
                               double Progress, string SoonDate);

    public static EpisodeView Episode(Episode ep, int season, HistoryItem? h, HashSet<string> watched)
    {
        var days = RuText.DaysFromToday(ep.AirDate);
        // A null days value (unknown air date) is not > 0, so such episodes fall through as
        // already aired.
        if (days is > 0)  // не вышла — строка информационная
        {
            var day = RuText.DayMonth(ep.AirDate);
            return new EpisodeView(EpState.Soon, false, "выйдет " + day, false, 0, day);
        }
        // ago is null when the date is unknown, which keeps fresh false.
        int? ago = -days;
        // The key format "season:number" must match how the watched set is filled.
        bool w = watched.Contains($"{season}:{ep.Number}");
        // Fresh means unwatched and aired 0 to 6 days ago.
        bool fresh = !w && ago is >= 0 and <= 6;
        string meta = string.Join(" · ", new[] { RuText.ShortDate(ep.AirDate), ep.Runtime }
            .Where(x => !string.IsNullOrEmpty(x)));
        // Watched takes precedence over any saved progress.
        if (w) return new EpisodeView(EpState.Watched, false, meta, false, 0, "");
        // Progress counts only strictly between 2% and 95%. Outside that range the episode is
        // treated as not started or finished.
        if (h != null && h.Season == season && h.Episode == ep.Number && h.Progress is > 0.02 and < 0.95)
        {
            // For example, 45 min at progress 0.4 leaves 45*60*0.6 = 1620 s.
            string left = ep.RuntimeMin > 0 ? "осталось " + RuText.Duration(ep.RuntimeMin * 60 * (1 - h.Progress)) : "";
            // A fresh episode keeps IsNew here, but its label gives way to the time left. The date
            // meta is used when the runtime is unknown.
            return new EpisodeView(EpState.Progress, fresh, left != "" ? left : meta, false, h.Progress, "");
        }
        if (fresh)
        {
            // ago is non-null here because fresh requires it to be in 0..6.
            string label = ago == 0 ? "вышла сегодня"
                : ago == 1 ? "вышла вчера"
                : $"вышла {ago} {RuText.Plural(ago!.Value, "день", "дня", "дней")} назад";
            return new EpisodeView(EpState.Normal, true,
                string.Join(" · ", new[] { label, ep.Runtime }.Where(x => !string.IsNullOrEmpty(x))),
                true, 0, "");
        }
        return new EpisodeView(EpState.Normal, false, meta, false, 0, "");
    }

    /// <summary>Строка под названием сериала: «2 сезона · 16 серий».</summary>
    public static string SeriesSub(MediaDetails d)
    {
        var bits = new List<string>();
        if (d.Seasons.Count > 0) bits.Add($"{d.Seasons.Count} {RuText.Plural(d.Seasons.Count, "сезон", "сезона", "сезонов")}");
        // A declared EpisodeCount is preferred. The count of loaded episodes is used only when it
        // is 0 or less.
        int total = d.Seasons.Sum(s => s.EpisodeCount > 0 ? s.EpisodeCount : s.Episodes.Count);
        if (total > 0) bits.Add($"{total} {RuText.Plural(total, "серия", "серии", "серий")}");
        return string.Join(" · ", bits);
    }

    /// <summary>
    /// Подпись качества на кнопке озвучки: 2160p — 4K, 1440p — 2K, 1080p — FHD, 720p — HD,
    /// ниже — SD, «auto» — «Авто»; прочее как есть.
    /// </summary>
    public static string QLabel(string q) => q switch
    {
        "auto" => "Авто", "2160p" => "4K", "1440p" => "2K",
        "1080p" => "FHD", "720p" => "HD", "576p" or "480p" or "360p" => "SD", _ => q,
    };

    /// <summary>
    /// Класс качества по VoiceOption.QualityRank: 4K — от 2160p, 2K — от 1440p, FHD — от 1080p,
    /// HD — от 720p, всё ниже — SD.
    /// </summary>
    public static string QTier(string q)
    {
        // Any rank below 720 falls to SD, whatever the string.
        int r = VoiceOption.QualityRank(q);
        return r >= 2160 ? "4K"
            : r >= 1440 ? "2K"
            : r >= 1080 ? "FHD"
            : r >= 720 ? "HD"
            : "SD";
    }

    /// <summary>Экранные копии (CAM, TS, TC) — о них предупреждают вместо качества.</summary>
    public static bool RipWarning(string? rip) => rip is "CAM" or "TS" or "TC";

    /// <summary>
    /// Лучший рип среди вариантов озвучки — первый по шкале RipOrder; неизвестные идут
    /// после всех известных. Пусто, если рипов нет.
    /// </summary>
    public static string BestRip(IEnumerable<VoiceOption> voices) =>
        voices.Select(v => v.Rip ?? "").Where(r => r != "")
            .OrderBy(r => Array.IndexOf(RipOrder, r) is var i && i >= 0 ? i : RipOrder.Length)
            .FirstOrDefault() ?? "";

    /// <summary>Текст кнопки озвучки: имя · качество (или рип, если это экранная копия).
    /// При единственном варианте — качество · рип без имени.</summary>
    public static string VoiceButton(VoiceOption? v, string quality, int voicesCount)
    {
        if (v == null) return "";
        string q = QLabel(quality);
        // With a single option, the voice name is dropped.
        if (voicesCount <= 1)
            return string.Join(" · ", new[] { q, v.Rip }.Where(x => !string.IsNullOrEmpty(x)));
        // A screen copy shows its rip instead of the quality.
        return v.Name + " · " + (RipWarning(v.Rip) ? v.Rip : q);
    }

    /// <summary>Блок «Подробно»: оригинальное название, создатели, страны, студии, даты,
    /// бюджет и сборы. Пусто там, где данных нет.</summary>
    /// <param name="Label">левый столбик</param>
    /// <param name="Value">правый столбик</param>
    /// <param name="Note">пояснение к значению</param>
    /// <param name="Gold">ожидаемый цифровой релиз — золотым</param>
    public sealed record Fact(string Label, string Value, string Note = "", bool Gold = false);

    public static List<Fact> Facts(MediaDetails d, TitleInfo? t)
    {
        var f = new List<Fact>();
        // Shown only when it differs from the title ignoring case.
        if (!string.IsNullOrEmpty(d.OriginalTitle)
            && !string.Equals(d.OriginalTitle, d.Title, StringComparison.OrdinalIgnoreCase))
            f.Add(new Fact("Оригинальное название", d.OriginalTitle));

        var names = d.Directors.Select(p => p.Name).Where(n => n != "").ToList();
        if (names.Count > 0)
            f.Add(new Fact(d.IsTv ? names.Count > 1 ? "Создатели" : "Создатель"
                                  : names.Count > 1 ? "Режиссёры" : "Режиссёр",
                           string.Join(", ", names)));
        // Takes the first four codes before dropping unnamed ones, so fewer than four may remain.
        var countries = d.Countries.Take(4).Select(Countries.Name).Where(x => x != "").ToList();
        if (countries.Count > 0)
            f.Add(new Fact(countries.Count > 1 ? "Страны" : "Страна", string.Join(", ", countries)));
        var studios = d.Studios.Select(s => s.Name).ToList();
        if (studios.Count > 0)
            f.Add(new Fact(d.IsTv ? studios.Count > 1 ? "Сети" : "Сеть"
                                  : studios.Count > 1 ? "Студии" : "Студия",
                           string.Join(", ", studios)));

        var rel = t?.Rel;
        // Series always use ReleaseDate. Films prefer the theatrical date with its region as the
        // note.
        if (d.IsTv)
        {
            if (RuText.Ymd(d.ReleaseDate) != null)
                f.Add(new Fact("Премьера", RuText.FullDate(d.ReleaseDate)));
        }
        else if (rel != null && rel.Theatrical != "")
            f.Add(new Fact("Премьера в кино", RuText.FullDate(rel.Theatrical), rel.Region));
        else if (RuText.Ymd(d.ReleaseDate) != null)
            f.Add(new Fact("Премьера", RuText.FullDate(d.ReleaseDate)));
        if (rel != null && rel.Digital != "")
            f.Add(new Fact("Цифровой релиз", RuText.FullDate(rel.Digital), "", rel.Pending));
        if (rel != null && rel.Physical != "")
            f.Add(new Fact("Blu-ray", RuText.FullDate(rel.Physical)));
        string budget = RuText.Money(d.Budget);
        if (budget != "") f.Add(new Fact("Бюджет", budget));
        string revenue = RuText.Money(d.Revenue);
        if (revenue != "")
        {
            // The ratio needs both values at or above 100 000, which also rules out division by
            // zero. For example, a budget of 50 000 000 and revenue of 150 000 000 pass 3.0 to
            // RuText.Rating.
            string x = d.Budget >= 100_000 && d.Revenue >= 100_000
                ? RuText.Rating((double)d.Revenue / d.Budget) + "×" : "";
            f.Add(new Fact("Сборы", revenue, x != "" ? x + " бюджета" : ""));
        }
        // Only taglines longer than 70 characters are listed.
        if (!string.IsNullOrEmpty(d.Tagline) && d.Tagline.Length > 70)
            f.Add(new Fact("Слоган", d.Tagline));
        return f;
    }

    /// <summary>Строка под заголовком «Актёры» — «режиссёры — Х, Y».</summary>
    public static string CastSub(MediaDetails d)
    {
        // At most two names, while Facts lists them all.
        var names = d.Directors.Select(p => p.Name).Where(n => n != "").Take(2).ToList();
        if (names.Count == 0) return "";
        return (d.IsTv ? names.Count > 1 ? "создатели" : "создатель"
            : names.Count > 1 ? "режиссёры" : "режиссёр") + " — " + string.Join(", ", names);
    }

    /// <summary>Заголовок блока создателей: у сериала — «Создатели», у фильма —
    /// «Режиссёр и сценарист», если сценаристы известны, иначе «Режиссёр».</summary>
    public static string CrewHeading(MediaDetails d) => d.IsTv ? "Создатели"
        : d.Writers.Count > 0 ? "Режиссёр и сценарист" : "Режиссёр";

    // Шкала рипов от лучшего к худшему.
    static readonly string[] RipOrder =
        ["Remux", "BDRip", "WEB-DL", "WEBRip", "HDTV", "HDRip", "DVDRip", "TVRip", "TC", "TS", "CAM"];

    internal static DayOfWeek WeekdayOf(string iso)
    {
        // Requires a parseable date. A null Ymd result throws InvalidOperationException.
        var (y, mo, d) = RuText.Ymd(iso)!.Value;
        return new DateTime(y, mo, d).DayOfWeek;
    }
}
