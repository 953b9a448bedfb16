namespace Brivebex.Core;

/// <summary>
/// Сторож буфера одной ссылки: успевает ли канал за видео. Данные — окна замера
/// (сколько мс медиа докачано за сколько мс времени, OnSample) и остановки на подгрузку
/// (OnRebuffer). Недобор: запас кончится раньше HorizonMs при нынешней скорости либо
/// RebufMax остановок за RebufWindowMs; держится HoldMs — вердикт Deficit. Время — мс
/// (Environment.TickCount64), пропускная способность — кбит/с.
/// </summary>
public sealed class BufferGuard
{
    /// Wait — судить рано (старт, перемотка, не смотрят, недобор ещё не устоялся);
    /// Ok — канал успевает; Deficit — не успевает: ищем копию быстрее или снижаем качество.
    public enum Verdict { Wait, Ok, Deficit }

    const long GraceMs = 20000;        // после загрузки и перемотки буфер набирается — не судим
    const long HoldMs = 10000;         // столько недобор держится до Deficit
    const long HorizonMs = 120000;     // запас должен продержаться хотя бы столько
    const long RebufWindowMs = 120000;
    const int RebufMax = 2;
    const double Alpha = 0.5;          // вес нового окна в сглаживании

    long _since, _onset = -1;
    bool _seek;
    readonly List<long> _rebuf = new();

    /// Скорость докачки относительно реального времени (сглаженная): 1 — впритык.
    public double SpeedFactor { get; private set; }
    public int ThroughputKbps { get; private set; }
    /// Есть хоть одно окно замера с Reset.
    public bool Measured { get; private set; }

    /// Новая ссылка: всё с нуля.
    public void Reset(long now)
    {
        _since = now; _onset = -1; _seek = false; _rebuf.Clear();
        SpeedFactor = 0; ThroughputKbps = 0; Measured = false;
    }

    /// Перемотка: буфер набирается заново — отсчёт до суждения с начала.
    public void OnSeek() => _seek = true;

    /// Остановка на подгрузку во время просмотра (не от перемотки).
    public void OnRebuffer(long now) => _rebuf.Add(now);

    /// Окно замера: bytes за wallMs, докачано mediaMs медиа.
    public void OnSample(long bytes, long wallMs, long mediaMs)
    {
        if (wallMs <= 0) return;
        double f = (double)mediaMs / wallMs, kbps = bytes * 8.0 / wallMs;
        SpeedFactor = Measured ? SpeedFactor + Alpha * (f - SpeedFactor) : f;
        ThroughputKbps = (int)Math.Round(Measured ? ThroughputKbps + Alpha * (kbps - ThroughputKbps) : kbps);
        Measured = true;
        // Окно быстрее реального времени — прежние остановки канал отыграл.
        if (f >= 1) _rebuf.Clear();
    }

    /// Раз в секунду: watching — идёт просмотр (первый кадр был, не пауза, не перемотка),
    /// aheadMs — запас буфера впереди позиции.
    public Verdict Tick(long now, bool watching, long aheadMs)
    {
        if (_seek) { _seek = false; _since = now; }
        _rebuf.RemoveAll(t => now - t > RebufWindowMs);
        if (!watching || now - _since < GraceMs) { _onset = -1; return Verdict.Wait; }
        bool slow = Measured && SpeedFactor < 1 && aheadMs < (1 - SpeedFactor) * HorizonMs;
        if (!slow && _rebuf.Count < RebufMax) { _onset = -1; return Verdict.Ok; }
        if (_onset < 0) _onset = now;
        return now - _onset >= HoldMs ? Verdict.Deficit : Verdict.Wait;
    }
}
