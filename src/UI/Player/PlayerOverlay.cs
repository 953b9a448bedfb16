using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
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
    private readonly PlayerSession _s;
    private readonly Action _close;

    // ----- root: scrim + the control rows
    private readonly Grid _root;
    private readonly Border _scrimTop, _scrimBottom;
    private readonly Grid _top;
    private readonly PlButton _back;
    private readonly StackPanel _titles;
    private readonly StackPanel _titleRow;
    private readonly Image _logo;
    private readonly PlText _title, _meta;
    private readonly Border _chip;
    private readonly PlText _chipText;
    /// <summary>
    /// Fully qualified because Avalonia.Controls.Shapes is not among the imported namespaces.
    /// </summary>
    private readonly Avalonia.Controls.Shapes.Ellipse _chipDot;
    private readonly Border _chTile;
    private readonly PlText _chNum;
    private readonly StackPanel _chNumBox;
    private readonly Image _chLogo;
    private readonly PlText _clock, _ends;
    private string? _logoFor, _chLogoFor;

    // ----- transport
    private readonly PlButton _big;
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
    private bool _barWrapped;
    private readonly PlButton _zapPrev, _back10, _play, _fwd10, _zapNext, _mute;
    private readonly VolumeBar _vol;
    private readonly PlButton _toLive, _channels, _guide, _fav;
    private readonly PlButton _sound, _nextEp, _voice, _subs, _quality, _speed, _more, _full;
    private readonly PlButton _pipBtn;

    // ----- PiP: a live picture in the corner
    private readonly Grid _pipLayer;
    private readonly PlButton _pipPlay, _pipBack, _pipClose;
    private readonly Border _pipProgress;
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
    /// <summary>
    /// Only meaningful while a menu is open; null sends the back arrow to the bar.
    /// </summary>
    private string? _menuParent;           // back arrow: null = the bar, else this menu
    private PlButton? _menuAnchor;         // the button the menu floats over
    /// <summary>
    /// The list reference never changes after construction; only its contents do.
    /// </summary>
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
    private readonly DispatcherTimer _nextTimer;
    private string? _nextKind;
    private int _nextLeft, _nextTotal;
    private DateTime _nextShownAt;
    private string? _stillFor;
    // ----- toast ----------------------------------------------------------
    private readonly Border _toastBox;
    private readonly LoaderWheel _toastWheel;
    private readonly Brivebex.UI.Controls.PlayerIcon _toastIcon;
    private readonly PlText _toastText;
    private CancellationTokenSource? _toastCts;
    // ----- stats panel ----------------------------------------------------
    private readonly Border _statBox;
    private readonly StackPanel _statRows;
    /// <summary>
    /// Each entry keeps a row's grid together with its value text, so one stat can be updated by
    /// key without walking _statRows.
    /// </summary>
    private readonly Dictionary<string, (Grid row, PlText value)> _statLines;
    private bool _stats;
    /// <summary>
    /// Readonly reference, fixed at construction; only its contents can change.
    /// </summary>
    private readonly List<PlButton> _chrome;
    private DateTime _lastMove;
    private bool _visible;
    // ----- seek hover -----------------------------------------------------
    private double _hoverFrac;
    private double _dragFrac;
    /// <summary>
    /// Unlike _nextTimer and _waitKick, which are readonly and so must be created in the
    /// constructor, this timer may be absent and can be replaced later.
    /// </summary>
    private DispatcherTimer? _timer;

    // ----- buffering ------------------------------------------------------
    private readonly DispatcherTimer _waitKick;
    private bool _bufWas;
    /// <summary>
    /// Set to the current UTC time at construction, so any elapsed time measured from it counts
    /// from window creation and never spans back to DateTime.MinValue.
    /// </summary>
    private DateTime _bufSince = DateTime.UtcNow;
    private string? _busy;
    /// <summary>
    /// Same as _bufSince: starts at construction time, not at the DateTime default.
    /// </summary>
    private DateTime _busyAt = DateTime.UtcNow;
    private bool _busySaw;
    /// <summary>
    /// Left at the DateTime default (MinValue), so any "time since" check against it sees it as
    /// long past on first use.
    /// </summary>
    private DateTime _pokeLogAt;
}
