namespace Brivebex.Core;

/// Сервер, закреплённый вручную за озвучкой тайтла (меню «Источник» плеера); 0 — авто.
/// Хранится в Storage, ключ на пару тайтл + озвучка.
public static class SourcePins
{
    /// Ключ тайтла: "movie:603".
    public static string Title(string type, int id) => $"{type}:{id}";

    static string Key(string title, string voiceId) => $"source_pin:{title}:{voiceId}";

    public static int Get(string title, string? voiceId) =>
        string.IsNullOrEmpty(voiceId) ? 0 : Math.Max(0, Storage.GetInt(Key(title, voiceId)));

    /// server 0 снимает закрепление.
    public static void Set(string title, string voiceId, int server)
    {
        if (voiceId != "") Storage.Set(Key(title, voiceId), server > 0 ? server.ToString() : null);
    }
}
