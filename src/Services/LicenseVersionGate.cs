/*
 * Decides whether this build may start by sending its assembly version to the licence server and
 * turning the reply into a GateResult; any exception becomes a refusal with a readable message.
 * When the reply names a download URL, the caller can pass it to TryDownloadAndLaunch, which saves
 * the file under the temp folder and opens it through the shell. Error text from both paths goes
 * through RelayEndpoints.HideInfrastructure before it reaches the user.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace RenvoNex.Services;

/// <summary>
/// Asks the licence server whether this version may run. Only the server's yes allows it: a
/// refusal, or a server that cannot be reached, does not.
/// </summary>
public static class LicenseVersionGate
{
    public sealed class GateResult
    {
        public bool Allowed { get; init; }
        public string Message { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public bool TryDownload { get; init; }
        public string DownloadUrl { get; init; } = string.Empty;
    }

    public static string CurrentVersion =>
        typeof(LicenseVersionGate).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public static GateResult Check()
    {
        try
        {
            using var response = NsServerApi.Send(HttpMethod.Get, $"version?current={Uri.EscapeDataString(CurrentVersion)}");
            var reply = NsServerApi.Read<VersionReply>(response);
            var url = reply?.DownloadUrl ?? string.Empty;
            // The status and the body must agree: a 2xx reply with allowed false, a null reply, or
            // a failing status with allowed true all count as refusals.
            var allowed = response.IsSuccessStatusCode && reply?.Allowed == true;
            // Message keeps the server's text when there is any, or when allowed; otherwise a
            // refusal gets a fallback with the status code, so a bare 403 reads "...refused this
            // copy (403).".
            return new GateResult
            {
                Allowed = allowed,
                Message = !string.IsNullOrWhiteSpace(reply?.Message) || allowed
                    ? reply?.Message ?? string.Empty
                    : $"The license server refused this copy ({(int)response.StatusCode}).",
                Title = reply?.Title ?? string.Empty,
                TryDownload = !string.IsNullOrWhiteSpace(url),
                DownloadUrl = url,
            };
        }
        catch (Exception ex)
        {
            // Any failure, an unreachable server included, ends with Allowed false and no download
            // offered.
            return new GateResult
            {
                Allowed = false,
                Title = "License check failed",
                Message = "Could not reach the NS Remote Desktop license server.\n\nCheck your internet connection and try again.\n\n" +
                          RelayEndpoints.HideInfrastructure(ex.Message),
            };
        }
    }

    /// <summary>Downloads the installer to the temp folder and opens it.</summary>
    public static bool TryDownloadAndLaunch(string url, out string detail)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var response = http.Send(new HttpRequestMessage(HttpMethod.Get, url));
            response.EnsureSuccessStatusCode();
            // The saved name is the last segment of the URL path; a path ending in a slash gives
            // an empty name, and the fixed setup name is used instead.
            var name = Path.GetFileName(new Uri(url).LocalPath);
            var path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(name) ? "RENVONEX-setup.exe" : name);
            // Closing the file at the end of this block comes before the launch, so the shell
            // opens a complete file; File.Create replaces any earlier copy of the same name.
            using (var file = File.Create(path))
                response.Content.ReadAsStream().CopyTo(file);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            detail = path;
            return true;
        }
        catch (Exception ex)
        {
            // On failure detail holds the masked error text; on success it holds the saved path.
            detail = RelayEndpoints.HideInfrastructure(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Shape of the body Check reads; every text field may be null, and Check turns null into empty
    /// text.
    /// </summary>
    private sealed record VersionReply(bool Allowed, string? Message, string? Title, string? DownloadUrl);
}
