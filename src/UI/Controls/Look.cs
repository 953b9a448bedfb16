using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.VisualTree;
using Brivebex.Core;

namespace Brivebex.UI.Controls;

/// <summary>Визуальные настройки: размер шрифта, обводка фокуса и зум карточек.
/// Фиксированные текстовые элементы исключаются помечением через <c>Look.FixedProperty</c>.</summary>
public static class Look
{
    /// <summary>Объявление фиксированного текстового элемента: для него не применяется шкала и размер.
    /// Значение наследуется потомками.</summary>
    public static readonly AttachedProperty<bool> FixedProperty =
        AvaloniaProperty.RegisterAttached<Visual, bool>("Fixed", typeof(Look), false, inherits: true);

    /// <summary>Номинальная высота строки, заданная элементу до масштабирования шрифта.
    /// При смене размера шрифта <see cref="TextBlock.LineHeight"/> пересчитывается от неё тем же коэффициентом.</summary>
    private static readonly AttachedProperty<double> BaseLineHeightProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, double>("BaseLineHeight", typeof(Look), double.NaN);

    private static bool _inited;

    /// <summary>Установщик и чтение привязки фиксации размера.</summary>
    public static void SetFixed(Visual v, bool value) => v.SetValue(FixedProperty, value);
    public static bool GetFixed(Visual v) => v.GetValue(FixedProperty);

    /// <summary>Метка элемента как фиксированного: применённого размера шрифта и шкалы построчного интервала
    /// больше не изменят. Возвращает тот же элемент — пригодно для вызова в построителе через
    /// <c>this.Fixed()</c>.</summary>
    public static T Fixed<T>(this T v) where T : Visual { v.SetValue(FixedProperty, true); return v; }

    public static void Init()
    {
        // Handlers and the UiPrefs subscription are attached only once. A repeated call would
        // double them.
        if (_inited) return;
        _inited = true;
        try
        {
            // FontSize масштабируется через coerce: у TextBlock и у контролов, от которых текст
            // наследует размер, — всегда, у Run — только если размер задан ему явно.
            // If the metadata override fails, the error is only logged. The handlers below are
            // still attached.
            TextBlock.FontSizeProperty.OverrideMetadata<TextBlock>(new StyledPropertyMetadata<double>(TextElement.FontSizeProperty.GetDefaultValue(typeof(TextBlock)), coerce: CoerceText));
            TemplatedControl.FontSizeProperty.OverrideMetadata<TemplatedControl>(new StyledPropertyMetadata<double>(TemplatedControl.FontSizeProperty.GetDefaultValue(typeof(TemplatedControl)), coerce: CoerceText));
            TextElement.FontSizeProperty.OverrideMetadata<Run>(new StyledPropertyMetadata<double>(TextElement.FontSizeProperty.GetDefaultValue(typeof(Run)), coerce: CoerceRun));
        }
        catch (Exception ex)
        {
            Diag.Log("look", "размер текста не подключился: " + ex.Message);
        }

        // Toggling Fixed re-runs the coercion, so the text block or control switches between scaled and
        // unscaled size.
        FixedProperty.Changed.AddClassHandler<Visual>((v, _) => Coerce(v));
        TextBlock.FontSizeProperty.Changed.AddClassHandler<TextBlock>((tb, _) => SyncLineHeight(tb));
        // При внешнем изменении LineHeight запоминаем его как номинал и пересчитываем.
        TextBlock.LineHeightProperty.Changed.AddClassHandler<TextBlock>((tb, e) =>
        {
            // This skips the LineHeight value that SyncLineHeight writes itself. Without the skip,
            // the scaled value would be stored as the new base and compound on every change.
            if (_lhGuard) return;
            tb.SetValue(BaseLineHeightProperty, e.NewValue is double d ? d : double.NaN);
            SyncLineHeight(tb);
        });

        // Live-применение: изменение размера, толщины ореола или цвета в панели настроек распространяется немедленно,
        // без перезапуска и без ожидания закрытия панели.
        UiPrefs.Changed += Apply;
        ApplyFocus();
    }

    private static double CoerceText(AvaloniaObject o, double v) =>
        o is Visual v2 && v2.GetValue(FixedProperty) ? v : UiPrefs.Fs(v);

    private static double CoerceRun(AvaloniaObject o, double v)
    {
        // A Run with no size of its own inherits from its block. Scaling it too would apply the
        // factor twice.
        if (!o.IsSet(TextElement.FontSizeProperty)) return v;   // наследует блок — тогда меняется только блок
        return (o is StyledElement se ? se.Parent : null) is Visual p && p.GetValue(FixedProperty) ? v : UiPrefs.Fs(v);
    }

    /// <summary>Масштабирует высоту строки тем же коэффициентом, что и размер шрифта.</summary>
    private static void SyncLineHeight(TextBlock tb)
    {
        double b = tb.GetValue(BaseLineHeightProperty);
        // NaN means no base line height was ever set, so LineHeight is left alone.
        if (double.IsNaN(b)) return;
        double eff = tb.FontSize;
        // The factor is the scaled size divided by the unscaled size. Fixed text or 100% gives 1.
        // Max(1, …) keeps the divisor at 1 or more, so it can never be zero.
        double f = tb.GetValue(FixedProperty) || UiPrefs.TextPct == 100 ? 1 : eff / Math.Max(1, UiPrefs.InvFs(eff));
        _lhGuard = true;
        // The result is rounded to two decimals, so repeated syncs give a stable value.
        try { tb.LineHeight = Math.Round(b * f, 2); }
        finally { _lhGuard = false; }
    }

    private static bool _lhGuard;

    /// <summary>Применяет настройки заново: ресурсы фокуса и размер текста во всех открытых окнах и страницах.</summary>
    private static void Apply()
    {
        ApplyFocus();
        // Coercion runs only when asked, so every open window and every Nav.All root is walked to
        // pick up the new size.
        foreach (var root in Roots()) Refresh(root);
    }

    private static IEnumerable<Visual> Roots()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cl)
            foreach (var w in cl.Windows) yield return w;
        foreach (var c in Nav.All) yield return c;
    }

    private static void Refresh(Visual root)
    {
        foreach (var v in root.GetSelfAndVisualDescendants())
        {
            Coerce(v);
            // Runs inside Inlines are not visual descendants, so they are re-coerced here.
            if (v is TextBlock { Inlines: { } inlines })
                foreach (var run in inlines.OfType<Run>())
                    run.CoerceValue(TextElement.FontSizeProperty);
        }
    }

    /// <summary>Coerces a size set on the element itself; an inherited size comes already scaled from the
    /// element that sets it (coercing it here would pin the scaled default instead).</summary>
    private static void Coerce(Visual v)
    {
        if (v is TextBlock or TemplatedControl && v.IsSet(TextElement.FontSizeProperty)) v.CoerceValue(TextElement.FontSizeProperty);
    }

    /// <summary>Цвет фокуса и толщины трёх слоёв обводки (внешний, промежуточный, внутренний)
    /// публикуются как ресурсы, общие для всех.</summary>
    private static void ApplyFocus()
    {
        var res = Application.Current?.Resources;
        if (res is null) return;
        res["FocusBrush"] = new SolidColorBrush(Color.Parse(UiPrefs.ColorHex));
        // Any Ring value other than "bright" or "off" gets only the 3-unit middle layer.
        var (outer, mid, inner) = UiPrefs.Ring switch
        {
            "bright" => (4.0, 4.0, 2.0),
            "off" => (0.0, 0.0, 0.0),
            _ => (0.0, 3.0, 0.0),
        };
        res["RingFr"] = new Thickness(outer);
        res["RingFrd"] = new Thickness(mid);
        res["RingContour"] = new Thickness(inner);

        // Коэффициенты увеличения карточек; прибавка «Крупнее» (ZoomExtra) смещает их.
        double x = UiPrefs.ZoomExtra;
        // ZoomWide takes 60% of the extra and ZoomPerson takes all of it. With ZoomExtra 0.05 the
        // values are card 1.12, wide 1.07 and person 1.13.
        res["ZoomCard"] = Scale(CardZoom);
        res["ZoomWide"] = Scale(1.04 + x * 0.6);
        res["ZoomPerson"] = Scale(1.08 + x);
    }

    /// <summary>Коэффициент увеличения карточки при фокусе и наведении.</summary>
    public static double CardZoom => 1.07 + UiPrefs.ZoomExtra;

    /// <summary>
    /// The invariant culture keeps the decimal point a dot. A comma would break parsing of
    /// scale(…).
    /// </summary>
    private static TransformOperations Scale(double s) =>
        TransformOperations.Parse("scale(" + s.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")");
}
