using System.Net.Http.Json;

namespace RenvoNex.Services;

/// <summary>Whether a Desk ID is online on the NS server now.</summary>
public static class DeskPresenceService
{
    public enum Presence { Unknown, Online, Offline }

    /// <summary>
    /// An address or host name has no presence: it gives Unknown with an empty label.
    /// </summary>
    public static async Task<(Presence Presence, string Label)> CheckAsync(string deskId, CancellationToken ct = default)
    {
        var digits = Digits(deskId);
        if (digits.Length < 6 || deskId.Any(c => c is '.' or ':' || char.IsLetter(c)))
            return (Presence.Unknown, string.Empty);

        using var response = await NsServerApi.GetAsync($"presence/{digits}", ct);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<PresenceReply>(NsServerApi.Json, ct);
        if (reply is null) return (Presence.Unknown, string.Empty);
        var presence = reply.Online ? Presence.Online : Presence.Offline;
        return (presence, string.IsNullOrWhiteSpace(reply.Label) ? presence.ToString() : reply.Label);
    }

    /// <summary>Digit-only Desk IDs of the hosts online now.</summary>
    public static async Task<HashSet<string>> GetWaitingHostsAsync(CancellationToken ct = default)
    {
        using var response = await NsServerApi.GetAsync("presence", ct);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<WaitingReply>(NsServerApi.Json, ct);
        return (reply?.Waiting ?? []).Select(Digits).Where(d => d.Length > 0).ToHashSet(StringComparer.Ordinal);
    }

    private static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    private sealed record PresenceReply(bool Online, string? Label);

    private sealed record WaitingReply(List<string>? Waiting);
}
