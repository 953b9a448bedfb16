/*
 * Picks a voice-track index from remembered choices, trying in turn a sticky id then name, a
 * history id then name, each preference-chain entry, the first dub-like name, and finally index 0.
 * Ids match exactly against the ids list by position; names go through VoiceMatch.Find, so aliases
 * and renamed variants count.
 */
namespace Brivebex.Core;

/// Выбор озвучки по памяти: предпочтительный → последний просмотренный →
/// цепочка предпочтений → «дубляж» → первый. Неточное имя
/// (VoiceMatch) тоже в зачёт. В Pick — индекс озвучки, чем он определён и,
/// при выборе по умолчанию, какие запомненные имена не нашлись (для подписи).
public static class VoicePick
{
    public enum Why { Sticky, History, Chain, Default }
    public sealed record Pick(int Index, Why Why, IReadOnlyList<string> Missed);

    public static Pick Choose(IReadOnlyList<string> names, IReadOnlyList<string> ids,
        string? stickyId, string? stickyName, string? histId, string? histName,
        IReadOnlyList<string> chain, IReadOnlyList<IReadOnlyList<string>>? aliases = null)
    {
        var tried = Array.Empty<string>();
        // With no names the result is index 0 with Default, an index the empty list does not have.
        if (names.Count == 0) return new(0, Why.Default, tried);
        int Id(string? id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (var i = 0; i < ids.Count; i++) if (ids[i] == id) return i;
            return -1;
        }

        int idx;
        if ((idx = Id(stickyId)) >= 0) return new(idx, Why.Sticky, tried);
        if (!string.IsNullOrEmpty(stickyName) && (idx = VoiceMatch.Find(names, stickyName, aliases)) >= 0)
            return new(idx, Why.Sticky, tried);
        if ((idx = Id(histId)) >= 0) return new(idx, Why.History, tried);
        if (!string.IsNullOrEmpty(histName) && (idx = VoiceMatch.Find(names, histName, aliases)) >= 0)
            return new(idx, Why.History, tried);
        foreach (var entry in chain)
            if ((idx = VoiceMatch.Find(names, entry, aliases)) >= 0) return new(idx, Why.Chain, tried);
        var dub = -1;
        for (var i = 0; i < names.Count; i++)
            if (VoiceMatch.IsDub(names[i])) { dub = i; break; }
        var seen = new List<string>();
        // Missed is histName (when present) followed by the chain, deduplicated with Same: ["HD
        // Rezka", "HDRezka", "LostFilm"] becomes ["HD Rezka", "LostFilm"]; stickyName is never
        // listed.
        foreach (var m in (string.IsNullOrWhiteSpace(histName) ? tried : new[] { histName }).Concat(chain))
            if (!seen.Any(s => VoiceMatch.Same(s, m))) seen.Add(m);
        // With no dub-like name the first track, index 0, is chosen.
        return new(dub >= 0 ? dub : 0, Why.Default, seen);
    }
}
