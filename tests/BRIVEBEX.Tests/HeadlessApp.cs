using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Brivebex.Tests.TestApp))]

namespace Brivebex.Tests;

/// Приложение для тестов экранов без окна (Avalonia.Headless).
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Brivebex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
