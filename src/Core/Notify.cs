/*
 * Keeps the notification list, the unread count and the set of title subscriptions in static state
 * loaded from the server through Capi.Instance. UnreadChanged and SubsChanged tell the UI when the
 * badge or the subscriptions change. Load and LoadSubscriptions fill the state, MarkRead and
 * ToggleSubscription change it, and Reset empties it when the account changes. Load errors are
 * logged, and the previous state is kept.
 */
using System.Net.Http;
using System.Text.Json;

namespace Brivebex.Core;

/// Уведомления (колокольчик) и подписки на новые серии и релизы тайтлов.
public static class Notify
{
    /// <summary>
    /// Filled by deserializing each element of "items" with the Capi.Web options.
    /// </summary>
    public sealed class Item
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public DateTime Date { get; set; }
        public bool Read { get; set; }
        public int TmdbId { get; set; }
        public string Type { get; set; } = "movie";
        public string? Poster { get; set; }
    }

    /// <summary>
    /// Keys have the form "type:id", for example "tv:1399", and match both IsSubscribed and
    /// ToggleSubscription.
    /// </summary>
    static HashSet<string> _subs = new();

    public static List<Item> Items { get; private set; } = new();
    public static int Unread { get; private set; }
    public static event Action? UnreadChanged;
    public static event Action? SubsChanged;

    public static async Task Load()
    {
        try
        {
            var j = await Capi.Instance.Get("/notify");
            Items = j.Arr("items").Select(x => x.Deserialize<Item>(Capi.Web)!).ToList();
            // When the server omits "unread", the count of items not marked read is used instead.
            SetUnread(j.Int("unread", Items.Count(i => !i.Read)));
        }
        catch (Exception ex) { Diag.Log("notify", ex.Message); }
    }

    /// Прочитано всё: бейдж колокольчика гаснет.
    public static async Task MarkRead()
    {
        // The local state and the badge change before the server call. If the POST fails, the
        // failure is only logged and the items stay read locally.
        foreach (var i in Items) i.Read = true;
        SetUnread(0);
        try { await Capi.Instance.Send(HttpMethod.Post, "/notify/read", new { }); } catch (Exception ex) { Diag.Log("notify", ex.Message); }
    }

    static void SetUnread(int n)
    {
        // The event fires only when the count actually changes.
        if (n == Unread) return;
        Unread = n;
        UnreadChanged?.Invoke();
    }

    public static async Task LoadSubscriptions()
    {
        try
        {
            var j = await Capi.Instance.Get("/subscriptions");
            // Any reply that is not an array clears the subscription set.
            _subs = j.ValueKind == JsonValueKind.Array ? j.EnumerateArray().Select(x => $"{x.Str("type")}:{x.Int("id")}").ToHashSet() : new();
            SubsChanged?.Invoke();
        }
        catch (Exception ex) { Diag.Log("notify", ex.Message); }
    }

    public static bool IsSubscribed(int id, string type) => _subs.Contains($"{type}:{id}");

    /// Подписаться или отписаться; возвращает новое состояние.
    public static async Task<bool> ToggleSubscription(int id, string type)
    {
        // The server's "on" field is the new state, and a missing field reads as false. Errors
        // from Send are not caught here; they reach the caller.
        var on = (await Capi.Instance.Send(HttpMethod.Post, "/subscriptions/toggle", new { id, type })).Bool("on");
        if (on) _subs.Add($"{type}:{id}"); else _subs.Remove($"{type}:{id}");
        SubsChanged?.Invoke();
        return on;
    }

    /// Выход или смена аккаунта.
    public static void Reset()
    {
        // The sets are replaced, not cleared, and both events fire so the UI drops the old
        // account's data.
        Items = new(); _subs = new();
        SetUnread(0);
        SubsChanged?.Invoke();
    }
}
