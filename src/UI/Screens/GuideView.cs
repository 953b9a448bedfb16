/*
 * A TV-guide screen lays out a left column of channels beside one shared horizontal timeline of
 * programmes. Every time in Unix seconds is turned into pixels at a fixed rate, measured from a
 * 26-hour window that starts 12 hours before the current half-hour. Buttons, the wheel, arrow keys
 * and ruler dragging all move a single offset, _scrollPx, through ScrollTo, which clamps it and
 * calls Relayout to redraw the ruler, the now line and every attached row. A virtualizing list
 * builds rows lazily; each row's canvas registers itself and queues its channel, and a 200 ms
 * timer sends the queued channels as one EPG request. OnShown must run once before the first
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;

namespace Brivebex.UI.Screens;

// Телегид. Один скролл-контейнер: слева колонка каналов, справа общая лента.
public sealed class GuideView : UserControl, IScreen
{
    // 5.5 px/мин — эталон навигации: шапка, прокрутка и «сейчас» опираются на эту константу.
    const double PxPerMin = 5.5;
    /// <summary>
    /// Row height in pixels; it is also used to work out the vertical scroll offset that brings the
    /// focused channel into view.
    /// </summary>
    const double RowH = 64;
    /// <summary>
    /// Width of the channel column. It is subtracted from the view width when clamping the scroll
    /// and is the left margin of the now-line host, so programme x = 0 lines up across the ruler,
    /// rows and now line.
    /// </summary>
    const double ChanW = 220;
    const double RulerH = 34;
    /// <summary>
    /// The window starts this many hours before the current half-hour.
    /// </summary>
    const int BackHours = 12; // ↶ 3 ч × 4
    /// <summary>
    /// Window length; 26 h × 60 × 5.5 gives a timeline 8580 px wide.
    /// </summary>
    const int WindowHours = 26;

    /// <summary>
    /// Only channels with a non-empty TvgId are kept, since all EPG data is keyed by TvgId.
    /// </summary>
    readonly List<TvChannel> _channels;
    /// <summary>
    /// Window bounds in Unix seconds, fixed at construction, so a guide left open for long still
    /// shows the same 26 hours.
    /// </summary>
    readonly long _winStart, _winEnd;
    double _scrollPx; // общий сдвиг (0 = winStart)
    /// <summary>
    /// A key being present, even with an empty list, means that channel is loaded; a missing key
    /// means not yet answered.
    /// </summary>
    readonly Dictionary<string, List<EpgProgram>> _epg = new();
    /// <summary>
    /// Ids already requested or preloaded, so each id is requested at most once.
    /// </summary>
    readonly HashSet<string> _asked = new();
    /// <summary>
    /// Ids waiting for the next Flush batch.
    /// </summary>
    readonly HashSet<string> _pending = new();
    /// <summary>
    /// Canvases of rows currently in the visual tree; only these are redrawn by Relayout and Flush.
    /// </summary>
    readonly Dictionary<TvChannel, Canvas> _rows = new();
    readonly Canvas _ruler = new() { Height = RulerH, ClipToBounds = true };
    readonly Border _nowLine = new() { Width = 2, Background = Cards.Brush("#FF5C6C"),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, IsHitTestVisible = false };
    readonly Grid _nowHost = new() { IsHitTestVisible = false };
    readonly TextBlock _infoTitle = new() { FontSize = 18, FontWeight = FontWeight.SemiBold };
    readonly TextBlock _infoMeta = new() { Classes = { "muted" }, FontSize = 13 };
    readonly TextBlock _infoDesc = new() { Classes = { "muted" }, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
    readonly TextBlock _dateLabel = new() { Classes = { "muted" },
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, MinWidth = 180 };
    /// <summary>
    /// Debounce timer: each newly queued id restarts it, so rows that attach in quick succession go
    /// out as one request.
    /// </summary>
    readonly DispatcherTimer _flush = new() { Interval = TimeSpan.FromMilliseconds(200) };
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly ScrollViewer _vsv;
    bool _loaded;
    /// <summary>
    /// Pointer X at press while a ruler drag is in progress, null otherwise.
    /// </summary>
    double? _dragX;
    /// <summary>
    /// Scroll offset at the moment the drag started; moves are applied relative to it, not
    /// incrementally.
    /// </summary>
    double _dragStart;

    public GuideView(List<TvChannel> channels, TvChannel? focus = null,
        Dictionary<string, List<EpgProgram>>? preloaded = null)
    {
        _channels = channels.Where(c => c.TvgId != "").ToList();
        // предзагруженные программы: первый показ без обращения к порталу
        if (preloaded != null)
            foreach (var (k, v) in preloaded) { _epg[k] = v; _asked.Add(k); }
        var nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Integer division rounds down to a half-hour. Example: now 10:17:30 UTC becomes 10:00, so
        // the window runs from 22:00 the previous day to 00:00 the next day.
        _winStart = nowSec / 1800 * 1800 - BackHours * 3600;
        _winEnd = _winStart + WindowHours * 3600;
        // Puts 45 minutes before now at the left edge, so "now" sits 247.5 px in. Example: now is
        // 12 h 17 m 30 s after window start, giving 692.5 min × 5.5 = 3808.75 px.
        _scrollPx = X(nowSec - 2700); // стартовая позиция: сейчас слева

        // шапка: навигация по времени
        var dock = new DockPanel();
        var top = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(56, 44, 56, 10) };
        top.Children.Add(new TextBlock { Text = "Телегид", Classes = { "h1" },
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) });
        var prev = new Button { Content = "‹  −3 ч" };
        // Three hours is 990 px; ScrollTo clamps at the window edges.
        prev.Click += (_, _) => Scroll(-HoursPx(3));
        var now = new Button { Classes = { "primary" }, Content = "Сейчас" };
        // Reads the clock afresh on each click, with the same 45-minute lead as the initial
        // position.
        now.Click += (_, _) => ScrollTo(X(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 2700));
        var next = new Button { Content = "+3 ч  ›" };
        next.Click += (_, _) => Scroll(HoursPx(3));
        top.Children.Add(prev); top.Children.Add(now); top.Children.Add(next); top.Children.Add(_dateLabel);
        top.Children.Add(new TextBlock { Text = $"{_channels.Count} каналов  ·  колесо мыши со Shift — по времени",
            Classes = { "dim" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontSize = 12 });
        DockPanel.SetDock(top, Avalonia.Controls.Dock.Top);
        dock.Children.Add(top);

        // панель информации о выбранной передаче — внизу
        var info = new Border { Background = Cards.Brush("#0DFFFFFF"),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(20, 12), Margin = new Thickness(44, 8, 44, 16), Height = 96 };
        var infoStack = new StackPanel { Spacing = 2 };
        infoStack.Children.Add(_infoTitle);
        infoStack.Children.Add(_infoMeta);
        infoStack.Children.Add(_infoDesc);
        info.Child = infoStack;
        DockPanel.SetDock(info, Avalonia.Controls.Dock.Bottom);
        dock.Children.Add(info);

        // таймлайн дат + «сейчас»
        var headGrid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{ChanW},*") ,
            Margin = new Thickness(44, 0, 44, 0)};
        var rulerHost = new Border { Child = _ruler, ClipToBounds = true };
        Grid.SetColumn(rulerHost, 1);
        headGrid.Children.Add(rulerHost);
        DockPanel.SetDock(headGrid, Avalonia.Controls.Dock.Top);
        dock.Children.Add(headGrid);

        // тело: вертикальный скролл по каналам + горизонтальный сдвиг у каждой строки
        var vsv = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // The item template builds a full row per realized channel; a null item gets an empty
        // panel.
        var list = new ItemsControl
        {
            ItemsSource = _channels,
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel?>(
                () => new VirtualizingStackPanel()),  // виртуализация строк каналов
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TvChannel>((c, _) => c != null ? BuildRow(c) : new Panel())
        };
        vsv.Content = list;
        _vsv = vsv;

        // якорь: сдвинуть список к заказавшему просмотр каналу
        if (focus != null)
        {
            int idx = _channels.IndexOf(focus);
            // Index 0 needs no scroll and -1 means the channel is not in the list. The post at
            // Background priority sets the offset after the list has had a chance to lay out.
            // Example: index 10 gives 640 − 200 = 440 px.
            if (idx > 0)
                Avalonia.Threading.Dispatcher.UIThread.Post(() => _vsv.Offset =
                    new Avalonia.Vector(0, Math.Max(0, idx * RowH - 200)),
                    Avalonia.Threading.DispatcherPriority.Background);
        }

        var body = new Grid { Margin = new Thickness(44, 0, 44, 0) };
        body.Children.Add(vsv);
        // «сейчас» — линия поверх колонки программ, с отступом слева под колонку каналов
        _nowHost.Margin = new Thickness(ChanW, 0, 0, 0);
        _nowHost.ClipToBounds = true;
        _nowHost.Children.Add(_nowLine);
        body.Children.Add(_nowHost);
        dock.Children.Add(body);

        Content = dock;

        // управление: колесо со Shift = временной сдвиг, без Shift = вертикаль, драг по линейке
        AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Capturing the pointer keeps move and release events coming to the ruler after the cursor
        // leaves it.
        _ruler.PointerPressed += (_, e) => { _dragX = e.GetPosition(this).X; _dragStart = _scrollPx;
            e.Pointer.Capture(_ruler); };
        // Dragging right (positive delta) moves the view to earlier times, like pulling the
        // timeline.
        _ruler.PointerMoved += (_, e) => { if (_dragX is { } x) ScrollTo(_dragStart - (e.GetPosition(this).X - x)); };
        _ruler.PointerReleased += (_, e) => { _dragX = null; e.Pointer.Capture(null); };
        // Visibility checks in Relayout read Bounds, so size changes must trigger a redraw.
        _ruler.SizeChanged += (_, _) => Relayout();
        _nowHost.SizeChanged += (_, _) => Relayout();
        _flush.Tick += (_, _) => Flush();
        _clock.Tick += (_, _) => Relayout(); // «сейчас» сдвигается, пересчёт выделений
        // Часы идут, только пока телегид на экране: вернулся — «сейчас» сразу на месте.
        AttachedToVisualTree += (_, _) => { if (_loaded) Relayout(); _clock.Start(); };
        DetachedFromVisualTree += (_, _) => _clock.Stop();
        KeyDown += OnKey;
        // Needed so arrow keys reach OnKey.
        Focusable = true;
    }

    // -------------------------------------------------------------- данные

    // синтетический телегид без плейлиста/портала
    public static GuideView Demo()
    {
        // Fixed seed, so the demo guide is the same on every run.
        var rnd = new Random(7);
        var channels = new[] { "Первый канал", "Россия 1", "НТВ", "ТНТ", "СТС", "Пятница!",
            "Discovery", "National Geographic", "Кинопремьера", "Матч ТВ", "Euronews", "Детский мир" }
            .Select((n, i) => new TvChannel { Id = "c" + i, Name = n, TvgId = "tvg" + i,
                Group = "Демо", CatchupDays = i % 3 == 0 ? 0 : 7 }).ToList();
        var epg = new Dictionary<string, List<EpgProgram>>();
        // Starts 13 hours back, earlier than the window start (at most 12.5 hours back), so the
        // left edge of the window is filled.
        var t0 = DateTime.UtcNow.AddHours(-13);
        var titles = new[] { "Новости", "Утро", "Сериал «Тайны следствия»", "Документальный фильм",
            "Ток-шоу", "Кино: «Бегущая»", "Погода", "Спорт", "Музыка", "Ночной эфир" };
        foreach (var ch in channels)
        {
            var list = new List<EpgProgram>();
            // Random 0–39 minute offset staggers programme boundaries between channels.
            var tt = t0.AddMinutes(rnd.Next(0, 40));
            while (tt < DateTime.UtcNow.AddHours(14))
            {
                // Durations step by 15 minutes: 20, 35, … 125.
                int dur = 20 + rnd.Next(0, 8) * 15; // 20–125 мин
                list.Add(new EpgProgram { Start = tt, Stop = tt.AddMinutes(dur),
                    Title = titles[rnd.Next(titles.Length)], Desc = "Описание передачи для проверки панели снизу." });
                tt = tt.AddMinutes(dur);
            }
            epg[ch.TvgId] = list;
        }
        return new GuideView(channels, null, epg);
    }

    // первый показ: разметка и фокус для клавиатурной навигации
    public void OnShown()
    {
        // Repeated calls are ignored; later redraws come from attach events, size changes and the
        // clock.
        if (_loaded) return;
        _loaded = true;
        Relayout();
        Focus();
    }

    // x-координата времени (сек) в полотне телегида
    double X(long sec) => (sec - _winStart) / 60.0 * PxPerMin;

    // ----------------------------------------------------------------- поведение

    void OnWheel(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        // The time shift applies when Shift is held or the gesture is mostly horizontal, as on a
        // trackpad; anything else passes through to the vertical scroller.
        if (e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Shift)
            || Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y))
        {
            // The X delta is used when present, otherwise the vertical wheel delta.
            double d = e.Delta.X != 0 ? e.Delta.X : e.Delta.Y;
            // 90 px per wheel unit, sign inverted. Example: Delta.Y = −1 gives Scroll(+90), about
            // 16 minutes later.
            Scroll(-d * 90);
            e.Handled = true; // взаимодействие с телегидом не должно скроллить страницу
        }
    }

    void OnKey(object? s, Avalonia.Input.KeyEventArgs e)
    {
        // The arrow keys shift by one hour (330 px).
        if (e.Key == Avalonia.Input.Key.Left) { Scroll(-HoursPx(1)); e.Handled = true; }
        else if (e.Key == Avalonia.Input.Key.Right) { Scroll(HoursPx(1)); e.Handled = true; }
    }

    void Scroll(double d) => ScrollTo(_scrollPx + d);
    void ScrollTo(double px)
    {
        // Visible programme width is approximated as the view width minus the channel column and
        // the two 44 px margins. The 400 px floor keeps clamping sane before layout, when Bounds
        // is zero.
        double viewW = Math.Max(400, Bounds.Width - ChanW - 88);
        // The largest offset puts the window end at the right edge. Example: with viewW 1000 the
        // maximum is 8580 − 1000 = 7580.
        double max = Math.Max(0, X(_winEnd) - viewW);
        _scrollPx = Math.Clamp(px, 0, max);
        Relayout(); // сдвиг: линейка, программы и «сейчас» двигаются вместе в обе стороны
    }

    void Relayout()
    {
        // линейка времени
        _ruler.Children.Clear();
        // Half-hour ticks. Because _winStart is a multiple of 1800, every tick falls on :00 or :30
        // UTC.
        for (long t = _winStart; t < _winEnd; t += 1800)
        {
            double x = X(t) - _scrollPx;
            // A 1400 px fallback is used until the ruler has been measured.
            double w = _ruler.Bounds.Width > 0 ? _ruler.Bounds.Width : 1400;
            // The 80 px margin keeps labels whose tick is just off-screen partly visible at the
            // edges.
            if (x < -80 || x > w + 80) continue;
            var dt = DateTimeOffset.FromUnixTimeSeconds(t).ToLocalTime();
            // Full-hour labels (Minute == 0) get semibold text and a taller tick than half-hour
            // ones.
            var lbl = new TextBlock { Text = dt.ToString("HH:mm"), Classes = { dt.Minute == 0 ? "muted" : "dim" },
                FontSize = 12, FontWeight = dt.Minute == 0 ? FontWeight.SemiBold : FontWeight.Normal };
            Canvas.SetLeft(lbl, x + 6); Canvas.SetTop(lbl, RulerH - 26);
            _ruler.Children.Add(lbl);
            var tick = new Border { Width = 1, Height = dt.Minute == 0 ? 14 : 8, Background = Cards.Brush("#33FFFFFF") };
            Canvas.SetLeft(tick, x); Canvas.SetTop(tick, RulerH - (dt.Minute == 0 ? 14 : 8));
            _ruler.Children.Add(tick);
        }
        // дата в шапке — та, что сейчас в начале окна
        var first = DateTimeOffset.FromUnixTimeSeconds(
            _winStart + (long)(_scrollPx / PxPerMin * 60.0)).ToLocalTime();
        _dateLabel.Text = first.ToString("ddd, d MMMM");
        // «сейчас»
        double nowX = X(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) - _scrollPx;
        // The line is hidden when now lies outside the visible programme area; the clamped margin
        // below keeps it from getting a negative offset.
        _nowLine.IsVisible = nowX >= 0 && nowX < (_nowHost.Bounds.Width > 0 ? _nowHost.Bounds.Width : 1400);
        _nowLine.Margin = new Thickness(Math.Max(0, nowX), 0, 0, 0);
        // программы в строках
        foreach (var (c, canvas) in _rows) FillRow(c, canvas);
    }

    Control BuildRow(TvChannel c)
    {
        // Called by the item template for every realized channel; the virtualizing panel can
        // create and discard rows as the list scrolls.
        var rowGrid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{ChanW},*"), Height = RowH };
        // левая панель: логотип + имя, клик = зажечь канал
        // компакт: сетка внутри кнопки (лого+текст)
        var cg = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*") };
        cg.Children.Add(new Border { Width = 48, Height = RulerH, CornerRadius = new CornerRadius(8),
            ClipToBounds = true, Background = Cards.Brush("#14FFFFFF"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Child = new AsyncImage { Url = c.Logo, Stretch = Avalonia.Media.Stretch.Uniform, DecodeWidth = 120,
                Margin = new Thickness(3) } });
        var nameTb = new TextBlock { Text = c.Name, FontSize = 13, FontWeight = FontWeight.Medium,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
        Grid.SetColumn(nameTb, 1); cg.Children.Add(nameTb);
        var chBtn = new Button { Classes = { "ghost" }, Content = cg, Padding = new Thickness(8, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 6, 2),
            CornerRadius = new CornerRadius(12) };
        // Opens the live stream and also passes the whole filtered channel list.
        chBtn.Click += (_, _) => PlayerView.OpenLive(c, _channels);
        rowGrid.Children.Add(chBtn);
        // полоса программ: отрезается рамкой колонки справа
        var canvas = new Canvas { ClipToBounds = true, Background = Avalonia.Media.Brushes.Transparent };
        Grid.SetColumn(canvas, 1);
        rowGrid.Children.Add(canvas);
        // On each attach the row registers its canvas. _asked.Add returns false for known ids, so
        // a channel is queued only once, and Stop/Start restarts the 200 ms debounce.
        canvas.AttachedToVisualTree += (_, _) =>
        {
            _rows[c] = canvas;
            if (!_epg.ContainsKey(c.TvgId) && _asked.Add(c.TvgId)) { _pending.Add(c.TvgId); _flush.Stop(); _flush.Start(); }
            FillRow(c, canvas);
        };
        // Removal keeps Relayout and Flush from drawing into rows that are no longer shown.
        canvas.DetachedFromVisualTree += (_, _) => _rows.Remove(c);
        return rowGrid;
    }

    // разовый запрос всех ожидающих каналов одним пакетом; до ответа — заглушка
    async Task Flush()
    {
        // The queue is copied and cleared before the await, so ids queued during the request go
        // into the next batch.
        _flush.Stop();
        if (_pending.Count == 0) return;
        var batch = _pending.ToList();
        _pending.Clear();
        var got = await Iptv.EpgRange(batch, _winStart, _winEnd);
        // Ids missing from the response get an empty list, so they show "Нет программы" and are
        // not requested again.
        foreach (var t in batch)
            _epg[t] = got.TryGetValue(t, out var list) ? list : new List<EpgProgram>();
        // A snapshot is iterated, and only rows belonging to this batch are redrawn.
        foreach (var (c, canvas) in _rows.ToArray())
            if (batch.Contains(c.TvgId)) FillRow(c, canvas);
    }

    void FillRow(TvChannel c, Canvas canvas)
    {
        // Each call rebuilds the row from scratch at the current scroll offset.
        canvas.Children.Clear();
        double w = canvas.Bounds.Width > 0 ? canvas.Bounds.Width : 1200;
        // With no data yet, the row shows the loading text if the id was asked for, otherwise
        // empty text.
        if (!_epg.TryGetValue(c.TvgId, out var list))
        {
            canvas.Children.Add(new TextBlock { Text = _asked.Contains(c.TvgId) ? "загрузка…" : "",
                Classes = { "dim" }, FontSize = 12 });
            Canvas.SetLeft(canvas.Children[0], 12); Canvas.SetTop(canvas.Children[0], RowH / 2 - 8);
            return;
        }
        if (list.Count == 0)
        {
            var none = new TextBlock { Text = "Нет программы", Classes = { "dim" }, FontSize = 12 };
            Canvas.SetLeft(none, 12); Canvas.SetTop(none, RowH / 2 - 8);
            canvas.Children.Add(none);
            return;
        }
        foreach (var p in list)
        {
            double x1 = X(p.StartSec) - _scrollPx;
            double x2 = X(p.StartSec + p.DurationSec) - _scrollPx;
            // Programmes entirely outside the visible strip are skipped.
            if (x2 < 0 || x1 > w) continue;
            bool archive = p.ArchiveAvailable(c);
            // Background colour priority: on air, then has a recording, then past, then future.
            var bg = p.IsNow ? "#33FFFFFF" : archive ? "#1AFFFFFF" : p.IsPast ? "#08FFFFFF" : "#12FFFFFF";
            var block = new Border
            {
                Background = Cards.Brush(bg), CornerRadius = new CornerRadius(10),
                Width = Math.Max(4, x2 - x1 - 3), Height = RowH - 8, Padding = new Thickness(10, 6),
                Cursor = (archive || p.IsNow) ? new Cursor(Avalonia.Input.StandardCursorType.Hand) : Cursor.Default,
                ClipToBounds = true
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = p.Title, FontSize = 13,
                FontWeight = p.IsNow ? FontWeight.SemiBold : FontWeight.Medium,
                Foreground = p.IsPast && !archive ? Cards.Brush("#5E6478") : Cards.Brush("#EDEFF5") });
            sp.Children.Add(new TextBlock { Text = p.TimeRange + (archive ? "  ·  запись" : ""),
                Classes = { "muted" }, FontSize = 11 });
            block.Child = sp;
            // Hovering fills the bottom info panel; it is not cleared when the pointer leaves.
            block.PointerEntered += (_, _) => { _infoTitle.Text = p.Title;
                _infoMeta.Text = c.Name + "  ·  " + p.TimeRange + (p.IsNow ? "  ·  в эфире" : archive ? "  ·  есть запись" : p.IsPast ? "  ·  прошло" : "");
                _infoDesc.Text = p.Desc ?? ""; };
            block.PointerPressed += (_, e) =>
            {
                // Only the left button acts, and the event is marked handled so the press is not
                // routed further.
                if (!e.GetCurrentPoint(block).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                if (p.IsNow) PlayerView.OpenLive(c, _channels);                // в эфире — живой поток
                else if (archive) PlayerView.OpenArchive(c, _channels, p);     // прошлое — архив/catchup
                else MainWindow.Instance?.ShowToast(p.IsPast
                    ? "Записи нет: архив канала не покрывает эту передачу" : "Передача ещё не вышла", 3000);
            };
            Canvas.SetLeft(block, x1 + 1); Canvas.SetTop(block, 4);
            canvas.Children.Add(block);
        }
    }

    /// <summary>
    /// Example: 3 hours is 3 × 60 × 5.5 = 990 px.
    /// </summary>
    static double HoursPx(double h) => h * 60 * PxPerMin;
}
