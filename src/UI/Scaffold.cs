// TEMPORARY SCAFFOLD: empty declarations so the whole UI binds; each is replaced by its real class.
using Avalonia.Controls;
namespace Brivebex.UI.Screens
{
}
