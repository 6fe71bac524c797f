/*
 * Opens a paired relay link over a WebSocket. ConnectAsync cleans up the desk id and role, then
 * calls ConnectWebSocketAsync. That method connects to the URL from RelayEndpoints.WsUrl and reads
 * short text control messages until the relay answers OK, then wraps the socket in a Connection.
 * Relay errors, closes and timeouts become exceptions. ConnectAsync retries once for the CLIENT
 * role when the failure looks transient, and otherwise wraps the failure in
 * InvalidOperationException.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace RenvoNex.Services;

/// <summary>NS Remote Desktop relay connection over WebSocket.</summary>
public static class RelaySession
{
    /// <summary>
    /// The caller owns this; disposing it releases the stream first, then the optional async
    /// lifetime, then the optional disposable.
    /// </summary>
    public sealed class Connection : IAsyncDisposable
    {
        private readonly IAsyncDisposable? _lifetime;
        private readonly IDisposable? _disposable;

        public Stream Stream { get; }

        public Connection(Stream stream, IAsyncDisposable? lifetime = null, IDisposable? disposable = null)
        {
            Stream = stream;
            _lifetime = lifetime;
            _disposable = disposable;
        }

        public async ValueTask DisposeAsync()
        {
            // Each disposal has its own try, so one that throws does not stop the later ones from
            // running.
            try { await Stream.DisposeAsync(); } catch { }
            if (_lifetime != null)
            {
                try { await _lifetime.DisposeAsync(); } catch { }
            }

            try { _disposable?.Dispose(); } catch { }
        }
    }

    public static async Task<Connection> ConnectAsync(
        string role,
        string deskId,
        CancellationToken ct = default,
        Action<string>? status = null,
        TimeSpan? timeout = null)
    {
        // Keeps only digits, so "123 456-789" becomes "123456789"; anything with fewer than six
        // digits left is rejected.
        deskId = new string(deskId.Where(char.IsDigit).ToArray());
        if (deskId.Length < 6)
            throw new InvalidOperationException("Invalid Desk ID for relay.");

        // Trimming and upper-casing let inputs like " client" pass the check below.
        role = role.Trim().ToUpperInvariant();
        if (role != "HOST" && role != "CLIENT")
            throw new ArgumentOutOfRangeException(nameof(role));

        // Only CLIENT gets a second attempt; HOST fails on its first error.
        var attempts = role == "CLIENT" ? 2 : 1;
        Exception? last = null;

        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                status?.Invoke(attempt > 1
                    ? $"Connecting NS relay (try {attempt}/{attempts})…"
                    : "Connecting via NS relay…");
                return await ConnectWebSocketAsync(role, deskId, ct, status, timeout);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller is rethrown as is, never retried or wrapped.
                throw;
            }
            catch (Exception ex) when (attempt < attempts && IsRetryable(ex))
            {
                // The retry waits 1200 ms times the attempt number, so 1200 ms before the second
                // try; the delay itself still honours the caller's token.
                last = ex;
                status?.Invoke("NS relay busy / remote re-registering — retrying…");
                try { await Task.Delay(1200 * attempt, ct); }
                catch (OperationCanceledException) { throw; }
            }
            catch (Exception ex)
            {
                // Reached for non-retryable errors and for any failure on the last attempt.
                throw new InvalidOperationException(
                    "Cannot reach NS relay.\n" + RelayEndpoints.HideInfrastructure(ex.Message), ex);
            }
        }

        throw new InvalidOperationException(
            "Cannot reach NS relay.\n" + RelayEndpoints.HideInfrastructure(last?.Message), last);
    }

    private static bool IsRetryable(Exception ex)
    {
        // Checks the outer and inner messages together; the type test at the end makes every
        // IOException retryable, including the ones ConnectWebSocketAsync raises for closes and
        // timeouts.
        var msg = ex.Message + " " + ex.InnerException?.Message;
        return msg.Contains("offline", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("closed", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("close handshake", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Waiting for remote", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("dropped", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("aborted", StringComparison.OrdinalIgnoreCase)
            || ex is IOException or WebSocketException or TimeoutException or OperationCanceledException;
    }

    private static async Task<Connection> ConnectWebSocketAsync(
        string role,
        string deskId,
        CancellationToken ct,
        Action<string>? status,
        TimeSpan? timeout)
    {
        var url = RelayEndpoints.WsUrl(role, deskId);
        var ws = new ClientWebSocket();
        // Keep-alive frames keep the socket active through the long idle waits below.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);

        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handshake has its own 30 s limit, separate from the wait for a partner; when it
            // expires, the resulting cancellation counts as retryable.
            connectCts.CancelAfter(TimeSpan.FromSeconds(30));
            status?.Invoke("Connecting NS relay…");
            await ws.ConnectAsync(new Uri(url), connectCts.Token);

            // Client waits up to ~70s for remote Ready; HOST idles until a client joins.
            var wait = timeout ?? (role == "HOST" ? TimeSpan.FromHours(12) : TimeSpan.FromSeconds(70));
            // Bounds the whole wait for pairing: 12 hours for HOST and 70 s for CLIENT unless the
            // caller passes a timeout.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            waitCts.CancelAfter(wait);

            // Short receive ticks for the idle HOST so a silent relay is noticed and registration is redone.
            var idleLimit = role == "HOST" ? TimeSpan.FromSeconds(50) : wait;
            // Each control message is decoded from a single receive of at most 256 bytes.
            var buf = new byte[256];
            while (true)
            {
                using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(waitCts.Token);
                // A new token per receive restarts the idle timer on every message, PING included;
                // an idle HOST fails after 50 s of silence.
                recvCts.CancelAfter(idleLimit);
                WebSocketReceiveResult result;
                try
                {
                    result = await ws.ReceiveAsync(buf, recvCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // waitCts tells an expired overall window apart from a silent relay; if the
                    // caller cancelled, the filter does not match and the cancellation propagates.
                    throw new IOException(waitCts.IsCancellationRequested
                        ? "No remote connect within the wait window."
                        : "NS relay stopped responding — registering again.");
                }
                catch (WebSocketException ex)
                {
                    // Remote aborted without completing the close handshake.
                    throw new IOException(
                        "The remote party closed the WebSocket connection without completing the close handshake.",
                        ex);
                }

                if (result.MessageType == WebSocketMessageType.Close)
                    throw new IOException("Relay closed WebSocket.");

                // Binary frames before pairing are skipped.
                if (result.MessageType != WebSocketMessageType.Text)
                    continue;

                var text = Encoding.UTF8.GetString(buf, 0, result.Count);
                if (text.Equals("OK", StringComparison.OrdinalIgnoreCase))
                {
                    status?.Invoke("Relay paired — starting session…");
                    // No extra resources are attached, so disposing this Connection disposes only
                    // the stream wrapping the socket.
                    return new Connection(new WebSocketStream(ws));
                }

                if (text.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
                {
                    // "ERR|Desk busy" yields "Desk busy"; text without '|' is used whole.
                    var detail = text.Contains('|') ? text[(text.IndexOf('|') + 1)..] : text;
                    throw new InvalidOperationException(detail);
                }

                if (text.Equals("REGISTERED", StringComparison.OrdinalIgnoreCase)
                    || text.Equals("WAIT", StringComparison.OrdinalIgnoreCase))
                {
                    status?.Invoke(role == "CLIENT"
                        ? "Waiting for remote PC on NS relay… (keep Ready open on that PC)"
                        : "Registered on NS relay — waiting for connect…");
                }

                // PING and unrecognised text just loop back to wait for the next message.
                if (text.Equals("PING", StringComparison.OrdinalIgnoreCase))
                    continue;
            }
        }
        catch
        {
            // Any failure, ERR replies included, disposes the socket before rethrowing; after
            // success the stream holds it instead.
            try { ws.Dispose(); } catch { }
            throw;
        }
    }
}
