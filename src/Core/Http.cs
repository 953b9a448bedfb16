/*
 * Provides the one HttpClient the app shares, plus a JSON GET helper. Every request passes through
 * OurHandler. For requests to Hosts.IsOurs it adds the auth token both as a cookie and as a
 * header, and after the response it stores the gap between the server's Date header and the local
 * clock in Clock.SkewMs. GetJson throws HttpError on non-2xx replies.
 */
using System.Net.Http;
using System.Text.Json;

namespace Brivebex.Core;

/// Ответ сервера не 2xx.
public sealed class HttpError : Exception
{
    public int Status { get; }
    /// <summary>
    /// The message is "HTTP 404" when message is empty, or "HTTP 404: /path" when it is given.
    /// </summary>
    public HttpError(int status, string message = "") : base($"HTTP {status}" + (message != "" ? ": " + message : "")) => Status = status;
}

/// Общий HTTP-клиент. Запросам к нашему серверу сам добавляет токен (cookie и заголовок),
/// по ответам сервера сверяет часы (Clock.SkewMs).
public static class Http
{
    public static string UserAgent => "BRIVEBEX/" + Config.Version;

    /// <summary>
    /// Created once for the whole process and reused by all callers.
    /// </summary>
    public static HttpClient Client { get; } = Make();

    static HttpClient Make()
    {
        // Cookie handling is off, so the Cookie header set by hand in OurHandler is sent exactly
        // as written. Requests time out after 30 seconds.
        var c = new HttpClient(new OurHandler { InnerHandler = new SocketsHttpHandler { UseCookies = false } })
        { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return c;
    }

    sealed class OurHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var ours = req.RequestUri != null && Hosts.IsOurs(req.RequestUri);
            // The token is added only for our hosts, only when it is non-empty, and never when the
            // caller already set X-Lampac-Token.
            if (ours && Auth.Token != "" && !req.Headers.Contains("X-Lampac-Token"))
            {
                req.Headers.TryAddWithoutValidation("Cookie", "lampac_token=" + Auth.Token);
                req.Headers.TryAddWithoutValidation("X-Lampac-Token", Auth.Token);
            }
            var res = await base.SendAsync(req, ct);
            // Skew is the server time minus local time. A server Date of 10:00:05 with a local
            // time of 10:00:00 gives +5000 ms. The Date header has one-second precision.
            if (ours && res.Headers.Date is { } date) Clock.SkewMs = (date - DateTimeOffset.UtcNow).TotalMilliseconds;
            return res;
        }
    }

    public static string Enc(string? s) => Uri.EscapeDataString(s ?? "");

    /// GET и разбор JSON; не 2xx → HttpError(код).
    public static async Task<JsonDocument> GetJson(string url, Dictionary<string, string>? headers = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        foreach (var (k, v) in headers ?? new()) req.Headers.TryAddWithoutValidation(k, v);
        using var res = await Client.SendAsync(req);
        // The error carries only the URL before "?", so the query string does not appear in the
        // message.
        if (!res.IsSuccessStatusCode) throw new HttpError((int)res.StatusCode, url.Split('?')[0]);
        await using var body = await res.Content.ReadAsStreamAsync();
        // The caller owns the returned JsonDocument and must dispose it.
        return await JsonDocument.ParseAsync(body);
    }
}
