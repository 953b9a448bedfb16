using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brivebex.Core;

/// Клиентский API нашего сервера: /capi/… на Hosts.Current. Токен добавляет Http,
/// активный профиль уходит заголовком X-Profile. Не 2xx → HttpError.
public sealed class Capi
{
    public static Capi Instance { get; } = new();

    /// Активный профиль; при старте — сохранённый "profile_id".
    public string ProfileId { get; set; } = Storage.Get("profile_id", "");

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    async Task<JsonElement> Send(HttpMethod method, string path, object? body = null, Dictionary<string, string>? headers = null)
    {
        using var req = new HttpRequestMessage(method, Hosts.Current + "/capi" + path);
        if (ProfileId != "") req.Headers.TryAddWithoutValidation("X-Profile", ProfileId);
        foreach (var (k, v) in headers ?? new()) req.Headers.TryAddWithoutValidation(k, v);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body, Web), Encoding.UTF8, "application/json");
        using var res = await Http.Client.SendAsync(req);
        if (!res.IsSuccessStatusCode) throw new HttpError((int)res.StatusCode, "/capi" + path.Split('?')[0]);
        var text = await res.Content.ReadAsStringAsync();
        return text == "" ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    Task<JsonElement> Get(string path, Dictionary<string, string>? headers = null) => Send(HttpMethod.Get, path, null, headers);
    static T? As<T>(JsonElement e) => e.ValueKind == JsonValueKind.Undefined ? default : e.Deserialize<T>(Web);

    /// Рейтинги, возраст, даты релиза тайтла (TitleInfo.Parse).
    public Task<JsonElement> GetTitle(string type, int id, bool fresh) =>
        Get($"/title?type={Http.Enc(type)}&id={id}" + (fresh ? "&fresh=1" : ""));

    /// Бейджи качества пачкой: "movie:123" → "4K".
    public async Task<Dictionary<string, string>> GetQualityBadges(List<string> keys) =>
        As<Dictionary<string, string>>(await Send(HttpMethod.Post, "/quality/batch", new { keys })) ?? new();
}
