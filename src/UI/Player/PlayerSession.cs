/*
 * Runs one playback session on libmpv and keeps the public state in step with the player. mpv log,
 * property, load and end callbacks arrive on other threads and are posted to the Avalonia UI
 * dispatcher, where OnProp, OnLoaded and OnEnd update the properties and raise Changed. Start must
 * run first: it creates mpv, loads Request.Url through LoadCurrent and starts three timers for
 * history and swarm reports, stall detection and the buffer guard. A failing source goes through
 * Recover, which tries another copy of the voice, then a freshly issued link, then a ladder of
 * lower qualities and other voices, marking each dead URL in _tried. Switches by the viewer reset
 * that budget, and every load passes through LoadCurrent, which clears the per-load flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.Player;

namespace Brivebex.UI.Player;

/// <summary>
/// Состояние одного запуска плеера. Асинхронные сигналы mpv приходят с разных потоков —
/// всё разворачивается в UI-поток до трогания состояния или вью.
/// </summary>
public sealed class PlayerSession : IDisposable
{
    /// <summary>
    /// Shared with the caller and rewritten in place on every switch. Request.Url is what async
    /// handlers compare against after an await to drop results that belong to an earlier load.
    /// </summary>
    public PlayRequest Request { get; private set; }
    public Mpv? Mpv { get; private set; }
    public double Position { get; private set; }
    public double Duration { get; private set; }
    public bool Paused { get; private set; }
    public bool Seeking { get; private set; }
    /// <summary>
    /// Starts true so the view shows loading until OnLoaded or a paused-for-cache change clears it.
    /// </summary>
    public bool Buffering { get; private set; } = true;
    public double CacheSeconds { get; private set; }
    public int CachePercent { get; private set; }
    /// <summary>
    /// Replaced as a whole on each track-list change; the per-track labels in _names are rebuilt
    /// alongside.
    /// </summary>
    public IReadOnlyList<Brivebex.Player.Mpv.Track> Tracks { get; private set; } = Array.Empty<Brivebex.Player.Mpv.Track>();
    public string? Error { get; private set; }
    public string VideoInfo { get; private set; } = "";
    public double Volume { get; private set; } = 100;
    public bool Muted { get; private set; }
    public double Speed { get; private set; } = 1;
    /// <summary>
    /// SetSpeed rounds to hundredths and clamps into SpeedMin..SpeedMax, and NudgeSpeed moves by
    /// SpeedStep.
    /// </summary>
    public const double SpeedMin = 0.25;
    public const double SpeedMax = 3;
    public const double SpeedStep = 0.05;
    /// <summary>
    /// Null when the request's streams hold no voice with Request.VoiceId; copy switching, quality
    /// stepping and same-voice refresh then do nothing.
    /// </summary>
    public VoiceOption? CurrentVoice { get; private set; }
    /// <summary>
    /// Key into CurrentVoice.ByQuality; its rank drives the quality ladder and the buffer guard.
    /// </summary>
    public string CurrentQuality { get; private set; } = "";
    public string SwarmInfo { get; private set; } = "";

    public event Action? Changed;
    public event Action? Ended;
    public event Action<string>? Toast;
    /// <summary>
    /// Starts at MinValue so the first periodic Report is not throttled.
    /// </summary>
    private DateTime _lastReport = DateTime.MinValue;
    /// <summary>
    /// Track descriptions from the server probe, matched to mpv's embedded audio and subtitle
    /// tracks by position in the list.
    /// </summary>
    private List<ProbeTrack> _probeAudio = new(), _probeSubs = new();
    /// <summary>
    /// Label for each track, keyed by (track type, track id) as mpv reports them; TrackLabel falls
    /// back to BasicLabel when a key is missing.
    /// </summary>
    private readonly Dictionary<(string, long), string> _names = new();

    public PlayerSession(PlayRequest req)
    {
        Request = req;
        // The tracker receives a context only for non-torrent movie and tv loads, and a measured
        // throughput only for the URL the buffer guard is currently measuring and only once that
        // guard has a measurement.
        _attempts = new AttemptTracker(
            () => Request.Type is "movie" or "tv" && !Request.IsTorrent
                ? new AttemptCtx(Request.TmdbId, Request.Type, Request.Season, Request.Episode, CurrentVoice?.Name ?? "", CurrentQuality)
                : null,
            u => u == _guardUrl && _guard.Measured
                ? (_guard.ThroughputKbps, (int)Math.Round(_guard.SpeedFactor * 100))
                : null);
    }

    /// <summary>
    /// Height cap derived from the request's streams, passed to PickQuality when a voice switch
    /// needs a new quality.
    /// </summary>
    private int LinkCapH => LinkCap.Height(Request.Streams);

    private string SrcTitle => SourcePins.Title(Request.Type, Request.TmdbId);

    /// <summary>
    /// Milliseconds from a monotonic tick counter; guard windows use it so wall-clock changes do
    /// not distort rates.
    /// </summary>
    private static long Now => Environment.TickCount64;

    /// <summary>
    /// wid is the native window handle for video output; 0 means no surface.
    /// </summary>
    public async Task Start(long wid)
    {
        var opts = new Dictionary<string, string>();
        // Hardware decoding is left at mpv's default unless the setting is turned off.
        if (!Storage.GetBool("player_hwdec", true)) opts["hwdec"] = "no";
        if (Storage.GetBool("player_passthrough", false))
            opts["audio-spdif"] = "ac3,eac3,dts,dts-hd,truehd";
        // The stored volume goes both to mpv's start options and to the Volume property so the
        // view matches before the first volume event.
        var vol = Storage.GetInt("player_volume", 100);
        opts["volume"] = vol.ToString();
        // Без поверхности (wid 0: проверки, прогон без экрана) — без картинки, но с тем же ходом.
        if (wid == 0) opts["vo"] = "null";
        Volume = vol;

        // On failure the session stays inert: Error is set, Changed is raised, no timers start and
        // Mpv stays null, so most methods return early.
        try { Mpv = await Mpv.CreateAsync(wid, Storage.GetBool("player_debug"), opts); }
        catch (Exception e) { Error = "libmpv не загрузился: " + e.Message; Diag.Log("player", Error); Changed?.Invoke(); return; }

        Mpv.Log += s =>
        {
            // Only error and warning lines and lines starting with option or command reach the
            // diagnostic log, and those are further limited by MpvLogBudget.
            if (s.Contains("error", StringComparison.OrdinalIgnoreCase)
                || s.Contains("warn", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("option") || s.StartsWith("command"))
                if (MpvLogBudget()) Diag.Log("mpv", s);
            // A failed segment open is the signal that a link died mid-stream; it is posted
            // because this handler runs on mpv's log thread.
            if (s.Contains("Failed to open segment", StringComparison.OrdinalIgnoreCase))
                Dispatcher.UIThread.Post(OnSegmentFail);
        };
        // Every mpv callback is marshalled to the UI thread before touching session state.
        Mpv.PropertyChanged += (n, v) => Dispatcher.UIThread.Post(() => OnProp(n, v));
        Mpv.FileLoaded += () => Dispatcher.UIThread.Post(OnLoaded);
        Mpv.EndFile += (r, e) => Dispatcher.UIThread.Post(() => OnEnd(r, e));

        // CurrentVoice and SourcePin must be set before the first LoadCurrent, since the attempt
        // context and logs read them.
        CurrentVoice = Request.Streams?.Voices.FirstOrDefault(v => v.Id == Request.VoiceId);
        CurrentQuality = Request.Quality ?? "";
        SourcePin = SourcePins.Get(SrcTitle, Request.VoiceId);
        LoadCurrent(Request.StartSeconds);

        // Fires every 5 seconds; Report throttles itself to one history write per 15 seconds.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _tick.Tick += (_, _) => { Report(); if (Request.IsTorrent) _ = PollSwarm(); };
        _tick.Start();
        // Stall detector, every 2 seconds; TickStall needs 15 seconds without movement before it
        // acts.
        _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _watchdog.Tick += (_, _) => TickStall();
        _watchdog.Start();
        // Buffer guard, every second; each tick samples mpv's demuxer cache state.
        _guardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _guardTimer.Tick += (_, _) => _ = GuardTick();
        _guardTimer.Start();
    }

    /// <summary>
    /// Guards against overlapping Stat calls when one takes longer than the 5-second tick.
    /// </summary>
    private bool _swarmBusy;

    private async Task PollSwarm()
    {
        if (_swarmBusy || Request.Magnet == null) return;
        _swarmBusy = true;
        try
        {
            // A null result leaves the previous SwarmInfo on screen.
            var s = await Torrents.Stat(Request.Magnet);
            if (s == null) return;
            var p = new List<string>
            {
                $"↓ {s.SpeedBps / 1048576.0:0.0} МБ/с",
                $"{s.ActivePeers} пиров" + (s.Seeds > 0 ? $" ({s.Seeds} сидов)" : "")
            };
            // The buffer percentage is shown only while a preload is under way and not yet
            // complete.
            if (s.PreloadSize > 0 && s.Progress < 1) p.Add($"буфер {s.Progress * 100:0}%");
            SwarmInfo = string.Join("  ·  ", p);
            Changed?.Invoke();
        }
        finally { _swarmBusy = false; }
    }

    /// <summary>
    /// With 3 files and index 1, index 2 exists, so true; with index 2 or a negative index, false.
    /// </summary>
    public bool HasNextTorrentFile =>
        Request.TorrentFiles != null && Request.TorrentFileIndex >= 0
        && Request.TorrentFileIndex + 1 < Request.TorrentFiles.Count;

    /// <summary>Переход к следующему файлу раздачи.</summary>
    public void PlayNextTorrentFile()
    {
        if (!HasNextTorrentFile || Request.Magnet == null) return;
        int next = Request.TorrentFileIndex + 1;
        var f = Request.TorrentFiles![next];
        // Season and episode are parsed from the file path; a season of 0 or less leaves
        // Request.Season as it is.
        var ep = Torrents.EpisodeOf(f.Path);
        Request.TorrentFileIndex = next;
        Request.Url = Torrents.PlayUrl(Request.Magnet, f);
        Request.Subtitle = f.Name;
        if (ep.HasValue) { if (ep.Value.Item1 > 0) Request.Season = ep.Value.Item1; Request.Episode = ep.Value.Item2; }
        // Zeroed so history reports and seek clamping do not use the previous file's figures
        // before the new duration arrives.
        Position = 0; Duration = 0;
        // A new file starts with a full recovery budget and fresh credit and speed state.
        ResetRecovery();
        NewEpisode();
        Toast?.Invoke("Следующий файл: " + f.Name);
        LoadCurrent(0, play: true);
    }

    private DispatcherTimer? _tick, _watchdog, _guardTimer;
    /// <summary>
    /// URLs treated as dead in this recovery round; ResetRecovery clears the set, and PickSource
    /// removes one entry when chosen by hand.
    /// </summary>
    private readonly HashSet<string> _tried = new();
    /// <summary>
    /// One-shot retries: a YouTube link refresh, and one live re-request per channel.
    /// </summary>
    private bool _ytRefreshed, _liveRetried;
    private bool _reportedFinish;
    /// <summary>
    /// _moveAt is when playback last moved or when the detector last acted; _cacheGrowAt is when
    /// the demuxer cache last grew.
    /// </summary>
    private DateTime _moveAt = DateTime.UtcNow, _cacheGrowAt = DateTime.UtcNow;
    private DateTime _slowSince = DateTime.MinValue;   // с какого момента источник качает медленно, но ровно
    private int _recoverCount;                         // сколько переключений подряд
    private bool _exhausted;                           // перебор исчерпан — больше не трогаем
    private const int MaxRecover = 10;
    private DateTime _recoveredAt = DateTime.MinValue; // когда последний раз переключали источник
    private DateTime _refreshAt = DateTime.MinValue;
    /// <summary>
    /// -1 makes the first reading after a load or reset count as movement.
    /// </summary>
    private double _seenPos = -1, _seenCache = -1;
    private bool _stallLogged;
    /// <summary>
    /// _copyAgreed remembers the viewer's consent to switch copies of a generic voice; _pendingCopy
    /// holds the URL awaiting that answer.
    /// </summary>
    private bool _copyAgreed;
    private string? _pendingCopy;

    /// <summary>
    /// Детектор залипания: позиция стоит, а кэш не растёт.
    /// </summary>
    private void TickStall()
    {
        // While the viewer is being asked about a copy, or after recovery gave up or reported an
        // error, stalls are not handled.
        if (Mpv == null || _exhausted || Error != null || _pendingCopy != null) return;
        var now = DateTime.UtcNow;

        // Двигается — забываем всё, что копили до этого.
        if (Paused || Seeking || Position > _seenPos + 0.01)
        {
            if (Position > _seenPos + 0.01) _seenPos = Position;
            _moveAt = now; _slowSince = DateTime.MinValue;
            // After more than 90 seconds of playback since the last source switch, the
            // consecutive-switch counter starts over.
            if (_recoverCount > 0 && _recoveredAt > DateTime.MinValue && (now - _recoveredAt).TotalSeconds > 90)
            { _recoverCount = 0; _recoveredAt = DateTime.MinValue; }     // отыграли — счётчик сбрасываем
            return;
        }
        // Cache growth is tracked even while stuck; it separates a slow source from a dead one.
        if (CacheSeconds > _seenCache + 0.01) { _seenCache = CacheSeconds; _cacheGrowAt = now; }
        // Example with the 2-second tick: position stuck since t=0 and cache still growing; from
        // t=15 _slowSince is set, and after more than 60 more seconds quality steps down, then the
        // 15-second grace restarts.
        if ((now - _moveAt).TotalSeconds < 15) return;

        // Кэш растёт, а позиция стоит: медленный источник. Минуту копим подтверждение,
        // потом ставим качество пониже.
        if ((now - _cacheGrowAt).TotalSeconds < 45)
        {
            if (_slowSince == DateTime.MinValue) _slowSince = now;
            if ((now - _slowSince).TotalSeconds > 60)
            {
                _slowSince = DateTime.MinValue; _moveAt = now;
                if (StepDownQuality()) Toast?.Invoke("Медленный источник — снижаю качество");
            }
            return;
        }
        // Restarting _moveAt means the next stall action needs another 15 seconds without
        // movement.
        _moveAt = now; _slowSince = DateTime.MinValue;
        // Logged once per load; LoadCurrent and ResetRecovery clear the flag.
        if (!_stallLogged) { _stallLogged = true; Diag.Log("player", $"залипание: позиция {Position:0} с стоит, кэш не растёт {(now - _cacheGrowAt).TotalSeconds:0} с, источник {CurrentVoice?.Name ?? "—"} · {CurrentQuality}"); }

        // LIVE: канал запрашиваем заново.
        if (Request.IsLive || Request.IsArchive) { TryFallback(); return; }

        // VOD: мёртвая ссылка / подвисший источник — переключаем так же, как на обрыве.
        Recover("залипание");
    }

    /// <summary>Качество пониже у той же озвучки.</summary>
    private bool StepDownQuality()
    {
        // Live and archive have no quality ladder, so the slow-source branch in TickStall does
        // nothing for them.
        var v = CurrentVoice; if (v == null) return false;
        if (Request.IsLive || Request.IsArchive) return false;
        // Uses the quality map of the copy currently playing when Request.Url belongs to one, else
        // the voice's own map, and takes the highest untried quality ranked below the current one;
        // e.g. current 1080 with 720 and 480 available gives 720.
        foreach (var (q, url) in (VoiceCopies.CopyOf(v, Request.Url)?.ByQuality ?? v.ByQuality)
                     .Where(x => VoiceOption.QualityRank(x.Key) < VoiceOption.QualityRank(CurrentQuality))
                     .OrderByDescending(x => VoiceOption.QualityRank(x.Key))
                     .ToList())
            if (!_tried.Contains(url)) { CurrentQuality = q; Request.Quality = q; Request.Url = url; LoadCurrent(Position); return true; }
        return false;
    }

    private void LoadCurrent(double start, bool play = false)
    {
        // No-op when mpv failed to load or the session was disposed.
        if (Mpv == null) return;
        // Per-load state is cleared here so every path that loads a URL starts segment counting,
        // EOF handling, first-frame detection and stall timing afresh.
        Buffering = true; Error = null; _reportedFinish = false;
        _lastSkipEnd = -1; _eofHandled = false; _segFails = 0; _segFailPos = -1; _segArmed = false;
        _fileLoaded = false; _framed = false; _firstPos = -1;
        // Opens a new attempt record for this URL in the tracker.
        _attempts.Begin(Request.Url);
        _moveAt = _cacheGrowAt = DateTime.UtcNow; _slowSince = DateTime.MinValue;
        _seenPos = _seenCache = -1; _stallLogged = false;
        // Probe names belong to the previous file; they are refetched in OnLoaded.
        _probeAudio.Clear(); _probeSubs.Clear(); _names.Clear();
        // Cookie — только для запросов к нашим хостам: прямые ссылки CDN от lampac_token не зависят.
        var hdrs = new Dictionary<string, string>();
        // The cookie is added only for hosts Hosts.IsOurs accepts and only when a token is set.
        if (Uri.TryCreate(Request.Url, UriKind.Absolute, out var pu) && Hosts.IsOurs(pu) && Auth.Token != "")
            hdrs["Cookie"] = "lampac_token=" + Auth.Token;
        // The URL is cut to its first 90 characters in the log.
        Diag.Log("player", $"load {Request.Type} {Request.Title} q={CurrentQuality} start={start:0} url={Request.Url[..Math.Min(90, Request.Url.Length)]}");
        // Live streams are not marked seekable; everything else is forced seekable.
        Mpv.Set("force-seekable", Request.IsLive ? "no" : "yes");
        Mpv.Load(Request.Url, hdrs, Http.UserAgent, start);
        // With play set, a paused player is resumed; otherwise the pause state carries over.
        if (play && Paused) Mpv.Set("pause", false);
        Changed?.Invoke();
    }

    /// <summary>Файл загружен / позиция ушла с места старта (первый кадр).</summary>
    private bool _fileLoaded, _framed;
    /// <summary>
    /// First time-pos seen after the load settles; the first frame counts once the position moves
    /// more than 0.1 s past it.
    /// </summary>
    private double _firstPos = -1;

    /// <summary>Учёт попыток воспроизведения.</summary>
    private readonly AttemptTracker _attempts;

    /// <summary>
    /// Count of failed segment opens since the last load; LoadCurrent resets it to 0.
    /// </summary>
    private int _segFails;
    /// <summary>
    /// Set in OnLoaded, so failures while the file is still opening are ignored.
    /// </summary>
    private bool _segArmed;
    /// <summary>
    /// Position at the first failure; RecoverPos resumes from the earlier of this and the current
    /// position.
    /// </summary>
    private double _segFailPos = -1;

    /// <summary>Два подряд неоткрывшихся сегмента — ссылка умерла посреди просмотра.</summary>
    private void OnSegmentFail()
    {
        // Live, archive and torrent streams are not recovered through this path.
        if (Mpv == null || !_segArmed || Request.IsLive || Request.IsArchive || Request.IsTorrent) return;
        _segFails++;
        // The first failure only records where it happened.
        if (_segFails == 1) { _segFailPos = Position; return; }
        // Only the second failure acts; later ones are ignored until the next LoadCurrent resets
        // the count.
        if (_segFails != 2) return;
        Diag.Log("player", $"сегменты не открываются с {_segFailPos:0} с — ссылка умерла посреди «{Request.Title}»");
        // Marks EOF as handled so the end-of-file that usually follows does not start a second
        // recovery.
        _eofHandled = true;
        Recover("сегменты не открываются");
    }
    /// <summary>Позиция, с которой начался обрыв.</summary>
    private double RecoverPos() => _segFailPos >= 0 ? Math.Min(Position, _segFailPos) : Position;

    /// <summary>Закреплённый вручную сервер (0 — авто).</summary>
    public int SourcePin { get; private set; }

    /// <summary>
    /// Другая копия той же озвучки. Для родовой озвучки сначала спрашиваем зрителя.
    /// </summary>
    private bool TryNextCopy(string why)
    {
        // A voice with fewer than two copies has nothing to switch to.
        var v = CurrentVoice; if (v == null || v.Variants.Count < 2) return false;
        // Takes the first copy URL in the current quality that is neither playing nor already
        // marked dead.
        var url = VoiceCopies.Urls(v, CurrentQuality).FirstOrDefault(u => u != Request.Url && !_tried.Contains(u));
        if (url == null) return false;
        // For a generic voice the viewer is asked first; returning true stops Recover, and
        // TickStall stays idle while _pendingCopy is set.
        if (v.Generic && !_copyAgreed)
        {
            _pendingCopy = url;
            // Clears the loading and error state so the question is shown instead.
            Buffering = false; Error = null;
            Diag.Log("player", $"копия родовой озвучки «{v.Name}» — спрашиваем зрителя ({why})");
            CopyAsk?.Invoke();
            Changed?.Invoke();
            return true;
        }
        ApplyCopy(url, why, auto: true);
        return true;
    }

    private void ApplyCopy(string url, string why, bool auto)
    {
        // The copy number is 1 when the URL belongs to no known copy.
        var n = VoiceCopies.CopyOf(CurrentVoice, url)?.N ?? 1;
        Diag.Log("player", $"копия озвучки «{CurrentVoice?.Name}» {CurrentQuality} → источник {n} ({why}) · «{Request.Title}» · pos={Position:0}s");
        if (auto) Toast?.Invoke($"Источник не ответил — «{CurrentVoice?.Name}» из источника {n}");
        Request.Url = url;
        // Feeds TickStall's 90-second rule for resetting the switch counter.
        _recoveredAt = DateTime.UtcNow;
        // Resumes where the failure began and starts playing.
        LoadCurrent(RecoverPos(), true);
    }

    /// <summary>
    /// Raised when a generic voice needs the viewer's consent before switching copy; answered by
    /// AcceptCopy or DeclineCopy.
    /// </summary>
    public event Action? CopyAsk;

    /// <summary>Зритель разрешил смену копии озвучки.</summary>
    public void AcceptCopy()
    {
        // Consent lasts until ResetRecovery, so later copy switches of this voice go ahead without
        // asking.
        var url = _pendingCopy; if (url == null) return;
        _pendingCopy = null; _copyAgreed = true;
        ApplyCopy(url, "зритель согласился", auto: false);
    }

    /// <summary>
    /// Clears the question so stall detection resumes; consent stays withheld and the next recovery
    /// asks again.
    /// </summary>
    public void DeclineCopy() => _pendingCopy = null;

    /// <summary>Выбор источника руками; 0 — «авто».</summary>
    public void PickSource(int server)
    {
        // The pin is saved per title and voice even when the chosen server has no copy and nothing
        // reloads.
        var v = CurrentVoice; if (v == null) return;
        SourcePin = server;
        SourcePins.Set(SrcTitle, v.Id, server);
        Diag.Log("player", server > 0 ? $"источник руками: сервер {server}" : "источник: авто");
        string? url;
        string q = CurrentQuality;
        if (server == 0)
        {
            // Auto picks the first untried copy in the current quality, or keeps the current URL,
            // in which case the check below skips the reload.
            url = VoiceCopies.Urls(v, q).FirstOrDefault(u => !_tried.Contains(u)) ?? Request.Url;
        }
        else
        {
            var c = v.Variants.FirstOrDefault(x => x.Server == server);
            if (c == null) return;
            // When the copy lacks the current quality, it takes its highest quality not above the
            // current one, else its highest overall; e.g. current 1080 on a copy with 720 and 480
            // gives 720.
            if (!c.ByQuality.ContainsKey(q))
                q = c.ByQuality.Keys.Where(x => VoiceOption.QualityRank(x) <= VoiceOption.QualityRank(CurrentQuality))
                        .OrderByDescending(VoiceOption.QualityRank).FirstOrDefault()
                    ?? c.ByQuality.Keys.OrderByDescending(VoiceOption.QualityRank).First();
            url = c.ByQuality[q];
            // A hand-picked URL is allowed again even if recovery marked it dead.
            _tried.Remove(url);   // руками выбран — снимаем отметку «мёртв»
        }
        // Choosing what is already playing does nothing.
        if (url == Request.Url) return;
        CurrentQuality = q; Request.Quality = q; Request.Url = url;
        // Reloads at the current position and resumes playing.
        LoadCurrent(Position, play: true);
    }

    /// <summary>Ссылка умерла: перевыпускаем ту же озвучку со свежими ссылками, иначе — лестница.</summary>
    private async Task RefreshSameVoice(string why)
    {
        // Recover only calls this with Details and CurrentVoice set. The resume position and the
        // dead URL are taken before the network wait.
        var details = Request.Details!; var prev = CurrentVoice!; double pos = RecoverPos(); string q0 = CurrentQuality, url0 = Request.Url;
        // Refetches streams with force set, which returns a fresh link set for the same details,
        // season and episode.
        Toast?.Invoke("Ссылка устарела — обновляю…");
        AggregatedStreams fresh;
        try { fresh = await Capi.Instance.GetStreams(details, Request.Season, Request.Episode, force: true); }
        catch (Exception e) { Diag.Log("player", "перевыпуск: " + e.Message); if (Request.Url == url0) Ladder(why); return; }
        // The session may have been disposed, recovery exhausted, or the viewer may have switched
        // episode, voice or quality while the request was in flight.
        if (_exhausted || Mpv == null || Request.Url != url0) return;   // пока ждали сеть, перебор или зритель уже решили

        // Matches the old voice by id first, then by name through VoiceMatch using each voice's
        // alternative names.
        var same = fresh.Voices.FirstOrDefault(v => v.Id == prev.Id);
        if (same == null)
        {
            int i = VoiceMatch.Find(fresh.Voices.Select(v => v.Name).ToList(),
                                    prev.Name, fresh.Voices.Select(v => v.Names).ToList());
            if (i >= 0) same = fresh.Voices[i];
        }
        if (same == null)
        {
            Diag.Log("player", $"ссылка умерла, озвучки «{prev.Name}» больше нет — предлагаем другую");
            Request.Streams = fresh;
            Ladder(why);
            return;
        }

        // Качество прежнее, если оно есть; иначе выбираем с учётом высоты ссылки.
        string q = same.ByQuality.ContainsKey(q0) ? q0 : PickQuality(same, LinkCap.Height(fresh));
        // Prefers the first copy's URL for that quality, else the voice's own.
        string url = VoiceCopies.First(same, q) ?? same.ByQuality[q];
        // A fresh URL already marked dead means the refresh gave nothing new, so the ladder takes
        // over.
        if (_tried.Contains(url))
        {
            Diag.Log("player", $"перевыпуск «{same.Name}» {q}: свежей ссылки нет");
            Request.Streams = fresh;
            Ladder(why);
            return;
        }
        Diag.Log("player", $"ссылка умерла — перевыпуск той же озвучки «{same.Name}» {q} · {why} · «{Request.Title}» · pos={pos:0}s");
        // Adopts the fresh streams and writes voice, quality and URL back into the request before
        // loading.
        Request.Streams = fresh; CurrentVoice = same; CurrentQuality = q;
        Request.Quality = q; Request.VoiceId = same.Id; Request.Url = url;
        _recoveredAt = DateTime.UtcNow;
        LoadCurrent(pos, true);
    }

    // --- Переключение озвучки на обрыве. ----------------------------------------

    /// <summary>
    /// Обрыв: сначала другая копия той же озвучки, затем перевыпуск ссылки, затем лестница.
    /// </summary>
    private void Recover(string why)
    {
        // Only VOD with known streams is recovered; live, archive and torrents use other paths.
        if (_exhausted || Request.Streams == null || Request.IsLive || Request.IsArchive || Request.IsTorrent) return;
        // Each cause is reported to the attempt tracker as a failure kind and detail; unknown
        // causes count as timeouts, dead when the reason names a stream drop.
        switch (why)
        {
            case "залипание":
                _attempts.Fail("timeout", "stall");
                break;
            case "сегменты не открываются":
                _attempts.Fail("http", "dead");
                break;
            case "отказ источника":
                _attempts.Fail("manifest", "dead");
                break;
            default:
                _attempts.Fail("timeout", why.StartsWith("обрыв") ? "dead" : "error");
                break;
        }
        // The failing URL is marked before any candidate search so none of the steps can pick it
        // again.
        _tried.Add(Request.Url);
        // Counted per call: with MaxRecover 10, the eleventh recovery without 90 seconds of
        // playback in between gives up.
        if (++_recoverCount > MaxRecover) { GiveUp(why); return; }
        // Копия той же озвучки — дешевле перевыпуска.
        if (TryNextCopy(why)) return;
        // Перевыпуск ссылки той же озвучки — не чаще раза в 2 минуты.
        if (Position > 1 && Request.Details != null && CurrentVoice != null
            && (DateTime.UtcNow - _refreshAt).TotalMinutes >= 2) { _refreshAt = DateTime.UtcNow; RefreshSameVoice(why); return; }
        Ladder(why);
    }

    private long _mpvLogMinute; private int _mpvLogCount;
    /// <summary>
    /// Runs on mpv's log thread, hence the Interlocked calls; the counter restarts each minute, so
    /// the 61st line within one minute is dropped.
    /// </summary>
    private bool MpvLogBudget()
    {
        long now = Environment.TickCount64 / 60000;
        if (now != Interlocked.Read(ref _mpvLogMinute)) { Interlocked.Exchange(ref _mpvLogMinute, now); Interlocked.Exchange(ref _mpvLogCount, 0); }
        return Interlocked.Increment(ref _mpvLogCount) <= 60;
    }

    /// <summary>
    /// Лестница: качество вниз по той же озвучке, потом другие озвучки — сначала в текущем
    /// качестве, потом по убыванию.
    /// </summary>
    private void Ladder(string why)
    {
        if (_exhausted || Request.Streams == null) return;
        var cur = CurrentVoice;
        // Candidate order: lower qualities of the current voice from the highest down, each with
        // all its copies, then every other voice with the current quality first and the rest by
        // rank; e.g. voice A at 1080 with 720 and 480, voice B with 1080 and 720, gives A 720, A
        // 480, B 1080, B 720.
        var next =
            // 1. тот же перевод, ниже качество.
            ((cur?.ByQuality.Keys ?? Enumerable.Empty<string>()))
                .Where(q => VoiceOption.QualityRank(q) < VoiceOption.QualityRank(CurrentQuality))
                .OrderByDescending(VoiceOption.QualityRank)
                .SelectMany(q => VoiceCopies.Urls(cur!, q).Select(u => (Voice: cur!, Quality: q, Url: u)))
            // 2. другие переводы: сначала в текущем качестве, потом уже ниже.
            .Concat(Request.Streams.Voices.Where(v => v != cur)
                .SelectMany(v => v.ByQuality.Keys
                    .OrderByDescending(q => q == CurrentQuality ? int.MaxValue : VoiceOption.QualityRank(q))
                    .SelectMany(q => VoiceCopies.Urls(v, q).Select(u => (Voice: v, Quality: q, Url: u)))))
            .FirstOrDefault(x => !_tried.Contains(x.Url));
        // With nothing untried the default tuple has a null Url and recovery gives up.
        if (next.Url == null) { GiveUp(why); return; }
        Diag.Log("player", $"восстановление #{_recoverCount} ({why}): {next.Voice.Name} · {next.Quality}");
        Toast?.Invoke($"Источник не отвечает — пробую {next.Voice.Name} · {next.Quality}");
        CurrentVoice = next.Voice; CurrentQuality = next.Quality;
        Request.Quality = next.Quality; Request.VoiceId = next.Voice.Id; Request.Url = next.Url;
        _recoveredAt = DateTime.UtcNow;
        LoadCurrent(RecoverPos(), true);
    }

    private void GiveUp(string why)
    {
        // _exhausted halts stall handling, recovery, the ladder and guard actions until
        // ResetRecovery.
        _exhausted = true;
        Buffering = false; Error = "Ни один источник не отдаёт видео. Попробуйте другую озвучку или качество вручную.";
        Diag.Error("player", $"перебор исчерпан ({why}) после {_recoverCount} попыток: «{Request.Title}»", Request.Url);
        Changed?.Invoke();
    }

    /// <summary>Пользователь сам выбрал что-то — даём движку полный бюджет перебора.</summary>
    private void ResetRecovery()
    {
        // _refreshAt, _ytRefreshed and _liveRetried are kept, so the 2-minute refresh spacing and
        // the one-shot retries carry across switches.
        _tried.Clear(); _recoverCount = 0; _exhausted = false; _copyAgreed = false; _pendingCopy = null;
        _recoveredAt = DateTime.MinValue; _slowSince = DateTime.MinValue;
        _seenPos = _seenCache = -1; _stallLogged = false;
        _moveAt = _cacheGrowAt = DateTime.UtcNow;
    }

    // --- mpv properties ----------------------------------------------------------

    private void OnProp(string n, object? v)
    {
        // Runs on the UI thread; every property change ends with Changed.
        switch (n)
        {
            // First-frame detection: after the load, with no seek or buffering, the first position
            // is stored and the frame counts once the position passes it by 0.1 s; e.g. start
            // 600.0 then 600.2 marks it, and a paused player is then reported as not playing.
            case "time-pos": if (v is double p) { Position = p; CheckSponsor(p); CheckCredits(p); if (!_framed && _fileLoaded && !Seeking && !Buffering) { if (_firstPos < 0) _firstPos = p; else if (p > _firstPos + 0.1) _framed = true; if (_framed) { _attempts.FirstFrame(); if (Paused) _attempts.Playing(false); } } } break;
            // eof-reached going false re-arms EOF handling, e.g. after seeking back from the end.
            case "eof-reached": if (v is true) OnEof(); else if (v is false) _eofHandled = false; break;
            case "duration": if (v is double d) Duration = d; break;
            case "pause": if (v is bool pa) { Paused = pa; _attempts.Playing(!pa); } break;
            // Cache waits open and close stall periods in the tracker.
            case "paused-for-cache":
                if (v is bool wait)
                {
                    Buffering = wait;
                    if (!wait) _attempts.StallEnd(); else
                    {
                        _attempts.StallStart();
                        // A rebuffer counts toward the guard only after the first frame, outside a
                        // seek and more than 3 seconds after the last seek began.
                        if (_framed && !Seeking && Environment.TickCount64 - _guardSeekAt > 3000) _guard.OnRebuffer(Environment.TickCount64);
                    }
                }
                break;
            case "seeking":
                // A seek restarts the guard's measurement window with no baseline, since the cache
                // end jumps.
                if (v is bool se) { Seeking = se; if (se) { _guard.OnSeek(); _guardSeekAt = Environment.TickCount64; GuardWindowReset(double.NaN); } }
                break;
            case "demuxer-cache-duration": if (v is double c) CacheSeconds = c; break;
            // mpv reports a percentage as an integer, stored as CachePercent.
            case "cache-buffering-state": if (v is long cp) CachePercent = (int)cp; break;
            case "track-list":
                // Labels are rebuilt each time the track list changes.
                if (v is string tr) { Tracks = Mpv.ParseTracks(tr); RebuildNames(); }
                break;
            case "volume": if (v is double vol) Volume = vol; break;
            case "mute": if (v is bool m) Muted = m; break;
            case "speed": if (v is double s) Speed = s; break;
            // Any change in these fields rereads the full info line; several can arrive for one
            // load.
            case "video-codec" or "audio-codec-name" or "video-params/primaries" or "video-params/w" or "video-params/h" or "hwdec-current" or "audio-params/channel-count":
                _ = RefreshInfo(); break;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Rereads the properties rather than using the event value, so the line reflects all fields at
    /// once.
    /// </summary>
    private async Task RefreshInfo()
    {
        if (Mpv == null) return;
        try
        {
            var w = await Mpv.GetInt("video-params/w");
            var h = await Mpv.GetInt("video-params/h");
            string codec = await Mpv.GetString("video-format");
            string hw = await Mpv.GetString("hwdec-current");
            string prim = await Mpv.GetString("video-params/primaries");
            string ac = await Mpv.GetString("audio-codec-name");
            var ch = await Mpv.GetInt("audio-params/channel-count");
            var fps = await Mpv.GetDouble("container-fps");

            // Parts missing or zero are skipped, e.g. 1920×1080 · HEVC · 23.98 fps · HW and codec
            // with channels.
            var bits = new List<string>();
            if (w > 0 && h > 0) bits.Add($"{w}×{h}");
            if (!string.IsNullOrEmpty(codec)) bits.Add(codec.ToUpperInvariant());
            if (fps > 0) bits.Add($"{fps:0.##} fps");
            // BT.2020 primaries are shown as HDR.
            if (prim == "bt.2020") bits.Add("HDR");
            if (!string.IsNullOrEmpty(hw) && hw != "no") bits.Add("HW " + hw);
            if (!string.IsNullOrEmpty(ac)) bits.Add(ac.ToUpperInvariant() + (ch > 0 ? $" {ch}ch" : ""));
            // Any read failure is swallowed below and VideoInfo keeps its previous text.
            VideoInfo = string.Join("  ·  ", bits);
            Changed?.Invoke();
        }
        catch { }
    }

    private void OnLoaded()
    {
        Buffering = false;
        // Segment failures are counted only after the file has loaded.
        _segArmed = true;
        _fileLoaded = true;
        // Субтитры
        if (CurrentVoice != null && Mpv != null)
            foreach (var (sl, su) in CurrentVoice.Subtitles)
                Mpv.AddSubtitle(su, sl);
        // Probe names are requested for movie and tv loads only.
        if (Request.Type is "movie" or "tv") _ = ApplyProbe(Request.Url);
        // Credit markup is fetched once per episode; NewEpisode clears the flag.
        if (!_creditsAsked && CanPlayNext) { _creditsAsked = true; _ = LoadCredits(); }
        // A notice attached to the request is shown once and then cleared.
        var note = Request.Notice; if (!string.IsNullOrEmpty(note)) { Request.Notice = null; Toast?.Invoke(note); }
        Changed?.Invoke();
    }

    /// <summary>Названия дорожек из разбора файла на сервере.</summary>
    private async Task ApplyProbe(string url)
    {
        var probe = await Capi.Instance.Probe(url);
        // A null probe or a URL that changed during the wait leaves the names alone.
        if (probe == null || Request.Url != url) return;
        _probeAudio = probe.Value.Item1;
        _probeSubs = probe.Value.Item2;
        RebuildNames();
        Changed?.Invoke();
    }

    private void RebuildNames()
    {
        // Labels from a previous mapping are dropped before remapping.
        _names.Clear();
        Map(Tracks.Where(t => t.Type == "audio" && !t.External).ToList(), _probeAudio, true);
        Map(Tracks.Where(t => t.Type == "sub" && !t.External).ToList(), _probeSubs, false);

        void Map(List<Brivebex.Player.Mpv.Track> mpvTracks, List<ProbeTrack> probe, bool audio)
        {
            // Mapping by order only makes sense when both lists have the same length; otherwise
            // mpv's own labels are used.
            if (probe.Count == 0 || probe.Count != mpvTracks.Count) return;
            for (int i = 0; i < mpvTracks.Count; i++)
            {
                var p = probe[i];
                // Name is the probe title, else the language name, else a numbered placeholder
                // counted from 1.
                string name = !string.IsNullOrWhiteSpace(p.Title) ? p.Title.Trim() : p.Lang != null ? LangName(p.Lang) : $"Дорожка {i + 1}";
                var head = new List<string> { name };
                // The language is appended only when the title does not already contain it; e.g.
                // title Commentary with lang en gives Commentary · English, while English 5.1 with
                // eng stays as is.
                if (!string.IsNullOrWhiteSpace(p.Title) && p.Lang != null && !name.Contains(LangName(p.Lang), StringComparison.OrdinalIgnoreCase))
                    head.Add(LangName(p.Lang));
                var tail = new List<string>();
                if (audio)
                {
                    // An audio profile replaces the codec name when present.
                    if (!string.IsNullOrEmpty(p.Profile)) tail.Add(p.Profile);
                    else if (!string.IsNullOrEmpty(p.Codec)) tail.Add(p.Codec.ToUpperInvariant());
                    if (p.Channels > 0) tail.Add(ChannelsText(p.Channels));
                    // Atmos is added unless the profile already says so.
                    if (p.Atmos && !(p.Profile ?? "").Contains("Atmos")) tail.Add("Atmos");
                }
                else if (!string.IsNullOrEmpty(p.Codec)) tail.Add(p.Codec.ToUpperInvariant());
                if (p.Flags.Contains("forced")) tail.Add("форс.");
                if (p.Flags.Contains("hearing_impaired")) tail.Add("SDH");
                // Label layout: head parts joined by a dot, then three spaces and the technical
                // parts.
                _names[(mpvTracks[i].Type, mpvTracks[i].Id)] = string.Join(" · ", head) + (tail.Count > 0 ? "   " + string.Join(" · ", tail) : "");
            }
        }
    }

    /// <summary>
    /// Probe-based label when the track was mapped, else one built from mpv's own fields.
    /// </summary>
    public string TrackLabel(Brivebex.Player.Mpv.Track t) => _names.TryGetValue((t.Type, t.Id), out var name) ? name : BasicLabel(t);

    /// <summary>
    /// Example: track 3 with no title or language, codec aac, 2 channels gives the numbered
    /// placeholder, then AAC · stereo word.
    /// </summary>
    public static string BasicLabel(Brivebex.Player.Mpv.Track t)
    {
        var head = new List<string>();
        if (!string.IsNullOrEmpty(t.Title)) head.Add(t.Title);
        if (!string.IsNullOrEmpty(t.Lang)) head.Add(LangName(t.Lang));
        if (head.Count == 0) head.Add($"Дорожка {t.Id}");
        var tail = new List<string>();
        if (!string.IsNullOrEmpty(t.Codec)) tail.Add(t.Codec.ToUpperInvariant());
        if (t.Channels > 0) tail.Add(ChannelsText(t.Channels));
        if (t.Forced) tail.Add("форс.");
        return string.Join(" · ", head) + (tail.Count > 0 ? "   " + string.Join(" · ", tail) : "");
    }

    /// <summary>
    /// 6 gives 5.1 and 8 gives 7.1; counts without a name, such as 3, give 3ch.
    /// </summary>
    private static string ChannelsText(int ch) => ch switch
    {
        1 => "моно", 2 => "стерео", 6 => "5.1", 8 => "7.1", _ => ch + "ch"
    };

    /// <summary>
    /// Case-insensitive over two- and three-letter codes; unknown codes are returned as given.
    /// </summary>
    public static string LangName(string l) => l.ToLowerInvariant() switch
    {
        "ru" or "rus" => "Русский",
        "en" or "eng" => "English",
        "uk" or "ukr" => "Українська",
        "ja" or "jpn" => "日本語",
        "ko" or "kor" => "한국어",
        "de" or "ger" or "deu" => "Deutsch",
        "fr" or "fre" or "fra" => "Français",
        "es" or "spa" => "Español",
        "it" or "ita" => "Italiano",
        "kk" or "kaz" => "Қазақша",
        "zh" or "chi" or "zho" => "中文",
        "tr" or "tur" => "Türkçe",
        "pt" or "por" => "Português",
        "und" => "Без языка",
        _ => l
    };

    /// <summary>
    /// Auto-next modes; NextModes lists their labels in the same order.
    /// </summary>
    public const int NextCredits = 0;
    public const int NextEnd = 1;
    public const int NextOff = 2;
    public static readonly string[] NextModes = { "С начала титров", "В конце серии, после титров", "Выключен" };

    /// <summary>
    /// Stored setting; values outside 0..2 read as 0, and writing 0 clears the stored key.
    /// </summary>
    public static int AutoNextMode
    {
        get
        {
            int mode = Storage.GetInt("player_auto_next", 0);
            return mode < 0 || mode > 2 ? 0 : mode;
        }
        set => Storage.Set("player_auto_next", value == 0 ? null : value.ToString());
    }

    /// <summary>
    /// Raised with credits, end or off to ask the view about the next episode or file.
    /// </summary>
    public event Action<string>? NextOffer;

    /// <summary>
    /// _creditsAsked stops repeat fetches; _creditsShown limits the credit offer to once per
    /// episode.
    /// </summary>
    private bool _creditsAsked, _creditsShown;
    /// <summary>
    /// Start and end seconds of credit-like segments for the current episode.
    /// </summary>
    private readonly List<(double Start, double End)> _credits = new();

    /// <summary>
    /// Разметка титров серии: по ней предлагаем следующую серию.
    /// </summary>
    private async Task LoadCredits()
    {
        // Markup needs an IMDb id; the query adds season and episode for tv, the known duration
        // and the TMDB id.
        if (DevFixtures.On) return;
        var imdb = Request.Details?.Imdb;
        if (string.IsNullOrEmpty(imdb)) return;
        var u = Hosts.Current + "/api/skip?imdb_id=" + Http.Enc(imdb);
        if (Request.Type == "tv" && Request.Season > 0) u += $"&s={Request.Season}&e={Request.Episode}";
        if (Duration > 0) u += $"&duration={(int)Duration}";
        if (Request.TmdbId > 0) u += $"&tmdb_id={Request.TmdbId}";
        // Captures which episode and URL the request is for; a reply arriving after a switch is
        // discarded.
        var key = (Request.Season, Request.Episode, Request.Url);
        try
        {
            using var doc = await Http.GetJson(u);
            if (key != (Request.Season, Request.Episode, Request.Url)) return;
            _credits.Clear();
            foreach (var el in doc.RootElement.Arr("segments"))
            {
                double s = el.Dbl("start"), e = el.Dbl("end");
                var t = el.Str("type");
                // Only credit, outro and ending segments with end after start are kept.
                if (e > s && (t == "credits" || t == "outro" || t == "ending"))
                    _credits.Add((s, e));
            }
        }
        catch (Exception e) { Diag.Log("player", "skip: " + e.Message); }
    }

    private void CheckCredits(double pos)
    {
        // Offered once per episode, only in credits mode, not during seeks and only when something
        // can follow.
        if (_creditsShown || _credits.Count == 0 || Seeking || AutoNextMode != NextCredits || !CanPlayNext) return;
        if (!_credits.Any(c => pos >= c.Start && pos < c.End)) return;
        _creditsShown = true;
        NextOffer?.Invoke("credits");
    }

    /// <summary>
    /// End of the last skipped segment; -1 after each load.
    /// </summary>
    private double _lastSkipEnd = -1;

    private void CheckSponsor(double pos)
    {
        // Runs on every time-pos change; only requests with sponsor segments and with the setting
        // on are checked.
        if (Request.Sponsor.Count == 0 || Mpv == null || Seeking) return;
        if (!Storage.GetBool("yt_sponsorblock", true)) return;
        foreach (var seg in Request.Sponsor)
        {
            // Skips when inside a segment and more than 0.3 s before its end, unless it was the
            // one just skipped; e.g. segment 30–45 at 31 seeks to 45, while 44.8 is left alone.
            if (pos >= seg.Start && pos < seg.End - 0.3 && Math.Abs(seg.End - _lastSkipEnd) > 0.5)
            {
                _lastSkipEnd = seg.End;
                Mpv.SeekAbsolute(seg.End);
                Toast?.Invoke($"Пропущено: {SponsorName(seg.Category)} ({seg.End - seg.Start:0} с)");
                return;
            }
        }
    }

    /// <summary>
    /// Unknown categories are shown by their raw name.
    /// </summary>
    private static string SponsorName(string c) => c switch
    {
        "sponsor" => "спонсорская вставка", "selfpromo" => "самореклама", "intro" => "заставка",
        "outro" => "концовка", "interaction" => "призыв подписаться", "music_offtopic" => "не музыка",
        "preview" => "анонс", "filler" => "болтовня", _ => c
    };

    // --- End / Восстановление -----------------------------------------------------

    private void OnEnd(int reason, string? err)
    {
        // Reason 4 is an error and 0 goes to OnEof; other reasons are only logged.
        Diag.Log("player", $"end reason={reason} err={err}");
        if (reason == 4) // ERROR
        {
            Error = "Не удалось воспроизвести: " + Humanize(err);
            Buffering = false;
            Changed?.Invoke();
            Diag.Error("player", $"{Request.Type} «{Request.Title}»: {err}", Request.Url);
            // Errors go to TryFallback, which chooses live re-request, link refresh or recovery.
            TryFallback();
        }
        else if (reason == 0) OnEof();
    }

    /// <summary>Один EOF на загрузку: libmpv порой шлёт его повторно.</summary>
    private bool _eofHandled;

    /// <summary>
    /// Конец файла: обрыв посреди просмотра уходит в восстановление, настоящий конец —
    /// в отчёт и предложение следующей серии.
    /// </summary>
    private void OnEof()
    {
        // Ignored after handling, without mpv, or once an error is showing.
        if (_eofHandled || Mpv == null || Error != null) return;
        if (Request.IsLive) return;
        // An EOF after failed segments means the link died, so it is recovered rather than treated
        // as the end.
        if (_segFails > 0 && !Request.IsArchive && !Request.IsTorrent)
        {
            _eofHandled = true;
            Recover("обрыв потока: сегменты не открывались");
            return;
        }
        // A stream over 60 s that stops more than 15 s before its end is a drop; e.g. EOF at 1800
        // of 2700 recovers, EOF at 2690 is the real end.
        if (Duration > 60 && Position < Duration - 15 && !Request.IsArchive)
        {
            Diag.Log("player", $"поток оборвался на {Position:0} из {Duration:0} с");
            _eofHandled = true;
            if (Request.IsTorrent) { Toast?.Invoke("Раздача не отдаёт данные — попробуйте другую"); return; }
            Recover("обрыв потока");
            return;
        }
        _eofHandled = true;
        // Writes the finished history entry before anything moves on.
        Report(finished: true);
        // An archive recording that ends returns to the live channel.
        if (Request.IsArchive) { _ = BackToLive(); return; }
        if (!CanPlayNext) { Ended?.Invoke(); return; }
        // The view gets the end offer, or off when auto-next is disabled.
        NextOffer?.Invoke(AutoNextMode == NextOff ? "off" : "end");
    }

    /// <summary>
    /// Known mpv error texts get readable explanations; other texts pass through.
    /// </summary>
    private static string Humanize(string? err) => err switch
    {
        "unrecognized file format" => "источник отдал не видеопоток (заглушка или ошибка вместо плейлиста)",
        "loading failed" => "поток не открылся (сеть или источник)",
        null => "ошибка",
        _ => err
    };

    private async Task TryFallback()
    {
        // Live and archive get one retry per channel; PlayChannel clears the flag only when the
        // channel changes.
        if ((Request.IsLive || Request.IsArchive) && Request.Channel != null)
        {
            if (_liveRetried)
            {
                Error = $"Канал «{Request.Channel.Name}» сейчас недоступен — попробуйте другой (↑/↓) или позже";
                Changed?.Invoke();
                return;
            }
            _liveRetried = true;
            Toast?.Invoke("Источник не ответил — запрашиваю канал заново…");
            // Waits 1.5 s before asking the channel again.
            await Task.Delay(1500);
            if (Request.IsArchive && Request.Archive != null) await PlayArchive(Request.Archive);
            else await PlayChannel(Request.Channel);
            return;
        }
        // YouTube links are refreshed once per session and reloaded at the current position.
        if (Request.Type == "yt" && Request.YtVideoId != null && !_ytRefreshed)
        {
            _ytRefreshed = true;
            Toast?.Invoke("Ссылки устарели — обновляю…");
            try
            {
                var r = await Youtube.Resolve(Request.YtVideoId, Request.Title, Request.YtAudioLang, true);
                if (r != null) { ApplyYt(r); LoadCurrent(Position); return; }
            }
            catch (Exception e) { Diag.Log("player", "yt refresh: " + e.Message); }
            Toast?.Invoke("Ролик недоступен");
            return;
        }
        if (Request.IsTorrent) { Toast?.Invoke("Раздача не отдаёт данные — попробуйте другую"); return; }
        // VOD waits 0.8 s and then goes through the normal recovery chain.
        if (Request.Streams == null || Request.IsLive || Request.IsArchive) return;
        await Task.Delay(800);
        Recover("отказ источника");
    }

    // --- Управление ----------------------------------------------------------------

    public void TogglePause() => Mpv?.TogglePause();

    /// <summary>
    /// Position is set immediately for the view, clamped to 0..Duration; with Duration 0 it clamps
    /// to 0.
    /// </summary>
    public void Seek(double abs)
    {
        if (Request.IsLive || Mpv == null) return;
        Position = Math.Clamp(abs, 0, Math.Max(0, Duration));
        Mpv.SeekAbsolute(Position);
        Changed?.Invoke();
    }

    /// <summary>
    /// The relative seek goes to mpv while Position is clamped the same way for display.
    /// </summary>
    public void SeekBy(double d)
    {
        if (Request.IsLive || Mpv == null) return;
        Position = Math.Clamp(Position + d, 0, Math.Max(0, Duration));
        Mpv.SeekRelative(d);
        Changed?.Invoke();
    }

    public void SetVolume(double v)
    {
        // Volume is kept within 0..150 and stored as an integer for the next session.
        Volume = Math.Clamp(v, 0, 150);
        Mpv?.SetVolume(Volume);
        Storage.Set("player_volume", (int)Volume);
        Changed?.Invoke();
    }

    public void ToggleMute()
    {
        Muted = !Muted;
        Mpv?.Set("mute", Muted);
        Changed?.Invoke();
    }

    public void SetSpeed(double s)
    {
        // Rounded to hundredths before clamping, e.g. 1.0 plus one step gives 1.05 and 3.02 gives
        // 3.
        s = Math.Clamp(Math.Round(s * 100) / 100, SpeedMin, SpeedMax);
        Speed = s;
        Mpv?.SetSpeed(s);
        Changed?.Invoke();
    }

    public void NudgeSpeed(int dir) => SetSpeed(Speed + dir * SpeedStep);

    public void SetAudio(long id) => Mpv?.SetAudioTrack(id);

    public void SetSubtitle(long id) => Mpv?.SetSubtitleTrack(id);

    public void CycleAudio()
    {
        // Needs at least two audio tracks; with none selected the index is -1 and the first track
        // is chosen.
        var list = Tracks.Where(t => t.Type == "audio").ToList();
        if (list.Count < 2) return;
        int i = list.FindIndex(t => t.Selected);
        SetAudio(list[(i + 1) % list.Count].Id);
        Toast?.Invoke("Аудио: " + TrackLabel(list[(i + 1) % list.Count]));
    }

    public void CycleSubtitle()
    {
        var list = Tracks.Where(t => t.Type == "sub").ToList();
        if (list.Count == 0) return;
        int i = list.FindIndex(t => t.Selected);
        // After the last subtitle the cycle turns subtitles off with id 0; with none selected it
        // starts at the first.
        if (i == list.Count - 1)
        {
            SetSubtitle(0);
            Toast?.Invoke("Субтитры выключены");
            return;
        }
        SetSubtitle(list[i + 1].Id);
        Toast?.Invoke("Субтитры: " + TrackLabel(list[i + 1]));
    }

    /// <summary>
    /// Takes the highest quality whose rank fits the stored preference and capH, else the lowest;
    /// e.g. ranks 1080, 720, 480 with capH 720 give the 720 key.
    /// </summary>
    public static string PickQuality(VoiceOption v, int capH = 0)
    {
        var pref = Storage.Get("player_quality", "max");
        int cap = pref == "max" ? int.MaxValue : VoiceOption.QualityRank(pref);
        if (capH > 0) cap = Math.Min(cap, capH);
        var all = v.ByQuality.Keys.OrderByDescending(VoiceOption.QualityRank).ToList();
        return all.FirstOrDefault(q => VoiceOption.QualityRank(q) <= cap) ?? all.Last();
    }

    public void SwitchQuality(string q)
    {
        // Unknown or unchanged qualities are ignored.
        if (CurrentVoice == null || !CurrentVoice.ByQuality.TryGetValue(q, out var url) || q == CurrentQuality) return;
        // URL priority: the pinned server's copy, then the first copy, then the voice's own link.
        url = VoiceCopies.PinnedUrl(CurrentVoice, q, SourcePin) is { Length: > 0 } pin ? pin : VoiceCopies.First(CurrentVoice, q) ?? url;
        CurrentQuality = q;
        Request.Url = url;
        Request.Quality = q;
        // A manual switch restores the full recovery budget.
        ResetRecovery();
        Toast?.Invoke("Качество: " + q);
        LoadCurrent(Position);
    }

    public void SwitchVoice(VoiceOption v)
    {
        // The same voice is not reloaded.
        if (v == CurrentVoice) return;
        // Keeps the current quality when the new voice has it, else picks under the link-height
        // cap.
        string q = v.ByQuality.ContainsKey(CurrentQuality) ? CurrentQuality : PickQuality(v, LinkCapH);
        // Pins are stored per voice, so the new voice's pin is read before choosing its URL.
        SourcePin = SourcePins.Get(SrcTitle, v.Id);
        string url = VoiceCopies.PinnedUrl(v, q, SourcePin) is { Length: > 0 } pin ? pin : VoiceCopies.First(v, q) ?? v.ByQuality[q];
        CurrentVoice = v;
        CurrentQuality = q;
        Request.Url = url;
        Request.VoiceId = v.Id;
        ResetRecovery();
        Toast?.Invoke("Озвучка: " + v.Name);
        LoadCurrent(Position);
    }

    public async Task SwitchYtAudio(YtAudioTrack t)
    {
        // Skips when there is no video id or the language is already playing.
        if (Request.YtVideoId == null || t.Lang == Request.YtAudioLang) return;
        Toast?.Invoke("Дорожка: " + t.Name);
        try
        {
            var r = await Youtube.Resolve(Request.YtVideoId, Request.Title, t.Lang, false);
            // A null resolve leaves the current stream untouched.
            if (r == null) { Toast?.Invoke("Дорожка недоступна"); return; }
            Request.YtAudioLang = t.Lang;
            ApplyYt(r);
            ResetRecovery();
            LoadCurrent(Position);
        }
        catch (Exception e) { Toast?.Invoke("Ошибка: " + e.Message); }
    }

    /// <summary>
    /// Wraps the resolved streams as a single synthetic voice so the quality and voice code works
    /// for YouTube too.
    /// </summary>
    private void ApplyYt(YtResolved r)
    {
        var v = new VoiceOption { Id = "yt", Name = "YouTube" };
        // With no quality list the single stream becomes one auto entry.
        v.ByQuality = r.Qualities.Count > 0
            ? new Dictionary<string, string>(r.Qualities)
            : new Dictionary<string, string> { ["auto"] = r.Stream };
        string q = v.ByQuality.ContainsKey(CurrentQuality) ? CurrentQuality : PickQuality(v);
        Request.Streams = new AggregatedStreams
        {
            Qualities = v.ByQuality.Keys.OrderByDescending(VoiceOption.QualityRank).ToList(),
            Voices = new List<VoiceOption> { v }
        };
        Request.Sponsor = r.Sponsor;
        Request.YtAudio = r.AudioTracks;
        Request.Url = v.ByQuality[q];
        CurrentVoice = v;
        CurrentQuality = q;
    }

    // --- Следующая серия ------------------------------------------------------------

    private (int s, int e)? NextEpisode()
    {
        // Needs details; the episode count comes from the episode list when present, else from the
        // season's count.
        var d = Request.Details;
        if (d == null) return null;
        var cur = d.Seasons.FirstOrDefault(x => x.Number == Request.Season);
        int count = cur?.Episodes.Count > 0 ? cur.Episodes.Count : cur?.EpisodeCount ?? 0;
        // Example: episode 10 of a 10-episode season moves to episode 1 of the next higher season
        // number; with none, null.
        if (Request.Episode < count) return (Request.Season, Request.Episode + 1);
        var next = d.Seasons.Where(x => x.Number > Request.Season).OrderBy(x => x.Number).FirstOrDefault();
        return next == null ? null : (next.Number, 1);
    }

    public async Task PlayNextEpisode()
    {
        var n = NextEpisode();
        // No next episode or no details ends the session.
        if (n == null || Request.Details == null) { Ended?.Invoke(); return; }
        Toast?.Invoke($"Следующая серия: S{n.Value.s} E{n.Value.e}");
        try
        {
            var fresh = await Capi.Instance.GetStreams(Request.Details, n.Value.s, n.Value.e, force: false);
            if (fresh.Voices.Count == 0)
            {
                Toast?.Invoke("Источники для следующей серии не найдены");
                Ended?.Invoke();
                return;
            }
            var prev = CurrentVoice;
            // VoicePick chooses the new episode's voice from the current id and name and the
            // stored preference chain.
            var pick = VoicePick.Choose(fresh.Voices.Select(v => v.Name).ToList(), fresh.Voices.Select(v => v.Id).ToList(),
                Request.VoiceId, prev?.Name, null, null, VoicePrefs.Chain(), fresh.Voices.Select(v => v.Names).ToList());
            // The index is clamped so an out-of-range pick still lands on a voice.
            var voice = fresh.Voices[Math.Clamp(pick.Index, 0, fresh.Voices.Count - 1)];
            // A non-default reason means the previous voice was not found, and the viewer is told.
            if (prev != null && pick.Why != default)
                Toast?.Invoke($"У этой серии нет «{prev.Name}» — озвучка: {voice.Name}");
            string q = voice.ByQuality.ContainsKey(CurrentQuality) ? CurrentQuality : PickQuality(voice, LinkCap.Height(fresh));
            Request.Season = n.Value.s;
            Request.Episode = n.Value.e;
            Request.Streams = fresh;
            Request.VoiceId = voice.Id;
            Request.Quality = q;
            SourcePin = SourcePins.Get(SrcTitle, voice.Id);
            Request.Url = VoiceCopies.PinnedUrl(voice, q, SourcePin) is { Length: > 0 } pin ? pin : VoiceCopies.First(voice, q) ?? voice.ByQuality[q];
            Request.Subtitle = $"Сезон {n.Value.s}, серия {n.Value.e}";
            CurrentVoice = voice;
            CurrentQuality = q;
            // The request is fully rewritten before the load, which then starts at 0 and plays.
            Position = 0; Duration = 0;
            ResetRecovery();
            NewEpisode();
            LoadCurrent(0, play: true);
        }
        catch (Exception e)
        {
            Diag.Log("player", "next: " + e.Message);
            Ended?.Invoke();
        }
    }

    /// <summary>
    /// Clears credit state so the new episode fetches and offers credits again, and returns speed
    /// to normal.
    /// </summary>
    private void NewEpisode()
    {
        _credits.Clear();
        _creditsAsked = false;
        _creditsShown = false;
        if (Math.Abs(Speed - 1) > 0.001) SetSpeed(1);
    }

    // --- ТВ ------------------------------------------------------------------------

    public async Task Zap(int delta)
    {
        // Only for live or archive with a channel list and a current channel.
        if (!Request.IsLive && !Request.IsArchive || Request.ChannelList == null || Request.Channel == null) return;
        var list = Request.ChannelList;
        int i = list.IndexOf(Request.Channel);
        if (i < 0) return;
        // Wraps around both ends; e.g. delta -1 at index 0 of 5 channels gives index 4.
        await PlayChannel(list[(i + delta + list.Count) % list.Count]);
    }

    public async Task PlayChannel(TvChannel ch)
    {
        Toast?.Invoke(ch.Name);
        try
        {
            var url = await Iptv.Play(ch.Id, 0, 0);
            if (url == null) { Toast?.Invoke("Канал недоступен"); return; }
            // The retry flag is cleared only for a different channel, so a retried channel that
            // fails again reports an error.
            if (Request.Channel != ch) _liveRetried = false;
            Request.Channel = ch;
            Request.Title = ch.Name;
            Request.Subtitle = ch.NowLine;
            Request.Url = url;
            Request.Poster = ch.Logo;
            // Switching to the live feed drops any archive program.
            Request.Type = "live";
            Request.Archive = null;
            Duration = 0; Position = 0;
            ResetRecovery();
            LoadCurrent(0);
        }
        catch (Exception e) { Toast?.Invoke("Ошибка: " + e.Message); }
    }

    public async Task PlayArchive(EpgProgram p)
    {
        var ch = Request.Channel;
        // The program must have archive available on this channel.
        if (ch == null || !p.ArchiveAvailable(ch)) { Toast?.Invoke("Запись недоступна"); return; }
        Toast?.Invoke("Запись: " + p.Title);
        try
        {
            var url = await Iptv.Play(ch.Id, p.StartSec, p.DurationSec);
            if (url == null) { Toast?.Invoke("Запись недоступна"); return; }
            Request.Type = "archive";
            Request.Archive = p;
            Request.Url = url;
            Request.Subtitle = p.TimeRange + "  ·  " + p.Title;
            // Duration comes from the program, so seek clamping works before mpv reports it.
            Duration = p.DurationSec;
            Position = 0;
            ResetRecovery();
            LoadCurrent(0);
        }
        catch (Exception e) { Toast?.Invoke("Ошибка: " + e.Message); }
    }

    /// <summary>
    /// Does nothing without a current channel.
    /// </summary>
    public Task BackToLive() => Request.Channel == null ? Task.CompletedTask : PlayChannel(Request.Channel);

    public async Task<List<EpgProgram>> Timeline()
    {
        var id = Request.Channel?.TvgId ?? "";
        if (id == "") return new();
        // Timelines are cached per channel id; a failure returns an empty list and is not cached.
        if (_timelines.TryGetValue(id, out var cached)) return cached;
        try { return _timelines[id] = await Iptv.Timeline(id); }
        catch (Exception e) { Diag.Log("player", "timeline: " + e.Message); return new(); }
    }

    // --- История --------------------------------------------------------------------

    private void Report(bool finished = false)
    {
        // History is written only for movie and tv with an id and a known duration.
        if (Request.Type is not ("movie" or "tv") || Request.TmdbId <= 0 || Duration <= 0) return;
        // Periodic reports come at most every 15 seconds; a finished report always goes through.
        if (!finished && (DateTime.UtcNow - _lastReport).TotalSeconds < 15) return;
        // Once finished is written, later reports for this load are dropped.
        if (_reportedFinish) return;
        _lastReport = DateTime.UtcNow;
        double progress = finished ? 1 : Math.Clamp(Position / Duration, 0, 1);
        // A tv episode is marked watched at the end or from 95%; e.g. 2600 of 2700 s is 0.963 and
        // sends season:episode.
        string? watched = (finished || progress >= 0.95) && Request.Type == "tv" ? $"{Request.Season}:{Request.Episode}" : null;
        if (finished) _reportedFinish = true;
        int total = Request.Details?.Seasons.Sum(s => s.EpisodeCount) ?? 0;
        // Torrents send no voice.
        var voice = Request.IsTorrent ? null : CurrentVoice;
        // Not awaited; a failed write is only logged.
        Capi.Instance.PutHistory(Request.TmdbId, Request.Type, Request.Title, Request.Poster, progress, finished ? Duration : Position,
                Request.Season, Request.Episode, watched, total, voice?.Id, voice?.Name)
            .ContinueWith(t => { if (t.IsFaulted) Diag.Log("player", "history: " + t.Exception?.InnerException?.Message); });
    }

    /// <summary>
    /// Stops the timers, closes the attempt as done or exit, sends a final unthrottled report and
    /// then releases mpv.
    /// </summary>
    public void Dispose()
    {
        _tick?.Stop();
        _watchdog?.Stop();
        _watchdog = null;
        _guardTimer?.Stop();
        _guardTimer = null;
        _attempts.End(_reportedFinish ? "done" : "exit");
        // Clears the throttle so the closing report is not skipped.
        _lastReport = DateTime.MinValue;
        Report();
        Mpv?.Dispose();
        // A null Mpv makes callbacks still queued on the dispatcher return early.
        Mpv = null;
    }

    /// <summary>
    /// Сторож буфера: при недоборе сначала пробуем более быструю копию той же озвучки,
    /// потом качество ниже, потом предупреждаем зрителя.
    /// </summary>
    private readonly BufferGuard _guard = new();

    /// <summary>
    /// URL the guard's measurements belong to; a change resets the guard and its window.
    /// </summary>
    private string _guardUrl = "";
    /// <summary>
    /// Tick-count times of the last seek and the last guard action.
    /// </summary>
    private long _guardSeekAt, _guardActedAt;

    /// <summary>
    /// NaN means no baseline yet; the next sample only sets it.
    /// </summary>
    private double _lastCacheEnd = double.NaN;
    /// <summary>
    /// Window sums: media seconds added to the cache, elapsed seconds and bytes read.
    /// </summary>
    private double _winMedia, _winWall, _winBytes;
    private long _lastSampleAt;
    /// <summary>
    /// Window length in seconds before a sample goes to the guard.
    /// </summary>
    private const double GuardWindowSec = 5;

    private async Task GuardTick()
    {
        // Only non-torrent movie and tv loads are guarded; _guardBusy prevents overlapping reads.
        if (Mpv == null || _guardBusy || Request.Type is not ("movie" or "tv") || Request.IsTorrent) return;
        if (Request.Url != _guardUrl)
        {
            _guardUrl = Request.Url; _guard.Reset(Environment.TickCount64);
            GuardWindowReset(double.NaN);
        }
        _guardBusy = true;
        string js;
        // mpv returns the cache state as JSON; a failed read skips this tick.
        try { js = await Mpv.GetString("demuxer-cache-state"); }
        catch { return; } finally { _guardBusy = false; }
        // The URL may have changed during the read, making the sample stale.
        if (Mpv == null || Request.Url != _guardUrl) return;        // пока читали, перебор ушёл дальше
        GuardSample(js);
        long aheadMs = (long)(CacheSeconds * 1000);
        // Deficit is judged only while frames play, unpaused, not seeking and without error.
        bool watching = _framed && !Paused && !Seeking && Error == null;
        if (_guard.Tick(Environment.TickCount64, watching, aheadMs) != BufferGuard.Verdict.Deficit) return;
        // No action while probing, waiting for copy consent or exhausted, nor within 3 minutes of
        // the last action.
        if (_guardProbing || _pendingCopy != null || _exhausted
            || (_guardActedAt > 0 && Environment.TickCount64 - _guardActedAt < 180000)) return;
        _guardActedAt = Environment.TickCount64;
        // With enough buffer ahead up to SegmentProbe.Max copies are measured, otherwise only one.
        var cands = SpeedCandidates().Take(aheadMs >= SegmentProbe.MinAheadMs ? SegmentProbe.Max : 1).ToList();
        // With no copies to measure, quality steps down directly.
        if (cands.Count > 0) await ProbeCopies(cands);
        else GuardStepDown(aheadMs);
    }

    private void GuardWindowReset(double lastEnd)
    {
        // lastEnd becomes the new baseline; NaN means the next sample starts the window.
        _winMedia = _winWall = _winBytes = 0;
        _lastCacheEnd = lastEnd;
        _lastSampleAt = Now;
    }

    /// <summary>Окно замера: сколько секунд видео докачано за сколько секунд времени.</summary>
    private void GuardSample(string? js)
    {
        double end = double.NaN, rate = 0;
        bool idle = true, eof = false;
        try
        {
            // Missing or malformed fields leave their defaults, which reset the window below.
            using var doc = JsonDocument.Parse(js ?? "{}");
            var root = doc.RootElement;
            if (root.TryGetProperty("cache-end", out var ce) && ce.ValueKind == JsonValueKind.Number) end = ce.GetDouble();
            idle = root.TryGetProperty("idle", out var id) && id.ValueKind == JsonValueKind.True;
            eof = root.TryGetProperty("eof", out var ef) && ef.ValueKind == JsonValueKind.True
                  || root.TryGetProperty("eof-cached", out var ec) && ec.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("raw-input-rate", out var rr) && rr.ValueKind == JsonValueKind.Number) rate = rr.GetDouble();
        }
        catch { }
        // Idle, end of file, seeking, missing data, a cache end moving backwards or jumping more
        // than 30 s all restart the window.
        if (idle || eof || Seeking || double.IsNaN(end) || double.IsNaN(_lastCacheEnd) || end < _lastCacheEnd || end - _lastCacheEnd > 30)
        {
            GuardWindowReset(end);
            return;
        }
        // Example: cache end 120 to 124 over 1 s adds 4 media seconds; after 5 s of wall time the
        // sums go to the guard in milliseconds.
        double wall = (Now - _lastSampleAt) / 1000.0;
        _winMedia += end - _lastCacheEnd;
        _winWall += wall;
        // Bytes are estimated as the reported input rate times elapsed seconds.
        _winBytes += rate * wall;
        _lastCacheEnd = end;
        _lastSampleAt = Now;
        if (_winWall < GuardWindowSec) return;
        _guard.OnSample((long)_winBytes, (long)(_winWall * 1000), (long)(_winMedia * 1000));
        _winMedia = _winWall = _winBytes = 0;
    }

    /// <summary>Копии той же озвучки и качества, которые стоит замерить.</summary>
    private List<string> SpeedCandidates()
    {
        var v = CurrentVoice;
        // No candidates for single-copy voices, a pinned server, or a generic voice without
        // consent.
        if (v == null || v.Variants.Count < 2 || SourcePin > 0 || v.Generic && !_copyAgreed) return new();
        var urls = VoiceCopies.Urls(v, CurrentQuality);
        // The current URL must be one of the voice's copies in this quality, else copies are not
        // comparable.
        if (!urls.Contains(Request.Url)) return new();
        // Candidates exclude the playing URL and dead ones.
        return urls.Where(u => u != Request.Url && !_tried.Contains(u)).ToList();
    }

    /// <summary>Замер скорости копий; переключаемся на заметно более быструю.</summary>
    private async Task ProbeCopies(List<string> cands)
    {
        _guardProbing = true;
        // Captures the URL, current speed factor and position first; the loop aborts if the URL
        // changes.
        var url0 = Request.Url; double cur = _guard.SpeedFactor; long posMs = (long)(Position * 1000), durMs = (long)(Duration * 1000);
        var seen = new List<string>();
        (string Url, SegmentProbe.Result R)? win = null;
        try
        {
            foreach (var u in cands)
            {
                // Copies are measured one at a time at the current position.
                var r = await SegmentProbe.Measure(Http.Client, u, posMs, durMs);
                int n = VoiceCopies.CopyOf(CurrentVoice, u)?.N ?? 0;
                seen.Add($"{n}: {(r.Ok ? "×" + r.Speed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "—")} ({r.Why})");
                if (r.Ok) PlayReport.Speed("probe", u, CurrentQuality, CurrentVoice?.Name ?? "", r.Kbps, r.Speed);
                // A switch by the viewer during measuring abandons the probe without stepping
                // down.
                if (Mpv == null || Request.Url != url0) return;                 // пока мерили, пользователь сменил качество/серию/озвучку
                // The first copy at or above SegmentProbe.Win and at least SegmentProbe.Gain times
                // the current factor wins.
                if (r.Speed >= SegmentProbe.Win && r.Speed >= cur * SegmentProbe.Gain) { win = (u, r); break; }
            }
        }
        finally { _guardProbing = false; }
        string how = "копии: " + string.Join("; ", seen);
        // No faster copy means stepping quality down, with the probe summary in the log.
        if (win == null) { GuardStepDown((long)(CacheSeconds * 1000), how); return; }

        int m = VoiceCopies.CopyOf(CurrentVoice, win.Value.Url)?.N ?? 0;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        Diag.Log("player", $"сторож буфера: копия {m} быстрее — переключили ×{win.Value.R.Speed.ToString("0.00", inv)} против ×{cur.ToString("0.00", inv)} · {win.Value.R.Kbps} кбит/с · «{Request.Title}» · {CurrentQuality} · pos={Position:0}s · {how}");
        Toast?.Invoke($"Источник {m} быстрее — переключили, качество прежнее");
        // Switches copy at the same quality without resetting recovery.
        Request.Url = win.Value.Url;
        _recoveredAt = DateTime.UtcNow;
        LoadCurrent(Position, play: true);
    }

    /// <summary>Быстрой копии нет — снижаем качество (не ниже 480p) или предупреждаем.</summary>
    private void GuardStepDown(long aheadMs, string probed = "")
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Kbit/s divided by 1000 gives Mbit/s.
        double mbit = _guard.ThroughputKbps / 1000.0;
        string reason = $"скорость ×{_guard.SpeedFactor.ToString("0.00", inv)} · {mbit.ToString("0.0", inv)} Мбит/с · запас {aheadMs / 1000} с · «{Request.Title}»" + (probed != "" ? " · " + probed : "");
        string mhint = mbit > 0 ? $" (≈{mbit:0} Мбит/с)" : "";
        var v = CurrentVoice; int curH = VoiceOption.QualityRank(CurrentQuality);
        string? next = null; string? nextUrl = null;
        // Stepping down happens only above 480 and never below 480.
        if (v != null && curH > 480)
        {
            // Название этой ячейки у копии может стоять другое: берём ближайшее вниз.
            var copy = VoiceCopies.CopyOf(v, Request.Url)?.ByQuality;
            // Combines the voice's and the copy's quality names and takes the highest one ranked
            // 480 or more below the current.
            next = v.ByQuality.Keys.Concat(copy?.Keys ?? Enumerable.Empty<string>()).Distinct()
                .Where(q => VoiceOption.QualityRank(q) >= 480 && VoiceOption.QualityRank(q) < curH).OrderByDescending(VoiceOption.QualityRank).FirstOrDefault();
            if (next != null)
            {
                // Prefers the copy's own URL for that quality if not dead, then the pinned
                // server's, then the first untried copy.
                string? fromCopy = copy?.GetValueOrDefault(next);
                nextUrl = fromCopy != null && !_tried.Contains(fromCopy)
                    ? fromCopy
                    : VoiceCopies.PinnedUrl(v, next, SourcePin) is { Length: > 0 } pin ? pin : VoiceCopies.Urls(v, next).FirstOrDefault(u => !_tried.Contains(u));
            }
        }
        // Nothing to step to, or the same URL: the viewer is warned instead.
        if (v == null || next == null || nextUrl == null || nextUrl == Request.Url)
        {
            // Снижать некуда — предупреждаем один раз за просмотр.
            if (_guardWarned) return; _guardWarned = true;
            Toast?.Invoke($"Канал не успевает за видео{mhint} — возможны остановки");
            Diag.Log("player", $"сторож буфера: канал не поспевает, снижать некуда · {reason}");
            return;
        }
        var was = CurrentQuality;
        PlayReport.Speed("deficit", Request.Url, was, v.Name, _guard.ThroughputKbps, _guard.SpeedFactor, next);
        Diag.Log("player", $"сторож буфера: {was} → {next} · {reason}");
        Toast?.Invoke($"Канал не тянет {was}{mhint} — включили {next}");
        CurrentQuality = next; Request.Quality = next; Request.Url = nextUrl;
        // Reloads at the current position and plays, keeping the recovery budget.
        LoadCurrent(Position, play: true);
    }

    /// <summary>
    /// _guardBusy marks a cache read in flight, _guardProbing a copy measurement, _guardWarned a
    /// warning already shown.
    /// </summary>
    private bool _guardBusy, _guardWarned, _guardProbing;
    private readonly Dictionary<string, List<EpgProgram>> _timelines = new();
    /// <summary>Сколько автопереходов подряд без действий зрителя.</summary>
    public int AutoAdvances { get; private set; }
    /// <summary>
    /// Torrents follow the file list; tv follows the season data.
    /// </summary>
    public bool CanPlayNext => Request.IsTorrent ? HasNextTorrentFile : Request.Type == "tv" && Request.Details != null && NextEpisode() != null;
    /// <summary>
    /// For torrents the next file's parsed episode is shown, e.g. (0, 5) with season 2 gives S2:E5,
    /// else its file name.
    /// </summary>
    public string NextLabel => Request.IsTorrent && HasNextTorrentFile
        ? Torrents.EpisodeOf(Request.TorrentFiles![Request.TorrentFileIndex + 1].Path) is { } e
            ? $"S{(e.Item1 > 0 ? e.Item1 : Request.Season)}:E{e.Item2}" : Request.TorrentFiles[Request.TorrentFileIndex + 1].Name
        : NextEpisode() is var n && n != null ? $"S{n.Value.s}:E{n.Value.e}" : "";

    public void PlayNext(bool auto)
    {
        // Auto advances count up; a manual advance resets the count.
        AutoAdvances = auto ? AutoAdvances + 1 : 0;
        // Marks the current item finished in history before leaving it.
        if (!_reportedFinish) Report(finished: true);
        if (Request.IsTorrent) PlayNextTorrentFile(); else _ = PlayNextEpisode();
    }
    /// <summary>
    /// Viewer activity resets the auto-advance count.
    /// </summary>
    public void UserActive() => AutoAdvances = 0;
    /// <summary>
    /// Closing only raises Ended; disposal is left to whoever handles it.
    /// </summary>
    public void Close() => Ended?.Invoke();
}
