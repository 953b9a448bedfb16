using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Brivebex.Core;

/// Диагностика для САМОГО АЛПАКА (не прокси): файловый лог на диске + телеметрия в панель
/// (weblog). Нужна чтобы баги установки находили и фиксили без моего доступа — пользователь не
/// запускает терминал, он видит только UI; лог виден в окне «лог», а ошибки текут в панель.
/// В DEV_FIXTURES (закрытая сборка) телеметрия в панель выключена.
public static class Diag
{
    public static string Dir { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRIVEBEX");
    public static string LogPath { get; } = System.IO.Path.Combine(Dir, "brivebex.log");
    static readonly object Lock = new();
    static readonly string Sid = Guid.NewGuid().ToString("N")[..12];
    static readonly List<object> Pending = new();
    static Timer? _flush;

    public static void Log(string tag, string msg)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} [{tag}] {msg}";
        try
        {
            // The lock keeps the size check, rotation and append of concurrent callers from
            // interleaving.
            lock (Lock)
            {
                Directory.CreateDirectory(Dir);
                // Past about 4 MB the log is renamed to ".1", overwriting the previous one, so
                // disk use stays near 8 MB.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 4_000_000)
                    File.Move(LogPath, LogPath + ".1", true);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch { }
        try { Console.Error.WriteLine(line); } catch { }
    }

    /// Ошибки в файловый лог всегда. В панель — не каждую сразу: копим и шлём пачкой через 3.5с,
    /// так поток ошибок в рамках одного события уходит одним запросом (в очереди не больше 60 последних).
    /// data — короткий «анамнез»: что делал АЛПАК перед ошибкой.
    public static void Error(string tag, string msg, string? data = null)
    {
        Log(tag, msg + (data != null ? " | " + data : ""));
        if (DevFixtures.On) return;                    // закрытая сборка: в панель не шлём
        lock (Pending)
        {
            Pending.Add(new { ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lvl = "error", tag,
                              msg = msg.Length > 700 ? msg[..700] : msg,
                              data = data == null ? "" : (data.Length > 1500 ? data[..1500] : data) });
            // Drops the oldest entry, keeping at most the 60 most recent errors per batch.
            if (Pending.Count > 60) Pending.RemoveAt(0);
            // One-shot timer: only the first error after a flush arms it, so every error within
            // the next 3.5 s rides in the same request.
            _flush ??= new Timer(_ => Flush(), null, 3500, Timeout.Infinite);
        }
    }

    static void Flush()
    {
        object[] batch;
        // Snapshot, clear and timer reset happen under one lock, so an Error arriving during the
        // POST starts a new timer and a new batch instead of being lost.
        lock (Pending) { batch = Pending.ToArray(); Pending.Clear(); _flush?.Dispose(); _flush = null; }
        if (batch.Length == 0) return;
        try
        {
            using var entries = new StringContent(JsonSerializer.Serialize(new { sid = Sid, ua = Http.UserAgent, entries = batch }),
                Encoding.UTF8, "application/json");
            using var cts = new CancellationTokenSource(8000);
            // Blocks the timer thread up to 8 s; any failure drops the batch silently.
            using var res = Http.Client.PostAsync(Hosts.Current + "/lite/weblog", entries, cts.Token).GetAwaiter().GetResult();
        }
        catch { }
    }

    /// Короткая метка места исключения для сообщения телеметрии: класс исключения
    /// + первый кадр стека из кода Brivebex без параметров и путей.
    public static string Short(Exception e)
    {
        // Takes the first stack line mentioning "Brivebex."; an empty trace leaves no location,
        // giving "Type: message".
        var top = ((e.StackTrace ?? "").Split('\n')
                   .Select(l => l.Trim())
                   .FirstOrDefault(l => l.Contains("Brivebex.")) ?? "");
        int i = top.IndexOf("at ", StringComparison.Ordinal);
        if (i >= 0) top = top[(i + 3)..];
        // Cuts the parameter list, e.g. "Foo.Bar(Int32 x) in ..." becomes "Foo.Bar".
        int p = top.IndexOf('(');
        if (p > 0) top = top[..p];
        top = top.Replace("Brivebex.UI.Screens.", "").Replace("Brivebex.Core.", "").Replace("Brivebex.UI.", "");
        return e.GetType().Name + (top != "" ? " в " + top : "") + ": " + e.Message;
    }
}
