using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brivebex.Core;
using static Brivebex.Core.Platforms;

namespace Brivebex.UI.Controls;

/// <summary>Логотип платформы, при необходимости перекрашенный под фон страницы
/// (см. <see cref="Ink"/>). Результат кэшируется по адресу и способу перекраски.</summary>
public sealed class BrandLogo : Image
{
    public BrandLogo(string url, Ink ink)
    {
        Stretch = Avalonia.Media.Stretch.Uniform;
        _ = Load(url, ink);
    }

    private static readonly Dictionary<string, Task<Avalonia.Media.IImage?>> Cache = new();

    private async Task Load(string url, Ink ink)
    {
        Task<Avalonia.Media.IImage?> task;

        lock (Cache)
        {
            // The cache key combines the URL and the ink, and the Task is stored so parallel logos
            // share one recolour. One that finished without an image is made again.
            if (!Cache.TryGetValue(url + "|" + ink, out task!) || task.IsCompleted && task.Result is null)
                Cache[url + "|" + ink] = task = Make(url, ink);
        }

        Avalonia.Media.IImage? img = await task;

        if (img is not null)
            Source = img;
    }

    private static async Task<Avalonia.Media.IImage?> Make(string url, Ink ink)
    {
        // Logos are always decoded at width 300. With Ink.Off or a failed load, the bitmap is used
        // unchanged.
        Bitmap? bmp = await ImageCache.Get(url, 300);

        if (bmp is null || ink == Ink.Off)
            return bmp;

        try
        {
            return await Task.Run(() => Recolor(bmp, ink));
        }
        catch (Exception e)
        {
            Diag.Log("platforms", "логотип: " + e.Message);
            return bmp;
        }
    }

    /// <summary>Перекрашивает пиксели логотипа; полностью прозрачные остаются как есть.</summary>
    private static Avalonia.Media.IImage Recolor(Bitmap src, Ink ink)
    {
        PixelSize size = src.PixelSize;
        int w = size.Width, h = size.Height;
        // The stride assumes 4 bytes per pixel, which matches the RGBA and BGRA formats handled
        // below.
        int stride = w * 4;
        byte[] px = new byte[stride * h];
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(px, System.Runtime.InteropServices.GCHandleType.Pinned);

        try
        {
            src.CopyPixels(new PixelRect(0, 0, w, h), handle.AddrOfPinnedObject(), px.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        // Буфер CopyPixels лежит в формате самой картинки: RGBA8888 или BGRA8888.
        bool rgb = src.Format == Avalonia.Platform.PixelFormats.Rgba8888;
        // Цвета с предумноженной альфой перед перекраской возвращаем к обычным.
        bool premul = src.AlphaFormat != AlphaFormat.Unpremul;

        for (int i = 0; i < px.Length; i += 4)
        {
            double a = px[i + 3];

            // Fully transparent pixels are skipped, which also avoids dividing by zero when
            // un-premultiplying.
            if (a <= 0)
                continue;

            double R = rgb ? px[i]     : px[i + 2];
            double G = px[i + 1];
            double B = rgb ? px[i + 2] : px[i];

            if (premul)
            {
                R = R * 255 / a;
                G = G * 255 / a;
                B = B * 255 / a;
            }

            switch (ink)
            {
                // Вся фигура белым, прозрачность прежняя.
                case Ink.White:    R = G = B = 255; break;
                // Белая фигура из тёмных частей: чем светлее пиксель, тем он прозрачнее.
                case Ink.WhiteBox: {
                    // m is the darkest channel's distance from white. Pure black keeps its alpha,
                    // pure white becomes invisible, and mid grey 128 keeps about half.
                    double m = Math.Max(255 - R, Math.Max(255 - G, 255 - B)) / 255;
                    a *= m;
                    R = G = B = 255;
                    break;
                }
                // Инверсия яркости с сохранением оттенка.
                case Ink.Flip:
                    // This works on the inverted colour. Black 0,0,0 becomes white 255,255,255,
                    // because each row of coefficients sums to 1.
                    double x = 255 - R, y = 255 - G, z = 255 - B;
                    R = -0.574 * x + 1.430 * y + 0.144 * z;
                    G =  0.426 * x + 0.430 * y + 0.144 * z;
                    B =  0.426 * x + 1.430 * y - 0.856 * z;
                    break;
            }

            // The Flip coefficients can go outside 0..255, and un-premultiplying can too, so
            // values are clamped before the byte casts.
            R = Math.Clamp(R, 0, 255);
            G = Math.Clamp(G, 0, 255);
            B = Math.Clamp(B, 0, 255);

            // Обратно в тот же закон, каким читали.
            if (premul)
            {
                R = R * a / 255;
                G = G * a / 255;
                B = B * a / 255;
            }

            px[i] = (byte)(rgb ? R : B);
            px[i + 1] = (byte)G;
            px[i + 2] = (byte)(rgb ? B : R);
            px[i + 3] = (byte)a;
        }

        // The result keeps the source's pixel and alpha format so the byte layout written above
        // stays valid.
        var outp = new WriteableBitmap(size, src.Dpi, src.Format ?? Avalonia.Platform.PixelFormats.Bgra8888, src.AlphaFormat ?? AlphaFormat.Premul);

        using (var lk = outp.Lock())
        {
            // Rows are copied one at a time because the locked buffer's RowBytes may be larger
            // than the packed stride.
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(px, y * stride, lk.Address + y * lk.RowBytes, stride);
        }

        return outp;
    }
}
