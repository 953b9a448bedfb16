using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Brivebex.Core;

namespace Brivebex.UI.Controls;

/// <summary>
/// Картинки для плиток: память (последние MaxMem запросов) → дисковый кэш → сеть.
/// </summary>
public static class ImageCache
{
    private const int MaxMem = 400;
    private static readonly Dictionary<string, Task<Bitmap?>> Mem = new();
    private static readonly LinkedList<string> Order = new();

    private static readonly string DiskDir = System.IO.Path.Combine(Diag.Dir, "cache", "img");
    // Ограничиваем число одновременных загрузок.
    private static readonly SemaphoreSlim Gate = new(6, 6);

    public static Task<Bitmap?> Get(string url, int width)
    {
        // Width is part of the key, so one URL decoded at two widths takes two entries.
        string key = url + "@" + width;

        // The Task itself is cached, so concurrent requests for one key share a single download
        // and decode. A load that finished without a bitmap is not kept: the next request loads again.
        lock (Mem)
        {
            if (Mem.TryGetValue(key, out var hit))
            {
                if (!hit.IsCompleted || hit.Result != null)
                    return hit;
                Order.Remove(key);
            }

            Task<Bitmap?> t = Load(url, width);
            Mem[key] = t;
            Order.AddLast(key);

            // Eviction goes by insertion order, not by last use, so a hit does not refresh an
            // entry's place.
            while (Order.Count > MaxMem)
            {
                string old = Order.First!.Value;
                Order.RemoveFirst();
                Mem.Remove(old);
            }

            return t;
        }
    }

    private static async Task<Bitmap?> Load(string url, int width)
    {
        // The file name is the SHA-1 of the URL only, so every decode width of one URL shares
        // a single disk file.
        string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
        string file = System.IO.Path.Combine(DiskDir, hash);
        try
        {
            byte[]? data = null;

            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // Локальный файл читаем напрямую, дисковый кэш для него не нужен.
                data = await File.ReadAllBytesAsync(new Uri(url).LocalPath);
            }
            else if (File.Exists(file))
            {
                try { data = await File.ReadAllBytesAsync(file); } catch { }
            }

            if (data is null)
            {
                await Gate.WaitAsync();
                try
                {
                    using var cts = new CancellationTokenSource(20000);
                    data = await Http.Client.GetByteArrayAsync(url, cts.Token);
                    Directory.CreateDirectory(DiskDir);
                    // The disk write is not awaited and its failure is not observed, so the bitmap
                    // returns without waiting for the file. The bytes take the file's name only once
                    // all are written, so no reader meets a half-written file.
                    string part = file + "." + Guid.NewGuid().ToString("N");
                    _ = File.WriteAllBytesAsync(part, data).ContinueWith(w => File.Move(part, file, true), TaskContinuationOptions.OnlyOnRanToCompletion);
                }
                finally
                {
                    Gate.Release();
                }
            }

            byte[] bytes = data;
            // Decoding runs off the UI thread. If DecodeToWidth fails, the stream is rewound and
            // decoded at full size.
            return await Task.Run(() =>
            {
                using var ms = new MemoryStream(bytes);
                try
                {
                    return width > 0
                        ? Bitmap.DecodeToWidth(ms, width, BitmapInterpolationMode.HighQuality)
                        : new Bitmap(ms);
                }
                catch
                {
                    ms.Position = 0;
                    return new Bitmap(ms);
                }
            });
        }
        catch (Exception ex)
        {
            Diag.Log("img", url + ": " + ex.Message);
            // A cached file that does not decode is dropped, so the next request downloads it again.
            try { File.Delete(file); } catch { }
            return null;
        }
    }
}
