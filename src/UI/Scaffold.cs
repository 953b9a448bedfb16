// TEMPORARY SCAFFOLD: empty declarations so the whole UI binds; each is replaced by its real class.
using Avalonia.Controls;
namespace Brivebex.UI.Player
{
    public static class Pk { }
    public class PlButton : Decorator { }
    public class PlText : TextBlock { }
    public class LoaderWheel : Control { }
    public class CountRing : Control { }
    public class SeekTrack : Control { }
    public class VolumeBar : Control { }
    public class FavFilled : Control { }
}
namespace Brivebex.UI.Screens
{
}
namespace Brivebex.Core.Players { }
