/*
 * Wires together the host session server, LAN discovery, the in-process and WebSocket relays, UPnP
 * mapping and the Desk ID directory, and turns incoming requests and sessions into UI on the WPF
 * dispatcher. Start binds the host first and feeds its bound port to the firewall, the relays,
 * UPnP and the periodic directory publisher, which refresh InternetStatus as they finish. On the
 * client side, a typed target is either parsed as host[:port] or treated as a Desk ID and resolved
 * through LAN discovery, then tried over direct TCP endpoints, with the NS relay as the fallback.
 * Dispose unhooks the host events and tears everything down.
 */
using System.Net;
using RenvoNex.Models;
using RenvoNex.Views.Dialogs;
using RenvoNex.Views.Session;

namespace RenvoNex.Services;

public sealed class RemoteDesktopRuntime : IDisposable
{
    public DiscoveryService Discovery { get; }
    public HostSessionServer Host { get; }
    public IdService Id { get; }
    public SettingsStore Settings { get; }
    public UpnpPortMapper Upnp { get; } = new();
    public InProcessRelay Relay { get; } = new();
    public HttpWsRelay WsRelay { get; } = new();
    public string LocalIpAddress { get; private set; } = "127.0.0.1";
    public string InternetStatus { get; private set; } = "Checking…";
    public string? LastPublishedPublicIp { get; private set; }
    /// <summary>
    /// Cancels the periodic directory publisher; replaced each time StartDirectoryPublisher runs.
    /// </summary>
    private CancellationTokenSource? _directoryCts;
    /// <summary>The input locks of running sessions, touched on the UI thread only.</summary>
    private readonly List<LocalInputLock> _inputLocks = new();

    /// <summary>
    /// The local IP is read once here so the discovery callback has a value before Start runs;
    /// Start and each directory publish read it again.
    /// </summary>
    public RemoteDesktopRuntime(IdService id, SettingsStore settings)
    {
        Id = id;
        Settings = settings;
        LocalIpAddress = NetworkHelper.GetPreferredLocalIp() ?? "127.0.0.1";
        // Discovery gets delegates rather than values, so each announcement reads the current
        // port, alias and local IP.
        Discovery = new DiscoveryService(id.DeskId, () => Settings.Settings.ListenPort, () => Settings.Settings.Alias, () => LocalIpAddress);
        Host = new HostSessionServer(id, settings);
        Host.IncomingRequested += OnIncomingRequested;
        Host.SessionStarted += OnSessionStarted;
    }

    public void Start()
    {
        LocalIpAddress = NetworkHelper.GetPreferredLocalIp() ?? "127.0.0.1";
        try
        {
            // Host.Start runs first because every later step needs its bound port; if it throws,
            // discovery, relays and publishing are all skipped and only the dialog below is shown.
            Host.Start();

            // A zero BoundPort falls back to the configured port; the chosen port is saved so the
            // next run asks for the same one.
            var boundPort = Host.BoundPort > 0 ? Host.BoundPort : Settings.Settings.ListenPort;
            Settings.Settings.ListenPort = boundPort;
            Settings.Save();
            NetworkHelper.TryAllowFirewall(boundPort, DiscoveryService.Port);
            // Opens a fixed extra firewall port under the relay rule name, separate from the
            // session and discovery ports.
            NetworkHelper.TryAllowFirewallPort(7100, "NS Remote Relay");

            Discovery.Start();

            // Not awaited, so Start returns at once while the relay and UPnP work goes on in the
            // background; faults in that task are not observed here.
            _ = StartRelayAndInternetAsync(boundPort);
            StartDirectoryPublisher(boundPort);
        }
        catch (Exception ex)
        {
            NsDialog.Show(
                ex.Message + "\n\nTip: Open Task Manager and end all RenvoNex processes, then start once only.",
                "NS Remote Desktop",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The relay is started and awaited before UPnP mapping so that OpenInternetPortAsync can fold
    /// the relay's status into InternetStatus.
    /// </summary>
    private async Task StartRelayAndInternetAsync(int sessionPort)
    {
        try { InternetStatus = "NS relay: connecting as host…"; } catch { /* ignore */ }
        await Relay.TryStartAsync();
        WsRelay.TryStart();
        await OpenInternetPortAsync(sessionPort);
    }

    public async Task OpenInternetPortAsync(int? tcpPort = null)
    {
        // Same port rule as Start: an explicit port wins, then the bound port, then the configured
        // port.
        var port = tcpPort ?? (Host.BoundPort > 0 ? Host.BoundPort : Settings.Settings.ListenPort);
        InternetStatus = "Opening router port (UPnP)…";
        try
        {
            await Upnp.TryMapAsync(port, DiscoveryService.Port);
            // Builds a status like "relay status · UPnP status"; the relay part is left out unless
            // the relay is running and has a non-blank status.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Relay.Status) && Relay.IsRunning)
                parts.Add(Relay.Status);
            parts.Add(Upnp.Status);
            InternetStatus = string.Join(" · ", parts);
            await PublishDirectoryAsync(port);
        }
        catch (Exception ex)
        {
            InternetStatus = "Internet port: " + ex.Message;
        }
    }

    private void StartDirectoryPublisher(int port)
    {
        // Cancels any earlier publisher loop so only one runs at a time.
        _directoryCts?.Cancel();
        _directoryCts = new CancellationTokenSource();
        var ct = _directoryCts.Token;
        // Publishes right away and then every two minutes; publish errors are swallowed so one
        // failure does not stop the loop, and cancellation during the delay ends it.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await PublishDirectoryAsync(port, ct); }
                catch { /* directory optional */ }
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(2), ct);
                }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    public async Task PublishDirectoryAsync(int? tcpPort = null, CancellationToken ct = default)
    {
        var port = tcpPort ?? (Host.BoundPort > 0 ? Host.BoundPort : Settings.Settings.ListenPort);
        // Keeps the previous local IP when no preferred address is found now.
        LocalIpAddress = NetworkHelper.GetPreferredLocalIp() ?? LocalIpAddress;
        string? publicIp = null;
        try
        {
            // The router's external IP from UPnP is preferred; only when it is blank is a
            // public-IP lookup made, and a failure there leaves publicIp null.
            if (!string.IsNullOrWhiteSpace(Upnp.RouterExternalIp))
                publicIp = Upnp.RouterExternalIp;
            publicIp ??= await NetworkHelper.GetPublicIpAsync(ct);
        }
        catch { /* optional */ }

        LastPublishedPublicIp = publicIp;
        try
        {
            // Publishes even when no public IP is known, so the Desk ID is still registered with
            // the local IP and port.
            await DeskDirectoryService.PublishAsync(Id.DeskId, Settings.Settings.Alias, publicIp, LocalIpAddress, port, ct);
            var dir = string.IsNullOrWhiteSpace(publicIp)
                ? "Desk ID registered (no public IP yet)"
                : $"Desk ID online — {publicIp}:{port}";
            // The UPnP status is prefixed only after UPnP has been tried; "Not tried" or blank
            // leaves just the directory text.
            InternetStatus = string.IsNullOrWhiteSpace(Upnp.Status) || Upnp.Status == "Not tried"
                ? dir
                : Upnp.Status + " · " + dir;
        }
        catch (Exception ex)
        {
            InternetStatus = "Directory publish failed: " + ex.Message;
        }
    }

    public void Dispose()
    {
        Host.IncomingRequested -= OnIncomingRequested;
        Host.SessionStarted -= OnSessionStarted;
        // Input locks are released before the relays and host go down, so local input is not left
        // locked.
        foreach (var inputLock in _inputLocks) inputLock.Dispose();
        _inputLocks.Clear();
        try { _directoryCts?.Cancel(); } catch { /* ignore */ }
        try { WsRelay.Dispose(); } catch { /* ignore */ }
        try { Relay.Dispose(); } catch { /* ignore */ }
        // UPnP disposal is async; the wait is capped at two seconds so Dispose cannot hang on the
        // router.
        try { Upnp.DisposeAsync().AsTask().Wait(2000); } catch { /* ignore */ }
        Discovery.Dispose();
        Host.Dispose();
    }

    /// <summary>
    /// Runs the accept/reject dialog on the UI thread; without an application dispatcher there is
    /// no UI, so the request is rejected.
    /// </summary>
    private void OnIncomingRequested(IncomingRequest request)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            request.Reject();
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so the host thread that raised the request is held until the
            // user decides.
            dispatcher.Invoke(() => OnIncomingRequested(request));
            return;
        }

        try
        {
            // The main window is restored and brought forward and its title changed so the modal
            // dialog is noticed; the title is put back after the dialog closes.
            var main = System.Windows.Application.Current?.MainWindow;
            if (main is not null)
            {
                if (main.WindowState == System.Windows.WindowState.Minimized)
                    main.WindowState = System.Windows.WindowState.Normal;
                main.Activate();
                main.Title = "INCOMING — NS Remote Desktop";
            }

            var dlg = new IncomingConnectionDialog(IdService.FormatDisplay(request.RemoteId), request.RemoteAlias)
            {
                Topmost = true,
                ShowActivated = true,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
            };
            var ok = dlg.ShowDialog() == true;
            if (main is not null) main.Title = "NS Remote Desktop";

            // Only an explicit true from the dialog accepts, with the profile the user picked;
            // closing it, false, or any exception rejects.
            if (ok) request.Accept(dlg.SelectedProfile);
            else request.Reject();
        }
        catch
        {
            request.Reject();
        }
    }

    /// <summary>
    /// Each accepted incoming session is written to the history as incoming and gets the host
    /// session window, and the privacy cover and the local input lock while its grant asks for
    /// them. The session's events are subscribed here, on the raising thread, before its first
    /// frame; the UI work is queued to the dispatcher in order, so the window exists before any
    /// update reaches it.
    /// </summary>
    private void OnSessionStarted(HostSession session)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null) return;

        // These locals are captured by the handlers below; they are assigned only inside the
        // queued UI block, so the null checks let each handler act on whatever has been created.
        SessionHistoryEntry? entry = null;
        HostSessionControlWindow? window = null;
        PrivacyCoverWindow? cover = null;
        LocalInputLock? inputLock = null;
        session.TransferProgressChanged += u => dispatcher.BeginInvoke(() => window?.ShowTransferProgress(u));
        session.TransferStatus += m => dispatcher.BeginInvoke(() => window?.AppendTransfer(m));
        session.Ended += () => dispatcher.BeginInvoke(() =>
        {
            if (entry is not null) AppServices.Instance.Sessions.End(entry);
            cover?.Close();
            // Removing from the list first means an input lock is disposed at most once, whether
            // by session end or by Dispose.
            if (inputLock is not null && _inputLocks.Remove(inputLock)) inputLock.Dispose();
            window?.CloseFromSessionEnd();
        });
        dispatcher.BeginInvoke(() =>
        {
            entry = AppServices.Instance.Sessions.Start(session.RemoteId, session.RemoteAlias, incoming: true);
            if (session.Grant.Privacy)
            {
                cover = new PrivacyCoverWindow();
                cover.Show();
            }
            if (session.Grant.Lock)
                _inputLocks.Add(inputLock = new LocalInputLock());
            window = new HostSessionControlWindow(session.RemoteAlias, IdService.FormatDisplay(session.RemoteId),
                session.Disconnect, session.Grant, session.SendAsync, session.CancelTransfer);
            window.Show();
        });
    }

    /// <summary>
    /// Turns user input into a (host, port, alias) target without connecting. "pc.local:7075" gives
    /// ("pc.local", 7075, "pc.local"); a bad port text such as "pc.local:x" falls back to the
    /// configured listen port.
    /// </summary>
    public async Task<(string Host, int Port, string Alias)> ResolveTargetAsync(
        string input,
        CancellationToken ct = default)
    {
        input = input.Trim();
        if (LooksLikeHost(input))
        {
            var host = input;
            var port = Settings.Settings.ListenPort;
            // A bare address that parses as an IP is not split, so IPv6 colons are kept as part of
            // the host.
            if (input.Contains(':') && !IPAddress.TryParse(input, out _))
            {
                var colon = input.LastIndexOf(':');
                host = input[..colon];
                if (!int.TryParse(input[(colon + 1)..], out port))
                    port = Settings.Settings.ListenPort;
            }
            return (host, port, host);
        }

        // Non-digits are dropped, so "123 456 789" and "123-456-789" both become "123456789";
        // fewer than six digits is rejected, as is this PC's own ID.
        var deskId = new string(input.Where(char.IsDigit).ToArray());
        if (deskId.Length < 6)
            throw new InvalidOperationException("Enter a Desk ID or IP address (e.g. 192.168.1.10).");
        if (deskId == Id.DeskId)
            throw new InvalidOperationException("That is this computer's Desk ID. Enter the other PC's ID or IP.");

        // LAN discovery gets six seconds; the directory is asked only when no peer answers.
        var peer = await DiscoveryService.FindPeerAsync(deskId, TimeSpan.FromSeconds(6), ct);
        if (peer is not null)
            return (peer.IpAddress, peer.TcpPort, peer.Alias);

        var fromDir = await DeskDirectoryService.LookupAsync(deskId, ct);
        if (fromDir is not null)
        {
            // The published public IP is preferred over the local IP; if both are blank the lookup
            // counts as not found.
            var host = !string.IsNullOrWhiteSpace(fromDir.PublicIp) ? fromDir.PublicIp! : fromDir.LocalIp!;
            if (!string.IsNullOrWhiteSpace(host))
                return (host, fromDir.TcpPort, string.IsNullOrWhiteSpace(fromDir.Alias) ? host : fromDir.Alias!);
        }

        throw new InvalidOperationException(
            $"Could not find Desk ID {IdService.FormatDisplay(deskId)}.\n\n" +
            "LAN: both PCs on same Wi‑Fi with NS Remote Desktop running.\n" +
            "Internet: other PC must be online (registers Desk ID on NS server).\n" +
            "If still failing, use Home → Copy Internet (IP:port).");
    }

    /// <summary>
    /// Connects the client to the target, reporting progress through status. Host input tries one
    /// host on an explicit port, or on each of the eleven ports 7070–7080 when none is given. A
    /// Desk ID found on the LAN tries its announced IP and, if different, the packet source IP on
    /// its announced port; a Desk ID not found goes to the relay retry loop.
    /// </summary>
    public async Task ConnectClientAsync(
        RemoteDesktopClient client,
        string input,
        string password,
        Action<string> status,
        CancellationToken ct = default)
    {
        input = input.Trim();
        var ports = new List<int>();
        var candidates = new List<string>();
        string alias = input;

        if (LooksLikeHost(input))
        {
            var host = input;
            var explicitPort = 0;
            if (input.Contains(':') && !IPAddress.TryParse(input, out _))
            {
                var colon = input.LastIndexOf(':');
                host = input[..colon];
                // A port that does not parse leaves explicitPort at 0, which selects the port
                // scan.
                int.TryParse(input[(colon + 1)..], out explicitPort);
            }
            candidates.Add(host);
            alias = host;
            if (explicitPort > 0)
                ports.Add(explicitPort);
            else
                for (var p = 7070; p <= 7080; p++)
                    ports.Add(p);
        }
        else
        {
            var deskId = new string(input.Where(char.IsDigit).ToArray());
            if (deskId.Length < 6)
                throw new InvalidOperationException("Enter a Desk ID or IP address (e.g. 192.168.1.10).");
            if (deskId == Id.DeskId)
                throw new InvalidOperationException("That is this computer's Desk ID. Enter the other PC's ID or IP.");

            status("Searching LAN for " + IdService.FormatDisplay(deskId) + "…");
            var peer = await DiscoveryService.FindPeerAsync(deskId, TimeSpan.FromSeconds(3), ct);
            if (peer is not null)
            {
                alias = peer.Alias;
                candidates.Add(peer.IpAddress);
                if (!string.Equals(peer.SourceIp, peer.IpAddress, StringComparison.OrdinalIgnoreCase))
                    candidates.Add(peer.SourceIp);
                ports.Add(peer.TcpPort);
            }
            else
            {
                // LAN discovery failed — go straight to NS relay (internet)
                status("Connecting Desk ID " + IdService.FormatDisplay(deskId) + " via NS relay…");
                await ConnectViaRelayWithRetryAsync(client, deskId, password, status, ct);
                return;
            }
        }

        // Any candidate that is not a private or loopback IPv4 address marks the target as remote,
        // which gives a longer connect timeout and the internet hint on failure.
        var knownWan = candidates.Any(IsLikelyPublicIp);
        var connectTimeout = knownWan
            ? TimeSpan.FromSeconds(6)
            : TimeSpan.FromSeconds(5);

        Exception? last = null;
        var tried = new List<string>();
        // Blank and duplicate candidates are skipped; each host is tried on every port in turn
        // until one connects.
        foreach (var host in candidates.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
        {
            var targetDeskId = host;
        foreach (var port in ports)
        {
            var endpoint = $"{targetDeskId}:{port}";
            tried.Add(endpoint);
            try
            {
                status($"Connecting to {endpoint}…");
                await client.ConnectAsync(
                    targetDeskId,
                    port,
                    Id.DeskId,
                    Settings.Settings.Alias,
                    password,
                    ct,
                    connectTimeout);
                status($"Connected via {endpoint} ({alias})");
                return;
            }
            catch (Exception ex) when (!ex.Message.StartsWith(RemoteDesktopClient.RejectedPrefix, StringComparison.Ordinal))
            {
                last = ex;
                status($"Failed {endpoint}");
                // The client is disposed after each failed attempt so the next endpoint starts
                // fresh.
                await client.DisposeAsync();
            }
        }
        }

        // Only reached for a Desk ID whose LAN peer was found but could not be reached directly;
        // one relay attempt is made, without the retry loop.
        var digits = new string(input.Where(char.IsDigit).ToArray());
        if (!LooksLikeHost(input) && digits.Length >= 6)
        {
            try
            {
                status("Trying NS relay…");
                await client.ConnectViaRelayAsync(digits, Id.DeskId, Settings.Settings.Alias, password, ct);
                status("Connected via NS relay (" + IdService.FormatDisplay(digits) + ")");
                return;
            }
            catch (Exception ex) when (!ex.Message.StartsWith(RemoteDesktopClient.RejectedPrefix, StringComparison.Ordinal))
            {
                last = ex;
            }
        }

        var hint = knownWan
            ? "Internet path blocked.\n\nBoth PCs need this update. Keep the remote PC on Ready so it registers on the NS relay.\n\nhttps://support.example/  ·  0300-0000000 / 0300-0000001"
            : "Do this on the OTHER PC (the one showing Ready):\n1. Home must show Ready — use that exact LAN IP:port\n2. Only one NS Remote Desktop running (Task Manager)\n3. Same Wi‑Fi/LAN";
        // The message lists at most four tried endpoints, with "…" when there were more, then the
        // described last error with infrastructure details hidden, then the hint.
        throw new InvalidOperationException(
            $"Cannot reach remote PC ({string.Join(", ", tried.Take(4))}{(tried.Count > 4 ? "…" : "")}).\n\n" +
            $"{RelayEndpoints.HideInfrastructure(DescribeConnectError(last))}\n\n{hint}");
    }

    /// <summary>
    /// How long relay retries go on: three minutes when the desk reports online, 45 seconds when
    /// offline or unknown.
    /// </summary>
    private static readonly TimeSpan RelayRetryWindowOnline = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan RelayRetryWindowUnknown = TimeSpan.FromSeconds(45);

    private async Task ConnectViaRelayWithRetryAsync(
        RemoteDesktopClient client, string deskId, string password,
        Action<string> status, CancellationToken ct)
    {
        var display = IdService.FormatDisplay(deskId);
        var started = DateTime.UtcNow;
        Exception? last;
        // Each loop makes one relay attempt; cancellation and rejections propagate, while other
        // failures lead to a presence check and a retry. With presence Offline, attempts three
        // seconds apart stop once 45 seconds have passed since the first try.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await client.ConnectViaRelayAsync(deskId, Id.DeskId, Settings.Settings.Alias, password, ct);
                status($"Connected via NS relay ({display})");
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (!ex.Message.StartsWith(RemoteDesktopClient.RejectedPrefix, StringComparison.Ordinal))
            {
                last = ex;
            }

            var (presence, label) = await SafePresenceAsync(deskId, ct);
            var remaining = presence == DeskPresenceService.Presence.Online
                ? RelayRetryWindowOnline : RelayRetryWindowUnknown;
            // The window is measured from the first attempt and picked from the latest presence,
            // so a desk that comes online extends the limit to three minutes.
            if (DateTime.UtcNow - started >= remaining)
                throw RelayFailure(display, presence, label, last);

            // attempt + 2 is the number of the attempt about to be made.
            status(presence == DeskPresenceService.Presence.Offline
                ? $"{display} is not on the relay yet — waiting (try {attempt + 2})…"
                : $"{display} is online but busy — reconnecting (try {attempt + 2})…");
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { throw; }
        }
    }

    private static async Task<(DeskPresenceService.Presence Presence, string Label)> SafePresenceAsync(
        string deskId, CancellationToken ct)
    {
        // Any failure of the presence check counts as Unknown with an empty label, which selects
        // the shorter retry window.
        try { return await DeskPresenceService.CheckAsync(deskId, ct); }
        catch { return (DeskPresenceService.Presence.Unknown, ""); }
    }

    private static InvalidOperationException RelayFailure(
        string display, DeskPresenceService.Presence presence, string label, Exception? last)
    {
        // Offline gets a fixed explanation, Online shows the service's label, and Unknown adds
        // nothing.
        var hint = presence switch
        {
            DeskPresenceService.Presence.Offline => "Status: Offline — NS Remote Desktop is not running on that PC, or the PC is off.\n\n",
            DeskPresenceService.Presence.Online => $"Status: {label}\n\n",
            _ => ""
        };
        return new InvalidOperationException(
            $"Could not reach Desk ID {display} via {"NS relay"}.\n\n" + hint +
            $"{RelayEndpoints.HideInfrastructure(last?.Message)}\n\n" +
            "On the OTHER PC:\n" +
            "1. Open NS Remote Desktop (must be running)\n" +
            "2. Keep Home on Ready\n" +
            "3. Check internet on that PC\n\n" +
            "https://support.example/  ·  0300-0000000 / 0300-0000001");
    }

    private static string DescribeConnectError(Exception? ex)
    {
        // A null exception means no endpoint produced an error and is reported as a timeout.
        if (ex is null) return "Connection timed out.";
        var msg = ex.GetBaseException().Message ?? "";
        // Messages that look like cancellation are reported as a timeout on that IP:port; anything
        // else is shown with the base exception's message.
        if (msg.Contains("canceled", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("cancelled", StringComparison.OrdinalIgnoreCase) ||
            ex is OperationCanceledException)
            return "Connection timed out (no response from that IP:port).";
        return msg;
    }

    private static bool IsLikelyPublicIp(string host)
    {
        // Input that is not an IP (a host name) or is not IPv4 counts as public; an IPv4 address
        // counts as public unless it is preferred-private or loopback.
        if (!IPAddress.TryParse(host, out var ip))
            return true;
        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return true;
        return !NetworkHelper.IsPreferredPrivate(ip) && !IPAddress.IsLoopback(ip);
    }

    /// <summary>IP or host:port — never treat as Desk ID.</summary>
    private static bool LooksLikeHost(string input)
    {
        input = input.Trim();
        var noSpaces = input.Replace(" ", "");
        // All digits once spaces are removed means a Desk ID, so "123 456 789" is never taken for
        // a host.
        if (noSpaces.Length > 0 && noSpaces.All(char.IsDigit))
            return false;

        if (input.Count(c => c == '.') == 3)
        {
            var parts = input.Split('.');
            if (parts.All(p => int.TryParse(p, out var v) && v is >= 0 and <= 255) &&
                IPAddress.TryParse(input, out var ip) &&
                ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return true;
        }

        if (input.Contains(':'))
        {
            var last = input.LastIndexOf(':');
            var host = input[..last];
            if (int.TryParse(input[(last + 1)..], out _) && LooksLikeHost(host))
                return true;
        }

        // Anything left is a host name if it has a letter; "123-456-789" has none and is treated
        // as a Desk ID.
        return input.Any(char.IsLetter);
    }
}
