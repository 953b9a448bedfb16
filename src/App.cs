/*
 * Starts the Avalonia application. Initialize picks the dark variant and adds the Fluent theme,
 * then the styles that AppStyles.Populate fills. OnFrameworkInitializationCompleted runs Look.Init
 * and, on a classic desktop lifetime, creates the main window, whose closing ends the process.
 * StylesRoot gives Populate the same Styles collection as root, intermediate root and only parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Brivebex.UI.Controls;

namespace Brivebex.App;

public sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // The app's own styles come after the theme, so they win.
        var styles = new Styles();
        Brivebex.UI.AppStyles.Populate(new StylesRoot(styles), styles);
        Styles.Add(styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Look.Init();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With OnMainWindowClose, closing the main window shuts the process down even if other
            // windows stay open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.MainWindow = new Brivebex.UI.MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}

/// The root AppStyles resolves its deferred resources against: the Styles object itself.
sealed class StylesRoot(Styles styles) : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlParentStackProvider
{
    public object RootObject => styles;
    public object IntermediateRootObject => styles;
    public IEnumerable<object> Parents => [styles];
    /// <summary>
    /// Any service type this object implements is answered with the object itself, so one instance
    /// covers all three provider interfaces; any other type gets null.
    /// </summary>
    public object? GetService(Type type) => type.IsInstanceOfType(this) ? this : null;
}
