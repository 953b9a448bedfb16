using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Brivebex.Tests.TestApp))]
// One application for the whole run. Rebuilt per test, its teardown runs the jobs a test left queued
// after the fonts are gone; a text measure among them throws, the rest of the teardown is skipped,
// and the next screen test waits forever on a dispatcher that no longer runs.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Brivebex.Tests;

/// Приложение для тестов экранов без окна (Avalonia.Headless).
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Brivebex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
