/*
 * Tests HostSessionServer end to end over loopback TCP and through an in-process relay. A Viewer
 * opens a socket and writes the NSRD|HELLO line, and each test checks the reply line, the
 * IncomingRequested and SessionStarted events, or the files placed in
 * SessionChannel.TransferFolder. xUnit builds a new instance for every test, so each one gets
 * fresh settings from the constructor, and changes to PermissionProfile or Blacklist are made
 * before StartServer. Transfer tests wrap the viewer's stream in a SessionChannel after OK, then
 * end the session by disposing it and shutting the socket's send side, and wait for Ended.
 */
using System.Net.Sockets;
using System.Text;
using RenvoNex.Services;

namespace RenvoNex.Tests;

/// <summary>Each test is a viewer speaking RemoteDesktopClient's lines to a real HostSessionServer.</summary>
public class HostSessionServerTests
{
    /// <summary>
    /// Upper bound for every awaited reply, so a hung server fails the test instead of stalling the
    /// run.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);
    private readonly IdService _id = new();
    /// <summary>
    /// Every server this instance starts shares this store, so values set before StartServer are
    /// the ones the server sees.
    /// </summary>
    private readonly SettingsStore _settings = new();

    /// <summary>
    /// Overwrites whatever a saved settings file held, giving every test a known password,
    /// unattended access on, accept required, Full Access and an empty blacklist.
    /// </summary>
    public HostSessionServerTests()
    {
        var s = _settings.Settings;
        // The second-server test expects the first server to bind exactly this port.
        s.ListenPort = 7075;
        s.UnattendedPassword = "right-pass";
        s.AllowUnattendedAccess = true;
        s.RequireAccept = true;
        s.PermissionProfile = "Full Access";
        s.Blacklist = string.Empty;
    }

    private sealed class Viewer : IAsyncDisposable
    {
        private readonly TcpClient _tcp;
        public NetworkStream Stream { get; }
        public Viewer(int port)
        {
            // NoDelay sends each short protocol line at once instead of holding it back to merge
            // with later writes.
            _tcp = new TcpClient("127.0.0.1", port) { NoDelay = true };
            Stream = _tcp.GetStream();
        }

        /// <summary>
        /// Returns only the first reply line, which is OK, WAITING or DENY in these tests; later
        /// lines are read straight from Stream.
        /// </summary>
        public async Task<string> HelloAsync(string deskId, string password)
        {
            // The alias is URL-escaped because fields are separated by bars; the prompt test shows
            // the server unescapes it back to "Viewer PC".
            await NetworkProtocol.WriteLineAsync(Stream, $"NSRD|HELLO|{deskId}|{Uri.EscapeDataString("Viewer PC")}|{password}", default);
            return await NetworkProtocol.ReadLineAsync(Stream, default).WaitAsync(Limit);
        }

        /// <summary>
        /// Closes the socket without any goodbye line, which the server sees as the viewer going
        /// away.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            _tcp.Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private HostSessionServer StartServer()
    {
        var server = new HostSessionServer(_id, _settings);
        server.Start();
        return server;
    }

    [Fact]
    public async Task The_unattended_password_is_accepted_without_a_prompt()
    {
        using var server = StartServer();
        var asked = false;
        // With the right password this handler must never run; if it did, it would record the
        // prompt and reject.
        server.IncomingRequested += r => { asked = true; r.Reject(); };

        await using var viewer = new Viewer(server.BoundPort);
        Assert.StartsWith("NSRD|OK", await viewer.HelloAsync("222333444", "right-pass"));
        Assert.False(asked);
    }

    [Fact]
    public async Task Without_the_password_the_host_waits_for_Accept_or_Reject()
    {
        using var server = StartServer();

        // No one to ask is a reject.
        await using (var unanswered = new Viewer(server.BoundPort))
        {
            // WAITING comes first even when no handler is attached, and DENY then follows as a
            // separate line.
            Assert.Equal("NSRD|WAITING", await unanswered.HelloAsync("222333444", ""));
            Assert.StartsWith("NSRD|DENY|", await NetworkProtocol.ReadLineAsync(unanswered.Stream, default).WaitAsync(Limit));
        }

        // The handler answers from this queue in order, so the first viewer is accepted as View
        // Only and the second rejected; a third prompt would make Dequeue throw on the empty
        // queue.
        var answers = new Queue<bool>([true, false]);
        var askedFor = new List<string>();
        server.IncomingRequested += r =>
        {
            askedFor.Add(r.RemoteId + " " + r.RemoteAlias);
            if (answers.Dequeue()) r.Accept("View Only"); else r.Reject();
        };

        await using var accepted = new Viewer(server.BoundPort);
        // A wrong password falls back to asking, just as an empty one does.
        Assert.Equal("NSRD|WAITING", await accepted.HelloAsync("222333444", "wrong"));
        Assert.StartsWith("NSRD|OK", await NetworkProtocol.ReadLineAsync(accepted.Stream, default).WaitAsync(Limit));

        await using var rejected = new Viewer(server.BoundPort);
        Assert.Equal("NSRD|WAITING", await rejected.HelloAsync("222333444", ""));
        Assert.StartsWith("NSRD|DENY|", await NetworkProtocol.ReadLineAsync(rejected.Stream, default).WaitAsync(Limit));
        // Both prompts report the viewer's desk ID and its unescaped alias.
        Assert.Equal(["222333444 Viewer PC", "222333444 Viewer PC"], askedFor);
    }

    [Fact]
    public async Task A_blacklisted_desk_is_denied_even_with_the_password()
    {
        // The entry written with dashes still matches the plain nine-digit ID, so the server
        // compares entries with their separators ignored.
        _settings.Settings.Blacklist = "111 111 111; 222-333-444";
        using var server = StartServer();

        await using var viewer = new Viewer(server.BoundPort);
        // A blacklisted desk gets DENY as the direct reply, with no WAITING and no password check.
        Assert.StartsWith("NSRD|DENY|", await viewer.HelloAsync("222333444", "right-pass"));
    }

    [Fact]
    public async Task Files_and_folders_from_the_viewer_land_in_the_transfer_folder_and_an_aborted_one_is_removed()
    {
        using var server = StartServer();
        var ended = new TaskCompletionSource();
        // Ended is attached inside SessionStarted, so the test learns when the session created by
        // this viewer's hello has finished writing its files.
        server.SessionStarted += s => s.Ended += () => ended.TrySetResult();
        // A unique name keeps this run's files apart from earlier runs in the shared transfer
        // folder.
        var name = "in-" + Guid.NewGuid().ToString("N");
        var source = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(source, name + ".txt");
        File.WriteAllText(file, "file body");
        var folder = Directory.CreateDirectory(Path.Combine(source, name + "-dir")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "inner.txt"), "inner body");

        await using var viewer = new Viewer(server.BoundPort);
        Assert.StartsWith("NSRD|OK", await viewer.HelloAsync("222333444", "right-pass"));
        var channel = new SessionChannel(viewer.Stream);

        // A partial file is dropped on XFER|ABORTED while the session goes on.
        var partial = Path.Combine(SessionChannel.TransferFolder, name + "-partial.bin");
        // Type 2 announces a 100-byte file, the second field being the size as the 13-byte case
        // below shows, and type 3 then sends only 10 of those bytes.
        await channel.WriteTextAsync(2, $"{name}-partial.bin|100|F|100");
        await channel.WriteAsync(3, new byte[10]);
        // The file appears once its header and first chunk arrive, before it is complete.
        await Eventually(() => File.Exists(partial));
        // Type 10 carries control text; XFER|ABORTED must make the host delete the partial file.
        await channel.WriteTextAsync(10, "XFER|ABORTED");
        await Eventually(() => !File.Exists(partial));

        // Whole transfers on the same channel afterwards show that the abort did not end the
        // session.
        await channel.SendFileAsync(file, null);
        await channel.SendFolderAsync(folder, null);
        await channel.DisposeAsync();
        // Shutting the send side gives the host end of stream, which ends the session and fires
        // Ended; the files are checked only after that.
        viewer.Stream.Socket.Shutdown(SocketShutdown.Send);
        await ended.Task.WaitAsync(Limit);

        Assert.Equal("file body", File.ReadAllText(Path.Combine(SessionChannel.TransferFolder, name + ".txt")));
        Assert.Equal("inner body", File.ReadAllText(Path.Combine(SessionChannel.TransferFolder, name + "-dir", "sub", "inner.txt")));
    }

    [Fact]
    public async Task A_view_only_grant_cancels_the_viewers_file()
    {
        // Set before StartServer so the password-accepted session is granted View Only.
        _settings.Settings.PermissionProfile = "View Only";
        using var server = StartServer();
        var ended = new TaskCompletionSource();
        server.SessionStarted += s => s.Ended += () => ended.TrySetResult();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "viewonly-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "not wanted");

        await using var viewer = new Viewer(server.BoundPort);
        Assert.StartsWith("NSRD|OK", await viewer.HelloAsync("222333444", "right-pass"));
        var channel = new SessionChannel(viewer.Stream);
        // Under View Only the host refuses the transfer and answers on type 10 with XFER|CANCEL.
        await channel.SendFileAsync(file, null);
        // Frames keep coming, so the whole wait is bounded, not each read.
        using var deadline = new CancellationTokenSource(Limit);
        string? reply = null;
        while (reply != "XFER|CANCEL")
        {
            // Frames of other types are skipped; only type 10 text is compared.
            var (type, payload) = await channel.ReadAsync(deadline.Token);
            if (type == 10) reply = Encoding.UTF8.GetString(payload);
        }
        await channel.DisposeAsync();
        viewer.Stream.Socket.Shutdown(SocketShutdown.Send);
        await ended.Task.WaitAsync(Limit);

        // The cancelled file must not be left behind in the transfer folder.
        Assert.False(File.Exists(Path.Combine(SessionChannel.TransferFolder, Path.GetFileName(file))));
    }

    [Fact]
    public async Task A_file_sent_by_the_host_arrives_at_the_viewer()
    {
        using var server = StartServer();
        var started = new TaskCompletionSource<HostSession>();
        server.SessionStarted += s => started.TrySetResult(s);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out.txt");
        File.WriteAllText(file, "from the host");

        await using var viewer = new Viewer(server.BoundPort);
        Assert.StartsWith("NSRD|OK", await viewer.HelloAsync("222333444", "right-pass"));
        var session = await started.Task.WaitAsync(Limit);
        // A Full Access grant includes file transfer, which SendAsync relies on.
        Assert.True(session.Grant.Files);
        // The send is left running while the viewer reads, and is awaited only after type 4
        // arrives.
        var sending = session.SendAsync(file);

        var channel = new SessionChannel(viewer.Stream);
        var header = "";
        var body = new MemoryStream();
        using var deadline = new CancellationTokenSource(Limit);
        while (true)
        {
            var (type, payload) = await channel.ReadAsync(deadline.Token);
            // Type 2 is the header, type 3 chunks are appended in order, and type 4 marks the end.
            if (type == 2) header = Encoding.UTF8.GetString(payload);
            else if (type == 3) body.Write(payload);
            else if (type == 4) break;
        }
        await sending.WaitAsync(Limit);
        await channel.DisposeAsync();

        // 13 is the byte length of "from the host".
        Assert.StartsWith("out.txt|13|F|", header);
        Assert.Equal("from the host", Encoding.UTF8.GetString(body.ToArray()));
    }

    [Fact]
    public async Task A_viewer_paired_through_the_relay_completes_the_handshake()
    {
        using var relay = new HttpWsRelay();
        // Status carries the reason when the relay fails to start.
        Assert.True(relay.TryStart(), relay.Status);
        using var server = StartServer();
        // Pairing is tried only once the server reports that it is registered with the relay.
        await Eventually(() => server.RelayOnline);

        // Connects as CLIENT for _id.DeskId, the ID the server was built with, so the relay pairs
        // it with that server.
        await using var connection = await RelaySession.ConnectAsync("CLIENT", _id.DeskId, timeout: Limit).WaitAsync(Limit);
        // The desk ID in the hello is the viewer's own, not the host's.
        await NetworkProtocol.WriteLineAsync(connection.Stream, $"NSRD|HELLO|222333444|Viewer|right-pass", default);
        Assert.StartsWith("NSRD|OK", await NetworkProtocol.ReadLineAsync(connection.Stream, default).WaitAsync(Limit));
    }

    [Fact]
    public void A_second_server_binds_the_next_port()
    {
        using var first = StartServer();
        using var second = StartServer();

        // The second server finds the configured port taken, binds the next one, and still
        // listens.
        Assert.Equal(7075, first.BoundPort);
        Assert.Equal(7076, second.BoundPort);
        Assert.True(second.IsListening);
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, so about ten seconds, then asserts once more, so a
    /// condition that never held fails as a plain assertion.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}
