/*
 * A borderless, transparent window that sits over the video and draws the player's controls, built
 * entirely in the constructor. The constructor first creates every control. It then stacks them on
 * one root grid, where later children draw above earlier ones. Next it hooks keyboard, pointer and
 * size events, and subscribes to the session's Changed, Toast, NextOffer and CopyAsk events so
 * that session changes redraw the chrome. Finally it shows the rows, calls Render once and starts
 * a half-second timer. In fixture mode, it can also replay a scripted list of steps from an
 * environment variable.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brivebex.App;
using Brivebex.Core;
using Brivebex.UI.Controls;
using System;
using System.Collections.Generic;
using System.Threading;

// PLAYER OVERLAY. One borderless window that floats over the video window
// and owns the on-screen chrome: title row, transport, seek bar, control bar,
// menus, picture-in-picture, the next-episode card, toasts and the stats panel.

namespace Brivebex.UI.Player;

public sealed partial class PlayerOverlay : Window
{
    /// <summary>
    /// The session this overlay draws. The constructor subscribes four handlers to its events, so
    /// the session keeps a reference to this window for as long as those handlers stay attached.
    /// </summary>
    private readonly PlayerSession _s;
    private readonly Action _close;

    // ----- root: scrim + the control rows
    private readonly Grid _root;
    /// <summary>
    /// Both scrims are created with IsHitTestVisible false, so they only shade the video and never
    /// take a pointer press. The top scrim gets a fixed height, while the bottom one is given none
    /// in the constructor.
    /// </summary>
    private readonly Border _scrimTop, _scrimBottom;
    private readonly Grid _top;
    private readonly PlButton _back;
    private readonly StackPanel _titles;
    private readonly StackPanel _titleRow;
    private readonly Image _logo;
    private readonly PlText _title, _meta;
    private readonly Border _chip;
    private readonly PlText _chipText;
    private readonly Avalonia.Controls.Shapes.Ellipse _chipDot;
    private readonly Border _chTile;
    private readonly PlText _chNum;
    private readonly StackPanel _chNumBox;
    private readonly Image _chLogo;
    private readonly PlText _clock, _ends;
    private string? _logoFor, _chLogoFor;

    // ----- transport
    private readonly PlButton _big;
    /// <summary>
    /// Hidden and not hit-testable from the start, so while it is shown a press still reaches
    /// whatever lies beneath it.
    /// </summary>
    private readonly StackPanel _loader;
    private readonly LoaderWheel _wheel;
    private readonly PlText _loadText, _loadSub;
    private readonly Border _errorBox;
    private readonly PlText _errorText;

    // ----- the seek bar and the bottom row
    private readonly Panel _bottom;
    private readonly Border _panel;
    private readonly Grid _timeRow;
    private readonly PlText _tCur, _tRem;
    private readonly SeekTrack _track;
    private readonly Canvas _bubbleLayer;
    private readonly Border _bubble;
    private readonly PlText _bubbleTime, _bubbleDelta;
    private readonly Grid _bar;
    private readonly StackPanel _left, _right;
    /// <summary>
    /// Paired with the two auto rows of _bar and its LayoutUpdated handler, which the constructor
    /// hooks up.
    /// </summary>
    private bool _barWrapped;
    private readonly PlButton _zapPrev, _back10, _play, _fwd10, _zapNext, _mute;
    private readonly VolumeBar _vol;
    private readonly PlButton _toLive, _channels, _guide, _fav;
    private readonly PlButton _sound, _nextEp, _voice, _subs, _quality, _speed, _more, _full;
    /// <summary>
    /// A button that lives in the control bar, separate from the _pipLayer grid that the
    /// constructor adds last.
    /// </summary>
    private readonly PlButton _pipBtn;

    // ----- PiP: a live picture in the corner
    private readonly Grid _pipLayer;
    private readonly PlButton _pipPlay, _pipBack, _pipClose;
    private readonly Border _pipProgress;
    /// <summary>
    /// The PiP flag and the drag fields below start at their defaults: false and PixelPoint zero.
    /// </summary>
    private bool _pip;
    private PixelPoint _dragFrom, _winFrom;
    private bool _dragArmed;
    private bool _dragged;
    private PixelPoint _lastPtr;

    // ----- favourites
    private readonly FavFilled _favFilled;
    private string? _favFor;
    private bool _favOn;

    // ----- menus
    private readonly Panel _menuLayer;     // full overlay: a scrim + one floating card
    private Border? _menuBox;
    private ScrollViewer? _menuScroll;
    private StackPanel? _menuList;
    private Panel? _menuHead;
    private string? _menu;
    private string? _menuParent;           // back arrow: null = the bar, else this menu
    private PlButton? _menuAnchor;         // the button the menu floats over
    private readonly List<PlButton> _menuRows = new();

    // ----- Channels: the EPG timeline
    private List<EpgProgram>? _tl;
    private string? _tlFor;
    private bool _tlLoading;

    // ----- Next Tile: the countdown to the next episode ------------------
    private readonly Border _nextCard, _nextFrame;
    private readonly Image _nextStill;
    private readonly Grid _nextRingBig, _nextRingSm;
    private readonly CountRing _ringBig, _ringSm;
    private readonly PlText _ringBigNum, _ringSmNum;
    private readonly PlText _nextCaps, _nextTitle, _nextSub;
    private readonly PlButton _nextGo, _nextAlt;
    private readonly PlText _nextGoText, _nextAltText;
    /// <summary>
    /// Created with a one-second interval but not started in the constructor; each tick runs
    /// OnNextTimer.
    /// </summary>
    private readonly DispatcherTimer _nextTimer;
    private string? _nextKind;
    private int _nextLeft, _nextTotal;
    private DateTime _nextShownAt;
    private string? _stillFor;
    // ----- toast ----------------------------------------------------------
    private readonly Border _toastBox;
    private readonly LoaderWheel _toastWheel;
    private readonly PlayerIcon _toastIcon;
    private readonly PlText _toastText;
    /// <summary>
    /// Starts null, because no toast exists until the session raises Toast and ShowToast runs.
    /// </summary>
    private CancellationTokenSource? _toastCts;
    // ----- stats panel ----------------------------------------------------
    private readonly Border _statBox;
    private readonly StackPanel _statRows;
    /// <summary>
    /// Keyed by a string name. Each entry keeps the row grid together with its value text, so a
    /// value can be reached without searching _statRows.
    /// </summary>
    private readonly Dictionary<string, (Grid row, PlText value)> _statLines;
    /// <summary>
    /// Read from storage under "player_stats" in the constructor and copied to _statBox.IsVisible
    /// once the box is on the root.
    /// </summary>
    private bool _stats;
    private readonly List<PlButton> _chrome;
    private DateTime _lastMove;
    private bool _visible;
    // ----- seek hover -----------------------------------------------------
    private double _hoverFrac;
    private double _dragFrac;
    /// <summary>
    /// Declared nullable, but the constructor always assigns it a 500 ms timer and starts it last.
    /// </summary>
    private DispatcherTimer? _timer;

    // ----- buffering ------------------------------------------------------
    private readonly DispatcherTimer _waitKick;
    private bool _bufWas;
    /// <summary>
    /// Initialised to the moment the overlay is built, so any elapsed time measured from it starts
    /// at construction rather than at DateTime.MinValue.
    /// </summary>
    private DateTime _bufSince = DateTime.UtcNow;
    private string? _busy;
    private DateTime _busyAt = DateTime.UtcNow;
    private bool _busySaw;
    /// <summary>
    /// Never set in the constructor, so it starts at default(DateTime), which is DateTime.MinValue,
    /// and any time since it is initially very large.
    /// </summary>
    private DateTime _pokeLogAt;

    public PlayerOverlay(PlayerSession s, Action close)
    {
        _s = s;
        _close = close;
        // A chained assignment: both fractions become NaN in one statement.
        _hoverFrac = _dragFrac = double.NaN;
        _busy = "";
        _stats = Storage.GetBool("player_stats");

        // A borderless see-through window: the video shows through everything not drawn.
        SystemDecorations = SystemDecorations.None;
        // Avalonia tries the levels in this array in order; only Transparent is listed here.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        CanResize = false;
        Title = "BRIVEBEX";

        // ----- root
        _root = new Grid { Background = Brushes.Transparent };
        // Setting the text foreground on the root lets every text element inside inherit white,
        // unless it sets its own foreground.
        _root.SetValue(Avalonia.Controls.Documents.TextElement.ForegroundProperty, Pk.White);
        _scrimTop = new Border { Height = Pk.P(320), VerticalAlignment = VerticalAlignment.Top, Background = Scrim(0.72, 0, 0), IsHitTestVisible = false };
        _scrimBottom = new Border { VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        _top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), VerticalAlignment = VerticalAlignment.Top };
        _back = PlButton.Pill("back", "Назад", 200);
        ToolTip.SetTip(_back, "Закрыть плеер");
        _titles = new StackPanel { Spacing = Pk.P(10), VerticalAlignment = VerticalAlignment.Center };
        _titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(14) };
        // Stays hidden until something else turns it visible, so an empty image takes no room in
        // the title row.
        _logo = new Image { MaxHeight = Pk.P(120), MaxWidth = Pk.P(560), Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
        _title = Pk.T(40, FontWeight.ExtraBold, 1);
        _meta = Pk.T(21, FontWeight.SemiBold, 0.72);
        _chipDot = new Avalonia.Controls.Shapes.Ellipse { Width = Pk.P(10), Height = Pk.P(10), VerticalAlignment = VerticalAlignment.Center };
        _chipText = Pk.T(15, FontWeight.Bold, 1);
        _chip = new Border { CornerRadius = new CornerRadius(Pk.P(10)), Padding = new Thickness(Pk.P(12), Pk.P(6), Pk.P(14), Pk.P(6)), VerticalAlignment = VerticalAlignment.Center };
        _chNum = Pk.T(38, FontWeight.ExtraBold, 1, figures: true);
        _chNumBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _chLogo = new Image { MaxWidth = Pk.P(84), MaxHeight = Pk.P(64), Stretch = Stretch.Uniform };
        _chTile = new Border { Width = Pk.P(112), Height = Pk.P(112), CornerRadius = new CornerRadius(Pk.P(24)), Background = Pk.Glass };
        _clock = Pk.T(34, FontWeight.Bold, 1, figures: true);
        _ends = Pk.T(19, FontWeight.SemiBold, 0.65);

        // ----- transport
        _big = new PlButton { Width = Pk.P(124), Height = Pk.P(124), CornerRadius = new CornerRadius(Pk.P(62)), Base = Cards.Brush("#33FFFFFF"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
        _wheel = new LoaderWheel { Width = Pk.P(76), Height = Pk.P(76), HorizontalAlignment = HorizontalAlignment.Center };
        _loadText = Pk.T(26, FontWeight.Bold, 1);
        _loadSub = Pk.T(19, FontWeight.SemiBold, 0.7);
        _loader = new StackPanel { Spacing = Pk.P(20), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, IsVisible = false };
        _errorText = Pk.T(22, FontWeight.SemiBold, 1);
        _errorBox = new Border { Background = Pk.MenuBg, BoxShadow = Pk.MenuShadow, CornerRadius = new CornerRadius(Pk.P(24)), Padding = new Thickness(Pk.P(28), Pk.P(22)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsVisible = false };

        // ----- the seek bar and the bottom row
        _bottom = new Panel { VerticalAlignment = VerticalAlignment.Bottom };
        _panel = new Border();
        _timeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        _tCur = Pk.T(20, FontWeight.SemiBold, 1, figures: true);
        _tRem = Pk.T(20, FontWeight.SemiBold, 0.75, figures: true);
        // The bubble's layer lies exactly over the track, so a fraction of one is a fraction of the other.
        _track = new SeekTrack { Margin = new Thickness(Pk.P(18), 0), VerticalAlignment = VerticalAlignment.Center };
        // Thickness is a value type, so the layer copies the track's margin as it is now. A later
        // change to _track.Margin would not move the bubble layer with it.
        _bubbleLayer = new Canvas { Margin = _track.Margin, IsHitTestVisible = false };
        _bubble = new Border { Background = Pk.White, BoxShadow = Pk.RowHotShadow, CornerRadius = new CornerRadius(Pk.P(12)), Padding = new Thickness(Pk.P(14), Pk.P(8)), IsVisible = false };
        _bubbleTime = Pk.T(22, FontWeight.Bold, 1, figures: true);
        _bubbleDelta = Pk.T(16, FontWeight.SemiBold, 0.6, figures: true);
        // Three columns (left group, stretch, right group) over two auto rows, so the bar can move
        // content onto a second row.
        _bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        _left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(12), VerticalAlignment = VerticalAlignment.Center };
        _right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(12), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        _zapPrev = PlButton.Circle("prev", 60, 28, "Предыдущий канал");
        _back10 = PlButton.Circle("back10", 60, 30, "Назад на 10 секунд");
        _play = PlButton.Circle("play", 60, 28, "Смотреть");
        _fwd10 = PlButton.Circle("fwd10", 60, 30, "Вперёд на 10 секунд");
        _zapNext = PlButton.Circle("next", 60, 28, "Следующий канал");
        _mute = PlButton.Circle("volume", 60, 28, "Выключить звук");
        _vol = new VolumeBar { VerticalAlignment = VerticalAlignment.Center };
        _toLive = LivePill();
        _channels = PlButton.Circle("channels", 60, 28, "Каналы");
        _guide = PlButton.Circle("guide", 60, 28, "Программа передач");
        _fav = PlButton.Circle("fav", 60, 28, "В избранное");
        _sound = PlButton.Circle("sound", 60, 28, "Звук");
        _nextEp = PlButton.Pill("next", "Следующая", 220);
        _voice = PlButton.Pill("voice", "—", 260);
        _subs = PlButton.Pill("subs", "Выкл", 200);
        _quality = PlButton.Pill("quality", "—", 160);
        _speed = PlButton.Pill("speed", "1×", 120);
        _more = PlButton.Circle("more", 60, 28, "Ещё");
        _full = PlButton.Circle("full", 60, 28, "Во весь экран");
        _pipBtn = PlButton.Circle("pip", 60, 28, "Картинка в картинке");
        ToolTip.SetTip(_voice, "Озвучка");
        ToolTip.SetTip(_subs, "Субтитры");
        ToolTip.SetTip(_quality, "Качество");

        // ----- PiP
        _pipLayer = new Grid { IsVisible = false };
        // Unlike the bar buttons, the PiP controls use their own sizes: 64 for play, 44 for back
        // and close.
        _pipPlay = PlButton.Circle("play", 64, 30, "Пауза");
        _pipBack = PlButton.Circle("back", 44, 22, "Вернуть плеер");
        _pipClose = PlButton.Circle("close", 44, 22, "Закрыть");
        // Its height is the raw value 3, not passed through the scaling helper the other sizes
        // use.
        _pipProgress = new Border { Height = 3, Background = Pk.White, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        _favFilled = new FavFilled(Pk.P(28));

        // ----- menus: the layer has no background, so a press outside the card reaches the root
        _menuLayer = new Panel();

        // ----- the next-episode card
        _nextStill = new Image { Stretch = Stretch.UniformToFill };
        _nextFrame = new Border { Height = Pk.P(280), CornerRadius = new CornerRadius(Pk.P(20)), ClipToBounds = true, IsVisible = false };
        _ringBig = new CountRing { Width = Pk.P(96), Height = Pk.P(96) };
        _ringSm = new CountRing { Width = Pk.P(64), Height = Pk.P(64) };
        _nextRingBig = new Grid { Width = Pk.P(96), Height = Pk.P(96), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _nextRingSm = new Grid { Width = Pk.P(64), Height = Pk.P(64), Margin = new Thickness(0, 0, Pk.P(12), 0), VerticalAlignment = VerticalAlignment.Center };
        _ringBigNum = Pk.T(34, FontWeight.Bold, 1, figures: true);
        _ringSmNum = Pk.T(24, FontWeight.Bold, 1, figures: true);
        _nextCaps = Pk.Caps("Далее", 14, 0.6);
        _nextTitle = Pk.T(28, FontWeight.Bold, 1);
        _nextSub = Pk.T(18, FontWeight.SemiBold, 0.65);
        _nextGoText = Pk.T(22, FontWeight.Bold, 1);
        _nextAltText = Pk.T(22, FontWeight.SemiBold, 1);
        _nextGo = new PlButton { Height = Pk.P(64), CornerRadius = new CornerRadius(Pk.P(32)), HotScale = 1.03 };
        _nextAlt = new PlButton { Height = Pk.P(64), CornerRadius = new CornerRadius(Pk.P(32)), HotScale = 1.03, Padding = new Thickness(Pk.P(28), 0) };
        _nextCard = new Border { Width = Pk.P(540), Background = Pk.MenuBg, BoxShadow = Pk.MenuShadow, CornerRadius = new CornerRadius(Pk.P(30)), Padding = new Thickness(Pk.P(22)), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false };
        // Nothing starts this timer in the constructor.
        _nextTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        // ----- toast and stats
        _toastWheel = new LoaderWheel { Width = Pk.P(30), Height = Pk.P(30), IsVisible = false };
        _toastIcon = Pk.Icon("info", 30);
        _toastText = Pk.T(21, FontWeight.SemiBold, 1);
        _toastBox = new Border { Background = Pk.MenuBg, BoxShadow = Pk.MenuShadow, CornerRadius = new CornerRadius(Pk.P(22)), Padding = new Thickness(Pk.P(24), Pk.P(16)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, IsVisible = false, IsHitTestVisible = false };
        _statRows = new StackPanel { Spacing = Pk.P(10) };
        _statBox = new Border { Width = Pk.P(460), Background = Pk.MenuBg, CornerRadius = new CornerRadius(Pk.P(24)), Padding = new Thickness(Pk.P(22)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsVisible = false, IsHitTestVisible = false };
        _statLines = new Dictionary<string, (Grid row, PlText value)>();
        _chrome = new List<PlButton>();
        // Created here but started elsewhere, so buffering checks do not run until something
        // starts it.
        _waitKick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        // Bottom to top: scrims, the rows, the boxes, the menu card, the mini player.
        _root.Add(_scrimTop).Add(_scrimBottom).Add(BuildTop()).Add(BuildCentre()).Add(BuildPanel());
        // BuildStats runs only for its effect, since its result is not added. _statBox itself goes
        // onto the root on the next line, so it must be filled before then.
        BuildStats();
        // The menu layer is added after the next-episode card and the toast, so an open menu
        // covers both. PiP comes last and draws above everything, menus included.
        _root.Add(_statBox).Add(BuildToast()).Add(BuildNextCard()).Add(_menuLayer).Add(BuildPip());
        // Applied only after the box is on the root, using the value read from storage at the
        // start of the constructor.
        _statBox.IsVisible = _stats;
        // The rows fade in and out rather than blink.
        foreach (var c in new Control[] { _top, _bottom, _scrimTop, _scrimBottom })
            c.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(250) } };
        Content = _root;

        // Keys come here before the focused control, so the player's keys hold everywhere;
        // OnAnyKey still sees the ones a control took.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        // With handledEventsToo, OnAnyKey also runs for keys that OnKey or a focused control
        // already marked as handled.
        AddHandler(KeyDownEvent, OnAnyKey, RoutingStrategies.Bubble, handledEventsToo: true);
        PointerMoved += OnMouseMove;
        // A press outside an open menu closes it before anything under the pointer sees it.
        _root.AddHandler(PointerPressedEvent, MenuPress, RoutingStrategies.Tunnel);
        // These bubbling handlers run after MenuPress has had its tunnel pass at the root.
        _root.PointerPressed += OnRootPressed;
        _root.PointerReleased += OnRootReleased;
        _root.PointerWheelChanged += Wheel;
        // Root size changes and bottom-panel size changes go to separate handlers; the bar's
        // LayoutUpdated fires after each layout pass of the bar.
        _root.SizeChanged += OnRootSize;
        _bottom.SizeChanged += OnHostSize;
        _bar.LayoutUpdated += OnBarLayout;
        // Closed fires once the window has closed, and OnClosed runs then.
        Closed += OnClosed;
        _nextTimer.Tick += OnNextTimer;
        _waitKick.Tick += OnWaitKick;
        _timer.Tick += OnTick;
        // Every session change runs Render. These four subscriptions hold this window inside the
        // session's delegates until they are removed.
        _s.Changed += Render;
        _s.Toast += ShowToast;
        _s.NextOffer += OfferNext;
        _s.CopyAsk += AskCopy;
        // The subscription is made only if a MainWindow instance exists at construction; one that
        // appears later is never hooked up.
        if (MainWindow.Instance != null) MainWindow.Instance.PipChanged += OnPip;

        // The start-up order matters. _lastMove is stamped before SetVisible(true), and Render
        // draws the first frame before _timer starts, so the overlay does not wait 500 ms for its
        // first tick.
        SetDeep(false);
        _lastMove = DateTime.UtcNow;
        SetVisible(true);
        UpdateDefault();
        Render();
        _timer.Start();

        // BRIVEBEX_DEV_PLAYER="menu:voice,wait:2,snap:voice,…" — в режиме фикстур сценарий по шагам DevStep.
        if (DevFixtures.On && Environment.GetEnvironmentVariable("BRIVEBEX_DEV_PLAYER") is { Length: > 0 } script)
        {
            // Empty entries and surrounding spaces are dropped. For example, "menu:voice, ,wait:2"
            // becomes the queue "menu:voice", "wait:2", because trimming turns the middle entry
            // into an empty one, which is then removed.
            var steps = new Queue<string>(script.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            // Each step gets 1.5 seconds before the next tick.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            // The lambda captures both the timer and the queue, so DevStep can take one step per
            // tick and can also stop the timer itself.
            t.Tick += (_, _) => DevStep(t, steps);
            // Stops the script timer when the window closes, so no step runs against a closed
            // overlay.
            Closed += (_, _) => t.Stop();
            t.Start();
        }
    }
}
