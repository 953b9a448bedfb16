using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Brivebex.Core;

namespace Brivebex.Tests;

static class TestSetup
{
    /// Настройки и лог тестов — во временной папке, не в профиле пользователя; сервер — стенд из stubs/.
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "brivebex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRIVEBEX_SERVER")))
            Environment.SetEnvironmentVariable("BRIVEBEX_SERVER", "http://127.0.0.1:5077");
    }
}

/// The backend stand-in (stubs/) for tests that talk to the server: .ci/run starts it; when nobody
/// did, the first such test starts it and it stops with the test run.
public sealed class Backend : IDisposable
{
    static readonly HttpClient Plain = new();
    Process? _own;

    public Backend()
    {
        if (Up()) return;
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        _own = Process.Start(new ProcessStartInfo("dotnet", $"run --project \"{Path.Combine(root, "stubs")}\" -- --urls {Hosts.Current}")
        { RedirectStandardOutput = true, RedirectStandardError = true });
        for (var i = 0; i < 240 && !Up(); i++) Thread.Sleep(500);
    }

    static bool Up()
    {
        try { return Plain.GetAsync(Hosts.Current + "/lite/trailer/find?type=movie&id=101").Result.IsSuccessStatusCode; }
        catch { return false; }
    }

    /// A new account signed in the way the app does it (device code, then polling); paid only when asked.
    public static async Task<string> SignIn(bool paid)
    {
        var start = await Plain.PostAsync(Hosts.Current + "/capi/auth/start", null);
        var code = (await start.Content.ReadFromJsonAsync<JsonElement>()).Str("code");
        string? token = null;
        while (token == null)
            token = (await Plain.GetFromJsonAsync<JsonElement>(Hosts.Current + "/capi/auth/poll?code=" + code)).Str("token");
        if (paid) await Plain.PostAsync(Hosts.Current + "/_stub/paid?token=" + token, null);
        Auth.Token = token;
        Capi.Instance.ProfileId = "";
        HomeFeed.Forget();                         // the previous account's cached home feed
        return token;
    }

    public void Dispose() { try { _own?.Kill(true); } catch { } }
}

[CollectionDefinition("state")]
public sealed class StateCollection : ICollectionFixture<Backend> { }

/// After a screen test: closes the windows it left open and runs the jobs they queued, so that with one
/// application for the whole run their timers and loads don't carry on into the next tests.
[AttributeUsage(AttributeTargets.Class)]
public sealed class CloseWindowsAttribute : Xunit.Sdk.BeforeAfterTestAttribute
{
    static readonly List<Avalonia.Controls.Window> Open = new();

    static CloseWindowsAttribute() =>
        Avalonia.Controls.Window.WindowOpenedEvent.AddClassHandler<Avalonia.Controls.Window>((w, _) => Open.Add(w));

    public override void After(System.Reflection.MethodInfo test)
    {
        foreach (var w in Open.ToList()) w.Close();
        Open.Clear();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }
}
