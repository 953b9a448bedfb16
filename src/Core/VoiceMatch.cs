namespace Brivebex.Core;

/// Сход старого и нового имени озвучки: синонимы (HDRezka ⇄ HD Rezka ⇄ Резка),
/// нумерация сборки ("LostFilm.TV (2)" = "LostFilm.TV") и общий префикс
/// ("AniLibria" = "AniLibria.TV"). Чистая логика, без состояния. Так
/// "предпочтительный / предпочтения" переживают перезаливку и переименование —
/// по имени, а не по номеру.
public static class VoiceMatch
{
    // Синонимы известных студий и типов перевода: внутри группы — одно и то же
    // (родственные семейства, например "AniLibria" и "AniDub", остаются разными).
    private static readonly (string Canonical, string[] Aliases)[] Groups =
    {
        ("Дубляж", new[] { "Дубляж", "Дублированный", "Дублированный перевод", "Официальный",
            "Официальный дубляж", "Полное дублирование", "Лицензия", "Лицензионный",
            "Dub", "Dubbing", "Dubbed" }),
        ("Многоголосый", new[] { "Многоголосый", "Многоголосый закадровый",
            "Профессиональный многоголосый", "MVO" }),
        ("Двухголосый", new[] { "Двухголосый", "Двухголосый закадровый", "DVO" }),
        ("HDRezka Studio", new[] { "HDRezka Studio", "HDRezka", "HD Rezka", "Rezka",
            "Rezka Studio", "Резка", "ХДРезка" }),
        ("LostFilm", new[] { "LostFilm", "Lost Film", "LostFilm.TV", "Лостфильм", "Лост Фильм" }),
        ("Red Head Sound", new[] { "Red Head Sound", "RedHeadSound", "RHS", "Ред Хед Саунд",
            "РедХедСаунд" }),
        ("TVShows", new[] { "TVShows", "TV Shows", "ТВШоус" }),
        ("NewStudio", new[] { "NewStudio", "New Studio", "Нью Студио" }),
        ("Кубик в Кубе", new[] { "Кубик в Кубе", "Kubik v Kube", "KubikvKube", "Kubik3" }),
        ("Jaskier", new[] { "Jaskier", "Яскьер" }),
        ("ColdFilm", new[] { "ColdFilm", "Cold Film", "Колдфильм" }),
        ("BaibaKo", new[] { "BaibaKo", "Байбако" }),
        ("AlexFilm", new[] { "AlexFilm", "Alex Film", "Алексфильм" }),
        ("Amedia", new[] { "Amedia", "Амедиа" }),
        ("IdeaFilm", new[] { "IdeaFilm", "Idea Film", "Идеафильм" }),
        ("AniLibria", new[] { "AniLibria", "AniLibria.TV", "Анилибрия" }),
        ("AniDub", new[] { "AniDub", "Анидаб" }),
        ("AnimeVost", new[] { "AnimeVost", "Анимевост" }),
        ("Pifagor", new[] { "Pifagor", "Пифагор" }),
        ("Гоблин", new[] { "Гоблин", "Goblin", "Пучков" }),
        ("Оригинал", new[] { "Оригинал", "Оригинальная дорожка", "Оригинальная озвучка", "Original" }),
        ("Субтитры", new[] { "Субтитры", "Subtitles", "Subs" }),
    };

    /// Канонические названия известных озвучек.
    public static IReadOnlyList<string> Popular { get; } = Groups.Select(g => g.Canonical).ToArray();

    private static readonly Dictionary<string, string> Aliases = BuildAliases();

    private static readonly string DubKey = Compact("Дубляж");

    private static Dictionary<string, string> BuildAliases()
    {
        // Keys are compacted before insertion, so a lookup must also go through Compact; later
        // groups overwrite earlier aliases that compact to the same key.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (canonical, group) in Groups)
        {
            var key = Compact(canonical);
            // The canonical name maps to itself, so Key on a canonical name stays stable even if
            // it is missing from its own alias list.
            map[key] = key;
            foreach (var a in group) map[Compact(a)] = key;
        }
        return map;
    }

    /// Строчные буквы и цифры (Ё == Е), всё прочее — долой.
    public static string Compact(string s)
    {
        // Null and empty both yield "", which Same and Find treat as "no name" and never match.
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c0 in s.ToLowerInvariant())
        {
            // Folding ё to е after lowercasing lets "Ё" and "ё" both compare equal to "е".
            var c = c0 == 'ё' ? 'е' : c0;
            // Spaces, dots and brackets are dropped, so "LostFilm.TV (2)" compacts to
            // "lostfilmtv2".
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// Ключ сравнения: сжатое имя, синонимы сведены к каноническому.
    public static string Key(string name)
    {
        var c = Compact(name);
        // Names outside the table fall back to their compact form, so unknown studios still
        // compare by spelling; a build number after an alias ("HD Rezka (2)") keeps the alias's key.
        if (Aliases.TryGetValue(c, out var k)) return k;
        var t = c.TrimEnd("0123456789".ToCharArray());
        return t != c && Aliases.TryGetValue(t, out k) ? k + c[t.Length..] : c;
    }

    public static bool Same(string a, string b)
    {
        var ka = Key(a);
        var kb = Key(b);
        // Names with no letters or digits never match anything, including each other.
        if (ka == "" || kb == "") return false;
        if (ka == kb) return true;
        // общий префикс от 5 символов: серия переименовалась с нумерацией или без
        var (shorter, longer) = ka.Length <= kb.Length ? (ka, kb) : (kb, ka);
        // Five characters keeps short keys like "rhs" or "dub" from matching every longer name
        // that starts with them; "anilibria" and "anilibriatv" do match.
        return shorter.Length >= 5 && longer.StartsWith(shorter, StringComparison.Ordinal);
    }

    /// Индекс озвучки по запомненному имени; -1 — такой в списке нет.
    /// Сначала — точное имя, потом — по ключу (синонимы), потом — по общему префиксу.
    public static int Find(IReadOnlyList<string> names, string? name,
        IReadOnlyList<IReadOnlyList<string>>? aliases = null)
    {
        // Blank names are rejected before any pass, so a blank remembered name never matches an
        // empty track.
        if (string.IsNullOrWhiteSpace(name)) return -1;
        // The exact, case-sensitive pass runs first, so an identical name wins over an earlier
        // track that only matches by synonym or prefix.
        for (var i = 0; i < names.Count; i++)
            if ((NamesOf(i) ?? Enumerable.Empty<string>()).Contains(name)) return i;
        var k = Key(name);
        // A name that compacts to "" cannot match by key or prefix, so the looser passes are
        // skipped.
        if (k == "") return -1;
        // Key equality is tried over all tracks before the prefix rule, so a synonym match later
        // in the list beats a prefix match earlier.
        foreach (var byKey in new[] { true, false })
            for (var i = 0; i < names.Count; i++)
            {
                IEnumerable<string> ns = NamesOf(i) ?? Enumerable.Empty<string>();
                if (byKey
                    && ns.Any(n => Key(n) == k))
                    return i;
                if (!byKey
                    && ns.Any(n => Same(n, name)))
                    return i;
            }
        return -1;

        // A track's alias list counts only when present and non-empty; its main name always comes
        // first.
        IEnumerable<string>? NamesOf(int i)
            => aliases is { Count: > 0 } && i < aliases.Count && aliases[i] is { Count: > 0 } a
                ? a.Prepend(names[i])
                : new[] { names[i] };
    }

    /// Озвучка-дубляж по смыслу — лучший выбор "по умолчанию".
    public static bool IsDub(string name) => Key(name) == DubKey;
}
