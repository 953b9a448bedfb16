/*
 * Checks for, downloads and installs application updates. Check reads the release from
 * /capi/update, compares versions and raises Available for automatic checks that have not been
 * snoozed. Download streams the archive into Diag.Dir/update, reports progress and compares the
 * archive's SHA-256 with the given hash. ApplyAndRestart extracts the archive and starts a shell
 * process that copies the files over the program folder once this process is gone, then starts the
 * program again. CleanupAfterRestart removes the work folder. Status holds the last user-visible
 * message.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Brivebex.Core;

/// Обновление приложения: сервер сообщает о версии новее Config.Version (GET /capi/update),
/// архив скачивается и сверяется по sha256, затем распаковывается поверх программы и она перезапускается.
public static class Updater
{
    public sealed record Release(string Version, long Size, string Notes, string Url, string? Sha256);

    static string Work => System.IO.Path.Combine(Diag.Dir, "update");
    static string ZipPath => System.IO.Path.Combine(Work, "update.zip");

    public static string Status { get; private set; } = "";
    public static event Action<Release>? Available;

    /// Есть ли версия новее; manual — проверка по кнопке, показывается даже отложенная.
    public static async Task<Release?> Check(bool manual)
    {
        try
        {
            // A 404 is treated as "no update" by the first catch. Any other failure only sets
            // Status and returns null.
            using var doc = await Http.GetJson(Hosts.Current + "/capi/update");
            var j = doc.RootElement;
            // Size is read as a double and cast, so "size": "1048576" also works. The download URL
            // is made absolute with Hosts.Abs.
            var r = new Release(j.Str("version") ?? "", (long)j.Dbl("size"), j.Str("notes") ?? "",
                Hosts.Abs(j.Str("url") ?? ""), j.Str("sha256"));
            // When either version does not parse, the release counts as not newer.
            if (!Newer(r.Version)) { Status = "Установлена последняя версия"; return null; }
            Status = "Доступна версия " + r.Version;
            // Automatic checks raise Available only for versions that were not snoozed. A manual
            // check just returns the release to its caller.
            if (!manual && !SnoozedFor(r.Version)) Available?.Invoke(r);
            return r;
        }
        catch (HttpError e) when (e.Status == 404) { Status = "Установлена последняя версия"; return null; }
        catch (Exception e) { Status = "Не удалось проверить: " + e.Message; Diag.Log("update", e.Message); return null; }
    }

    /// <summary>
    /// System.Version compares numerically, so 1.10.0 is newer than 1.9.3, which a plain string
    /// comparison would get wrong.
    /// </summary>
    static bool Newer(string v) =>
        Version.TryParse(v, out var nv) && Version.TryParse(Config.Version, out var cur) && nv > cur;

    public static void Snooze(string version) => Storage.Set("update_snooze", version);
    /// <summary>
    /// Only one snoozed version is stored, so any later version is offered again.
    /// </summary>
    public static bool SnoozedFor(string version) => Storage.Get("update_snooze", "") == version;

    /// Скачать архив; прогресс 0..1. false — Status говорит почему.
    public static async Task<bool> Download(Release r, IProgress<double> progress)
    {
        try
        {
            Directory.CreateDirectory(Work);
            // ResponseHeadersRead lets the body be streamed to disk instead of held whole in
            // memory.
            using var res = await Http.Client.GetAsync(r.Url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) throw new HttpError((int)res.StatusCode, "архив обновления");
            // Content-Length is used when present, otherwise the size the server announced in the
            // release.
            var total = res.Content.Headers.ContentLength ?? r.Size;
            await using (var src = await res.Content.ReadAsStreamAsync())
            await using (var dst = File.Create(ZipPath))
            {
                var buf = new byte[81920]; long got = 0; int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // Progress is capped at 1. With no known size, total is 0 and no progress is
                    // reported.
                    if (total > 0) progress.Report(Math.Min(1, got / (double)total));
                }
            }
            // The hash check runs only when the release has a sha256. The hex digest is compared
            // without regard to case.
            if (r.Sha256 is { Length: > 0 } want)
            {
                await using var f = File.OpenRead(ZipPath);
                if (!Convert.ToHexString(await SHA256.HashDataAsync(f)).Equals(want, StringComparison.OrdinalIgnoreCase))
                { Status = "Архив повреждён — скачайте ещё раз"; File.Delete(ZipPath); return false; }
            }
            // Opening the archive throws if it is not a readable zip, and the catch turns that
            // into a false result.
            using (ZipFile.OpenRead(ZipPath)) { } // архив читается
            return true;
        }
        catch (Exception e) { Status = "Не удалось скачать: " + e.Message; Diag.Log("update", e.Message); return false; }
    }

    /// Распаковать скачанное и перезапуститься; null — перезапуск начат, иначе текст ошибки.
    public static string? ApplyAndRestart()
    {
        try
        {
            var stage = System.IO.Path.Combine(Work, "new");
            // Any earlier staging folder is removed so that the extraction starts from an empty
            // folder.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            ZipFile.ExtractToDirectory(ZipPath, stage);
            // Trailing separators are removed so the folder path ends without one; the Windows
            // command adds exactly one.
            var app = AppContext.BaseDirectory.TrimEnd('/', '\\');
            var exe = Environment.ProcessPath ?? "";
            // Файлы запущенной программы заменяет отдельный процесс после её выхода.
            var psi = OperatingSystem.IsWindows()
                ? new ProcessStartInfo("cmd", $"/c timeout /t 2 >nul & xcopy /e /y /q \"{stage}\" \"{app}\\\" & start \"\" \"{exe}\"")
                : new ProcessStartInfo("/bin/sh", new[] { "-c", "while kill -0 \"$1\" 2>/dev/null; do sleep 0.2; done; cp -rf \"$2\"/. \"$3\"/ && exec \"$4\"", "sh",
                    Environment.ProcessId.ToString(), stage, app, exe });
            psi.UseShellExecute = false;
            Process.Start(psi);
            // Exiting right away releases the program's files so the started process can overwrite
            // them.
            Environment.Exit(0);
            return null;
        }
        catch (Exception e) { Diag.Log("update", e.Message); return "Не удалось установить: " + e.Message; }
    }

    /// После перезапуска: скачанный архив и распакованные файлы больше не нужны.
    public static void CleanupAfterRestart()
    {
        // Deleting the work folder also removes a snooze-free archive and the staging copy;
        // failures are only logged.
        try { if (Directory.Exists(Work)) Directory.Delete(Work, true); } catch (Exception e) { Diag.Log("update", e.Message); }
    }
}
