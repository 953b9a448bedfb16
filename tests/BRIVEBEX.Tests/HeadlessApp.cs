using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Brivebex.Tests.TestApp))]

namespace Brivebex.Tests;

/// Приложение для [AvaloniaFact]: стили и Look как в настоящем, окна без экрана.
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Brivebex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
