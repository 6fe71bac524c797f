using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RenvoNex.Services;

/// <summary>
/// The one HTTP client the NS server's callers share; paths are relative to RelayEndpoints.ApiBase.
/// </summary>
internal static class NsServerApi
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static Uri Url(string relative) => new(new Uri(RelayEndpoints.ApiBase), relative);

    public static Task<HttpResponseMessage> GetAsync(string relative, CancellationToken ct) =>
        Http.GetAsync(Url(relative), ct);

    public static Task<HttpResponseMessage> PostAsync(string relative, object body, CancellationToken ct) =>
        Http.PostAsJsonAsync(Url(relative), body, Json, ct);

    /// <summary>
    /// Blocking call to the licence server for the start-up checks, which run before any window
    /// exists. It always goes to the built-in RelayEndpoints.LicenseApi, whatever NSRD_API says.
    /// </summary>
    public static HttpResponseMessage Send(HttpMethod method, string relative, object? body = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(new Uri(RelayEndpoints.LicenseApi), relative));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        return Http.Send(request);
    }

    public static T? Read<T>(HttpResponseMessage response)
    {
        try { return JsonSerializer.Deserialize<T>(response.Content.ReadAsStream(), Json); }
        catch { return default; }
    }
}
