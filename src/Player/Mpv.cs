using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

using Brivebex.Core;

namespace Brivebex.Player;

/// <summary>
/// Своя обёртка над libmpv (client API 2.x): один плеер, рисующий в чужое окно (wid).
/// События mpv читает фоновый поток и поднимает их оттуда же — подписчики сами
/// переносят их в UI-поток. Команды и свойства ставятся синхронно, поэтому идут по порядку;
/// чтение свойств — асинхронное, ответ приходит через тот же поток событий.
/// </summary>
public sealed class Mpv : IDisposable
{
    // --- библиотека ------------------------------------------------------------------

    private const string Lib = "libmpv";
    private static readonly string[] Names = { "libmpv.so.2", "libmpv.so", "libmpv-2.dll", "mpv-2.dll", "libmpv.2.dylib", "libmpv.dylib" };
    private static readonly IntPtr _lib;

    static Mpv()
    {
        foreach (var n in Names)
            if (NativeLibrary.TryLoad(n, typeof(Mpv).Assembly, null, out _lib)) break;
        // Only one resolver per assembly is allowed; a second one would throw, so it is tolerated.
        try { NativeLibrary.SetDllImportResolver(typeof(Mpv).Assembly, Resolve); } catch (InvalidOperationException) { }
    }

    private static IntPtr Resolve(string name, Assembly asm, DllImportSearchPath? path) =>
        name == Lib ? _lib : IntPtr.Zero;

    /// <summary>Нашлась ли libmpv (libmpv.so.2 / libmpv-2.dll).</summary>
    public static bool IsAvailable => _lib != IntPtr.Zero;

    /// <summary>Версия client API, например "2.1".</summary>
    public static string ApiVersion
    {
        get { var v = (ulong)mpv_client_api_version().Value; return $"{v >> 16}.{v & 0xffff}"; }
    }

    [DllImport(Lib)] private static extern CULong mpv_client_api_version();
    [DllImport(Lib)] private static extern IntPtr mpv_error_string(int error);
    [DllImport(Lib)] private static extern IntPtr mpv_create();
    [DllImport(Lib)] private static extern int mpv_initialize(IntPtr ctx);
    [DllImport(Lib)] private static extern void mpv_terminate_destroy(IntPtr ctx);
    [DllImport(Lib)] private static extern void mpv_wakeup(IntPtr ctx);
    [DllImport(Lib)] private static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);
    [DllImport(Lib)] private static extern int mpv_set_option_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);
    [DllImport(Lib)] private static extern int mpv_set_property_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);
    [DllImport(Lib)] private static extern int mpv_set_property(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref int data);
    [DllImport(Lib)] private static extern int mpv_set_property(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format, ref double data);
    [DllImport(Lib)] private static extern int mpv_get_property_async(IntPtr ctx, ulong ud, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);
    [DllImport(Lib)] private static extern int mpv_observe_property(IntPtr ctx, ulong ud, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);
    [DllImport(Lib)] private static extern int mpv_request_log_messages(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string level);
    [DllImport(Lib)] private static extern int mpv_command(IntPtr ctx, IntPtr[] args);

    // X11: видеовывод mpv ставит свой обработчик ошибок X, а при закрытии сбрасывает его на
    // стандартный Xlib, который на первой же ошибке X самого приложения завершает процесс.
    // Поэтому видеовывод живёт, пока жив mpv (force-window, в том числе между файлами и после
    // конца), а обработчик приложения запоминаем до запуска mpv и возвращаем после его закрытия.
    [DllImport("libX11.so.6")] private static extern IntPtr XSetErrorHandler(IntPtr handler);
    private IntPtr _xErrors;

    private static IntPtr XErrorHandler()
    {
        if (!OperatingSystem.IsLinux()) return IntPtr.Zero;
        try { var cur = XSetErrorHandler(IntPtr.Zero); XSetErrorHandler(cur); return cur; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return IntPtr.Zero; }
    }

    // mpv_format
    private const int FmtNone = 0, FmtString = 1, FmtFlag = 3, FmtInt64 = 4, FmtDouble = 5;
    // mpv_event_id
    private const int EvShutdown = 1, EvLog = 2, EvGetReply = 3, EvEndFile = 7, EvFileLoaded = 8, EvPropChange = 22;
    // mpv_end_file_reason
    private const int EndError = 4;

    [StructLayout(LayoutKind.Sequential)] private struct Event { public int Id, Error; public ulong Ud; public IntPtr Data; }
    [StructLayout(LayoutKind.Sequential)] private struct EventProp { public IntPtr Name; public int Format; public IntPtr Data; }
    [StructLayout(LayoutKind.Sequential)] private struct EventLog { public IntPtr Prefix, Level, Text; public int LogLevel; }
    [StructLayout(LayoutKind.Sequential)] private struct EventEnd { public int Reason, Error; }

    private static string Err(int code) => Marshal.PtrToStringUTF8(mpv_error_string(code)) ?? code.ToString(CultureInfo.InvariantCulture);

    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // --- экземпляр --------------------------------------------------------------------

    /// <summary>Строки лога mpv: "[prefix] level: text", а также "option …" / "command …" о своих отказах.</summary>
    public event Action<string>? Log;
    public event Action<string, object?>? PropertyChanged;
    public event Action? FileLoaded;
    /// <summary>reason (0 — конец файла, 2 — остановлен, 4 — ошибка) и текст ошибки при 4.</summary>
    public event Action<int, string?>? EndFile;

    private IntPtr _h;
    private readonly object _gate = new();
    private volatile Thread? _thread;
    private volatile bool _stop;
    private long _nextUd;
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<object?>> _pending = new();

    private Mpv(IntPtr h) => _h = h;

    /// <summary>Наблюдаемые свойства и формат, в котором их ждёт PlayerSession.OnProp.</summary>
    private static readonly (string Name, int Format)[] Observed =
    {
        ("time-pos", FmtDouble), ("duration", FmtDouble), ("demuxer-cache-duration", FmtDouble),
        ("volume", FmtDouble), ("speed", FmtDouble),
        ("eof-reached", FmtFlag), ("pause", FmtFlag), ("paused-for-cache", FmtFlag), ("seeking", FmtFlag), ("mute", FmtFlag),
        ("cache-buffering-state", FmtInt64),
        ("track-list", FmtString),
        ("video-codec", FmtString), ("audio-codec-name", FmtString), ("video-params/primaries", FmtString),
        ("video-params/w", FmtString), ("video-params/h", FmtString), ("hwdec-current", FmtString),
        ("audio-params/channel-count", FmtString),
    };

    /// <summary>
    /// Создаёт и запускает mpv. wid — окно, куда рисовать (0 — своё окно или vo=null).
    /// opts переопределяют умолчания для встраивания.
    /// </summary>
    public static Task<Mpv> CreateAsync(long wid, bool debug, Dictionary<string, string> opts) => Task.Run(() =>
    {
        if (!IsAvailable) throw new DllNotFoundException("libmpv не найдена");
        var h = mpv_create();
        if (h == IntPtr.Zero) throw new InvalidOperationException("mpv_create вернул NULL");
        try
        {
            // Умолчания для встраивания: ввод и курсор — у приложения, своих OSD/OSC нет.
            // gpu-sw: без аппаратного OpenGL (виртуалки) рисуем программно, но всё так же в wid.
            var all = new Dictionary<string, string>
            {
                ["vo"] = "gpu", ["gpu-sw"] = "yes", ["hwdec"] = "auto-safe", ["idle"] = "yes", ["force-window"] = "yes", ["keep-open"] = "no",
                ["osc"] = "no", ["osd-level"] = "0", ["ytdl"] = "no",
                ["input-default-bindings"] = "no", ["input-vo-keyboard"] = "no", ["input-cursor"] = "no",
                ["cursor-autohide"] = "no", ["audio-client-name"] = "BRIVEBEX", ["audio-fallback-to-null"] = "yes",
            };
            if (wid != 0) all["wid"] = wid.ToString(CultureInfo.InvariantCulture);
            foreach (var (k, v) in opts) all[k] = v;
            foreach (var (k, v) in all)
            {
                int r = mpv_set_option_string(h, k, v);
                if (r < 0) Diag.Log("mpv", $"option {k}={v}: {Err(r)}");
            }
            var xErrors = XErrorHandler();
            int ir = mpv_initialize(h);
            if (ir < 0) throw new InvalidOperationException("mpv_initialize: " + Err(ir));

            var m = new Mpv(h) { _xErrors = xErrors };
            mpv_request_log_messages(h, debug ? "debug" : "info");
            foreach (var (name, fmt) in Observed) mpv_observe_property(h, 0, name, fmt);
            return m;
        }
        catch { mpv_terminate_destroy(h); throw; }
    });

    // --- поток событий ------------------------------------------------------------------

    /// <summary>
    /// Поток событий запускается первым Load/Get: подписчики к этому времени уже на месте,
    /// и начальные значения наблюдаемых свойств (они лежат в очереди mpv) не теряются.
    /// </summary>
    private void Pump()
    {
        if (_thread != null) return;
        lock (_gate)
        {
            if (_thread != null || _h == IntPtr.Zero) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "mpv-events" };
            _thread.Start();
        }
    }

    private void Loop()
    {
        var h = _h;
        while (!_stop)
        {
            var ev = Marshal.PtrToStructure<Event>(mpv_wait_event(h, -1));
            if (ev.Id == EvShutdown) break;
            try { Dispatch(ev); }
            catch (Exception e) { Diag.Log("mpv", "event handler: " + e.Message); }
        }
    }

    private void Dispatch(Event ev)
    {
        switch (ev.Id)
        {
            case EvLog:
            {
                var l = Marshal.PtrToStructure<EventLog>(ev.Data);
                var text = (Marshal.PtrToStringUTF8(l.Text) ?? "").TrimEnd('\n');
                Log?.Invoke($"[{Marshal.PtrToStringUTF8(l.Prefix)}] {Marshal.PtrToStringUTF8(l.Level)}: {text}");
                break;
            }
            case EvPropChange:
            {
                var p = Marshal.PtrToStructure<EventProp>(ev.Data);
                PropertyChanged?.Invoke(Marshal.PtrToStringUTF8(p.Name) ?? "", Value(p));
                break;
            }
            case EvGetReply:
                if (_pending.TryRemove(ev.Ud, out var tcs))
                    tcs.TrySetResult(ev.Error < 0 ? null : Value(Marshal.PtrToStructure<EventProp>(ev.Data)));
                break;
            case EvFileLoaded:
                FileLoaded?.Invoke();
                break;
            case EvEndFile:
            {
                var e = Marshal.PtrToStructure<EventEnd>(ev.Data);
                EndFile?.Invoke(e.Reason, e.Reason == EndError ? Err(e.Error) : null);
                break;
            }
        }
    }

    /// <summary>Значение свойства из события: string, bool, long, double или null (недоступно).</summary>
    private static object? Value(EventProp p)
    {
        if (p.Data == IntPtr.Zero) return null;
        return p.Format switch
        {
            FmtString => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(p.Data)),
            FmtFlag => Marshal.ReadInt32(p.Data) != 0,
            FmtInt64 => Marshal.ReadInt64(p.Data),
            FmtDouble => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p.Data)),
            _ => null,
        };
    }

    // --- команды и свойства ---------------------------------------------------------------

    private void Command(params string[] args)
    {
        var ptrs = new IntPtr[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++) ptrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            int r;
            lock (_gate) { if (_h == IntPtr.Zero) return; r = mpv_command(_h, ptrs); }
            if (r < 0) Log?.Invoke($"command {args[0]} {(args.Length > 1 ? args[1] : "")}: {Err(r)}");
        }
        finally { foreach (var p in ptrs) if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p); }
    }

    private void Report(string name, string value, int r)
    {
        if (r < 0) Log?.Invoke($"option {name}={value}: {Err(r)}");
    }

    public void Set(string name, string value)
    {
        int r;
        lock (_gate) { if (_h == IntPtr.Zero) return; r = mpv_set_property_string(_h, name, value); }
        Report(name, value, r);
    }

    public void Set(string name, bool value)
    {
        int v = value ? 1 : 0;   // MPV_FORMAT_FLAG — int 0/1
        int r;
        lock (_gate) { if (_h == IntPtr.Zero) return; r = mpv_set_property(_h, name, FmtFlag, ref v); }
        Report(name, value ? "yes" : "no", r);
    }

    private void Set(string name, double value)
    {
        int r;
        lock (_gate) { if (_h == IntPtr.Zero) return; r = mpv_set_property(_h, name, FmtDouble, ref value); }
        Report(name, Num(value), r);
    }

    /// <summary>
    /// Открывает url. Заголовки, user-agent и старт ставятся как свойства перед loadfile:
    /// позиция аргумента options у loadfile в разных версиях mpv разная.
    /// </summary>
    public void Load(string url, Dictionary<string, string> headers, string userAgent, double start)
    {
        Pump();
        // Set("http-header-fields", "") оставил бы пустой элемент — пустая строка обрывает заголовки.
        Command("change-list", "http-header-fields", "clr", "");
        // append кладёт элемент целиком, без разбора запятых внутри значения.
        foreach (var (k, v) in headers) Command("change-list", "http-header-fields", "append", $"{k}: {v}");
        Set("user-agent", userAgent);
        Set("start", start > 0 ? Num(start) : "none");
        Command("loadfile", url, "replace");
    }

    private async Task<object?> Get(string name, int format)
    {
        Pump();
        var ud = (ulong)Interlocked.Increment(ref _nextUd);
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[ud] = tcs;
        int r;
        lock (_gate) r = _h == IntPtr.Zero ? -1 : mpv_get_property_async(_h, ud, name, format);
        if (r < 0) { _pending.TryRemove(ud, out _); return null; }
        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>Свойство как целое; null — нет такого сейчас (например, до загрузки файла).</summary>
    public async Task<long?> GetInt(string name) => await Get(name, FmtInt64) as long?;
    /// <summary>Свойство как строка (узлы — JSON); null — недоступно.</summary>
    public async Task<string?> GetString(string name) => await Get(name, FmtString) as string;
    public async Task<double?> GetDouble(string name) => await Get(name, FmtDouble) as double?;

    public void SeekAbsolute(double sec) => Command("seek", Num(sec), "absolute");
    public void SeekRelative(double sec) => Command("seek", Num(sec), "relative");

    /// <summary>Внешние субтитры: не выбираются сами ("auto"), язык — для подписи.</summary>
    public void AddSubtitle(string url, string lang) => Command("sub-add", url, "auto", "", lang);

    /// <summary>0 — выключить.</summary>
    public void SetAudioTrack(long id) => Set("aid", id == 0 ? "no" : id.ToString(CultureInfo.InvariantCulture));
    public void SetSubtitleTrack(long id) => Set("sid", id == 0 ? "no" : id.ToString(CultureInfo.InvariantCulture));

    public void SetVolume(double v) => Set("volume", v);
    public void SetSpeed(double v) => Set("speed", v);
    public void TogglePause() => Command("cycle", "pause");

    public void Dispose()
    {
        IntPtr h;
        lock (_gate) { h = _h; _h = IntPtr.Zero; }
        if (h == IntPtr.Zero) return;
        _stop = true;
        mpv_wakeup(h);
        // Из обработчика события поток ждать сам себя не может — он выйдет после него по _stop.
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        mpv_terminate_destroy(h);
        if (_xErrors != IntPtr.Zero) XSetErrorHandler(_xErrors);
        foreach (var ud in _pending.Keys)
            if (_pending.TryRemove(ud, out var t)) t.TrySetResult(null);
    }

    // --- дорожки -------------------------------------------------------------------------

    /// <summary>Дорожка из track-list.</summary>
    public sealed class Track
    {
        public long Id { get; init; }
        /// <summary>"video", "audio" или "sub".</summary>
        public string Type { get; init; } = "";
        public string? Title { get; init; }
        public string? Lang { get; init; }
        public string? Codec { get; init; }
        public int Channels { get; init; }
        public bool Forced { get; init; }
        public bool External { get; init; }
        public bool Selected { get; init; }
    }

    /// <summary>track-list в JSON → дорожки; битый JSON — пустой список.</summary>
    public static IReadOnlyList<Track> ParseTracks(string json)
    {
        var list = new List<Track>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var t in doc.RootElement.EnumerateArray())
            {
                if (t.ValueKind != JsonValueKind.Object) continue;
                string? S(string k) => t.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                long L(string k) => t.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
                bool B(string k) => t.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
                // У внешних файлов без названия mpv подставляет имя файла — это не название.
                var title = S("title");
                if (B("external") && title != null && title == Path.GetFileName(S("external-filename") ?? "")) title = null;
                list.Add(new Track
                {
                    Id = L("id"), Type = S("type") ?? "", Title = title, Lang = S("lang"), Codec = S("codec"),
                    // demux-channel-count — с mpv 0.33; раньше было audio-channels.
                    Channels = (int)(L("demux-channel-count") is > 0 and var c ? c : L("audio-channels")),
                    Forced = B("forced"), External = B("external"), Selected = B("selected"),
                });
            }
        }
        catch (JsonException) { }
        return list;
    }
}
