using System.Text.Json;

namespace Brivebex.Core;

/// Цепочка предпочтений озвучки — по профилю: разные аккаунты — разный вкус.
/// Цепочка — до 5 имён по порядку приоритета, без дублей; выбор пользователя
/// пополняет её сам (см. Learn). Поиск по имени (см. VoiceMatch) переживает
/// «перезаливку» озвучки под тем же названием или переименование.
public static class VoicePrefs
{
    public const int Max = 5;

    /// <summary>
    /// Without a profile id, settings go to one shared "_default" profile.
    /// </summary>
    private static string Pid => Capi.Instance.ProfileId is { Length: > 0 } p ? p : "_default";

    /// Цепочка приоритетов: первым — самый желаемый перевод.
    public static List<string> Chain()
    {
        var raw = Storage.Get("voice_chain:" + Pid, "");
        if (raw == "") return new();
        try
        {
            // Blank entries are dropped on read; malformed JSON yields an empty chain instead of
            // throwing.
            return (JsonSerializer.Deserialize<List<string>>(raw) ?? new())
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        }
        catch { return new(); }
    }

    /// Записать цепочку в заданном порядке: не длиннее Max и без дублей по ключу.
    public static void SetChain(IEnumerable<string> list)
    {
        var chain = new List<string>();
        foreach (var name in list)
        {
            var n = (name ?? "").Trim();
            // Duplicates are judged by Key, so "HD Rezka" after "HDRezka" is skipped and the first
            // spelling kept.
            if (n == "" || chain.Any(c => VoiceMatch.Key(c) == VoiceMatch.Key(n))) continue;
            chain.Add(n);
            if (chain.Count == Max) break;
        }
        // An empty chain stores null, so the next Chain call returns an empty list.
        Storage.Set("voice_chain:" + Pid, chain.Count == 0 ? null : JsonSerializer.Serialize(chain));
    }

    public static bool Learns { get => Storage.GetBool("voice_learn:" + Pid, true); set => Storage.Set("voice_learn:" + Pid, value); }
    public static bool Asks { get => Storage.GetBool("voice_ask:" + Pid, true); set => Storage.Set("voice_ask:" + Pid, value); }

    // Галочка «Всегда показывать»: показывать список даже когда выбор однозначный.
    public static bool AlwaysAsk { get => Storage.GetBool("voice_always:" + Pid); set => Storage.Set("voice_always:" + Pid, value); }

    /// Запомнить выбор: front — в начало цепочки, иначе — в конец, если его там нет и есть место.
    public static void Learn(string? name, bool front = true)
    {
        if (string.IsNullOrWhiteSpace(name) || !Learns) return;
        var chain = Chain();
        if (front)
            SetChain(new[] { name }.Concat(chain.Where(c => !VoiceMatch.Same(c, name))));
        else if (!chain.Any(c => VoiceMatch.Same(c, name)) && chain.Count < Max)
            SetChain(chain.Append(name));
    }

    /// Одной строкой: первые 3.
    public static string Label()
    {
        var ch = Chain();
        var s = string.Join(" → ", ch.Take(3));
        // The ellipsis shows only when more than three entries exist.
        return (s == "" ? "не выбрана" : s) + (ch.Count > 3 ? " …" : "");
    }
}
