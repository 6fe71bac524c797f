using System.Net.Http;

namespace RenvoNex.Services;

/// <summary>Registers this PC, and its unattended password, on the licence server.</summary>
public static class MachineRegistrationService
{
    /// <summary>Throws when the server refuses the registration or cannot be reached.</summary>
    public static void EnsureRegistered(string deskId, string password)
    {
        using var response = NsServerApi.Send(HttpMethod.Post, "register", new { deskId, password });
        if (response.IsSuccessStatusCode) return;
        var reply = NsServerApi.Read<RegisterReply>(response);
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(reply?.Message)
            ? $"Registration refused ({(int)response.StatusCode})."
            : reply.Message);
    }

    private sealed record RegisterReply(string? Message);
}
