using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RenvoNex.Services;

/// <summary>
/// The NS server's Desk ID directory: each PC publishes where it can be reached, and a viewer
/// looks a Desk ID up there when LAN discovery finds nothing.
/// </summary>
public static class DeskDirectoryService
{
    public sealed class Entry
    {
        public string? Alias { get; set; }
        public string? PublicIp { get; set; }
        public string? LocalIp { get; set; }
        [JsonPropertyName("port")]
        public int TcpPort { get; set; }
    }

    public static async Task PublishAsync(string deskId, string alias, string? publicIp, string localIp, int port,
        CancellationToken ct = default)
    {
        using var response = await NsServerApi.PostAsync($"desks/{deskId}",
            new Entry { Alias = alias, PublicIp = publicIp, LocalIp = localIp, TcpPort = port }, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Null when the server does not know the Desk ID; throws when it cannot be asked.</summary>
    public static async Task<Entry?> LookupAsync(string deskId, CancellationToken ct = default)
    {
        using var response = await NsServerApi.GetAsync($"desks/{deskId}", ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<Entry>(NsServerApi.Json, ct);
    }
}
