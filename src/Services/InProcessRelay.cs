/*
 * Pairs a host and a client over raw TCP. Each side first sends one hello line, HOST|id or
 * CLIENT|id, and a host waits in the shared table until a client with the same digits removes its
 * entry. The pairing task then sends OK to both and copies bytes in both directions until one side
 * closes. TryStartAsync binds the port on all interfaces, starts the accept loop and then requests
 * a UPnP mapping. Dispose cancels the loop, stops the listener and waits briefly while the mapping
 * is released.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RenvoNex.Services;

/// <summary>TCP relay that runs inside the application.</summary>
public sealed class InProcessRelay : IDisposable
{
    /// <summary>
    /// Hosts waiting for a client, keyed by the digits-only desk ID.
    /// </summary>
    private readonly ConcurrentDictionary<string, WaitingHost> _waiting = new(StringComparer.Ordinal);
    private readonly UpnpPortMapper _upnp = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public int Port { get; private set; }
    public string Status { get; private set; } = "Off";
    public bool IsRunning => _listener != null;

    public async Task<bool> TryStartAsync(int port = 7100)
    {
        // A second call while listening returns true and keeps the existing port.
        if (_listener != null) return true;
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            Port = port;
            _cts = new CancellationTokenSource();
            _ = Task.Run(() => AcceptLoopAsync(_cts.Token));

            try
            {
                // The UPnP result only changes Status. The relay is already listening, so true is
                // returned either way.
                await _upnp.TryMapAsync(port, port);
                Status = _upnp.Mapped
                    ? $"Relay :{port} · {_upnp.Status}"
                    : $"Relay :{port} listening (UPnP failed — forward TCP {port} on router)";
            }
            catch (Exception ex)
            {
                Status = $"Relay :{port} listening · UPnP: {ex.Message}";
            }
            return true;
        }
        catch (SocketException)
        {
            // A SocketException from binding is reported as a busy port.
            Status = $"Relay port {port} busy — using external relay if available";
            return false;
        }
        catch (Exception ex)
        {
            Status = "Relay failed: " + ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        // Waits at most 1.5 seconds for the UPnP cleanup.
        try { _upnp.DisposeAsync().AsTask().Wait(1500); } catch { }
        Status = "Off";
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener != null)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                _ = Task.Run(() => HandleAsync(client), ct);
            }
            catch (OperationCanceledException) { break; }
            catch { await Task.Delay(200, ct); }
        }
    }

    private async Task HandleAsync(TcpClient tcp)
    {
        // Nagle is disabled and 2 MiB buffers are set because this same socket later carries the
        // relayed stream.
        tcp.NoDelay = true;
        tcp.ReceiveBufferSize = 2 * 1024 * 1024;
        tcp.SendBufferSize = 2 * 1024 * 1024;
        try
        {
            var stream = tcp.GetStream();
            var hello = await ReadLineAsync(stream);
            // Splits the hello on '|', so "client|123 456 789" gives role CLIENT and desk ID
            // 123456789. An empty line yields one part and gets the Bad hello reply.
            var parts = (hello ?? "").Split('|');
            if (parts.Length < 2)
            {
                await WriteLineAsync(stream, "ERR|Bad hello");
                tcp.Close();
                return;
            }

            var role = parts[0].Trim().ToUpperInvariant();
            var deskId = Digits(parts[1]);
            if (deskId.Length < 6 || role is not ("HOST" or "CLIENT"))
            {
                await WriteLineAsync(stream, "ERR|Need HOST|deskId or CLIENT|deskId");
                tcp.Close();
                return;
            }

            if (role == "HOST")
                await RegisterHostAsync(deskId, tcp, stream);
            else
                await ConnectClientAsync(deskId, tcp, stream);
        }
        catch
        {
            try { tcp.Close(); } catch { }
        }
    }

    private async Task RegisterHostAsync(string deskId, TcpClient tcp, NetworkStream stream)
    {
        // A host still connected keeps its Desk ID; only a registration whose host is gone is replaced.
        if (_waiting.TryGetValue(deskId, out var live) && IsConnected(live.Tcp))
        {
            await WriteLineAsync(stream, "ERR|This Desk ID is already online on the relay");
            tcp.Close();
            return;
        }

        // A stale registration is evicted. Its loop sees the cancellation, and its finally finds
        // the entry gone.
        if (_waiting.TryRemove(deskId, out var old))
        {
            try { old.Cancel.Cancel(); } catch { }
            try { old.Tcp.Close(); } catch { }
        }

        var cts = new CancellationTokenSource();
        var waiter = new WaitingHost(tcp, stream, cts);
        _waiting[deskId] = waiter;
        try
        {
            // The host sends nothing while it waits. Liveness is checked by polling the socket
            // every 1.5 seconds.
            while (!cts.IsCancellationRequested)
            {
                if (!IsConnected(tcp)) break;
                await Task.Delay(1500, cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (!waiter.Paired)
            {
                // Removes the entry only while it still holds this waiter, so a newer registration
                // for the same ID survives.
                _waiting.TryRemove(new KeyValuePair<string, WaitingHost>(deskId, waiter));
                try { tcp.Close(); } catch { }
            }
        }
    }

    private async Task ConnectClientAsync(string deskId, TcpClient clientTcp, NetworkStream clientStream)
    {
        WaitingHost? host = null;
        // Makes up to 60 tries, 500 ms apart, for about 30 seconds. Each miss sends WAIT, and a
        // failed write means the client has gone.
        for (var i = 0; i < 60; i++)
        {
            if (_waiting.TryRemove(deskId, out host)) break;
            try { await WriteLineAsync(clientStream, "WAIT"); } catch { clientTcp.Close(); return; }
            await Task.Delay(500);
        }

        if (host == null)
        {
            await WriteLineAsync(clientStream, "ERR|Host offline — open NS Remote Desktop on the other PC");
            clientTcp.Close();
            return;
        }

        // Paired is set before cancelling, so the host's finally leaves the connection open. The
        // host loop never writes, so OK can follow at once.
        host.Paired = true;
        try { host.Cancel.Cancel(); } catch { }

        try
        {
            await WriteLineAsync(host.Stream, "OK");
            await WriteLineAsync(clientStream, "OK");

            using var pipeCts = new CancellationTokenSource();
            var a = PipeAsync(host.Stream, clientStream, pipeCts.Token);
            var b = PipeAsync(clientStream, host.Stream, pipeCts.Token);
            // When either direction stops, the other is cancelled and both connections are closed.
            await Task.WhenAny(a, b);
            pipeCts.Cancel();
            try { await Task.WhenAll(a, b); } catch { }
        }
        finally
        {
            try { host.Tcp.Close(); } catch { }
            try { clientTcp.Close(); } catch { }
        }
    }

    /// <summary>
    /// Copies raw bytes. A read of zero means the sender has closed.
    /// </summary>
    private static async Task PipeAsync(NetworkStream from, NetworkStream to, CancellationToken ct)
    {
        var buf = new byte[65536];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var n = await from.ReadAsync(buf.AsMemory(0, buf.Length), ct);
                if (n <= 0) break;
                await to.WriteAsync(buf.AsMemory(0, n), ct);
            }
        }
        catch { }
    }

    private static bool IsConnected(TcpClient tcp)
    {
        try
        {
            var s = tcp.Client;
            // A socket that is readable but has no bytes available has been closed by its peer, so
            // only not-readable or readable-with-data counts as connected. Exceptions count as
            // disconnected.
            return tcp.Connected && (!s.Poll(0, SelectMode.SelectRead) || s.Available != 0);
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads one byte at a time, so nothing after the newline is taken from the stream and it stays
    /// for the pipe. It stops at end of stream, at a newline, or once more than 512 bytes are held,
    /// and returns what it has with CR bytes dropped.
    /// </summary>
    private static async Task<string> ReadLineAsync(NetworkStream stream)
    {
        var ms = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            var n = await stream.ReadAsync(one.AsMemory(0, 1));
            if (n == 0 || one[0] == '\n') break;
            if (one[0] != '\r') ms.WriteByte(one[0]);
            if (ms.Length > 512) break;
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static Task WriteLineAsync(NetworkStream stream, string line)
    {
        var b = Encoding.UTF8.GetBytes(line + "\n");
        return stream.WriteAsync(b, 0, b.Length);
    }

    private static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    private sealed class WaitingHost
    {
        public TcpClient Tcp { get; }
        public NetworkStream Stream { get; }
        public CancellationTokenSource Cancel { get; }
        public bool Paired { get; set; }
        public WaitingHost(TcpClient tcp, NetworkStream stream, CancellationTokenSource cancel)
        {
            Tcp = tcp;
            Stream = stream;
            Cancel = cancel;
        }
    }
}
