using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using RenvoNex.Models;

namespace RenvoNex.Services;

/// <summary>
/// The host side of RemoteDesktopClient's protocol. Viewers reach it on a TCP port in 7070–7080
/// (LAN) or through a HOST registration on the NS relay; each connection is handshaken, accepted
/// or refused, and then served screen frames while its input, clipboard and files come in.
/// </summary>
public sealed class HostSessionServer : IDisposable
{
    private const byte TypeFrame = 1;
    private const byte TypeFileStart = 2;
    private const byte TypeFileData = 3;
    private const byte TypeFileEnd = 4;
    internal const byte TypeInput = 10;
    private const int LastPort = 7080;
    private static readonly TimeSpan AcceptWait = TimeSpan.FromSeconds(120);
    private static readonly TimeSpan RelaySettle = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RelayRetryPause = TimeSpan.FromSeconds(5);

    private readonly IdService _id;
    private readonly SettingsStore _settings;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public HostSessionServer(IdService id, SettingsStore settings)
    {
        _id = id;
        _settings = settings;
    }

    /// <summary>Raised for a viewer that needs a manual accept; the handler must Accept or Reject.</summary>
    public event Action<IncomingRequest>? IncomingRequested;

    /// <summary>
    /// Raised once per accepted session, before any frame is sent, so a subscriber can attach to
    /// the session's events without missing one.
    /// </summary>
    public event Action<HostSession>? SessionStarted;

    public int BoundPort { get; private set; }
    public bool IsListening => _listener != null;
    public bool RelayOnline { get; private set; }
    public string RelayStatus { get; private set; } = string.Empty;

    public void Start()
    {
        if (_listener != null) return;
        var first = _settings.Settings.ListenPort;
        for (var port = first; port <= Math.Max(first, LastPort); port++)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                continue;
            }
            _listener = listener;
            BoundPort = port;
            break;
        }
        if (_listener == null)
            throw new InvalidOperationException($"No free port for incoming sessions between {first} and {LastPort}.");

        _cts = new CancellationTokenSource();
        _ = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));
        _ = Task.Run(() => RelayLoopAsync(_cts.Token));
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
        RelayOnline = false;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch
            {
                try { await Task.Delay(200, ct); } catch { break; }
                continue;
            }
            tcp.NoDelay = true;
            tcp.SendBufferSize = 2 * 1024 * 1024;
            _ = Task.Run(() => ServeAsync(new RelaySession.Connection(tcp.GetStream(), disposable: tcp), ct));
        }
    }

    /// <summary>
    /// Keeps one HOST registration on the NS relay. The relay tells a waiting host nothing that
    /// RelaySession reports (at most a PING), so a registration still pending after RelaySettle
    /// counts as online. Each pairing is served like a TCP connection and registration starts again
    /// at once; so does a registration that drops after it settled, while one that fails before
    /// settling waits RelayRetryPause first.
    /// </summary>
    private async Task RelayLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var settled = false;
            try
            {
                var pending = RelaySession.ConnectAsync("HOST", _id.DeskId, ct, s => RelayStatus = s);
                if (await Task.WhenAny(pending, Task.Delay(RelaySettle, ct)) != pending)
                {
                    settled = true;
                    RelayOnline = true;
                    RelayStatus = "NS relay online — waiting for connect…";
                }
                var connection = await pending;
                RelayOnline = true;
                _ = Task.Run(() => ServeAsync(connection, ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                if (settled) continue;
                RelayOnline = false;
                RelayStatus = "NS relay offline — retrying… (" +
                              RelayEndpoints.HideInfrastructure(ex.Message).Replace('\n', ' ').Trim() + ")";
                try { await Task.Delay(RelayRetryPause, ct); } catch { break; }
            }
        }
        RelayOnline = false;
    }

    private async Task ServeAsync(RelaySession.Connection connection, CancellationToken serverCt)
    {
        await using var _ = connection;
        var stream = connection.Stream;
        try
        {
            using var helloCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
            helloCts.CancelAfter(TimeSpan.FromSeconds(30));
            var hello = (await NetworkProtocol.ReadLineAsync(stream, helloCts.Token)).Split('|');
            if (hello.Length < 4 || hello[0] != "NSRD" || hello[1] != "HELLO")
            {
                await NetworkProtocol.WriteLineAsync(stream, "NSRD|DENY|Bad hello", serverCt);
                return;
            }

            var remoteId = Digits(hello[2]);
            var alias = Uri.UnescapeDataString(hello[3]);
            // The password is the rest of the line, so one containing '|' still compares whole.
            var password = hello.Length > 4 ? string.Join('|', hello[4..]) : string.Empty;
            var settings = _settings.Settings;

            if (IsBlacklisted(settings.Blacklist, remoteId))
            {
                await NetworkProtocol.WriteLineAsync(stream, "NSRD|DENY|This PC does not accept your Desk ID.", serverCt);
                return;
            }

            var unattended = settings.AllowUnattendedAccess
                             && !string.IsNullOrEmpty(settings.UnattendedPassword)
                             && password == settings.UnattendedPassword;
            var profile = settings.PermissionProfile;
            if (settings.RequireAccept && !unattended)
            {
                await NetworkProtocol.WriteLineAsync(stream, "NSRD|WAITING", serverCt);
                var (ok, chosen) = await AskAsync(remoteId, alias, serverCt);
                if (!ok)
                {
                    await NetworkProtocol.WriteLineAsync(stream, "NSRD|DENY|The other PC did not accept the connection.", serverCt);
                    return;
                }
                profile = chosen;
            }

            string okLine;
            try
            {
                var (w, h) = ScreenCaptureService.GetScreenSize();
                okLine = $"NSRD|OK|{w}|{h}";
            }
            catch
            {
                okLine = "NSRD|OK";
            }
            await NetworkProtocol.WriteLineAsync(stream, okLine, serverCt);

            await RunSessionAsync(stream, remoteId, alias, GrantFor(profile, settings), serverCt);
        }
        catch
        {
            // A viewer that vanished mid-handshake or mid-session: the connection is closed below.
        }
    }

    private async Task<(bool Ok, string Profile)> AskAsync(string remoteId, string alias, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<(bool Ok, string Profile)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var request = new IncomingRequest(remoteId, alias, tcs);
        var handler = IncomingRequested;
        if (handler is null)
            request.Reject();
        else
            // The handler may block until the user answers, so it runs off this connection's task.
            _ = Task.Run(() =>
            {
                try { handler(request); }
                catch { request.Reject(); }
            });

        try
        {
            return await tcs.Task.WaitAsync(AcceptWait, ct);
        }
        catch (TimeoutException)
        {
            request.Reject();
            return (false, string.Empty);
        }
    }

    private static bool IsBlacklisted(string blacklist, string remoteId) =>
        remoteId.Length > 0 && (blacklist ?? string.Empty)
            .Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Any(entry => Digits(entry) == remoteId);

    private static SessionPermissions GrantFor(string profile, AppSettings s)
    {
        var grant = profile switch
        {
            "View Only" => new SessionPermissions { Profile = "View Only" },
            "Custom" => new SessionPermissions
            {
                Profile = "Custom",
                Control = s.AllowInputControl,
                Clipboard = s.AllowClipboard,
                Files = s.AllowFileTransfer,
                Audio = s.AllowAudio,
            },
            _ => new SessionPermissions { Profile = "Full Access", Control = true, Clipboard = true, Files = true, Audio = true },
        };
        grant.Privacy = s.BlankHostScreen;
        grant.Lock = s.BlockRemoteInput;
        return grant;
    }

    private async Task RunSessionAsync(Stream stream, string remoteId, string alias, SessionPermissions grant,
        CancellationToken serverCt)
    {
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
        var channel = new SessionChannel(stream);
        var session = new HostSession(remoteId, alias, grant, channel, sessionCts);
        try
        {
            try { SessionStarted?.Invoke(session); } catch { /* a failing window must not end the session */ }

            var s = _settings.Settings;
            var controller = new SessionStreamController(s.Quality, s.FrameRate, s.BandwidthLimitKbps);
            var frames = StreamFramesAsync(channel, controller, s.ShowRemoteCursor, sessionCts.Token);
            var input = ReceiveAsync(channel, session, controller, sessionCts.Token);
            await Task.WhenAny(frames, input);
            sessionCts.Cancel();
            try { await Task.WhenAll(frames, input); } catch { }
        }
        finally
        {
            await channel.DisposeAsync();
            session.RaiseEnded();
        }
    }

    private static async Task StreamFramesAsync(SessionChannel channel, SessionStreamController controller,
        bool drawCursor, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var profile = controller.GetProfile();
                var clock = Stopwatch.StartNew();
                byte[] jpeg;
                try
                {
                    jpeg = ScreenCaptureService.CaptureJpeg(profile.MaxWidth, profile.JpegQuality, drawCursor);
                }
                catch
                {
                    // Locked desktop, secure desktop or no screen: try again shortly.
                    await Task.Delay(1000, ct);
                    continue;
                }

                await channel.WriteAsync(TypeFrame, jpeg, ct);
                var spent = clock.Elapsed;
                controller.NoteFrameTiming(jpeg.Length, spent);
                var wait = profile.FrameInterval - spent;
                var throttle = controller.BandwidthThrottleDelay(jpeg.Length, spent);
                if (throttle > wait) wait = throttle;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task ReceiveAsync(SessionChannel channel, HostSession session,
        SessionStreamController controller, CancellationToken ct)
    {
        var grant = session.Grant;
        var incoming = new IncomingFileBuffer();
        var clipBatch = new List<string>();
        var clipBatchActive = false;
        TransferProgress? rx = null;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var (type, payload) = await channel.ReadAsync(ct);
                switch (type)
                {
                    case TypeFileStart when grant.Files:
                        var path = incoming.Begin(Encoding.UTF8.GetString(payload));
                        rx = TransferProgress.Continue(rx, incoming.LastRootName ?? Path.GetFileName(path),
                            incoming.BatchTotalBytes, incoming.ExpectedSize);
                        rx.StartFile(Path.GetFileName(path));
                        rx.Report(session.Progress, "Receiving", rx.FileIndex <= 1);
                        break;

                    case TypeFileStart:
                        // Refused by the grant: the viewer's cancel path ends its send.
                        await channel.WriteTextAsync(TypeInput, "XFER|CANCEL", ct);
                        break;

                    case TypeFileData when grant.Files:
                        incoming.WriteChunk(payload);
                        rx?.AddBytes(payload.Length);
                        rx?.Report(session.Progress, "Receiving", false);
                        break;

                    case TypeFileEnd when grant.Files:
                        var done = incoming.Complete();
                        if (done == null) break;
                        if (rx != null && rx.IsComplete)
                            rx.ReportDone(session.Progress, "Received");
                        else
                            session.RaiseMessage("Received " + Path.GetFileName(done));
                        var staged = incoming.LastRootPath;
                        if (clipBatchActive && staged != null && !clipBatch.Contains(staged, StringComparer.OrdinalIgnoreCase))
                            clipBatch.Add(staged);
                        break;

                    case TypeInput:
                        var line = Encoding.UTF8.GetString(payload);
                        var parts = line.Split('|');
                        try
                        {
                            switch (parts[0])
                            {
                                case "INP" when grant.Control && parts.Length > 1:
                                    if (parts[1] == "COPY")
                                        await CopyToViewerAsync(channel, grant, ct);
                                    else
                                        Win32Input.Inject(parts);
                                    break;
                                case "QUAL" when parts.Length >= 3:
                                    controller.ApplyRemotePreference(parts[1], int.TryParse(parts[2], out var fps) ? fps : 0);
                                    break;
                                case "CLIP" when grant.Clipboard && parts.Length > 1:
                                    switch (parts[1])
                                    {
                                        case "TEXT" when parts.Length >= 3:
                                            NativeClipboard.SetText(Uri.UnescapeDataString(parts[2]));
                                            session.RaiseMessage("Text from the viewer is on this PC's clipboard");
                                            break;
                                        case "PASTE" when grant.Control:
                                            Win32Input.Paste();
                                            break;
                                        case "BEGIN":
                                            clipBatch.Clear();
                                            clipBatchActive = grant.Files;
                                            break;
                                        case "END":
                                            clipBatchActive = false;
                                            if (rx != null)
                                            {
                                                rx.ReportDone(session.Progress, "Received");
                                                rx = null;
                                            }
                                            var ready = clipBatch.Where(p => Directory.Exists(p) || File.Exists(p)).ToList();
                                            clipBatch.Clear();
                                            if (ready.Count == 0) break;
                                            NativeClipboard.SetFiles(ready);
                                            if (parts.Length > 2 && parts[2] == "1" && grant.Control)
                                                Win32Input.Paste();
                                            break;
                                    }
                                    break;
                                case "XFER" when parts.Length > 1 && parts[1] == "CANCEL":
                                    session.CancelSend();
                                    break;
                                case "XFER" when parts.Length > 1 && parts[1] == "ABORTED":
                                    incoming.Abort();
                                    clipBatch.Clear();
                                    clipBatchActive = false;
                                    rx?.ReportCancelled(session.Progress, "(stopped by the viewer)");
                                    rx = null;
                                    break;
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch
                        {
                            // Input or the clipboard can fail (secure desktop, clipboard in use, no
                            // Windows); that one line is lost and the session goes on.
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally
        {
            // A file still open when the viewer leaves is partial, so it is not kept.
            incoming.Abort();
        }
    }

    /// <summary>Ctrl+C on this PC, then the copied text goes to the viewer.</summary>
    private static async Task CopyToViewerAsync(SessionChannel channel, SessionPermissions grant, CancellationToken ct)
    {
        if (!grant.Clipboard) return;
        var before = NativeClipboard.Sequence();
        Win32Input.Chord(0x11, 'C');
        for (var i = 0; i < 10 && NativeClipboard.Sequence() == before; i++)
            await Task.Delay(50, ct);
        var text = NativeClipboard.TryReadText();
        if (!string.IsNullOrEmpty(text))
            await channel.WriteTextAsync(TypeInput, "CLIP|TEXT|" + Uri.EscapeDataString(text), ct);
    }

    private static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>Input injection through SendInput; coordinates are physical screen pixels.</summary>
    private static class Win32Input
    {
        private const uint InputMouse = 0;
        private const uint InputKeyboard = 1;
        private const uint MouseMove = 0x0001;
        private const uint MouseAbsolute = 0x8000;
        private const uint MouseWheel = 0x0800;
        private const uint KeyExtended = 0x0001;
        private const uint KeyUp = 0x0002;
        private const uint KeyUnicode = 0x0004;

        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            public uint Type;
            public InputUnion U;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeybdInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            public int Dx;
            public int Dy;
            public int MouseData;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeybdInput
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        [DllImport("sas.dll")]
        private static extern void SendSAS(bool asUser);

        /// <summary>One INP line, already split at '|'.</summary>
        public static void Inject(string[] p)
        {
            switch (p[1])
            {
                case "M" when p.Length >= 4:
                    Mouse(MouseMove, 0, p[2], p[3]);
                    break;
                case "D" when p.Length >= 5:
                    Mouse(ButtonFlag(p[2], down: true), 0, p[3], p[4]);
                    break;
                case "U" when p.Length >= 5:
                    Mouse(ButtonFlag(p[2], down: false), 0, p[3], p[4]);
                    break;
                case "W" when p.Length >= 5:
                    Mouse(MouseWheel, int.Parse(p[2]), p[3], p[4]);
                    break;
                case "KD" when p.Length >= 3:
                    Send(Key((ushort)int.Parse(p[2]), false));
                    break;
                case "KU" when p.Length >= 3:
                    Send(Key((ushort)int.Parse(p[2]), true));
                    break;
                case "CH" when p.Length >= 3:
                    Char(int.Parse(p[2]));
                    break;
                case "CAD":
                    // Windows takes Ctrl+Alt+Del only from SendSAS, which needs a service or the
                    // SoftwareSASGeneration policy.
                    SendSAS(false);
                    break;
            }
        }

        public static void Paste() => Chord(0x11, 'V');

        public static void Chord(ushort modifier, char key) =>
            Send(Key(modifier, false), Key(key, false), Key(key, true), Key(modifier, true));

        private static uint ButtonFlag(string button, bool down) => button switch
        {
            "R" => down ? 0x0008u : 0x0010u,
            "M" => down ? 0x0020u : 0x0040u,
            _ => down ? 0x0002u : 0x0004u,
        };

        private static void Mouse(uint flags, int data, string xs, string ys)
        {
            var (w, h) = ScreenCaptureService.GetScreenSize();
            var x = Math.Clamp(int.Parse(xs), 0, w - 1);
            var y = Math.Clamp(int.Parse(ys), 0, h - 1);
            // Absolute coordinates run 0–65535 across the primary screen.
            Send(new Input
            {
                Type = InputMouse,
                U = new InputUnion
                {
                    Mouse = new MouseInput
                    {
                        Dx = x * 65535 / Math.Max(1, w - 1),
                        Dy = y * 65535 / Math.Max(1, h - 1),
                        MouseData = data,
                        Flags = flags | MouseMove | MouseAbsolute,
                    }
                }
            });
        }

        /// <summary>Enter and Tab go as keys, since many programs ignore them as Unicode input.</summary>
        private static void Char(int codePoint)
        {
            if (codePoint is '\r' or '\n' or '\t')
            {
                var vk = (ushort)(codePoint == '\t' ? 0x09 : 0x0D);
                Send(Key(vk, false), Key(vk, true));
                return;
            }
            foreach (var unit in char.ConvertFromUtf32(codePoint))
            {
                Send(Unicode(unit, false), Unicode(unit, true));
            }
        }

        private static Input Unicode(char unit, bool up) => new()
        {
            Type = InputKeyboard,
            U = new InputUnion { Keyboard = new KeybdInput { Scan = unit, Flags = KeyUnicode | (up ? KeyUp : 0) } }
        };

        private static Input Key(ushort vk, bool up) => new()
        {
            Type = InputKeyboard,
            U = new InputUnion { Keyboard = new KeybdInput { Vk = vk, Flags = (IsExtended(vk) ? KeyExtended : 0) | (up ? KeyUp : 0) } }
        };

        /// <summary>Navigation keys, Insert/Delete, the Windows keys and numpad divide.</summary>
        private static bool IsExtended(ushort vk) => vk is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D or 0x6F;

        private static void Send(params Input[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }
}

/// <summary>
/// One accepted incoming session, for the host's session window: who it is, what they may do,
/// files to send, and the transfer progress, messages and end to show.
/// </summary>
public sealed class HostSession
{
    private readonly SessionChannel _channel;
    private readonly CancellationTokenSource _sessionCts;
    private CancellationTokenSource? _sendCts;
    private int _ended;

    internal HostSession(string remoteId, string remoteAlias, SessionPermissions grant, SessionChannel channel,
        CancellationTokenSource sessionCts)
    {
        RemoteId = remoteId;
        RemoteAlias = string.IsNullOrWhiteSpace(remoteAlias) ? remoteId : remoteAlias;
        Grant = grant;
        _channel = channel;
        _sessionCts = sessionCts;
        Progress = new ReportProgress(u => TransferProgressChanged?.Invoke(u));
    }

    public string RemoteId { get; }
    public string RemoteAlias { get; }
    public SessionPermissions Grant { get; }

    public event Action<TransferUpdate>? TransferProgressChanged;
    public event Action<string>? TransferStatus;
    public event Action? Ended;

    internal IProgress<TransferUpdate> Progress { get; }

    public void Disconnect()
    {
        try { _sessionCts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Sends a file or a whole folder to the viewer. A cancel, from either side, tells the viewer
    /// to drop the partial file and rethrows.
    /// </summary>
    public async Task SendAsync(string path)
    {
        if (!Grant.Files)
            throw new InvalidOperationException("File transfer is off for this session.");
        var isFolder = Directory.Exists(path);
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var batch = new TransferProgress(name, TransferProgress.Measure(path),
            isFolder ? TransferProgress.CountFiles(path) : 1);
        using var send = CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
        _sendCts = send;
        try
        {
            if (isFolder)
            {
                await _channel.SendFolderAsync(path, Progress, batch, send.Token);
                batch.ReportDone(Progress, "Sent folder");
            }
            else
            {
                await _channel.SendFileAsync(path, name, Progress, batch, send.Token);
                batch.ReportDone(Progress, "Sent");
            }
        }
        catch (OperationCanceledException)
        {
            batch.ReportCancelled(Progress);
            // Bound to the session, so a session that ended meanwhile does not leave this waiting.
            try { await _channel.WriteTextAsync(HostSessionServer.TypeInput, "XFER|ABORTED", _sessionCts.Token); } catch { }
            throw;
        }
        finally
        {
            _sendCts = null;
        }
    }

    /// <summary>Stops this side's send and asks the viewer to stop its own.</summary>
    public void CancelTransfer()
    {
        CancelSend();
        _ = _channel.WriteTextAsync(HostSessionServer.TypeInput, "XFER|CANCEL");
    }

    internal void CancelSend()
    {
        try { _sendCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    internal void RaiseMessage(string message) => TransferStatus?.Invoke(message);

    internal void RaiseEnded()
    {
        if (Interlocked.Exchange(ref _ended, 1) == 0)
            Ended?.Invoke();
    }

    /// <summary>Reports on the caller's thread, in order, unlike Progress&lt;T&gt; with no UI context.</summary>
    private sealed class ReportProgress(Action<TransferUpdate> report) : IProgress<TransferUpdate>
    {
        public void Report(TransferUpdate value) => report(value);
    }
}
