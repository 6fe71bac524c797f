namespace RenvoNex.Services;

/// <summary>
/// Addresses of the NS server: the relay host (NSRD_RELAY) and the API base (NSRD_API). Both are
/// read from the environment on each use, so a test or a private server can point them elsewhere;
/// the licence server (LicenseApi) is not.
/// </summary>
public static class RelayEndpoints
{
    private const string DefaultRelay = "solvario.example";
    private const string DefaultApi = "https://solvario.example/api/";

    /// <summary>The licence server (version check and registration): built in, never from a setting.</summary>
    public const string LicenseApi = "https://solvario.example/api/";

    public static string RelayHost => Setting("NSRD_RELAY") ?? DefaultRelay;

    /// <summary>Always ends with a slash, so relative paths such as "desks/123" append to it.</summary>
    public static string ApiBase
    {
        get
        {
            var api = Setting("NSRD_API") ?? DefaultApi;
            return api.EndsWith('/') ? api : api + "/";
        }
    }

    /// <summary>The path and query HttpWsRelay serves.</summary>
    public static string WsUrl(string role, string deskId) =>
        $"ws://{RelayHost}/nsrddesk/?role={Uri.EscapeDataString(role)}&id={Uri.EscapeDataString(deskId)}";

    /// <summary>
    /// Replaces the server addresses in a message shown to the user with "NS server" and
    /// "NS relay". Where the API and the relay share one host, a bare host name reads as the relay.
    /// </summary>
    public static string HideInfrastructure(string? message)
    {
        if (string.IsNullOrEmpty(message)) return string.Empty;
        var api = ApiBase;
        var relay = RelayHost;
        var text = message.Replace(api.TrimEnd('/'), "NS server", StringComparison.OrdinalIgnoreCase);
        if (Uri.TryCreate(api, UriKind.Absolute, out var apiUri) &&
            !apiUri.Authority.Equals(relay, StringComparison.OrdinalIgnoreCase))
            text = text.Replace(apiUri.Authority, "NS server", StringComparison.OrdinalIgnoreCase);
        return text.Replace(relay, "NS relay", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Setting(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
