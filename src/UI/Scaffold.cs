// TEMPORARY SCAFFOLD: empty declarations so the whole UI binds; each is replaced by its real class.
using Avalonia.Controls;
namespace Brivebex.UI.Screens
{
    public class MyView : UserControl { }
    public class CatalogView : UserControl { }
    public class LiveTvView : UserControl { }
    public class SoonView : UserControl { }
    public class NotificationsView : UserControl { }
    public class TorrentsView : UserControl { }
    public class LoginView : UserControl { }
    public static class LampaImportSheet { }
}
