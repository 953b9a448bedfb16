using System.Runtime.CompilerServices;

namespace Brivebex.Tests;

static class TestSetup
{
    /// Настройки и лог тестов — во временной папке, не в профиле пользователя.
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "brivebex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
