namespace Brivebex.Core;

/// Разделы меню, скрытые в настройках, — на этом компьютере, для всех профилей.
public static class NavPrefs
{
    const string Key = "nav_hidden";

    /// Разделы, которые можно скрыть: ключ вкладки и подпись.
    public static readonly (string key, string label)[] Sections =
    [
        ("catalog", "Каталог"), ("platforms", "Платформы"), ("tv", "ТВ"),
        ("youtube", "YouTube"), ("soon", "Скоро"), ("search", "Поиск"),
    ];

    public static HashSet<string> Hidden() => Storage.Get(Key, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// Скрытые сейчас: настройка плюс то, что прячет детский режим (YouTube).
    public static HashSet<string> Effective()
    {
        var h = Hidden();
        if (Family.KidsOnly) h.UnionWith(Family.KidsHiddenNav);
        return h;
    }

    public static void SetHidden(string key, bool hidden)
    {
        var h = Hidden();
        if (hidden) h.Add(key); else h.Remove(key);
        Storage.Set(Key, h.Count == 0 ? null : string.Join(",", h.Order()));
    }
}
