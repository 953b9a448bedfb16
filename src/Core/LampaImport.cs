/*
 * Holds the user-facing texts for importing bookmarks from another Lampac server or a CUB account,
 * and turns outcomes into those texts. ErrorText maps error codes returned by the server,
 * FailureText maps exceptions thrown by the request itself, and Lines summarises a finished
 * ImportResult as display lines. NormalizeCode checks the six-digit CUB code before it is sent,
 * OtherCubProfiles lists the profiles still open for a further import, and LastServer keeps the
 * last server address in Storage.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brivebex.Core;

// Импорт закладок с другого сервера Lampac или из аккаунта CUB:
// тексты для интерфейса и разбор ответа сервера.
public static class LampaImport
{
    /// <summary>
    /// Storage key behind LastServer.
    /// </summary>
    private const string ServerKey = "lampa_import_server";

    // Свой текст на каждый код ошибки, а не общее «не получилось».
    public const string Running = "Переносим… это может занять до 40 секунд";
    public const string NotSupported = "Сервер пока не умеет переносить закладки";
    public const string NoConnection = "Нет связи с сервером — попробуйте ещё раз";
    public const string Failed = "Не получилось перенести — попробуйте ещё раз";

    public static string Subtitle(string profileName) =>
        "Закладки и избранное с другого сервера Lampac или из аккаунта CUB" +
        (string.IsNullOrWhiteSpace(profileName) ? "" : " — в профиль «" + profileName + "»");

    /// <summary>
    /// Unknown codes fall back to the generic Failed. Only "no_data" depends on whether the source
    /// is CUB.
    /// </summary>
    public static string ErrorText(string code, bool cub) => code switch
    {
        "bad_server" => "Адрес не подходит: нужен внешний адрес сервера (http или https)",
        "bad_id" => "Такой ID Лампа не выдаёт — проверьте написание",
        "unreachable" => "Сервер не ответил. Он должен быть доступен из интернета",
        "no_data" => cub ? "В этом профиле CUB закладок нет" : "Под этим ID закладок нет",
        "bad_code" => "Код не подошёл или устарел — получите новый на cub.red/add",
        "cub_unreachable" => "CUB не отвечает, попробуйте позже",
        "session_expired" => "Привязка CUB устарела — введите новый код",
        "busy" => "Перенос уже идёт",
        "rate" => "Слишком много попыток — попробуйте через час",
        _ => Failed,
    };

    /// <summary>
    /// Arm order matters: 404 gives NotSupported and 502–504 give NoConnection before the bare
    /// HttpError arm sends any other status to Failed. Transport errors, cancellations and timeouts
    /// count as lost connection.
    /// </summary>
    public static string FailureText(System.Exception e) => e switch
    {
        HttpError h when h.Status == 404 => NotSupported,
        HttpError h when h.Status == 502 || h.Status == 503 || h.Status == 504 => NoConnection,
        HttpError => Failed,
        System.Net.Http.HttpRequestException or System.OperationCanceledException
            or System.TimeoutException or System.IO.IOException => NoConnection,
        _ => Failed,
    };

    // Код — 6 цифр; пробелы и дефисы при вводе убираются.
    public static string? NormalizeCode(string? s)
    {
        // For example, "12 34-56" becomes "123456"; a null input becomes empty and then fails the
        // length check.
        var t = new string((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        // Returns null for anything that is not exactly six ASCII digits.
        return t.Length != 6 || !t.All(char.IsAsciiDigit) ? null : t;
    }

    // Профили CUB, кроме текущего и уже перенесённых, без повторов.
    public static List<CubProfile> OtherCubProfiles(ImportResult r, IReadOnlySet<string> imported)
    {
        // With no current profile, current is null and no id is excluded on that ground.
        var current = r.CubProfile?.Id;
        var seen = new HashSet<string>();
        // seen.Add runs last, so only ids that passed the other filters are recorded; the first
        // occurrence wins and server order is kept.
        return r.CubProfiles.Where(p => p.Id != "" && p.Id != current && !imported.Contains(p.Id) && seen.Add(p.Id)).ToList();
    }

    public static List<string> Lines(ImportResult r)
    {
        var lines = new List<string>();
        // "Already transferred" is claimed only when nothing new was added, something was already
        // present and nothing overflowed. In that case the "already there" count line is
        // suppressed so it isn't said twice.
        var alreadyThere = r.Favorites + r.Bookmarks == 0 && r.Present > 0 && r.Full == 0;
        if (alreadyThere) lines.Add("Всё уже было перенесено");
        if (r.Favorites > 0) lines.Add($"В «Избранное»: {r.Favorites}");
        if (r.Bookmarks > 0) lines.Add($"В «Закладки»: {r.Bookmarks}");
        if (r.Folders.Count > 0) lines.Add("Папки: " + string.Join(", ", r.Folders));
        if (r.Present > 0 && !alreadyThere) lines.Add($"Уже были: {r.Present}");
        if (r.Full > 0) lines.Add($"Не поместилось: {r.Full} — списки вмещают до 1000");
        if (r.Skipped > 0) lines.Add($"Пропущено: {r.Skipped} — не из каталога TMDB");
        if (r.LampaOnly > 0) lines.Add($"Остались в Лампе: {r.LampaOnly} — «Просмотрено», «Брошено» и история");
        // Reached only when every count is zero and there are no folders.
        if (lines.Count == 0) lines.Add("Переносить было нечего");
        return lines;
    }

    public static string LastServer
    {
        get => Storage.Get(ServerKey, "");
        // Stored trimmed; reads of an unset key give "".
        set => Storage.Set(ServerKey, value.Trim());
    }
}
