/*
 * Tests the network services against local listeners: LAN discovery, the desk directory and
 * presence lookups, the licence gate's refusal to follow the NSRD_API variable, the two relays
 * that pair a host with a client, and the masking of configured addresses in error text. The test
 * that changes the environment variable restores it in a finally block.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenvoNex.Services;

namespace RenvoNex.Tests;

public class NetworkServicesTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Discovery_finds_a_started_desk_and_gives_null_for_an_unknown_one()
    {
        using var discovery = new DiscoveryService("123456789", () => 7074, () => "Desk A", () => "127.0.0.1");
        discovery.Start();

        // The spaced form finds the desk started with the plain ID, so discovery ignores the
        // spaces.
        var peer = await DiscoveryService.FindPeerAsync("123 456 789", TimeSpan.FromSeconds(5));
        Assert.NotNull(peer);
        Assert.Equal(("127.0.0.1", 7074, "Desk A", "127.0.0.1"), (peer.IpAddress, peer.TcpPort, peer.Alias, peer.SourceIp));

        // An unknown ID must wait out roughly the full one-second timeout, between 0.9 and 3 s,
        // and then return null rather than throw.
        var clock = Stopwatch.StartNew();
        Assert.Null(await DiscoveryService.FindPeerAsync("987654321", TimeSpan.FromSeconds(1)));
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(3));
    }

    [Fact]
    public async Task A_published_desk_is_found_and_online_and_an_unknown_one_is_not()
    {
        await DeskDirectoryService.PublishAsync("555000111", "Desk B", null, "127.0.0.1", 7072);

        var entry = await DeskDirectoryService.LookupAsync("555000111");
        Assert.NotNull(entry);
        Assert.Equal(("Desk B", "127.0.0.1", 7072), (entry.Alias, entry.LocalIp, entry.TcpPort));
        // Presence accepts the spaced form as well.
        Assert.Equal(DeskPresenceService.Presence.Online, (await DeskPresenceService.CheckAsync("555 000 111")).Presence);
        // The waiting-hosts list is fetched once and then reused for both the present and the
        // absent check.
        var waiting = await DeskPresenceService.GetWaitingHostsAsync();
        Assert.Contains("555000111", waiting);

        Assert.Null(await DeskDirectoryService.LookupAsync("555000999"));
        Assert.Equal(DeskPresenceService.Presence.Offline, (await DeskPresenceService.CheckAsync("555000999")).Presence);
        Assert.DoesNotContain("555000999", waiting);
        // An address has no presence, so the Home page hides its indicator.
        Assert.Equal((DeskPresenceService.Presence.Unknown, ""), await DeskPresenceService.CheckAsync("192.168.10.20"));
    }

    [Fact]
    public void The_licence_check_asks_only_its_own_server_whatever_NSRD_API_says()
    {
        // A server at NSRD_API that allows everything must not let an unlicensed copy start.
        var api = Environment.GetEnvironmentVariable("NSRD_API");
        // A local HTTP server that answers every request with allowed true.
        using var yes = new HttpListener();
        var url = $"http://127.0.0.1:{TestEnvironment.FreePort()}/api/";
        yes.Prefixes.Add(url);
        yes.Start();
        // The loop runs in the background until the listener stops; the task is discarded.
        _ = Task.Run(async () =>
        {
            while (yes.IsListening)
            {
                var ctx = await yes.GetContextAsync();
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write("{\"allowed\":true}"u8);
                ctx.Response.Close();
            }
        });
        // The value read before is restored in finally, and a null there removes the variable
        // again.
        Environment.SetEnvironmentVariable("NSRD_API", url);
        try
        {
            // Check must ignore the local server, so it is either refused or cannot reach its own
            // server; either way it is not allowed, offers no download and still carries a
            // message.
            var gate = LicenseVersionGate.Check();
            Assert.False(gate.Allowed);
            Assert.False(gate.TryDownload);
            Assert.False(string.IsNullOrWhiteSpace(gate.Message));
            // Machine registration must also fail instead of taking the local server's answer.
            Assert.ThrowsAny<Exception>(() => MachineRegistrationService.EnsureRegistered("123456789", "secret"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("NSRD_API", api);
        }
    }

    [Fact]
    public async Task InProcessRelay_pairs_a_host_and_a_client_and_refuses_a_bad_hello()
    {
        using var relay = new InProcessRelay();
        var port = TestEnvironment.FreePort();
        Assert.True(await relay.TryStartAsync(port));

        using var host = new TcpClient("127.0.0.1", port);
        var hostStream = host.GetStream();
        await NetworkProtocol.WriteLineAsync(hostStream, "HOST|111 222 333", default);
        // The pause lets the relay record the first host before the duplicate arrives.
        await Task.Delay(300);
        using var second = new TcpClient("127.0.0.1", port);
        // The same ID without spaces counts as a duplicate host, so the relay compares IDs with
        // spaces removed and answers the second host with ERR.
        await NetworkProtocol.WriteLineAsync(second.GetStream(), "HOST|111222333", default);
        Assert.StartsWith("ERR|", await NetworkProtocol.ReadLineAsync(second.GetStream(), default).WaitAsync(Limit));
        using var client = new TcpClient("127.0.0.1", port);
        var clientStream = client.GetStream();
        await NetworkProtocol.WriteLineAsync(clientStream, "CLIENT|111222333", default);

        string line;
        // The client may get any number of WAIT lines before OK.
        while ((line = await NetworkProtocol.ReadLineAsync(clientStream, default).WaitAsync(Limit)) == "WAIT") { }
        Assert.Equal("OK", line);
        // The host also gets OK once paired; after that, lines pass through unchanged both ways.
        Assert.Equal("OK", await NetworkProtocol.ReadLineAsync(hostStream, default).WaitAsync(Limit));
        await NetworkProtocol.WriteLineAsync(hostStream, "from host", default);
        Assert.Equal("from host", await NetworkProtocol.ReadLineAsync(clientStream, default).WaitAsync(Limit));
        await NetworkProtocol.WriteLineAsync(clientStream, "from client", default);
        Assert.Equal("from client", await NetworkProtocol.ReadLineAsync(hostStream, default).WaitAsync(Limit));

        using var bad = new TcpClient("127.0.0.1", port);
        await NetworkProtocol.WriteLineAsync(bad.GetStream(), "hello", default);
        // A line without a role prefix is refused with ERR|Bad hello.
        Assert.Equal("ERR|Bad hello", await NetworkProtocol.ReadLineAsync(bad.GetStream(), default).WaitAsync(Limit));
    }

    [Fact]
    public async Task HttpWsRelay_pairs_relay_sessions_so_bytes_cross_both_ways()
    {
        using var relay = new HttpWsRelay();
        Assert.True(relay.TryStart(), relay.Status);

        // A host whose connection dropped gives its Desk ID up; one still connected keeps it.
        using (var dropped = new System.Net.WebSockets.ClientWebSocket())
        {
            // A raw WebSocket takes the desk ID as HOST and is then aborted without a close
            // handshake.
            await dropped.ConnectAsync(new Uri(RelayEndpoints.WsUrl("HOST", "444555666")), default).WaitAsync(Limit);
            dropped.Abort();
        }
        var hostTask = RelaySession.ConnectAsync("HOST", "444555666");
        // A host attempt that finishes within a second is taken as refused while the dropped host
        // still holds the ID, and it is retried up to ten times; the loop stops once an attempt
        // stays pending, meaning the relay accepted it and is waiting for a client.
        for (var tries = 0; tries < 10 && await Task.WhenAny(hostTask, Task.Delay(1000)) == hostTask; tries++)
        {
            await Task.Delay(1000);
            hostTask = RelaySession.ConnectAsync("HOST", "444555666");
        }
        // While that host waits, any further HOST for the same ID fails with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RelaySession.ConnectAsync("HOST", "444555666").WaitAsync(Limit));
        // The client uses the spaced form and pairs with the waiting host, which completes
        // hostTask.
        await using var client = await RelaySession.ConnectAsync("CLIENT", "444 555 666", timeout: Limit).WaitAsync(Limit);
        await using var host = await hostTask.WaitAsync(Limit);

        // The trailing newline lets ReadLineAsync split the line on the other side.
        await client.Stream.WriteAsync(Encoding.UTF8.GetBytes("to host\n"));
        Assert.Equal("to host", await NetworkProtocol.ReadLineAsync(host.Stream, default).WaitAsync(Limit));
        await host.Stream.WriteAsync(Encoding.UTF8.GetBytes("to client\n"));
        Assert.Equal("to client", await NetworkProtocol.ReadLineAsync(client.Stream, default).WaitAsync(Limit));
    }

    [Fact]
    public void HideInfrastructure_replaces_the_configured_addresses()
    {
        var api = RelayEndpoints.ApiBase;
        // The text holds the API base URL, a loopback WebSocket URL and the API authority on its
        // own, so every form must be masked.
        var shown = RelayEndpoints.HideInfrastructure(
            $"GET {api}presence failed; ws://127.0.0.1/nsrddesk/ refused; {new Uri(api).Authority} timed out");

        Assert.DoesNotContain("127.0.0.1", shown);
        // Address parts are replaced by fixed labels while the WebSocket path is kept.
        Assert.Contains("NS server", shown);
        Assert.Contains("ws://NS relay/nsrddesk/", shown);
        // A null message gives empty text.
        Assert.Equal("", RelayEndpoints.HideInfrastructure(null));
    }
}
