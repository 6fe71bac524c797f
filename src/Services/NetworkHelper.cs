using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RenvoNex.Services;

public static class NetworkHelper
{
    /// <summary>
    /// An IPv4 address of an interface that is up and not loopback; a private-range address is
    /// preferred over any other. Null when there is none.
    /// </summary>
    public static string? GetPreferredLocalIp()
    {
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .ToList();
            return (candidates.FirstOrDefault(IsPreferredPrivate) ?? candidates.FirstOrDefault())?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>10/8, 172.16/12 and 192.168/16.</summary>
    public static bool IsPreferredPrivate(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] is >= 16 and <= 31) || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>This PC's address as the NS server sees it; null when the server cannot say.</summary>
    public static async Task<string?> GetPublicIpAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await NsServerApi.GetAsync("myip", ct);
            if (!response.IsSuccessStatusCode) return null;
            var reply = await response.Content.ReadFromJsonAsync<MyIpReply>(NsServerApi.Json, ct);
            return string.IsNullOrWhiteSpace(reply?.Ip) ? null : reply.Ip.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Runs netsh without a window; with wait, up to 10 s for it to finish.</summary>
    public static void RunNetshPublic(string arguments, bool wait)
    {
        using var process = Process.Start(new ProcessStartInfo("netsh", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
        if (wait) process?.WaitForExit(10_000);
    }

    /// <summary>Inbound rules for the session port (TCP) and LAN discovery (UDP); never throws.</summary>
    public static void TryAllowFirewall(int tcpPort, int udpPort)
    {
        TryAllowFirewallPort(tcpPort, "NS Remote Desktop");
        TryAddRule("NS Remote Desktop Discovery", "UDP", udpPort);
    }

    /// <summary>An inbound TCP rule for one port; never throws.</summary>
    public static void TryAllowFirewallPort(int port, string name) => TryAddRule(name, "TCP", port);

    private static void TryAddRule(string name, string protocol, int port)
    {
        try
        {
            // The old rule of that name is removed first, so a changed port never leaves two rules.
            RunNetshPublic($"advfirewall firewall delete rule name=\"{name} {protocol}\"", true);
            RunNetshPublic($"advfirewall firewall add rule name=\"{name} {protocol}\" dir=in action=allow protocol={protocol} localport={port}", true);
        }
        catch { /* no netsh, or no rights: the rule stays for the user to add */ }
    }

    private sealed record MyIpReply(string? Ip);
}
