using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Brivebex.UI.Controls;

/// Poster backdrop framed at 16:9: the image sits in a box Fraction of the
/// window wide, no taller than the window. Two images cross-fade.
public sealed class Backdrop : Panel
{
    private readonly AsyncImage[] _img;
    private readonly Grid _box;
    private readonly DispatcherTimer _timer;
    private int _cur;
    private string _want;
    private int _seq;

    public double Fraction { get; init; }

    public Backdrop()
    {
        Fraction = 0.75;
        IsHitTestVisible = false;
        _want = "\0";
        // Two stacked slots; opacity transitions make the swap in Load a cross-fade.
        _img = new AsyncImage[2];
        _box = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        for (int i = 0; i < 2; i++)
        {
            _img[i] = new AsyncImage
            {
                Stretch = Avalonia.Media.Stretch.UniformToFill, Opacity = 0,
                Transitions = [new Avalonia.Animation.DoubleTransition { Property = OpacityProperty, Duration = System.TimeSpan.FromMilliseconds(450) }],
            };
            _box.Children.Add(_img[i]);
        }
        Children.Add(_box);
        // Later changes wait a moment, so quick moves across cards don't load every backdrop.
        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(350) };
        _timer.Tick += OnTimerTick;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double w = finalSize.Width * Fraction;
        _box.Width  = w;
        // Height follows 16:9 but is capped by the window, e.g. a 1600-wide window with Fraction
        // 0.75 gives 1200 x 675 unless the window is shorter.
        _box.Height = System.Math.Min(finalSize.Height, w * 9 / 16);
        return base.ArrangeOverride(finalSize);
    }

    public void Show(string url)
    {
        // Repeating the wanted url neither restarts the delay nor reloads.
        if (url == _want) return;
        // The "\0" marker in _want means nothing has been requested yet.
        bool first = _want == "\0";
        _want = url;
        _timer.Stop();
        if (first) Load(url);                                            // first paint is instant
        else       _timer.Start();
    }

    private async Task Load(string url)
    {
        // Each load takes a new sequence number so a slower earlier fetch cannot overwrite a newer
        // one.
        int seq = ++_seq;
        Bitmap bmp = null;
        if (!string.IsNullOrEmpty(url)) bmp = await ImageCache.Get(url, 1600);
        if (seq != _seq) return;
        // The hidden slot receives the new image, then the slots swap roles for the next fade.
        AsyncImage next = _img[1 - _cur];
        if (bmp == null) { foreach (var i in _img) i.Opacity = 0; return; }   // no artwork: let the page show through
        next.Source          = bmp;
        next.Opacity         = 1;
        _img[_cur].Opacity   = 0;
        _cur = 1 - _cur;
    }

    private void OnTimerTick(object sender, System.EventArgs e)
    {
        _timer.Stop();
        Load(_want);
    }
}
