/*
 * Shows a YouTube browser screen: a left column with a search box, fixed Home and Subscriptions
 * entries and a channel list, and a scrollable right pane filled by section. Each section is a
 * string key: "home", "subs", "ch:" plus a channel id, or "q:" plus a query. Show stores the key
 * in _section, rebuilds the menu so the matching button is highlighted, shows a spinner and loads
 * data from Youtube. It then renders the result through Hero, Header, VideoGrid and Card. The
 * first OnShown starts Init once. Clicking a card or the hero button goes through Play, which
 * resolves the video and opens the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Brivebex.Core;
using Brivebex.UI.Controls;
using Brivebex.UI.Player;

namespace Brivebex.UI.Screens;

public sealed class YouTubeView : UserControl, IScreen
{
    /// <summary>
    /// _content is cleared and refilled by Show; Header, VideoGrid and Hero only append to it.
    /// </summary>
    StackPanel _menu = new() { Spacing = 4 }, _content = new() { };
    TextBox _search = new() { Watermark = "Поиск на YouTube…", Margin = new(0, 0, 0, 14) };
    ScrollViewer _sv = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    List<YtChannel> _channels = new();
    /// <summary>
    /// Holds the selected section key. BuildMenu reads it to highlight a button, and Show compares
    /// it after each await to drop stale results.
    /// </summary>
    string _section = "home";
    /// <summary>
    /// Set on the first OnShown so the menu and the home feed load only once.
    /// </summary>
    bool _loaded;

    public YouTubeView()
    {
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*") };
        var left = new StackPanel { Margin = new(44, 44, 0, 24) };
        left.Children.Add(new TextBlock { Text = "YouTube", Classes = { "h1" }, Margin = new(0, 0, 0, 16) });
        left.Children.Add(_search);
        left.Children.Add(_menu);
        root.Children.Add(new ScrollViewer { Content = left, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        _sv.Content = _content;
        Grid.SetColumn(_sv, 1);
        root.Children.Add(_sv);
        Content = root;

        // Every keystroke restarts the debounce timer; a search fires only after typing pauses.
        _search.TextChanged += (_, _) => Debounce();
        _search.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                var q = (_search.Text ?? "").Trim();
                // Enter searches at once and skips the two-character minimum that Debounce
                // applies, so a one-letter query runs only through Enter.
                if (q != "") _ = Show("q:" + q);
            }
        };
    }

    /// <summary>
    /// Init is started without awaiting, so showing the screen does not wait for network calls.
    /// </summary>
    public void OnShown() { if (!_loaded) { _loaded = true; _ = Init(); } }

    async Task Init()
    {
        // The menu is built before the channel list arrives so Home and Subscriptions appear at
        // once. Show is not awaited, so the home feed loads alongside the channel request, and the
        // menu is rebuilt once the channels come back.
        BuildMenu();
        _ = Show("home");
        _channels = await Youtube.Channels();
        BuildMenu();
    }

    /// <summary>
    /// Rebuilds every menu button from scratch. Show calls this on each section change so the
    /// "selected" class follows _section.
    /// </summary>
    void BuildMenu()
    {
        _menu.Children.Clear();
        _menu.Children.Add(MenuItem("Главная", "home"));
        _menu.Children.Add(MenuItem("Подписки", "subs"));
        if (_channels.Count > 0)
        {
            _menu.Children.Add(new TextBlock { Text = "КАНАЛЫ", Classes = { "caps" }, Margin = new(12, 18, 0, 6) });
            foreach (var c in _channels)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                row.Children.Add(new Border
                {
                    Width = 28, Height = 28, CornerRadius = new(14), ClipToBounds = true,
                    Background = Cards.Brush("#1AFFFFFF"),
                    Child = new AsyncImage { Url = c.Thumb, Stretch = Stretch.UniformToFill, DecodeWidth = 64 },
                });
                row.Children.Add(new TextBlock { Text = c.Title, VerticalAlignment = VerticalAlignment.Center, FontSize = 14 });
                // The "ch:" prefix is what Show recognises; it strips the first three characters
                // to get the id back.
                _menu.Children.Add(MenuItem(row, "ch:" + c.Id));
            }
        }
    }

    Button MenuItem(object content, string key)
    {
        var b = new Button { Classes = { "pill" }, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 9) };
        // The highlight is fixed when the button is built, which is why a section change must call
        // BuildMenu again.
        b.Classes.Set("selected", _section == key);
        b.Click += (_, _) => Show(key);
        return b;
    }

    /// <summary>
    /// Holds the token source of the most recent debounce timer, so the next keystroke can cancel
    /// it.
    /// </summary>
    CancellationTokenSource? _cts;
    void Debounce()
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var q = (_search.Text ?? "").Trim();
        // The query is captured when the timer starts. The continuation may run off the UI thread,
        // so Show is posted to the dispatcher. For example, typing "a" then "ab" quickly cancels
        // the first timer, and after 500 ms of quiet "q:ab" is shown. A lone "a", or cleared text,
        // leaves the current content as it is.
        Task.Delay(500, cts.Token).ContinueWith(t => { if (!t.IsCanceled && q.Length >= 2) Dispatcher.UIThread.Post(() => Show("q:" + q)); });
    }

    /// <summary>
    /// Calls are not cancelled; when two sections load at once, only the one still selected
    /// (_section) writes into _content, so a slower earlier request never overwrites a newer one.
    /// </summary>
    async Task Show(string key)
    {
        _section = key; BuildMenu();
        // The spinner replaces the old content at once; each branch clears it again only after its
        // await finishes, and only if its key is still the selected section.
        _content.Children.Clear();
        _content.Children.Add(Cards.Spinner());
        // Resets scrolling so a new section starts at the top.
        _sv.Offset = new Vector(0, 0);
        try
        {
            if (key == "home")
            {
                var tRec = Youtube.Recommend();
                var tFeed = Youtube.Feed();
                // Both requests are started before awaiting so they run concurrently. If either
                // one fails, WhenAll throws and the catch block shows the error.
                await Task.WhenAll(tRec, tFeed);
                if (_section != key) return;
                _content.Children.Clear();
                // Reading Result does not block here because WhenAll has already completed both
                // tasks.
                var rec = tRec.Result;
                int rails = 0;
                if (rec.Count > 0)
                {
                    // The first recommendation becomes the hero and the rest go into one rail;
                    // five recommendations give a hero plus a rail of four.
                    Hero(rec[0]);
                    _content.Children.Add(Cards.Rail("Рекомендации", rec.Skip(1).Select(Card), null));
                    rails++;
                }
                else _content.Children.Add(new Border { Height = 44 });
                foreach (var row in tFeed.Result)
                {
                    _content.Children.Add(Cards.Rail(row.Title, row.Videos.Select(Card)));
                    rails++;
                }
                // This holds only when there are no recommendations and no feed rows. The message
                // then depends on whether the user is signed in.
                if (rails == 0)
                    _content.Children.Add(new TextBlock
                    {
                        Text = Auth.IsAuthed ? "Лента пуста — сервер не отдал подборки" : "Войдите в аккаунт, чтобы смотреть YouTube",
                        Classes = { "muted" }, FontSize = 16, Margin = new(56, 20),
                    });
            }
            else if (key == "subs")
            {
                var res = await Youtube.Subscriptions();
                if (_section != key) return;
                _content.Children.Clear();
                // A count of zero shows a hint about linking an account instead of "0".
                Header("Подписки", res.Count == 0 ? "Привяжите YouTube-аккаунт в Telegram-боте, чтобы видеть новые видео каналов" : $"{res.Count} новых видео");
                VideoGrid(res);
            }
            else if (key.StartsWith("ch:"))
            {
                var (ch, res) = await Youtube.Channel(key[3..]);
                if (_section != key) return;
                _content.Children.Clear();
                // The title falls back from the channel the server returned, to the cached menu
                // entry with the same id, to a generic label.
                Header(ch?.Title ?? _channels.FirstOrDefault(c => c.Id == key[3..])?.Title ?? "Канал", $"{res.Count} видео");
                VideoGrid(res);
            }
            else if (key.StartsWith("q:"))
            {
                var res = await Youtube.Feed(key[2..]);
                if (_section != key) return;
                _content.Children.Clear();
                // Search results come back as rows. The count sums the videos in every row, and
                // the grid shows them flattened into one list.
                Header("Результаты: " + key[2..], res.Sum(r => r.Videos.Count) + " видео");
                VideoGrid(res.SelectMany(r => r.Videos).ToList());
            }
        }
        catch (Exception ex)
        {
            // Errors are logged even for stale sections; only the screen update is skipped when
            // another section is now selected.
            Brivebex.Core.Diag.Error("yt", Brivebex.Core.Diag.Short(ex), ex.ToString());
            if (_section != key) return;
            _content.Children.Clear();
            _content.Children.Add(Cards.Empty("YouTube недоступен: " + ex.Message));
        }
    }

    void Header(string title, string sub)
    {
        _content.Children.Add(new StackPanel
        {
            Margin = new(56, 52, 56, 16),
            Children = { new TextBlock { Text = title, Classes = { "h1" } }, new TextBlock { Text = sub, Classes = { "muted" } } },
        });
    }

    void VideoGrid(List<YtVideo> vids)
    {
        // Cards wrap across lines; each card's right and bottom margin makes the gaps between
        // them.
        var wp = new WrapPanel { Margin = new(56, 0, 42, 40) };
        foreach (var v in vids)
        {
            var c = Card(v);
            c.Margin = new(0, 0, 14, 18);
            wp.Children.Add(c);
        }
        _content.Children.Add(wp);
    }

    void Hero(YtVideo v)
    {
        // The hero layers a thumbnail, a top-to-bottom gradient and a left-to-right gradient under
        // the text block, which sits at the bottom left.
        var stack = new Grid { Height = 440 };
        stack.Children.Add(new AsyncImage { Url = v.Img, Stretch = Stretch.UniformToFill, DecodeWidth = 1280, Opacity = 0.85 });
        stack.Children.Add(new Border { Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(0, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#330B0C10"), 0), new GradientStop(Color.Parse("#FF0B0C10"), 1) },
        }});
        stack.Children.Add(new Border { Background = new LinearGradientBrush
        {
            StartPoint = new(0, 0, RelativeUnit.Relative), EndPoint = new(1, 0, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse("#E60B0C10"), 0), new GradientStop(Color.Parse("#000B0C10"), .7) },
        }});
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new(56, 0, 56, 28), Spacing = 8, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        info.Children.Add(new TextBlock { Text = "РЕКОМЕНДАЦИИ", Classes = { "caps" } });
        info.Children.Add(new TextBlock { Text = v.Title, Classes = { "h1" }, TextWrapping = TextWrapping.Wrap, FontSize = 34, MaxLines = 2 });
        // Empty parts are dropped so no separator is left dangling: a channel with no duration
        // gives just the channel name.
        info.Children.Add(new TextBlock { Text = string.Join("  ·  ", new[] { v.Channel, v.Duration }.Where(s => s != "")), Classes = { "muted" } });
        var btn = new Button { Classes = { "primary" }, Content = "▶   Смотреть", MinWidth = 160, Margin = new(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        btn.Click += (_, _) => Play(v);
        info.Children.Add(btn);
        stack.Children.Add(info);
        _content.Children.Add(stack);
    }

    Control Card(YtVideo v)
    {
        var thumb = new AsyncImage { Url = v.Img, Stretch = Stretch.UniformToFill, DecodeWidth = 480 };
        var overlay = new Grid();
        overlay.Children.Add(thumb);
        // The duration badge appears only when a duration is present.
        if (v.Duration != "")
            overlay.Children.Add(new Border
            {
                Background = Cards.Brush("#CC0B0C10"), CornerRadius = new(6), Padding = new(6, 2),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(8),
                Child = new TextBlock { Text = v.Duration, FontSize = 11, FontWeight = FontWeight.SemiBold },
            });
        var card = new Border
        {
            Classes = { "card" }, Width = 300, Height = 168,
            Child = overlay,
        };
        var stack = new StackPanel { Width = 300,
            Children =
            {
                card,
                new TextBlock { Text = v.Title, FontSize = 13, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap, MaxLines = 2, Margin = new(2, 8, 2, 0), MaxWidth = 296 },
            }};
        if (v.Channel != "")
        {
            var ct = new TextBlock { Text = v.Channel, FontSize = 12, Classes = { "muted" }, Margin = new(2, 2, 2, 0) };
            if (v.ChannelId != "")
            {
                ct.Cursor = new Cursor(StandardCursorType.Hand);
                // Marking the press handled stops it reaching the enclosing card button, so
                // clicking the channel name opens the channel instead of playing the video.
                ct.PointerPressed += (_, e) => { e.Handled = true; _ = Show("ch:" + v.ChannelId); };
            }
            stack.Children.Add(ct);
        }
        var b = new Button { Classes = { "cardbtn" }, Content = stack };
        b.Click += (_, _) => Play(v);
        return b;
    }

    /// <summary>
    /// Static so other screens can start playback. It uses the shared main window for status
    /// toasts.
    /// </summary>
    public static async Task Play(YtVideo v)
    {
        var win = MainWindow.Instance;
        win.ShowToast("Открываем ролик…", 20000);
        try
        {
            var r = await Youtube.Resolve(v.Id, v.Title);
            // A null result means the video cannot be played; the user sees a short message and
            // the player does not open.
            if (r == null) { win.ShowToast("Ролик недоступен", 3000); return; }
            // The empty toast with the value 1 takes the place of the loading message before the
            // player opens.
            win.ShowToast("", 1);
            PlayerView.Open(Youtube.ToPlayRequest(r, v));
        }
        catch (Exception ex) { win.ShowToast("YouTube: " + ex.Message, 3000); }
    }
}
