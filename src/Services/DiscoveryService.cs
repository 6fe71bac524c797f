using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenvoNex.Services;

/// <summary>
/// LAN discovery on UDP 37070. A viewer sends "NSRD|FIND|{deskId}"; the PC with that Desk ID
/// answers "NSRD|HERE|{deskId}|{ip}|{tcpPort}|{escapedAlias}" to the sender.
/// </summary>
public sealed class DiscoveryService : IDisposable
{
    public const int Port = 37070;

    private readonly string _deskId;
    private readonly Func<int> _port;
    private readonly Func<string> _alias;
    private readonly Func<string> _ip;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;

    public sealed record Peer(string IpAddress, int TcpPort, string Alias, string SourceIp);

    public DiscoveryService(string deskId, Func<int> port, Func<string> alias, Func<string> ip)
    {
        _deskId = deskId;
        _port = port;
        _alias = alias;
        _ip = ip;
    }

    public void Start()
    {
        if (_udp != null) return;
        var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        _udp = udp;
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AnswerLoopAsync(udp, _cts.Token));
    }

    private async Task AnswerLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var query = await udp.ReceiveAsync(ct);
                var parts = Encoding.UTF8.GetString(query.Buffer).Split('|');
                if (parts.Length < 3 || parts[0] != "NSRD" || parts[1] != "FIND" || Digits(parts[2]) != _deskId)
                    continue;
                // The lambdas are read here, so a port or alias changed after Start is announced.
                var reply = Encoding.UTF8.GetBytes(
                    $"NSRD|HERE|{_deskId}|{_ip()}|{_port()}|{Uri.EscapeDataString(_alias() ?? "")}");
                await udp.SendAsync(reply, query.RemoteEndPoint, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { /* a bad packet or an unreachable sender: keep answering */ }
        }
    }

    /// <summary>
    /// Asks the LAN (NSRD_DISCOVERY, else broadcast) for a Desk ID every half second until it
    /// answers or the timeout passes; null when nobody answered.
    /// </summary>
    public static async Task<Peer?> FindPeerAsync(string deskId, TimeSpan timeout, CancellationToken ct = default)
    {
        deskId = Digits(deskId);
        var target = Environment.GetEnvironmentVariable("NSRD_DISCOVERY");
        var address = IPAddress.TryParse(target?.Trim(), out var ip) ? ip : IPAddress.Broadcast;
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(timeout);
        var query = Encoding.UTF8.GetBytes($"NSRD|FIND|{deskId}");
        var endpoint = new IPEndPoint(address, Port);

        try
        {
            while (true)
            {
                using var tick = CancellationTokenSource.CreateLinkedTokenSource(window.Token);
                tick.CancelAfter(TimeSpan.FromMilliseconds(500));
                try
                {
                    // A query that cannot be sent (no network) counts as no answer.
                    await udp.SendAsync(query, endpoint, window.Token);
                    while (true)
                    {
                        var answer = await udp.ReceiveAsync(tick.Token);
                        var p = Encoding.UTF8.GetString(answer.Buffer).Split('|');
                        if (p.Length >= 6 && p[0] == "NSRD" && p[1] == "HERE" && p[2] == deskId &&
                            int.TryParse(p[4], out var tcpPort))
                        {
                            var source = answer.RemoteEndPoint.Address.ToString();
                            return new Peer(string.IsNullOrWhiteSpace(p[3]) ? source : p[3], tcpPort,
                                Uri.UnescapeDataString(p[5]), source);
                        }
                    }
                }
                catch (OperationCanceledException) when (!window.IsCancellationRequested) { /* ask again */ }
                catch (SocketException) when (!window.IsCancellationRequested) { await Task.Delay(200, window.Token); }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _udp?.Dispose(); } catch { }
        _udp = null;
    }

    private static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
}
