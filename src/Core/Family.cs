using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Brivebex.Core;

/// <summary>Режим для детей. Жанры TMDB — структурный сигнал: 16 мультфильм, 10751 семейный.</summary>
public static class Family
{
    public static bool KidsOnly { get; private set; }
    public static bool KidsProfile { get; private set; }

    public static readonly IReadOnlySet<int> KidsGenres = new HashSet<int> { 16, 10751, 10762 };

    /// <summary>«Сигнал детства» из жанров TMDB. Сериалы: 10762 или 10751, фильмы: 16 или 10751;
    /// жанр из <see cref="NotForKids"/> — сразу false. null — жанров нет.</summary>
    public static bool? KidSafe(CatalogItem t)
    {
        var g = t.GenreIds;
        // No genres means the item cannot be judged. Callers decide whether unknown passes:
        // Blocked lets it through, BlockedCard does not.
        if (g.Count == 0) return null;
        // Any excluded genre wins, even on an animated or family title.
        if (NotForKids.Overlaps(g)) return false;
        // Film genre 16 does not count for series. A TV cartoon needs 10762 or 10751.
        return t.Type == "tv" ? g.Contains(10762) || g.Contains(10751) : g.Contains(16) || g.Contains(10751);
    }
    // 27 ужасы · 53 триллеры · 80 криминал · 10752 военные · 9648 детективы · 10749 мелодрамы · 10768 war&politics
    public static readonly IReadOnlySet<int> NotForKids = new HashSet<int> { 27, 53, 80, 10752, 9648, 10749, 10768 };

    /// <summary>
    /// Only items positively judged unsafe are hidden. Items with no genres stay visible in lists.
    /// </summary>
    public static bool Blocked(CatalogItem t) => KidsOnly && KidSafe(t) is false;
    public static List<CatalogItem> Filter(IEnumerable<CatalogItem> items) => KidsOnly ? items.Where(t => !Blocked(t)).ToList() : items.ToList();

    /// <summary>Карточка для глаза (категории/превью): неопределённые без исключения — в детский режим не идут.</summary>
    public static bool BlockedCard(CatalogItem t) => KidsOnly && KidSafe(t) != true;

    // --- возрастной рейтинг ---

    private static readonly Regex Digits = new(@"\d{1,2}");

    /// <summary>Возрастной рейтинг (TMDB) → минимальный возраст; null — рейтинг не распознан.</summary>
    public static int? CertAge(string cert) => cert?.Trim().ToUpperInvariant() switch
    {
        null or "" => null,
        "TV-Y" or "TV-G" or "0" or "G" or "U" => 0,
        "TV-Y7" or "TV-Y7-FV" => 7,
        "TV-PG" or "PG" => 10,
        "PG-13" => 13,
        "TV-14" => 14,
        "TV-MA" or "R" => 17,
        "NC-17" => 18,
        var v => Digits.Match(v) is { Success: true } m && int.TryParse(m.Value, out var age) ? age : null,
    };

    /// <summary>Жёсткий возрастной порог.</summary>
    public const int KidsMaxAge = 12;

    /// <summary>Неопределённый возраст проходит.</summary>
    public static bool AgeBlocked(string cert) => KidsOnly && CertAge(cert) is { } age && age > KidsMaxAge;

    // --- режим для детей: основной профиль — переключатель, дочерний — принудительный ---
    public static readonly IReadOnlySet<string> KidsHiddenNav = new HashSet<string> { "youtube" };

    private static readonly Regex KidsChannelRe =
        new("детск|kids|children|мульт|cartoon", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matching either the genre or the group is enough. The pattern covers both Russian and
    /// English stems.
    /// </summary>
    public static bool IsKidsChannel(TvChannel c) => KidsChannelRe.IsMatch(c.Genre) || KidsChannelRe.IsMatch(c.Group);

    /// <summary>Ключ профиля: без ID — "_default".</summary>
    private static string Pid(string profileId) => string.IsNullOrEmpty(profileId) ? "_default" : profileId;
    public static bool Toggle(string profileId) => Storage.GetBool("kids_mode:" + Pid(profileId));
    public static void SetToggle(string profileId, bool on)
    {
        Storage.Set("kids_mode:" + Pid(profileId), on);
        // The current KidsProfile is passed on, so turning the toggle off never lifts the forced
        // mode of a child profile.
        Load(profileId, KidsProfile);
    }

    /// <summary>Восстановить режим с прошлого запуска.</summary>
    public static void RestoreLast() => KidsOnly = Storage.GetBool("kids_last");

    /// <summary>Применить режим профиля; [kidsProfile] — дочерний профиль включает режим принудительно.</summary>
    public static void Load(string profileId, bool kidsProfile)
    {
        KidsProfile = kidsProfile;
        // A child profile forces the mode no matter what its stored toggle says.
        KidsOnly = kidsProfile || Toggle(profileId);
        // The effective mode is saved so RestoreLast can apply it before any profile is loaded.
        Storage.Set("kids_last", KidsOnly);
    }
}
