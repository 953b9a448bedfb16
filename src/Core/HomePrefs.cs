using System.Text.Json;

namespace Brivebex.Core;

/// Ряды главной: какие скрыты, в каком порядке, показывать ли героя. Настройка этого компьютера — для всех профилей.
/// Id рядов — как в HomeView: continue, nowwatching, … и "kids:<название>" для детских полок.
public static class HomePrefs
{
    static readonly (string key, string label)[] Rows =
    [
        ("continue", "Продолжить"), ("nowwatching", "Сейчас смотрят"), ("weektop", "Популярное за неделю"),
        ("air", "В эфире"), ("series", "Сериалы"), ("foryou", "Для вас"), ("favorites", "Избранное"),
        ("explore", "Подборки Каталога"),
    ];

    static List<string> Read(string key)
    {
        try { return JsonSerializer.Deserialize<List<string>>(Storage.Get(key, "[]")) ?? new(); }
        catch { return new(); }
    }

    static void Write(string key, IEnumerable<string> ids)
    {
        var list = ids.Distinct().ToList();
        Storage.Set(key, list.Count == 0 ? null : JsonSerializer.Serialize(list));
    }

    /// Большая обложка над рядами; по умолчанию есть.
    public static bool Hero { get => Storage.GetBool("home_hero", true); set => Storage.Set("home_hero", value); }

    public static HashSet<string> Hidden() => Read("home_hidden").ToHashSet();

    public static void SetHidden(string id, bool hidden)
    {
        var h = Hidden();
        if (hidden) h.Add(id); else h.Remove(id);
        Write("home_hidden", h);
    }

    /// Показать (on) или скрыть все перечисленные ряды; прочие не трогаются.
    public static void SetAll(IEnumerable<string> ids, bool on)
    {
        var h = Hidden();
        if (on) h.ExceptWith(ids); else h.UnionWith(ids);
        Write("home_hidden", h);
    }

    /// Порядок из настроек: известные ряды — по сохранённому месту, остальные — после них в исходном порядке.
    public static IEnumerable<T> Sort<T>(IEnumerable<T> items, Func<T, string> id)
    {
        var order = Read("home_order");
        return items.Select((x, i) => (x, i, k: order.IndexOf(id(x))))
            .OrderBy(t => t.k < 0 ? int.MaxValue : t.k).ThenBy(t => t.i).Select(t => t.x);
    }

    /// Сдвинуть ряд на dir (−1 выше, +1 ниже) в показанном порядке ids.
    public static void Move(string id, int dir, IEnumerable<string> ids)
    {
        var list = ids.ToList();
        int i = list.IndexOf(id), j = i + dir;
        if (i < 0 || j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        Write("home_order", list.Concat(Read("home_order").Where(x => !list.Contains(x))));
    }

    /// Ряды для настройки в текущем порядке: обычные или, в детском режиме, детские полки (kidsKeys — их названия).
    public static List<(string key, string label)> Editable(bool kids, IEnumerable<string>? kidsKeys)
    {
        var rows = kids
            ? (kidsKeys ?? []).Select(k => k.StartsWith("kids:") ? (k, k[5..]) : ("kids:" + k, k))
            : Rows;
        return Sort(rows, r => r.Item1).ToList();
    }
}
