namespace Brivebex.Core;

/// Экран: размер текста, рамка и цвет фокуса, увеличение активной карточки. Настройка этого компьютера;
/// Changed — применить сразу (Look).
public static class UiPrefs
{
    public static event Action? Changed;

    /// Размер текста: процент, подпись, пояснение ("" — без пояснения).
    public static readonly (int, string, string)[] TextOptions =
    [
        (100, "Обычный", ""), (115, "Крупнее", ""), (130, "Крупный", "для телевизора"), (150, "Очень крупный", "смотреть издалека"),
    ];

    /// Рамка фокуса: bright — яркая в три слоя, off — без рамки, прочее — обычная.
    public static readonly (string key, string label, string hint)[] RingOptions =
    [
        ("normal", "Обычная", "Тонкая рамка цвета выделения."),
        ("bright", "Яркая", "Толстая рамка с контуром — видно издалека и на любом постере."),
        ("off", "Без рамки", "Активная карточка только увеличивается."),
    ];

    /// Цвет выделения; «Как акцент» — фирменный цвет BRIVEBEX.
    public static readonly (string key, string name, string hex)[] ColorOptions =
    [
        ("white", "Белый", "#FFFFFF"), ("accent", "Как акцент", "#7C5CFF"), ("yellow", "Жёлтый", "#FFD23F"),
        ("cyan", "Голубой", "#38BDF8"), ("green", "Зелёный", "#4ADE80"),
    ];

    public static readonly (string key, string label)[] ZoomOptions =
    [
        ("normal", "Обычное"), ("big", "Крупнее"), ("max", "Максимальное"),
    ];

    /// Неизвестное сохранённое значение — первый вариант.
    public static int TextPct => Storage.GetInt("ui_text", 100) is var p && TextOptions.Any(o => o.Item1 == p) ? p : TextOptions[0].Item1;
    public static string Ring => Pick("ui_ring", RingOptions.Select(o => o.key));
    public static string Color => Pick("ui_color", ColorOptions.Select(o => o.key));
    public static string ColorHex => ColorOptions.First(o => o.key == Color).hex;
    public static string Zoom => Pick("ui_zoom", ZoomOptions.Select(o => o.key));
    /// Прибавка к увеличению карточки при фокусе.
    public static double ZoomExtra => Zoom switch { "big" => 0.05, "max" => 0.1, _ => 0 };

    static string Pick(string key, IEnumerable<string> keys) => Storage.Get(key, "") is var v && keys.Contains(v) ? v : keys.First();

    static void Set(string key, string value) { Storage.Set(key, value); Changed?.Invoke(); }
    public static void SetText(int pct) => Set("ui_text", pct.ToString());
    public static void SetRing(string key) => Set("ui_ring", key);
    public static void SetColor(string key) => Set("ui_color", key);
    public static void SetZoom(string key) => Set("ui_zoom", key);

    // Мелкий текст (до Small) растёт целиком, от Small до Big прибавка сходит на нет, крупные заголовки — как есть.
    const double Small = 18, Big = 28;

    /// Размер шрифта с учётом настройки.
    public static double Fs(double v)
    {
        double k = TextPct / 100.0;
        if (k == 1 || v <= 0 || v >= Big) return v;
        return v <= Small ? v * k : v + Small * (k - 1) * (Big - v) / (Big - Small);
    }

    /// Обратное Fs: исходный размер по увеличенному.
    public static double InvFs(double eff)
    {
        double k = TextPct / 100.0;
        if (k == 1 || eff <= 0 || eff >= Big) return eff;
        if (eff <= Small * k) return eff / k;
        double c = Small * (k - 1) / (Big - Small);
        return (eff - c * Big) / (1 - c);
    }
}
