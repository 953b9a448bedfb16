namespace Brivebex.Core;

/// Адрес сервера. Берётся из настройки: переменная окружения BRIVEBEX_SERVER,
/// иначе сохранённое значение "server". Встроенного адреса нет.
public static class Hosts
{
    public static string Current { get; private set; } = Read();

    static string Read() =>
        (Environment.GetEnvironmentVariable("BRIVEBEX_SERVER") is { Length: > 0 } env ? env : Storage.Get("server", ""))
        .Trim().TrimEnd('/');

    /// Перечитать настройку перед стартом.
    public static Task Resolve()
    {
        Current = Read();
        Diag.Log("hosts", Current == "" ? "сервер не задан (BRIVEBEX_SERVER)" : "сервер " + Current);
        return Task.CompletedTask;
    }

    /// Абсолютный адрес: http(s)://… — как есть, путь — от сервера.
    public static string Abs(string rel)
    {
        if (rel.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return rel;
        return Current + (rel.StartsWith('/') ? rel : "/" + rel);
    }

    /// Адрес на нашем сервере (ему — токен).
    public static bool IsOurs(Uri uri) =>
        Uri.TryCreate(Current, UriKind.Absolute, out var cur)
        && string.Equals(uri.Host, cur.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == cur.Port;
}
