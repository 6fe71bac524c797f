/*
 * Client side of a remote-desktop session. It opens a byte stream to a host, either by direct TCP
 * or through RelaySession, exchanges a one-line NSRD handshake, and then wraps the stream in a
 * SessionChannel that carries typed messages in both directions. After the handshake succeeds, a
 * background receive loop turns frames, status text, file chunks and control lines into events,
 * while the public Send methods write input, clipboard and transfer lines on the same channel.
 * Each connect first disposes the previous session, and any failure during connect disposes again
 * before rethrowing, so at most one stream, channel and connection are held at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RenvoNex.Services;

/// <summary>Connects to a RemoteDesk host over TCP (direct LAN or NS relay).</summary>
public sealed class RemoteDesktopClient : IAsyncDisposable
{
    /// <summary>
    /// Message type bytes for SessionChannel. Type 10 carries every text control line the viewer
    /// sends, including clipboard and transfer lines.
    /// </summary>
    private const byte TypeFrame = 1;
    private const byte TypeFileStart = 2;
    private const byte TypeFileData = 3;
    private const byte TypeFileEnd = 4;
    private const byte TypeStatus = 5;
    private const byte TypeInput = 10;
    /// <summary>
    /// Prefixes of control lines carried in TypeInput messages; incoming lines are matched against
    /// them with StartsWith.
    /// </summary>
    private const string ClipPrefix = "CLIP|";
    private const string XferCancelPrefix = "XFER|CANCEL";
    private const string XferAbortedPrefix = "XFER|ABORTED";

    /// <summary>
    /// Either connect path sets _stream. _connection owns what must be closed, either a
    /// TcpConnectionHolder or the relay session. _channel exists only after the handshake succeeds.
    /// </summary>
    private Stream? _stream;
    private IAsyncDisposable? _connection;
    private SessionChannel? _channel;
    /// <summary>
    /// _cts cancels the receive loop. It is created only in CompleteHandshakeAsync and cancelled in
    /// DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;

    public event Action<BitmapImage>? FrameReceived;
    public event Action<string>? StatusChanged;
    public event Action<string>? FileReceived;

    /// <summary>Remote screen size from handshake (for correct pointer mapping).</summary>
    public int RemoteScreenWidth { get; private set; } = 1920;
    /// <summary>
    /// These defaults remain when the OK reply has no usable size, and DisposeAsync does not reset
    /// them.
    /// </summary>
    public int RemoteScreenHeight { get; private set; } = 1080;

    /// <summary>Starts the message of a connect that the other PC rejected; such a connect is not retried.</summary>
    public const string RejectedPrefix = "Connection rejected on the other PC: ";

    /// <summary>
    /// True only after a completed handshake, because _channel is assigned last. DisposeAsync
    /// clears both fields.
    /// </summary>
    public bool IsConnected => _stream != null && _channel != null;
    public string? ConnectedEndpoint { get; private set; }

    /// <param name="host">IPv4 or IPv6 address, or hostname.</param>
    public async Task ConnectAsync(
        string host,
        int port,
        string localDeskId,
        string localAlias,
        string password,
        CancellationToken ct = default,
        TimeSpan? connectTimeout = null)
    {
        // Tears down any earlier session first, which also cancels its receive loop, so
        // reconnecting on the same instance does not leave two loops reading.
        await DisposeAsync();
        try
        {
            StatusChanged?.Invoke($"Connecting to {host}:{port}…");

            // NoDelay disables Nagle coalescing so that small input messages are sent immediately.
            var tcp = new TcpClient { NoDelay = true, ReceiveBufferSize = 2 * 1024 * 1024 };
            // Held before connecting, so a connect that times out or is refused closes it too.
            _connection = new TcpConnectionHolder(tcp);
            // The linked source honours both the caller's token and the connect timeout, which is
            // 8 seconds unless connectTimeout is given. It is disposed right after connecting, so
            // this timeout does not cover the handshake, which has its own limit.
            using (var tcpCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                tcpCts.CancelAfter(connectTimeout ?? TimeSpan.FromSeconds(8));
                await tcp.ConnectAsync(host, port, tcpCts.Token);
            }

            ConnectedEndpoint = $"{host}:{port}";
            _stream = tcp.GetStream();

            await CompleteHandshakeAsync(localDeskId, localAlias, password, ct);
        }
        catch
        {
            // Any failure, including a handshake rejection, releases the socket and clears state
            // before the exception reaches the caller. A rejection can be recognised by a message
            // starting with RejectedPrefix.
            await DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Connects through the relay service, then completes the handshake with the remote PC.
    /// </summary>
    public async Task ConnectViaRelayAsync(
        string remoteDeskId,
        string localDeskId,
        string localAlias,
        string password,
        CancellationToken ct = default)
    {
        await DisposeAsync();
        try
        {
            // Requests the CLIENT role toward remoteDeskId with a 25-second limit, forwarding the
            // relay's progress messages to StatusChanged.
            var relay = await RelaySession.ConnectAsync(
                "CLIENT",
                remoteDeskId,
                ct,
                msg => StatusChanged?.Invoke(msg),
                TimeSpan.FromSeconds(25));

            ConnectedEndpoint = "NS relay";
            _stream = relay.Stream;
            // The relay session becomes the owned connection, so DisposeAsync closes it the same
            // way it closes the direct TCP holder.
            _connection = relay;

            await CompleteHandshakeAsync(localDeskId, localAlias, password, ct);
        }
        catch
        {
            await DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Sends the HELLO line and waits for the host's verdict. On success it creates the session
    /// channel and starts the receive loop. Both connect paths must set _stream before calling it.
    /// </summary>
    private async Task CompleteHandshakeAsync(
        string localDeskId,
        string localAlias,
        string password,
        CancellationToken ct)
    {
        // The alias is percent-encoded so that a '|' in it cannot split the pipe-delimited HELLO
        // fields; the desk ID and password are inserted unchanged.
        var aliasEnc = Uri.EscapeDataString(localAlias);
        await NetworkProtocol.WriteLineAsync(_stream!, $"NSRD|HELLO|{localDeskId}|{aliasEnc}|{password}", ct);
        StatusChanged?.Invoke("Waiting for Accept on the other PC…");

        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single 120-second budget covers every reply, including any number of WAITING lines,
        // because the timer is not reset per line.
        handshakeCts.CancelAfter(TimeSpan.FromSeconds(120));

        string? resp;
        while (true)
        {
            try
            {
                resp = await NetworkProtocol.ReadLineAsync(_stream!, handshakeCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the caller's ct also arrives here through the linked token, so
                // it is reported with the same timeout message.
                throw new InvalidOperationException(
                    "Timed out waiting for Accept on the other PC.\n\n" +
                    "On the OTHER computer, click Accept when the dialog appears.\n" +
                    "Or enter that PC's unattended password on Connect to skip Accept.");
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException("The other PC closed the connection.\n\n" + ex.Message);
            }

            // WAITING lines only refresh the status; any other line ends the loop and is judged
            // below.
            if (!resp.StartsWith("NSRD|WAITING", StringComparison.Ordinal))
                break;

            StatusChanged?.Invoke("Waiting for Accept on the other PC…");
        }
        // Example: "NSRD|OK|2560|1440" splits into four parts and sets the remote size to
        // 2560×1440. A bare "NSRD|OK", or sizes that are non-positive or unparsable, leave the
        // previous values. A DENY reply becomes an exception whose message is RejectedPrefix
        // followed by the rest of the line, and any other reply is rejected as unexpected.
        if (resp.StartsWith("NSRD|OK", StringComparison.Ordinal))
        {
            var parts = resp.Split('|');
            if (parts.Length >= 4
                && int.TryParse(parts[2], out var sw)
                && int.TryParse(parts[3], out var sh)
                && sw > 0 && sh > 0)
            {
                RemoteScreenWidth = sw;
                RemoteScreenHeight = sh;
            }
        }
        else if (resp.StartsWith("NSRD|DENY|", StringComparison.Ordinal))
            throw new InvalidOperationException(RejectedPrefix + resp.Substring("NSRD|DENY|".Length));
        else
            throw new InvalidOperationException("Unexpected host response: " + resp);

        // The channel is created only after an OK reply, which is what makes IsConnected true.
        _channel = new SessionChannel(_stream!);

        StatusChanged?.Invoke("Connected — receiving screen…");
        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool, so its events fire off the UI thread. Frames are
        // frozen in LoadBitmap and clipboard writes go through the dispatcher.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
    }

    /// <summary>Queues a pointer move on the session channel.</summary>
    public void SendMouseMove(int x, int y)
    {
        // The field is read once into a local, so a concurrent DisposeAsync that clears _channel
        // cannot null it between the check and the call. Every Send method repeats this pattern.
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        ch.QueueMouseMove(x, y);
    }

    public async Task SendInputAsync(string line)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        // Write errors are discarded here; a broken link is reported by the receive loop when its
        // read fails.
        try { await ch.WriteTextAsync(TypeInput, line, CancellationToken.None); }
        catch { }
    }

    /// <summary>Send viewer quality preference to host capture (optional feedback).</summary>
    public async Task SendQualityPreferenceAsync(string quality, int frameRate)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        // Quality is inserted unescaped, so it must not contain '|'.
        try { await ch.WriteTextAsync(TypeInput, $"QUAL|{quality}|{frameRate}", CancellationToken.None); }
        catch { }
    }

    /// <summary>Send text clipboard to the remote PC; optionally paste with Ctrl+V there.</summary>
    public async Task SendClipboardTextAsync(string text, bool pasteAfter)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        // Null text is sent as an empty string, and escaping keeps '|' and line breaks from
        // splitting the line. Unlike the input senders, this method lets write errors propagate to
        // the caller.
        var enc = Uri.EscapeDataString(text ?? "");
        await ch.WriteTextAsync(
            TypeInput,
            ClipPrefix + "TEXT|" + enc,
            CancellationToken.None);
        if (pasteAfter)
            await ch.WriteTextAsync(TypeInput, ClipPrefix + "PASTE", CancellationToken.None);
    }

    /// <summary>
    /// Mirrors the BEGIN/END bracket that HandleIncomingClipboard handles for the host's batches.
    /// END carries 1 or 0 for pasteAfter.
    /// </summary>
    public async Task SendClipboardBeginAsync()
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        await ch.WriteTextAsync(TypeInput, ClipPrefix + "BEGIN", CancellationToken.None);
    }

    public async Task SendClipboardEndAsync(bool pasteAfter)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        await ch.WriteTextAsync(TypeInput,
            ClipPrefix + "END|" + (pasteAfter ? "1" : "0"),
            CancellationToken.None);
    }

    /// <summary>Ctrl+V on remote after text or file is staged to the clipboard.</summary>
    public async Task PasteRemoteAsync()
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        await ch.WriteTextAsync(TypeInput, ClipPrefix + "PASTE", CancellationToken.None);
    }

    public async Task SendFileAsync(
        string path,
        TransferProgress? batch = null,
        CancellationToken cancel = default)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        // The linked token stops the transfer when either the caller cancels or the session is
        // disposed. Before any session token exists, only the caller's token applies.
        using var link = LinkSession(cancel);
        // Without a batch, the channel handles a single file. With one, the shared
        // TransferProgress is passed along with the file's name.
        if (batch == null)
            await ch.SendFileAsync(path, NewProgress(), link.Token);
        else
            await ch.SendFileAsync(path, Path.GetFileName(path), NewProgress(), batch, link.Token);
    }

    public async Task SendFolderAsync(
        string path,
        TransferProgress? batch = null,
        CancellationToken cancel = default)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        using var link = LinkSession(cancel);
        if (batch == null)
            await ch.SendFolderAsync(path, NewProgress(), link.Token);
        else
            await ch.SendFolderAsync(path, NewProgress(), batch, link.Token);
    }

    /// <summary>
    /// The caller must dispose the returned source, as the using declarations in the send methods
    /// do.
    /// </summary>
    private CancellationTokenSource LinkSession(CancellationToken cancel) =>
        CancellationTokenSource.CreateLinkedTokenSource(_cts?.Token ?? CancellationToken.None, cancel);

    /// <summary>Ask the RemoteDesk host on the other PC to stop its current (viewer→host) send.</summary>
    public Task CancelRemoteSendAsync() =>
        SendControlLineAsync(XferCancelPrefix);

    /// <summary>
    /// Tell the host that a viewer→host transfer was aborted locally so
    /// its receiver discards the partial file rather than committing it.
    /// </summary>
    public Task NotifySendAbortedAsync() =>
        SendControlLineAsync(XferAbortedPrefix);

    /// <summary>
    /// Does nothing when not connected and discards write errors, so cancel and abort notices never
    /// throw.
    /// </summary>
    private async Task SendControlLineAsync(string line)
    {
        var ch = _channel;
        if (ch == null || !IsConnected) return;
        try { await ch.WriteTextAsync(TypeInput, line, CancellationToken.None); }
        catch { }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts to the SynchronizationContext current when it is constructed.
    /// Calling this from the UI thread therefore delivers TransferProgressChanged there, while the
    /// instance made inside the receive loop reports on thread-pool threads.
    /// </summary>
    public IProgress<TransferUpdate> NewProgress() => new Progress<TransferUpdate>(u => TransferProgressChanged?.Invoke(u));

    public event Action<TransferUpdate>? TransferProgressChanged;

    /// <summary>Viewer→host outbound transfer; host asked to cancel.</summary>
    public event Action? OutboundCancelRequested;

    public event Action<string>? TransferStatus;

    /// <summary>
    /// Fires after remote clipboard files (CopyFile / Explorer) finish writing.
    /// </summary>
    public event Action<IReadOnlyList<string>>? ClipboardFilesReady;

    /// <summary>Plain text from host is already on the local Windows clipboard.</summary>
    public event Action<string>? ClipboardTextApplied;

    /// <summary>
    /// The only reader of the channel; it dispatches each message by type until cancelled or the
    /// read fails. The incoming buffer, clipboard batch and progress are locals, so they start
    /// fresh with every connection.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Captured once; compared later to tell whether a reconnect has replaced this session.
        var channel = _channel;
        if (channel == null) return;

        var incoming = new IncomingFileBuffer();
        var clipBatch = new List<string>();
        var clipBatchActive = false;
        var rxProgress = NewProgress();
        TransferProgress? rx = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = await channel.ReadAsync(ct);
                switch (type)
                {
                    case TypeFrame:
                        var bmp = LoadBitmap(payload);
                        if (bmp != null)
                            FrameReceived?.Invoke(bmp);
                        break;

                    case TypeStatus:
                        StatusChanged?.Invoke(Encoding.UTF8.GetString(payload));
                        break;

                    // Each start header opens the next file in the buffer. The previous rx goes to
                    // TransferProgress.Continue together with the root name (or, failing that, the
                    // file name) and the sizes the buffer parsed. The report's last argument is
                    // true only for the first file.
                    case TypeFileStart:
                        var hdr = Encoding.UTF8.GetString(payload);
                        var p = incoming.Begin(hdr);
                        rx = TransferProgress.Continue(
                            rx,
                            incoming.LastRootName ?? Path.GetFileName(p),
                            incoming.BatchTotalBytes,
                            incoming.ExpectedSize);
                        rx.StartFile(Path.GetFileName(p));
                        rx.Report(rxProgress, "Receiving", rx.FileIndex <= 1);
                        break;

                    // Chunks are written in arrival order; progress is skipped when no start
                    // header has created rx.
                    case TypeFileData:
                        incoming.WriteChunk(payload);
                        rx?.AddBytes(payload.Length);
                        rx?.Report(rxProgress, "Receiving", false);
                        break;

                    case TypeFileEnd:
                        // Complete yields the finished path or null. A batch-level done report is
                        // made once rx counts as complete; otherwise only a per-file status is
                        // raised.
                        var done = incoming.Complete();
                        if (done != null)
                        {
                            if (rx != null && rx.IsComplete)
                                rx.ReportDone(rxProgress, "Received");
                            else
                                TransferStatus?.Invoke("Received " + Path.GetFileName(done));

                            FileReceived?.Invoke(done);
                        }

                        // While a clipboard batch is open, the buffer's LastRootPath is recorded
                        // once, compared case-insensitively, and only if it exists on disk as a
                        // file or folder.
                        if (clipBatchActive)
                        {
                            var staged = incoming.LastRootPath;
                            if (staged != null && (Directory.Exists(staged) || File.Exists(staged)))
                            {
                                bool alreadyPresent = false;
                                foreach (var p2 in clipBatch)
                                {
                                    if (string.Equals(p2, staged, StringComparison.OrdinalIgnoreCase))
                                    {
                                        alreadyPresent = true;
                                        break;
                                    }
                                }
                                if (!alreadyPresent)
                                    clipBatch.Add(staged);
                            }
                        }
                        break;

                    case TypeInput:
                        var inbound = Encoding.UTF8.GetString(payload);
                        // Host-initiated send (clipboard OR regular push):
                        // viewer receives into its own cache, then (for clipboard
                        // paste) places on its real clipboard.
                        if (inbound.StartsWith(ClipPrefix, StringComparison.Ordinal))
                        {
                            HandleIncomingClipboard(inbound, clipBatch, ref clipBatchActive);

                            // A clipboard END also closes out receive progress, and clearing rx
                            // makes the next file start a new TransferProgress.
                            if (inbound.StartsWith("CLIP|END", StringComparison.OrdinalIgnoreCase) && rx != null)
                            {
                                rx.ReportDone(rxProgress, "Received");
                                rx = null;
                            }
                        }
                        else if (inbound.StartsWith(XferCancelPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Only raises the event; stopping the outbound send is left to the
                            // subscriber.
                            OutboundCancelRequested?.Invoke();
                        }
                        else if (inbound.StartsWith(XferAbortedPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Host aborted its inbound file — discard partial.
                            incoming.Abort();
                            // An abort also drops the open clipboard batch, so items from the
                            // interrupted transfer are not offered through ClipboardFilesReady.
                            clipBatch.Clear();
                            clipBatchActive = false;
                            rx?.ReportCancelled(rxProgress, "(stopped by remote PC)");
                            rx = null;
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any failure other than cancellation ends the loop with this status.
            StatusChanged?.Invoke("Disconnected — remote PC closed the link");
            // The link is gone: release it, unless a reconnect has already replaced it.
            if (!ct.IsCancellationRequested && _channel == channel)
                await DisposeAsync();
        }
    }

    /// <summary>
    /// Applies one incoming CLIP line. clipBatchActive is passed by ref because BEGIN and END must
    /// change the receive loop's local flag.
    /// </summary>
    private void HandleIncomingClipboard(
        string line,
        List<string> clipBatch,
        ref bool clipBatchActive)
    {
        var parts = line.Split('|');
        if (parts.Length < 2) return;
        switch (parts[1].ToUpperInvariant())
        {
            case "BEGIN":
                clipBatch.Clear();
                clipBatchActive = true;
                TransferStatus?.Invoke("Receiving remote clipboard…");
                break;

            case "END":
                clipBatchActive = false;
                // Paths are checked for existence and deduplicated again, so only items still on
                // disk are published, and an empty result raises no event. Example: BEGIN, one
                // received folder, then END yields a one-item list.
                var ready = clipBatch
                    .Where(p => Directory.Exists(p) || File.Exists(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                clipBatch.Clear();
                if (ready.Count > 0)
                    ClipboardFilesReady?.Invoke(ready);
                break;

            // A T line with at least four fields takes its fourth field. Otherwise the last field
            // is used, which for "CLIP|TEXT|escaped" is the whole escaped text. A line with no
            // payload field is ignored.
            case "TEXT":
            case "T":
                string text;
                if (parts[1].Equals("T", StringComparison.OrdinalIgnoreCase) && parts.Length >= 4)
                    text = Uri.UnescapeDataString(parts[3]);
                else if (parts.Length >= 3)
                    text = Uri.UnescapeDataString(parts[^1]);
                else
                    break;
                // The clipboard is set synchronously on the WPF dispatcher thread, and failures
                // there are ignored while ClipboardTextApplied still fires. Without a current
                // Application, the clipboard is not touched.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    try { NativeClipboard.SetText(text); } catch { }
                });
                ClipboardTextApplied?.Invoke(text);
                TransferStatus?.Invoke("Remote text copied to your PC — paste with Ctrl+V");
                break;
        }
    }

    /// <summary>
    /// OnLoad decodes all pixels during EndInit, so the MemoryStream can be disposed on return.
    /// Freeze lets the image be used on the UI thread. Undecodable bytes return null, and the loop
    /// drops that frame.
    /// </summary>
    private static BitmapImage? LoadBitmap(byte[] jpeg)
    {
        try
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(jpeg);
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Cancels the receive loop's token and clears the session fields before closing the
    /// connection, so Send methods see IsConnected as false at once. Repeated calls find nothing
    /// left to release.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        _channel = null;
        _stream = null;
        if (_connection != null)
        {
            try { await _connection.DisposeAsync(); } catch { }
            _connection = null;
        }
        ConnectedEndpoint = null;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Wraps a TcpClient as IAsyncDisposable so the direct path can be stored in _connection
    /// alongside the relay session; errors from Close are ignored.
    /// </summary>
    private sealed class TcpConnectionHolder : IAsyncDisposable
    {
        private readonly TcpClient _tcp;
        public TcpConnectionHolder(TcpClient tcp) => _tcp = tcp;
        public ValueTask DisposeAsync()
        {
            try { _tcp.Close(); } catch { }
            return ValueTask.CompletedTask;
        }
    }
}
