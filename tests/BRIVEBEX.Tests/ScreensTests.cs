/*
 * Screens loaded from JSON fixture files instead of the live backend. The module initializer
 * points BRIVEBEX_DEV_FIXTURES at a temp folder for this process before any test runs. Each test's
 * constructor creates the folder with its capi subfolder, Put writes the JSON the screen will
 * read, and Dispose deletes the whole folder again. Show attaches a view to a window and calls
 * OnShown, and Until polls the visual tree for up to about 3 s.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brivebex.Core;
using Brivebex.UI;
using Brivebex.UI.Screens;

namespace Brivebex.Tests;

/// <summary>
/// With parallelization disabled, this collection never runs alongside others, so no other test
/// ever sees the fixture folder present.
/// </summary>
[CollectionDefinition("fixtures", DisableParallelization = true)]
public class FixturesCollection { }

/// Экраны на фикстурах стенда. BRIVEBEX_DEV_FIXTURES указывает на папку, которой нет, пока тест её
/// не создаст: остальные тесты идут без фикстур, эти — отдельно от них.
[Collection("fixtures")]
[CloseWindows]
public sealed class ScreensTests : IDisposable
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing or deleting each other's folder.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "brivebex-fixtures-" + Environment.ProcessId);

    /// <summary>
    /// Runs as soon as the assembly loads, so the variable is set before any app code reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("BRIVEBEX_DEV_FIXTURES", Dir);

    public ScreensTests() => Directory.CreateDirectory(Path.Combine(Dir, "capi"));
    /// <summary>
    /// The recursive delete removes every file a test wrote, so the next test starts with no
    /// fixtures.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);

    static void Put(string name, string json) => File.WriteAllText(Path.Combine(Dir, name), json);
    static string Day(int d) => DateTime.Today.AddDays(d).ToString("yyyy-MM-dd");

    /// <summary>
    /// The cast requires the view to implement IScreen. Any other view throws here.
    /// </summary>
    static Window Show(Control view)
    {
        var w = new Window { Width = 1280, Height = 900, Content = view };
        w.Show();
        ((IScreen)view).OnShown();
        return w;
    }

    static List<string> Texts(Visual v) => v.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// Ждёт, пока загрузка экрана дойдёт до условия (до 3 с).
    static async Task Until(Func<bool> ok)
    {
        // 300 tries of 10 ms is about 3 s.
        for (var i = 0; i < 300 && !ok(); i++) { await Task.Delay(10); Dispatcher.UIThread.RunJobs(); }
        Assert.True(ok());
    }

    [AvaloniaFact]
    public async Task Catalog_OpensWithTheQueryApplied_AndFallsBackWithoutServerCatalog()
    {
        Put("capi/catalog.json", """
            { "items": [ { "id": 1, "type": "movie", "title": "Дюна" }, { "id": 2, "type": "movie", "title": "Матрица" } ],
              "pages": 1, "title": "Про космос", "query": { "kind": "movie", "genre": "878" } }
            """);
        // The phrase query comes back with a title and a structured query. The genre and kind
        // buttons it names must be lit with the "selected" class.
        var w = Show(new CatalogView(new CatalogPhrase.Entry { Query = new() { ["phrase"] = "про космос" } }));
        await Until(() => Texts(w).Contains("Матрица") && Texts(w).Contains("Про космос  ✕"));
        var lit = w.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("selected")).Select(b => b.Content).ToList();
        Assert.Contains("Фантастика", lit);
        Assert.Contains("Фильмы", lit);

        // Without catalog.json the view falls back to CatalogClassicView and sets the static
        // ServerMissing flag. The flag is reset so later tests try the server catalog again.
        File.Delete(Path.Combine(Dir, "capi/catalog.json"));
        var view = new CatalogView();
        Show(view);
        await Until(() => view.Content is CatalogClassicView);
        Assert.True(CatalogView.ServerMissing);
        CatalogView.ServerMissing = false;
    }

    [AvaloniaFact]
    public async Task LiveTv_ShowsPlaylistChannels_KidsOnlyInKidsMode()
    {
        Put("channels.json", """
            [ { "id": "1", "name": "Первый", "group": "Общие", "shows": ["Новости"] },
              { "id": "2", "name": "Мульт", "group": "Детские", "genre": "детский", "shows": ["Смешарики"] } ]
            """);
        var w = Show(new LiveTvView());
        await Until(() => Texts(w).Contains("Первый") && Texts(w).Contains("Мульт"));

        // Loading a kids profile must leave only the kids channel in the list. The finally block
        // restores a normal profile.
        Family.Load("kids-test", true);
        try
        {
            w = Show(new LiveTvView());
            await Until(() => Texts(w).Contains("Мульт"));
            Assert.DoesNotContain("Первый", Texts(w));
        }
        finally { Family.Load("", false); }
    }

    [AvaloniaFact]
    public async Task Soon_GroupsUpcomingByDay()
    {
        // With $$ in the raw string, only {{...}} is interpolated, so single braces stay literal
        // JSON.
        Put("capi/soon.json", $$"""
            { "items": [
              { "tmdbId": 7, "type": "tv", "title": "Сериал", "date": "{{Day(1)}}", "season": 2, "episode": 3, "episodeTitle": "Серия 3", "kind": "episode" },
              { "tmdbId": 8, "type": "movie", "title": "Фильм", "date": "{{Day(3)}}", "kind": "release" },
              { "tmdbId": 9, "type": "movie", "title": "Вчерашний", "date": "{{Day(-1)}}", "kind": "release" } ] }
            """);
        var w = Show(new SoonView());
        await Until(() => Texts(w).Contains("Сериал") && Texts(w).Contains("Фильм"));
        var t = Texts(w);
        // Tomorrow is labelled as such and three days ahead as "через 3 дня". The item dated
        // yesterday is dropped.
        Assert.Contains("Завтра", t);
        Assert.Contains("через 3 дня", t);
        Assert.Contains("S2 E3 · Серия 3", t);
        Assert.Contains("Премьера фильма", t);
        Assert.DoesNotContain("Вчерашний", t);
    }

    [AvaloniaFact]
    public async Task Notifications_ListItems_AndReadingClearsTheBadge()
    {
        Put("capi/notify.json", """
            { "items": [ { "id": "n1", "title": "Новая серия", "text": "S1 E2", "date": "2025-01-01T10:00:00Z", "read": false, "tmdbId": 5, "type": "tv" } ],
              "unread": 1 }
            """);
        var seen = new List<int>();
        // Records Unread on every change. The expected 1 then 0 shows loading set the badge and
        // opening the view read everything.
        Action on = () => seen.Add(Notify.Unread);
        Notify.UnreadChanged += on;
        var w = Show(new NotificationsView());
        await Until(() => Texts(w).Contains("Новая серия") && seen.SequenceEqual([1, 0]));
        Notify.UnreadChanged -= on;
        Assert.All(Notify.Items, i => Assert.True(i.Read));
    }
}
