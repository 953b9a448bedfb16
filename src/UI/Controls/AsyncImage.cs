using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Brivebex.UI.Controls;

/// <summary>
/// Картинка по URL через кэш картинок.
/// При Stretch.UniformToFill/Fill не занижает свои размеры под фактическую картинку.
/// </summary>
public sealed class AsyncImage : Image
{
    public static readonly StyledProperty<string?> UrlProperty =
        AvaloniaProperty.Register<AsyncImage, string?>(nameof(Url));

    public static readonly StyledProperty<int> DecodeWidthProperty =
        AvaloniaProperty.Register<AsyncImage, int>(nameof(DecodeWidth), 500);

    private string? _loaded;

    public string? Url { get => GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public int DecodeWidth { get => GetValue(DecodeWidthProperty); set => SetValue(DecodeWidthProperty, value); }

    /// <summary>
    /// При UniformToFill и Fill занимаем всё доступное место (бесконечное — как 0),
    /// не подстраиваясь под размер ещё не загруженной картинки.
    /// </summary>
    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        if (Stretch == Avalonia.Media.Stretch.UniformToFill || Stretch == Avalonia.Media.Stretch.Fill)
        {
            // An infinite side is measured as 0, because returning infinity from Measure is
            // invalid.
            return new Avalonia.Size(
                double.IsInfinity(availableSize.Width)  ? 0 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
        }

        return base.MeasureOverride(availableSize);
    }

    static AsyncImage()
    {
        UrlProperty.Changed.AddClassHandler<AsyncImage>((c, _) => c.Reload());
    }

    private async void Reload()
    {
        string? url = Url;

        // The same URL does not reload. Setting it again is a no-op even if the earlier load
        // failed.
        if (url == _loaded)
            return;

        _loaded = url;
        // The old picture is cleared at once so a stale image never shows under a new URL.
        Source = null;

        if (string.IsNullOrEmpty(url))
            return;

        Bitmap? b = await ImageCache.Get(url, DecodeWidth);

        // The load is async. If Url changed meanwhile, _loaded differs and this late result is
        // dropped.
        if (_loaded == url && b is not null)
        {
            Source = b;
        }
    }
}
