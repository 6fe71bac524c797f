/*
 * Tests SessionChannel, which frames each packet as a one-byte type and a four-byte big-endian
 * length followed by the payload, on a loopback socket pair and on memory streams. The transfer
 * test drives types 2 (header), 3 (chunk) and 4 (complete) through IncomingFileBuffer and checks
 * what lands in TransferFolder. The other tests cover a refused length field and writes to a
 * closed stream.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RenvoNex.Services;

namespace RenvoNex.Tests;

public class SessionChannelTests
{
    /// <summary>
    /// A packet type outside the transfer types, used only to tell ReceiveAsync to stop.
    /// </summary>
    private const byte EndOfTest = 99;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>Feeds packets 2/3/4 into an IncomingFileBuffer as RemoteDesktopClient's receive loop does.</summary>
    private static async Task<List<string>> ReceiveAsync(SessionChannel channel)
    {
        var incoming = new IncomingFileBuffer();
        var completed = new List<string>();
        while (true)
        {
            // Returns the saved paths in completion order; Complete's result is assumed to be
            // non-null.
            var (type, payload) = await channel.ReadAsync();
            switch (type)
            {
                case 2: incoming.Begin(Encoding.UTF8.GetString(payload)); break;
                case 3: incoming.WriteChunk(payload); break;
                case 4: completed.Add(incoming.Complete()!); break;
                case EndOfTest: return completed;
            }
        }
    }

    [Fact]
    public async Task FilesAndFolders_ArriveWhole_DuplicatesKeptApart_DotDotStaysInside()
    {
        var tag = Guid.NewGuid().ToString("N");
        var source = Directory.CreateTempSubdirectory("nsrd-src-").FullName;
        var file = Path.Combine(source, $"doc-{tag}.bin");
        var data = new byte[150_000]; // more than two 64 KB chunks
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(file, data);
        var folder = Path.Combine(source, $"dir-{tag}");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        Directory.CreateDirectory(Path.Combine(folder, "empty"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "beta");

        // Port 0 lets the system pick a free port, and the listener is stopped after one accept
        // because only one connection is needed.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port).WaitAsync(Timeout);
        using var server = await listener.AcceptTcpClientAsync().WaitAsync(Timeout);
        listener.Stop();
        await using var sender = new SessionChannel(client.GetStream());
        await using var receiver = new SessionChannel(server.GetStream());

        // Receiving starts before sending, so the reader drains the socket while the sender
        // writes.
        var receiving = ReceiveAsync(receiver);
        await sender.SendFileAsync(file, null).WaitAsync(Timeout);
        await sender.SendFolderAsync(folder, null).WaitAsync(Timeout);
        // Sending the same file a second time must not overwrite the first copy.
        await sender.SendFileAsync(file, null).WaitAsync(Timeout);
        // This overload sends the file under a name that climbs out of the folder; it must land
        // inside under its last segment.
        await sender.SendFileAsync(file, $"../../evil-{tag}.txt", null).WaitAsync(Timeout);
        await sender.WriteAsync(EndOfTest, null).WaitAsync(Timeout);
        var completed = await receiving.WaitAsync(Timeout);

        var inbox = SessionChannel.TransferFolder;
        var firstCopy = Path.Combine(inbox, $"doc-{tag}.bin");
        // The first completion is the first file; the two final ones are the second copy and the
        // renamed file, with the folder's files in between.
        Assert.Equal(firstCopy, completed[0]);
        Assert.Equal(data, File.ReadAllBytes(firstCopy));

        var got = Path.Combine(inbox, $"dir-{tag}");
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(got, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(got, "sub", "b.txt")));
        Assert.True(Directory.Exists(Path.Combine(got, "empty")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(got, "empty")));

        var secondCopy = completed[^2];
        Assert.Equal(inbox, Path.GetDirectoryName(secondCopy));
        // The second copy gets an underscore and six digits before the extension, for example
        // doc-tag_123456.bin.
        Assert.Matches($@"^doc-{tag}_\d{{6}}\.bin$", Path.GetFileName(secondCopy));
        Assert.Equal(data, File.ReadAllBytes(secondCopy));
        Assert.Equal(data, File.ReadAllBytes(firstCopy));

        var evil = completed[^1];
        Assert.Equal(Path.Combine(inbox, $"evil-{tag}.txt"), evil);
        Assert.Equal(data, File.ReadAllBytes(evil));
        // Nothing may be written two levels above the transfer folder.
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(inbox, "..", "..", $"evil-{tag}.txt"))));

        Directory.Delete(source, recursive: true);
    }

    [Fact]
    public async Task ReadAsync_RefusesOversizedPacketHeader()
    {
        var header = new byte[5];
        header[0] = 3;
        // Byte 0 is the type and bytes 1 to 4 the big-endian length; no payload follows, so the
        // refusal has to come from the header alone.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), 64_000_001);
        await using var channel = new SessionChannel(new MemoryStream(header));

        await Assert.ThrowsAsync<InvalidOperationException>(() => channel.ReadAsync().WaitAsync(Timeout));
    }

    [Fact]
    public async Task WriteAsync_AfterAFailedWrite_FailsInsteadOfWaitingForever()
    {
        var closed = new MemoryStream();
        // Writing to a disposed MemoryStream makes the first write fail.
        closed.Dispose();
        await using var channel = new SessionChannel(closed);

        // The first write raises the stream's own exception, and the next one fails at once with
        // IOException instead of waiting, so the channel stays failed after a broken write.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => channel.WriteAsync(3, [1]).WaitAsync(Timeout));
        await Assert.ThrowsAsync<IOException>(() => channel.WriteTextAsync(10, "INP|KD|65").WaitAsync(Timeout));
    }
}
