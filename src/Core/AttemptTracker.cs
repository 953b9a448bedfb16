namespace Brivebex.Core;

/// <summary>
/// Учёт попыток воспроизведения: попытка — одна загрузка ссылки (Begin). Закрывается
/// следующим Begin ("switch"), Fail или End; итог — строка в лог: время до первого кадра,
/// остановки после него, время просмотра, скорость канала. Неудачная попытка уходит и в
/// панель (Diag.Error). Попытки без контекста (не фильм/сериал, торрент) не учитываются.
/// </summary>
public sealed class AttemptTracker(Func<AttemptCtx?> ctx, Func<string, (int Kbps, int Pct)?> speed)
{
    AttemptCtx? _ctx, _last;
    string _url = "";
    int _n, _stalls;
    long _t0, _ttff = -1, _playAt = -1, _playMs, _stallAt = -1, _stallMs;

    static long Now => Environment.TickCount64;

    public void Begin(string url)
    {
        Close("switch", null);
        _ctx = ctx(); _url = url; _t0 = Now;
        _ttff = _playAt = _stallAt = -1; _playMs = _stallMs = 0; _stalls = 0;
        // Подряд с тем же контекстом (озвучка, качество, серия) — та же попытка, другая ссылка.
        if (_ctx != null) { _n = _ctx.Equals(_last) ? _n + 1 : 1; _last = _ctx; }
    }

    /// Первый кадр: с него идёт время просмотра.
    public void FirstFrame()
    {
        if (_ctx == null || _ttff >= 0) return;
        _ttff = Now - _t0; _playAt = Now;
    }

    /// Пауза/продолжение; до первого кадра не в счёт.
    public void Playing(bool on)
    {
        if (_ctx == null || _ttff < 0) return;
        if (on) { if (_playAt < 0) _playAt = Now; }
        else if (_playAt >= 0) { _playMs += Now - _playAt; _playAt = -1; }
    }

    /// Остановка на подгрузку; до первого кадра это стартовая загрузка, не остановка.
    public void StallStart()
    {
        if (_ctx == null || _ttff < 0 || _stallAt >= 0) return;
        _stallAt = Now; _stalls++;
    }

    public void StallEnd()
    {
        if (_stallAt < 0) return;
        _stallMs += Now - _stallAt; _stallAt = -1;
    }

    /// Попытка не удалась: kind — что отказало (timeout, http, manifest), cls — как (stall, dead, error).
    public void Fail(string kind, string cls) => Close("fail", kind + "/" + cls);

    /// Плеер закрыт: "done" — досмотрено, "exit" — вышли раньше.
    public void End(string reason) => Close(reason, null);

    void Close(string outcome, string? why)
    {
        if (_ctx is not { } c) return;
        Playing(false); StallEnd();
        _ctx = null;
        var ep = c.Type == "tv" ? $" s{c.Season}e{c.Episode}" : "";
        var sp = speed(_url) is { } s ? $" · {s.Kbps} кбит/с ×{s.Pct / 100.0:0.00}" : "";
        var msg = $"{outcome}{(why != null ? " " + why : "")} · {c.Type} {c.Tmdb}{ep} · «{c.Voice}» {c.Quality} #{_n}"
            + $" · первый кадр {(_ttff >= 0 ? _ttff + " мс" : "нет")} · остановок {_stalls} ({_stallMs / 1000} с)"
            + $" · просмотр {_playMs / 1000} с{sp}";
        if (why != null) Diag.Error("attempt", msg, _url); else Diag.Log("attempt", msg);
    }
}
