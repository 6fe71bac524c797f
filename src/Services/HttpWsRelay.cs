/*
 * Pairs a host and a client that both reach the relay by WebSocket on port 80 under /nsrddesk/,
 * then copies frames between them until one side ends. A host connects with role=HOST and a desk
 * ID and is parked in the shared waiting table, where it is pinged every 1.5 seconds. A client
 * that connects with role=CLIENT and the same ID claims the entry by removing it. The client's
 * task then stops the host's ping loop, waits for it to finish, sends OK to both sockets and runs
 * one pipe in each direction. TryStart must succeed before anything is served, and Dispose stops
 * the accept loop and the listener.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace RenvoNex.Services;

/// <summary>HTTP relay on port 80 — WebSocket upgrade.</summary>
public sealed class HttpWsRelay : IDisposable
{
    /// <summary>
    /// Maps the digits-only desk ID to its waiting host. An entry leaves the table when a client
    /// pairs with it or when its own host loop ends unpaired.
    /// </summary>
    private readonly ConcurrentDictionary<string, WaitingWs> _waiting = new(StringComparer.Ordinal);
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;

    public string Status { get; private set; } = "Off";
    public bool IsRunning => _listener?.IsListening == true;

    public bool TryStart()
    {
        // A second call while a listener exists returns true and changes nothing.
        if (_listener != null) return true;
        TryEnsureUrlAcl();
        try
        {
            var listener = new HttpListener();
            // Falls back to loopback when no preferred LAN address is found, so that only the
            // local machine can connect.
            var lan = NetworkHelper.GetPreferredLocalIp() ?? "127.0.0.1";
            listener.Prefixes.Add($"http://{lan}:80/nsrddesk/");
            listener.Prefixes.Add("http://127.0.0.1:80/nsrddesk/");
            listener.Start();
            _listener = listener;
            _cts = new CancellationTokenSource();
            // The accept loop runs on the thread pool, so TryStart returns as soon as the listener
            // is up.
            _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
            Status = "NS relay online";
            // Writes the status and the bound prefixes to a file in the temp folder. Any write
            // error is swallowed, so it cannot fail start-up.
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nsrd-ws-relay.txt"), Status + "\nprefixes=" + string.Join(", ", listener.Prefixes) + "\n" + DateTime.Now); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            Status = "WS relay failed: " + ex.Message;
            try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nsrd-ws-relay.txt"), Status + "\n" + ex); } catch { }
            // Leaving _listener null lets a later TryStart call try again.
            _listener = null;
            return false;
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
        Status = "Off";
    }

    /// <summary>
    /// Asks netsh to add a URL reservation for Everyone on both prefixes before binding. Failures
    /// are ignored, so a real problem only shows when listener.Start throws.
    /// </summary>
    private static void TryEnsureUrlAcl()
    {
        var lan = NetworkHelper.GetPreferredLocalIp() ?? "127.0.0.1";
        foreach (var prefix in new[] { $"http://{lan}:80/nsrddesk/", "http://127.0.0.1:80/nsrddesk/" })
        {
            try { NetworkHelper.RunNetshPublic($"http add urlacl url={prefix} user=Everyone", true); } catch { }
        }
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener != null)
        {
            try
            {
                // GetContextAsync takes no token, so WaitAsync is what lets cancellation break a
                // pending wait.
                var ctx = await _listener.GetContextAsync().WaitAsync(ct);
                // Each request gets its own task, so the loop goes straight back to accepting.
                _ = Task.Run(() => HandleAsync(ctx), ct);
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // Other errors back off for 200 ms before retrying. If that delay is cancelled,
                // the loop ends.
                try { await Task.Delay(200, ct); } catch { break; }
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            // A plain HTTP request gets a 200 text reply and is closed without reaching the
            // pairing logic.
            if (!ctx.Request.IsWebSocketRequest)
            {
                var hint = Encoding.UTF8.GetBytes("NS Remote Desktop relay — use WebSocket");
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "text/plain";
                await ctx.Response.OutputStream.WriteAsync(hint);
                ctx.Response.Close();
                return;
            }

            // The role is trimmed and upper-cased, so role=host also works. The id keeps only its
            // digits, so id=123-456-789 becomes 123456789, and fewer than six digits gets a 400.
            var role = (ctx.Request.QueryString["role"] ?? "").Trim().ToUpperInvariant();
            var deskId = Digits(ctx.Request.QueryString["id"] ?? "");
            if (deskId.Length < 6 || role is not ("HOST" or "CLIENT"))
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Close();
                return;
            }

            var wsCtx = await ctx.AcceptWebSocketAsync(null);
            var ws = wsCtx.WebSocket;

            if (role == "HOST")
                await RegisterHostAsync(deskId, ws);
            else
                await ConnectClientAsync(deskId, ws);
        }
        catch
        {
            // Any failure before or during a session aborts the HTTP response.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    private async Task RegisterHostAsync(string deskId, WebSocket ws)
    {
        // A host still connected keeps its Desk ID; only a registration whose host is gone is replaced.
        if (_waiting.TryGetValue(deskId, out var live) && live.Socket.State == WebSocketState.Open)
        {
            try { await ws.SendAsync(Encoding.UTF8.GetBytes("ERR|This Desk ID is already online on the relay"), WebSocketMessageType.Text, true, CancellationToken.None); } catch { }
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "in use", CancellationToken.None); } catch { }
            ws.Dispose();
            return;
        }

        // A registration whose socket is no longer open is evicted: its ping loop is cancelled and
        // its socket closed. Its own finally then finds the entry gone and disposes the socket.
        if (_waiting.TryRemove(deskId, out var old))
        {
            try { old.Cancel.Cancel(); } catch { }
            try { await old.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "replaced", CancellationToken.None); } catch { }
        }

        var cts = new CancellationTokenSource();
        var waiter = new WaitingWs(ws, cts);
        // From this point a client can claim the entry at any moment.
        _waiting[deskId] = waiter;
        try
        {
            try
            {
                // The PING (which RelaySession ignores) is what notices a host whose connection dropped.
                while (!cts.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // A cancelled delay ends the loop through OperationCanceledException. A failed
                    // send throws past that catch into HandleAsync, after the finally below has
                    // run.
                    await Task.Delay(1500, cts.Token);
                    await ws.SendAsync(Encoding.UTF8.GetBytes("PING"), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (OperationCanceledException) { }
        }
        finally
        {
            // Tells ConnectClientAsync that no further PING will be sent on this socket.
            waiter.Stopped.TrySetResult();
            // Once paired, the socket belongs to the client's session and must stay open.
            if (!waiter.Paired)
            {
                // The key-and-value overload removes the entry only while it still holds this
                // waiter, so a newer registration under the same ID is left in place.
                _waiting.TryRemove(new KeyValuePair<string, WaitingWs>(deskId, waiter));
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "gone", CancellationToken.None); } catch { }
                ws.Dispose();
            }
        }
    }

    private async Task ConnectClientAsync(string deskId, WebSocket clientWs)
    {
        WaitingWs? host = null;
        // Polls up to 60 times, 500 ms apart, so a client waits about 30 seconds for its host.
        // TryRemove claims the host atomically, so only one client can pair with a given
        // registration.
        for (var i = 0; i < 60; i++)
        {
            if (_waiting.TryRemove(deskId, out host)) break;
            await Task.Delay(500);
        }

        if (host == null)
        {
            try { await clientWs.CloseAsync(WebSocketCloseStatus.NormalClosure, "host offline", CancellationToken.None); } catch { }
            clientWs.Dispose();
            return;
        }

        // Paired is set before cancelling, so the host loop's finally leaves the socket open.
        host.Paired = true;
        try { host.Cancel.Cancel(); } catch { }
        // No PING may follow the OK.
        await host.Stopped.Task;

        var ok = Encoding.UTF8.GetBytes("OK");
        try
        {
            // The host gets OK before the client. No other send can be in progress on the host
            // socket, because its ping loop has already finished.
            await host.Socket.SendAsync(new ArraySegment<byte>(ok), WebSocketMessageType.Text, true, CancellationToken.None);
            await clientWs.SendAsync(new ArraySegment<byte>(ok), WebSocketMessageType.Text, true, CancellationToken.None);

            using var pipeCts = new CancellationTokenSource();
            var a = PipeWsAsync(host.Socket, clientWs, pipeCts.Token);
            var b = PipeWsAsync(clientWs, host.Socket, pipeCts.Token);
            // When either direction stops, the other pipe is cancelled, both are awaited, and both
            // sockets are disposed.
            await Task.WhenAny(a, b);
            pipeCts.Cancel();
            try { await Task.WhenAll(a, b); } catch { }
        }
        finally
        {
            try { host.Socket.Dispose(); } catch { }
            try { clientWs.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Forwards each received fragment with its message type and end-of-message flag, so message
    /// boundaries are kept. It stops on a Close frame, on cancellation or when either socket leaves
    /// Open, and it swallows errors so the task always completes.
    /// </summary>
    private static async Task PipeWsAsync(WebSocket from, WebSocket to, CancellationToken ct)
    {
        var buf = new byte[65536];
        try
        {
            while (!ct.IsCancellationRequested && from.State == WebSocketState.Open && to.State == WebSocketState.Open)
            {
                var r = await from.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                await to.SendAsync(buf.AsMemory(0, r.Count), r.MessageType, r.EndOfMessage, ct);
            }
        }
        catch { }
    }

    /// <summary>
    /// Keeps only digit characters; null becomes an empty string.
    /// </summary>
    private static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

    private sealed class WaitingWs
    {
        public WebSocket Socket { get; }
        public CancellationTokenSource Cancel { get; }
        public bool Paired { get; set; }
        /// <summary>
        /// Continuations run asynchronously, so the pairing client does not resume inline inside
        /// the host's finally block.
        /// </summary>
        public TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public WaitingWs(WebSocket socket, CancellationTokenSource cancel)
        {
            Socket = socket;
            Cancel = cancel;
        }
    }
}
