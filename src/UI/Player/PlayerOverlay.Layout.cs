/*
 * Builds the player overlay's three on-screen parts, the top row, the centre block and the bottom
 * control panel, from controls already held in fields, and connects their events to the session
 * object _s and to overlay handlers. Each Build method fills containers and returns the root of
 * its part. PlaceCentre, FitTitle and FitBar then adjust margins, widths and grid cells from
 * measured sizes, so they only have an effect once layout has produced Bounds or DesiredSize.
 * _chrome gathers the buttons whose HotChanged event drives UpdateDefault. _back is added to it in
 * BuildTop, so it is only subscribed if BuildTop runs before BuildPanel.
 */
using Brivebex.UI.Controls;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brivebex.UI.Player;

// Оверлей плеера: верхняя строка, центральный блок и нижняя панель управления поверх видео.
public sealed partial class PlayerOverlay : Window
{
    /// <summary>
    /// Vertical near-black gradient whose alpha comes from fractions in 0..1, rounded to a byte.
    /// The 55% stop uses top*0.45 whenever top is above zero and ignores mid. For example,
    /// Scrim(0.8, 0.3, 0) gives alphas 204, 92 (0.36*255 = 91.8) and 0.
    /// </summary>
    static LinearGradientBrush Scrim(double top, double mid, double bottom) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb((byte)Math.Round(top * 255), 0x04, 0x05, 0x09), 0),
            new GradientStop(Color.FromArgb((byte)Math.Round((top > 0 ? top * 0.45 : mid) * 255), 0x04, 0x05, 0x09), 0.55),
            new GradientStop(Color.FromArgb((byte)Math.Round(bottom * 255), 0x04, 0x05, 0x09), 1),
        },
    };

    // верхняя строка: пилюля «Назад» · карточка текущего канала · название + логотип, справа
    // часы и окончание
    Control BuildTop()
    {
        _back.Click += () => _close();
        _back.VerticalAlignment = VerticalAlignment.Center;

        // название — белые буквы с мягкой тенью под логотипом
        _title.LetterSpacing = -0.56;
        _logo.Effect = new DropShadowEffect
        {
            OffsetX = 0,
            OffsetY = Pk.P(4),
            BlurRadius = Pk.P(18),
            Color = Colors.Black,
            Opacity = 0.5,
        };

        // бейдж с точкой и подписью
        _chipText.LetterSpacing = 1;
        _chip.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(8) }
            .Add(_chipDot).Add(_chipText);

        _titleRow.Add(_title).Add(_chip);
        _titles.Add(_logo).Add(_titleRow).Add(_meta);
        _titles.Margin = new Thickness(Pk.P(26), 0, 0, 0);
        // Re-runs FitTitle on every resize of the titles column, so the title's max width follows
        // the space left after the back button and channel tile.
        _titles.SizeChanged += (_, e) => FitTitle(e.NewSize.Width);

        // плашка с номером и подписью «Канал», в той же ячейке лого канала
        _chNum.LetterSpacing = -0.7;
        _chNum.HorizontalAlignment = HorizontalAlignment.Center;
        var chLabel = Pk.Caps("Канал", 12, 0.6);
        chLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _chNumBox.Add(_chNum).Add(chLabel);
        _chLogo.HorizontalAlignment = HorizontalAlignment.Center;
        _chLogo.VerticalAlignment = VerticalAlignment.Center;
        // The number box and the channel logo share one Grid cell and are drawn on top of each
        // other.
        _chTile.Child = new Grid().Add(_chNumBox).Add(_chLogo);
        _chTile.Margin = new Thickness(Pk.P(26), 0, 0, 0);
        _chTile.VerticalAlignment = VerticalAlignment.Center;

        // Back button and tile take their natural widths, and the star column gives the titles
        // whatever remains. That remaining width is what FitTitle receives. _back has no column
        // set, so it stays in column 0.
        var titleCol = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        Grid.SetColumn(_chTile, 1);
        Grid.SetColumn(_titles, 2);
        titleCol.Add(_back).Add(_chTile).Add(_titles);

        _clock.LetterSpacing = -0.35;
        _clock.HorizontalAlignment = HorizontalAlignment.Right;
        _ends.HorizontalAlignment = HorizontalAlignment.Right;
        var dateCol = new StackPanel
        {
            Spacing = Pk.P(6),
            Margin = new Thickness(Pk.P(24), Pk.P(2), 0, 0),
        }.Add(_clock).Add(_ends);
        Grid.SetColumn(dateCol, 1);

        _top.Add(titleCol).Add(dateCol);
        _top.Margin = new Thickness(Pk.P(96), Pk.P(64), Pk.P(96), 0);
        // _back joins _chrome here, and the rest of the buttons join in BuildPanel.
        _chrome.Add(_back);
        return _top;
    }

    // длинное название сжимается до оставшегося места,
    // чтобы заголовок не лез в колонку дат
    void FitTitle(double width)
    {
        // A zero width comes before the first layout pass, so the limits are left as they are.
        if (width <= 0)
            return;
        _meta.MaxWidth = width;
        // The chip reserves its measured width plus a Pk.P(14) gap, but only while it is visible.
        // With width 900 and a chip of 120, the title gets 766.
        double chip = _chip.IsVisible ? _chip.DesiredSize.Width + Pk.P(14) : 0;
        // The title never shrinks below Pk.P(200). With width 300 and the same chip, 166 is raised
        // to that floor.
        _title.MaxWidth = Math.Max(Pk.P(200), width - chip);
    }

    // ---------- центральный блок: большая кнопка / спиннер загрузки / окно ошибки ----------
    // все три в одной точке — на 39.8% высоты
    Control BuildCentre()
    {
        _big.RestShadow = BoxShadows.Parse("inset 0 1 0 0 #1FFFFFFF, 0 14 42 0 #59000000");
        _big.Child = Pk.Icon("play", 54);
        // большая кнопка — второй путь смены паузы
        _big.Click += () => { _s.TogglePause(); Poke(); };
        ToolTip.SetTip(_big, "Смотреть");

        _loadText.HorizontalAlignment = HorizontalAlignment.Center;
        _loadText.Effect = new DropShadowEffect
        {
            OffsetX = 0,
            OffsetY = Pk.P(2),
            BlurRadius = Pk.P(12),
            Color = Colors.Black,
            Opacity = 0.55,
        };
        _loadSub.HorizontalAlignment = HorizontalAlignment.Center;
        // Spinner wheel followed by the main caption and the sub-caption stacked below it.
        _loader.Add(_wheel).Add(new StackPanel { Spacing = Pk.P(8) }
            .Add(_loadText).Add(_loadSub));

        // окно ошибки — значок и текст в одну строку
        _errorText.TextWrapping = TextWrapping.Wrap;
        _errorText.TextTrimming = TextTrimming.None;
        _errorText.MaxWidth = Pk.P(900);
        _errorBox.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(16) }
            .Add(Pk.Icon("info", 28, Cards.Brush("#FF6B82")))
            .Add(_errorText);

        // The three share one Panel cell. Their vertical position comes only from the top margin
        // that PlaceCentre sets.
        return new Panel().Add(_big).Add(_loader).Add(_errorBox);
    }

    // центральный блок — на 39.8% высоты корня, окно ошибки с полями 96px слева и справа
    void PlaceCentre()
    {
        // The offset is rounded to whole units. A root 1080 high gives 429.84, so 430.
        double y = Math.Round(_root.Bounds.Height * 0.398);
        _big.Margin = new Thickness(0, y, 0, 0);
        _loader.Margin = new Thickness(0, y, 0, 0);
        // The side margins keep the wrapping error text, which is capped at Pk.P(900), away from
        // the window edges.
        _errorBox.Margin = new Thickness(Pk.P(96), y, Pk.P(96), 0);
    }

    // ---------- нижний блок: панель + ряд кнопок управления ----------
    Control BuildPanel()
    {
        _tCur.MinWidth = Pk.P(92);
        _tRem.MinWidth = Pk.P(104);
        _tRem.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(_track, 1);
        Grid.SetColumn(_bubbleLayer, 1);
        Grid.SetColumn(_tRem, 2);
        // _bubbleLayer sits in the track's column and is added last, so the bubble is drawn over
        // the track.
        _timeRow.Add(_tCur).Add(_track).Add(_tRem).Add(_bubbleLayer);

        // табличка над головкой с временем и сдвигом
        _bubble.SetValue(TextElement.ForegroundProperty, Pk.Ink);
        _bubbleTime.VerticalAlignment = VerticalAlignment.Bottom;
        _bubbleDelta.VerticalAlignment = VerticalAlignment.Bottom;
        _bubbleDelta.Margin = new Thickness(0, 0, 0, Pk.P(2));
        _bubble.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Pk.P(10) }
            .Add(_bubbleTime).Add(_bubbleDelta);
        _bubbleLayer.Add(_bubble);

        _track.Drag += OnScrub;
        // Hover only stores the fraction and redraws. Seeking happens through Drag, which goes to
        // OnScrub.
        _track.Hover += f =>
        {
            _hoverFrac = f;
            Render();
            UpdateDefault();
        };

        // левая группа — транспорт: 6 кнопок и громкость
        _zapPrev.Click += () => Zap(-1);
        // Seeks are relative, ten seconds either way, and each one calls Poke.
        _back10.Click += () => { _s.SeekBy(-10); Poke(); };
        _play.Click += () => _s.TogglePause();
        _fwd10.Click += () => { _s.SeekBy(10); Poke(); };
        _zapNext.Click += () => Zap(+1);
        _mute.Click += () => _s.ToggleMute();
        _vol.Changed += v => { _s.SetVolume(v); Poke(); };
        // A negative left margin pulls the slider closer to the mute button.
        _vol.Margin = new Thickness(-Pk.P(4), 0, 0, 0);
        foreach (var b in new[] { _zapPrev, _back10, _play, _fwd10, _zapNext, _mute })
            _left.Add(b);
        _left.Add(_vol);

        // правая группа — pill «В эфир» и кнопки меню
        _toLive.Click += () => { CloseMenu(true); Busy("Возвращаемся в эфир"); _s.BackToLive(); };
        // Menu buttons pass a key and themselves to ToggleMenu, which receives the pressed button
        // along with the key.
        _channels.Click += () => ToggleMenu("channels", _channels);
        _guide.Click += () => ToggleMenu("program", _guide);
        _fav.Click += ToggleFav;
        _sound.Click += () => ToggleMenu("audio", _sound);
        _nextEp.Click += () => { CloseMenu(true); PlayNextNow(); };
        _voice.Click += () => ToggleMenu("voice", _voice);
        _subs.Click += () => ToggleMenu("subs", _subs);
        _quality.Click += () => ToggleMenu("quality", _quality);
        _speed.Click += () => ToggleMenu("speed", _speed);
        _more.Click += () => ToggleMenu("more", _more);
        _full.Click += ToggleFullscreen;
        _pipBtn.Click += TogglePip;
        ToolTip.SetTip(_toLive, "Вернуться в прямой эфир");
        ToolTip.SetTip(_nextEp, "Следующая серия");
        ToolTip.SetTip(_speed, "Скорость");
        foreach (var b in new[] { _toLive, _channels, _guide, _fav, _sound, _nextEp, _voice,
                 _subs, _quality, _speed, _more, _pipBtn, _full })
            _right.Add(b);
        // This is the unwrapped placement. FitBar moves the group between this cell and the second
        // row.
        Grid.SetColumn(_right, 2);   // правая группа — по правому краю, пружина между группами

        _bar.Add(_left).Add(_right);
        _chrome.AddRange(new[] { _zapPrev, _back10, _play, _fwd10, _zapNext, _mute, _toLive,
            _channels, _guide, _fav, _sound, _nextEp, _voice, _subs, _quality, _speed, _more,
            _pipBtn, _full });
        // Every button gathered in _chrome by this point, including _back if BuildTop ran first,
        // calls UpdateDefault when its hot state changes.
        foreach (var b in _chrome)
            b.HotChanged += UpdateDefault;

        _panel.Child = new StackPanel { Spacing = Pk.P(26) }.Add(_timeRow).Add(_bar);
        _bottom.Add(_panel);
        _bottom.Margin = new Thickness(Pk.P(96), 0, Pk.P(96), Pk.P(60));
        return _bottom;
    }

    // «В эфир» в pill-обёртке с точкой перед подписью
    static PlButton LivePill()
    {
        var b = PlButton.Pill(null, "В эфир", 256);
        // The dot is inserted only when the pill's child is a StackPanel. Otherwise the pill keeps
        // just its label.
        if (b.Child is StackPanel row)
            row.Children.Insert(0, new Avalonia.Controls.Shapes.Ellipse
            {
                Width = Pk.P(9),
                Height = Pk.P(9),
                Fill = Pk.LiveDot,
                VerticalAlignment = VerticalAlignment.Center,
            });
        // The left padding is smaller than the right, which offsets the extra width of the dot.
        b.Padding = new Thickness(Pk.P(22), 0, Pk.P(24), 0);
        return b;
    }

    // нижний ряд кнопок: если левая и правая группы не помещаются рядом, правая уезжает
    // на вторую строку под левую
    void FitBar()
    {
        // Uses the bar's actual width but the groups' desired widths, so the test still works
        // after the right group has moved to row 1.
        double width = _bar.Bounds.Width;
        if (width <= 0)
            return;
        // With left 700, right 900 and a Pk.P(24) gap in a 1500-wide bar, 1624 exceeds 1500, so
        // the bar wraps.
        bool wrap = _left.DesiredSize.Width + _right.DesiredSize.Width + Pk.P(24) > width;
        // Grid properties are only rewritten when the wrap state flips, not on every call.
        if (wrap == _barWrapped)
            return;
        _barWrapped = wrap;

        // When wrapped, the right group takes row 1 across all three columns, left-aligned under
        // the left group with a top gap. Unwrapping restores column 2, a span of 1, right
        // alignment and the default margin.
        Grid.SetRow(_right, wrap ? 1 : 0);
        Grid.SetColumn(_right, wrap ? 0 : 2);
        Grid.SetColumnSpan(_right, wrap ? 3 : 1);
        _right.HorizontalAlignment = wrap ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        _right.Margin = wrap ? new Thickness(0, Pk.P(16), 0, 0) : default;
    }
}
