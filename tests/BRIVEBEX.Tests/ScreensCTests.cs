/*
 * End-to-end screen tests against the test backend. Each test signs in and seeds history or marks
 * through Capi. It then shows a screen in a window whose second grid layer hosts modals and polls
 * with Until until the expected texts or tooltips appear. The helpers search both the visual and
 * the logical tree, because button text built from templates sits in the visual tree while other
 * content may only be in the logical one. Buttons are found by content, inner text or tooltip, and
 * clicked by raising ClickEvent directly. The tests run one at a time in the "state" collection
 * because they share the session, Nav, Modal and stored settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brivebex.Core;
using Brivebex.UI;
using Brivebex.UI.Controls;
using Brivebex.UI.Screens;

namespace Brivebex.Tests;

/// Прежние экраны против стенда: по одной работе экрана.
[Collection("state")]
[CloseWindows]
public class ScreensCTests
{
    /// <summary>
    /// The view and the modal layer share one Grid, with the layer added second so it draws on top.
    /// Modal.Attach runs before OnShown, so a prompt opened during loading already has a host.
    /// </summary>
    static T Shown<T>(T view) where T : Control
    {
        var layer = new Grid();
        new Window { Content = new Grid { Children = { view, layer } }, Width = 1280, Height = 800 }.Show();
        Modal.Attach(layer);
        (view as IScreen)?.OnShown();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>
    /// Both trees are concatenated, so a control can appear twice. That is harmless for the
    /// Contains, Any and First lookups used here.
    /// </summary>
    static IEnumerable<Visual> All(Visual c) => c.GetVisualDescendants().Concat(c.GetLogicalDescendants().OfType<Visual>());
    static List<string> Texts(Control c) => All(c).OfType<TextBlock>().Select(t => t.Text ?? "").ToList();
    static Button Btn(Control c, Func<Button, bool> which) => All(c).OfType<Button>().First(which);
    /// <summary>
    /// Matches a button whose content is the plain string, or one whose inner TextBlocks include
    /// the text.
    /// </summary>
    static Button Btn(Control c, string text) => Btn(c, b => b.Content as string == text || Texts(b).Contains(text));
    static bool HasTip(Control c, Func<string, bool> tip) => All(c).OfType<Button>().Any(b => ToolTip.GetTip(b) is string s && tip(s));
    static Button Tip(Control c, string tip) => Btn(c, b => ToolTip.GetTip(b) as string == tip);
    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// Ждёт, пока загрузка дойдёт до условия (до 8 с).
    static Task Until(Func<bool> ok) => Until(() => Task.FromResult(ok()));
    /// <summary>
    /// 400 tries of 20 ms is about 8 s. The final assertion evaluates the condition once more so
    /// that a timeout fails the test.
    /// </summary>
    static async Task Until(Func<Task<bool>> ok)
    {
        for (var i = 0; i < 400 && !await ok(); i++) { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.True(await ok());
    }
    /// <summary>
    /// Passes only when all the given texts are present at the same moment.
    /// </summary>
    static Task Shows(Control c, params string[] texts) => Until(() => texts.All(Texts(c).Contains));

    /// <summary>
    /// Adds a history entry for the title, so it appears in "continue watching" rows.
    /// </summary>
    static Task Watch(int id, string type, string title) =>
        Capi.Instance.PutHistory(id, type, title, null, 0.3, 900, 0, 0, null, 0, null, null);

    [AvaloniaFact]
    public async Task HomeShowsFeedRowsAndRemovesAContinueCard()
    {
        await Backend.SignIn(paid: true);
        await Watch(105, "movie", "Стеклянный город");
        var v = Shown(new HomeView());
        await Shows(v, "Продолжить просмотр", "Сейчас смотрят", "Популярное за неделю", "Стеклянный город");
        // The continue card is the button that carries a context menu and shows the title.
        var card = Btn(v, b => b.ContextMenu != null && Texts(b).Contains("Стеклянный город"));
        // Raising ContextRequested opens and fills the menu. It is closed again before the item is
        // clicked, so no popup is left open.
        card.RaiseEvent(new ContextRequestedEventArgs());
        var remove = card.ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == "Убрать из «Продолжить»");
        card.ContextMenu.Close();
        remove.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The row heading disappears as soon as its only card is removed. The server-side deletion
        // is then confirmed by polling.
        Assert.DoesNotContain("Продолжить просмотр", Texts(v));
        await Until(async () => (await Capi.Instance.GetHistoryItems()).Count == 0);
    }

    [AvaloniaFact]
    public async Task HomeHeroIsTheWeeksTopAndAPhraseOpensItsCatalog()
    {
        await Backend.SignIn(paid: true);
        HomePrefs.SetHidden("nowwatching", true);   // the week's №1 may lead «Сейчас смотрят» too, and that row comes first
        // HomePrefs is process-wide, so finally restores the row even if an assertion fails.
        try
        {
            var v = Shown(new HomeView());
            await Until(() => Texts(v).Any(t => t.StartsWith("Добр")));   // only the server hero greets
            // The phrase button leaves Home, and the catalog it opens must list that genre's
            // titles.
            Click(Btn(v, "Комедия"));
            await Shows(Assert.IsType<CatalogView>(Nav.Current), "Лисий хвост", "Шумный праздник");
        }
        finally { HomePrefs.SetHidden("nowwatching", false); }
    }

    [AvaloniaFact]
    public async Task KidsToggleHidesAdultTitlesFromHomeAndHistory()
    {
        await Backend.SignIn(paid: true);
        await Watch(110, "movie", "Полярная ночь");
        await Watch(107, "movie", "Лисий хвост");
        // Turns on kids mode for the profile with the empty id. The finally block turns it off so
        // later tests see every title.
        Family.SetToggle("", true);
        try
        {
            var v = Shown(new HomeView());
            await Shows(v, "Продолжить просмотр", "Лисий хвост");
            // The adult title is filtered from both Home and the history list.
            Assert.DoesNotContain("Полярная ночь", Texts(v));
            var my = Shown(new MyView("history"));
            await Shows(my, "Лисий хвост");
            Assert.DoesNotContain("Полярная ночь", Texts(my));
        }
        finally { Family.SetToggle("", false); }
    }

    [AvaloniaFact]
    public async Task HomeClassicShowsCatalogueRowsAndContinue()
    {
        await Backend.SignIn(paid: true);
        await Watch(101, "movie", "Тихая гавань");
        await Shows(Shown(new HomeClassicView()), "Продолжить просмотр", "Тихая гавань", "В тренде", "Популярные фильмы", "Популярные сериалы");
    }

    [AvaloniaFact]
    public async Task DetailsLoadsAFilm_MarksReachTheServer_CastOpensThePerson()
    {
        await Backend.SignIn(paid: true);
        var v = Shown(new DetailsView("movie", 105));
        await Shows(v, "В ролях", "Elena Marsh");
        Assert.Contains(All(v).OfType<AsyncImage>(), i => i.Url?.EndsWith("/l105ru.png") == true);   // название — логотипом
        // This tooltip appears only once the film has fully loaded, so the mark buttons are
        // clicked after it.
        await Until(() => HasTip(v, t => t == "Озвучка и качество"));
        Click(Tip(v, "В избранное"));
        // Each tooltip changes only after the server accepts the mark, which is then read back
        // directly below.
        await Until(() => HasTip(v, t => t == "В избранном"));
        Click(Tip(v, "В закладки"));
        await Until(() => HasTip(v, t => t == "В закладках"));
        var m = await Capi.Instance.Marks(105, "movie");
        Assert.True(m.Favorite && m.Bookmark);
        var again = Shown(new DetailsView("movie", 105));                       // marks are read back on reopening
        await Until(() => HasTip(again, t => t == "В избранном") && HasTip(again, t => t == "В закладках"));
        // The first view is still in its window, so clicking on it still works after the second
        // one opened.
        Click(Tip(v, "Уведомить о выходе"));
        await Until(() => Notify.IsSubscribed(105, "movie") && HasTip(v, t => t == "Уведомления включены"));
        Click(Btn(v, "Elena Marsh"));
        await Shows(Assert.IsType<PersonView>(Nav.Current), "Elena Marsh", "Код молчания");
    }

    [AvaloniaFact]
    public async Task DetailsOfAFilmInCinemasShowsItsDigitalReleaseAndTheCamWarning()
    {
        await Backend.SignIn(paid: true);
        var v = Shown(new DetailsView("movie", 110));
        // Film 110 is in cinemas. The screen must show the camrip badge and a line saying when the
        // good-quality release arrives.
        await Until(() => Texts(v).Contains("Экранка · CAM") && Texts(v).Any(t => t.StartsWith("В хорошем качестве — ")));
    }

    [AvaloniaFact]
    public async Task DetailsMarksASeriesEpisodeWatched()
    {
        await Backend.SignIn(paid: true);
        var v = Shown(new DetailsView("tv", 205));
        // The tooltip names the next unwatched episode, here season 1, episode 1.
        await Until(() => HasTip(v, t => t.StartsWith("Отметить: 1 сезон, 1 серия")));
        Click(Btn(v, b => (ToolTip.GetTip(b) as string ?? "").StartsWith("Отметить: ")));
        // The server stores watched episodes as "season:episode" keys.
        await Until(async () => (await Capi.Instance.GetHistoryItems()).Any(h => h.TmdbId == 205 && h.Watched.Contains("1:1")));
        await Until(() => Texts(v).Contains("Просмотрено 1 из 36"));
        // The same button now offers to remove the mark. Clicking it must empty the watched list
        // on the server.
        Click(Btn(v, b => (ToolTip.GetTip(b) as string ?? "").EndsWith("снять отметку")));
        await Until(async () => (await Capi.Instance.GetHistoryItems()).Single(h => h.TmdbId == 205).Watched.Count == 0);
    }

    [AvaloniaFact]
    public async Task AFilmFoundByTitleAsksWhichFilmBeforePlaying()
    {
        await Backend.SignIn(paid: true);
        // Making a profile active before MainWindow starts lets the window skip profile selection
        // and land on Home.
        await Capi.Instance.SetActiveProfile("p1", null);
        var w = new MainWindow();
        w.Show();
        await Until(() => Nav.Current is HomeView);
        var v = new DetailsView("movie", 102);
        Nav.Push(v);
        await Until(() => HasTip(v, t => t == "Озвучка и качество"));
        Click(Btn(v, "Смотреть"));
        var modal = w.FindControl<Grid>("ModalLayer")!;                 // both films of that name are offered
        await Until(() => Texts(modal).Contains("Это нужный фильм?") && Texts(modal).Any(t => t.StartsWith("2021 · Quiet Harbor")));
        Modal.Close();
        w.Close();
    }

    /// Needs the stand-in's platform networks/companies (stubs on main, ee30337).
    [AvaloniaFact]
    public async Task PlatformsShowRowsOfTheSelectedPlatform()
    {
        await Backend.SignIn(paid: true);
        var v = Shown(new PlatformsView());
        // Platform buttons are found by tooltip, not by content.
        Click(Tip(v, "Okko"));
        await Shows(v, "Популярные фильмы", "Северный ветер");
    }

    [AvaloniaFact]
    public async Task CollectionListsPostersAndOpensOne()
    {
        await Backend.SignIn(paid: true);
        // CollectionView takes a title and a loader that turns a page number into items.
        var v = Shown(new CollectionView("Фильмы", async p => (await Tmdb.Discover("movie", page: p)).Items));
        await Until(() => Texts(v).Any(t => t.StartsWith("Фильмы  1")) && Texts(v).Contains("Стеклянный город"));
        Click(Btn(v, "Стеклянный город"));
        Assert.IsType<DetailsView>(Nav.Current);
        // страница из одних повторов — ещё не конец: следующая всё равно загружается
        var films = (await Tmdb.Discover("movie", page: 1)).Items;
        // Pages 1 and 2 return the same films, page 3 returns series and later pages are empty.
        // "Участок 9" appears only if the view goes on to page 3 after a page of repeats.
        var more = Shown(new CollectionView("Всё", async p => p <= 2 ? films : p == 3 ? (await Tmdb.Discover("tv", page: 1)).Items : new()));
        await Shows(more, "Участок 9");
    }

    [AvaloniaFact]
    public async Task SearchFindsFilmsAndPeople_APersonOpensTheirPage()
    {
        await Backend.SignIn(paid: true);
        var v = Shown(new SearchView());
        // Setting Text is enough to start the search, with no button press.
        All(v).OfType<TextBox>().First().Text = "вет";
        await Shows(v, "Северный ветер", "Анна Ветрова", "2 тайтла");
        Click(Btn(v, "Анна Ветрова"));
        Assert.IsType<PersonView>(Nav.Current);
    }

    [AvaloniaFact]
    public async Task PersonShowsCredits()
    {
        await Backend.SignIn(paid: true);
        await Shows(Shown(new PersonView(new CastMember { Id = 1001, Name = "Анна Ветрова" })),
            "Анна Ветрова", "Тихая гавань", "Лисий хвост", "Лесные друзья");
    }

    [AvaloniaFact]
    public async Task GuideShowsChannelsAndTheirProgrammes()
    {
        await Backend.SignIn(paid: true);
        var chs = await Iptv.Channels((await Iptv.Playlists())[0].Id);
        var v = Shown(new GuideView(chs));
        // Waits until every channel is listed and no loading placeholder is left.
        await Until(() => chs.All(c => Texts(v).Contains(c.Name)) && !Texts(v).Contains("загрузка…"));
        // Checks positions 2 and 5 for the "HH:MM–HH:MM" programme time range.
        Assert.Contains(Texts(v), t => t.Length >= 11 && t[2] == ':' && t[5] == '–');   // «18:00–19:00» у передачи
        // Ушёл с экрана — часы стоят и не держат его, вернулся — снова идут.
        var clock = (DispatcherTimer)typeof(GuideView).GetField("_clock", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(v)!;
        var host = (Panel)v.Parent!;
        host.Children.Remove(v);
        Assert.False(clock.IsEnabled);
        // Inserting at index 0 keeps the view below the modal layer.
        host.Children.Insert(0, v);
        Assert.True(clock.IsEnabled);
    }

    [AvaloniaFact]
    public async Task YouTubeShowsFeedRows()
    {
        await Backend.SignIn(paid: true);
        await Shows(Shown(new YouTubeView()), "Рекомендации", "Наука", "Путешествия");
    }

    [AvaloniaFact]
    public async Task ProfileTabsShowHistoryDevicesSourcesStatsAndSettings()
    {
        // Binding this device with the sign-in token makes the device list include the current
        // device.
        await Device.Bind(await Backend.SignIn(paid: true));
        await Watch(101, "movie", "Тихая гавань");
        var v = Shown(new ProfileView());
        // Tab labels carry a count after two spaces.
        await Shows(v, "Тихая гавань", "История  1");
        Click(Btn(v, "Устройства"));
        Click(Btn(v, "Настройки"));                  // до ответа об устройствах
        await Capi.Instance.GetDevices();
        // Gives the late device reply about 200 ms of dispatcher runs to land. It must not replace
        // the settings tab.
        for (var i = 0; i < 10; i++) { await Task.Delay(20); Dispatcher.UIThread.RunJobs(); }
        Assert.Contains("ПЛЕЕР", Texts(v));           // поздний список не лёг под «Настройки»
        Assert.DoesNotContain(Texts(v), t => t.EndsWith("это устройство"));
        Click(Btn(v, "Устройства"));
        await Until(() => Texts(v).Any(t => t.EndsWith("это устройство")));
        Assert.Contains(Texts(v), t => t.StartsWith("Привязано 1 из 5."));   // total is the account's limit
        Click(Btn(v, "Источники"));
        // Summary of source health: how many are working, unstable and unavailable.
        await Shows(v, "5 работают  ·  1 с перебоями  ·  1 недоступны");
        // Two episodes in a row make up the marathon line checked below.
        foreach (var ep in new[] { "1:1", "1:2" })
            await Capi.Instance.PutHistory(201, "tv", "Участок 9", null, 1, 0, 1, 2, ep, 8, null, null);
        Click(Btn(v, "Год в кино"));
        await Shows(v, "фильмов", "2 ч", "Драма", "Самый длинный марафон — «Участок 9», 2 серии подряд");
        Click(Btn(v, "Настройки"));
        await Shows(v, "ПЛЕЕР", "АККАУНТ");
    }

    [AvaloniaFact]
    public async Task ProfileSelectRefusesAWrongPinAndEntersWithTheRightOne()
    {
        await Backend.SignIn(paid: true);
        var w = new MainWindow();
        w.Show();
        await Until(() => Nav.Current is ProfileSelectView);        // a new account picks its profile first
        var locked = Session.Profiles.First(p => p.Locked);
        var modal = w.FindControl<Grid>("ModalLayer")!;
        // Clicks the locked profile, named with a lock mark, enters the PIN into the prompt and
        // confirms.
        async Task Try(string pin)
        {
            Click(Btn((Control)Nav.Current!, locked.Name + "  🔒"));
            await Until(() => Modal.IsOpen);                       // Modal.Prompt: PIN в поле, «Готово»
            All(modal).OfType<TextBox>().First().Text = pin;
            Click(Btn(modal, "Готово"));
        }
        await Try("0000");
        // A wrong PIN shows a toast and leaves the user on profile selection.
        await Until(() => w.FindControl<TextBlock>("ToastText")!.Text == "Неверный PIN");
        Assert.IsType<ProfileSelectView>(Nav.Current);
        await Try("1234");
        await Until(() => Nav.Current is HomeView);
        // Both the client's current profile and the server's active profile, the second item from
        // GetProfiles, must be the locked one.
        Assert.Equal((locked.Id, locked.Id), (Capi.Instance.ProfileId, (await Capi.Instance.GetProfiles()).Item2));
        Assert.Equal("Профиль: " + locked.Name, ToolTip.GetTip(w.FindControl<Button>("NavProfile")!));
        w.Close();
    }

    [AvaloniaFact]
    public async Task SubscriptionCheckAgainGoesOnOncePaid()
    {
        // The returned token identifies the account whose payment is switched on below.
        var token = await Backend.SignIn(paid: false);
        var w = new MainWindow();
        w.Show();
        await Until(() => Nav.Current is SubscriptionView);
        using var http = new HttpClient();
        // Marks the account as paid on the backend. "Проверить снова" must then move on to profile
        // selection.
        await http.PostAsync(Hosts.Current + "/_stub/paid?token=" + token, null);
        Click(Btn((Control)Nav.Current!, "Проверить снова"));
        await Until(() => Nav.Current is ProfileSelectView);
        w.Close();
    }
}
