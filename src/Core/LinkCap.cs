namespace Brivebex.Core;

/// Потолок высоты кадра, выше которого ссылки выдачи не отдают (AggregatedStreams.CapHeight,
/// его присылает сервер, и не всегда). Автовыбор качества держится под ним.
public static class LinkCap
{
    /// Потолок для PlayerSession.PickQuality; 0 — нет или неизвестен.
    public static int Height(AggregatedStreams? s) => Math.Max(0, s?.CapHeight ?? 0);

    /// Пояснение зрителю, если потолок опустил автовыбор: want — качество без потолка, got — с ним;
    /// иначе "".
    public static string Note(AggregatedStreams? s, string want, string got)
    {
        int cap = Height(s), w = VoiceOption.QualityRank(want);
        return cap > 0 && w > cap && VoiceOption.QualityRank(got) < w
            ? $"Ссылки сейчас не выше {cap}p — включено {got} вместо {want}" : "";
    }
}
