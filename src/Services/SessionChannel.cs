/*
 * Frames packets over one stream as a one-byte type, a four-byte big-endian payload length and the
 * payload. Callers on any thread queue outgoing packets on a control lane (type 10) or a bulk
 * lane, and one background writer task sends them. Mouse moves skip the queues: only the newest
 * position is kept, so a burst of moves becomes one packet. Each queued packet carries a
 * TaskCompletionSource that completes once it is written and flushed, or fails once the writer
 * stops. File and folder sends use a type 2 header "path|size|kind|batchTotal", type 3 data chunks
 * and an empty type 4 end marker, and await each packet before queuing the next.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenvoNex.Services;

public sealed class SessionChannel : IAsyncDisposable
{
    private readonly Stream _stream;

    /// <summary>
    /// Control packets are all sent before any bulk packet on each writer pass, so input stays
    /// responsive during a transfer.
    /// </summary>
    private readonly ConcurrentQueue<OutPacket> _controlQ = new();
    private readonly ConcurrentQueue<OutPacket> _bulkQ = new();
    /// <summary>
    /// Counts wake-ups for the writer, starting at zero. Every enqueue releases it once, and the
    /// writer releases it again itself when work is left after a pass.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _writerCts = new();
    private readonly Task _writerTask;

    // x in the high half, y in the low half, so the writer never pairs a new x with an old y.
    private long _latestMove;
    /// <summary>
    /// Incremented by each QueueMouseMove; _moveSentSeq holds the value last sent, so the two
    /// differ exactly while a move is waiting.
    /// </summary>
    private int _moveSeq;
    private int _moveSentSeq;
    /// <summary>
    /// Set once by DisposeAsync through Interlocked.Exchange, so a second dispose returns at once.
    /// </summary>
    private int _disposed;
    private int _writerStopped;
    /// <summary>
    /// Environment.TickCount64 of the last flush; a write with forceFlush false flushes only once 8
    /// ms have passed since then.
    /// </summary>
    private long _lastFlushTick;

    public SessionChannel(Stream stream)
    {
        _stream = stream;
        _writerTask = Task.Run(() => WriterLoopAsync(_writerCts.Token));
    }

    /// <summary>
    /// Packing example: x=100, y=-1 stores 100 in the high half and 0xFFFFFFFF in the low half; the
    /// writer's (int)move turns the low half back into -1. The position is written before the
    /// sequence is bumped, so a writer that sees the new sequence reads at least this position.
    /// Release is wrapped because it throws once the semaphore is disposed.
    /// </summary>
    public void QueueMouseMove(int x, int y)
    {
        Volatile.Write(ref _latestMove, ((long)x << 32) | (uint)y);
        Interlocked.Increment(ref _moveSeq);
        try { _signal.Release(); } catch { }
    }

    /// <summary>
    /// The returned task completes when the writer has sent the packet. A cancelable token only
    /// cancels the caller's wait through WaitAsync; the packet stays queued and may still be sent.
    /// </summary>
    public Task WriteAsync(byte type, byte[]? payload, CancellationToken ct = default)
    {
        payload ??= Array.Empty<byte>();
        bool controlLane = type == 10;
        bool mustFlush = true;
        // Continuations run asynchronously so awaiting callers don't resume inside TrySetResult on
        // the writer task.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var packet = new OutPacket(type, payload, mustFlush, done);
        if (controlLane)
            _controlQ.Enqueue(packet);
        else
            _bulkQ.Enqueue(packet);
        try { _signal.Release(); } catch { }
        // A writer that has already stopped leaves nobody to write it.
        if (Volatile.Read(ref _writerStopped) != 0)
            FailQueued();

        if (!ct.CanBeCanceled)
            return done.Task;
        return done.Task.WaitAsync(ct);
    }

    public Task WriteTextAsync(byte type, string text, CancellationToken ct = default)
        => WriteAsync(type, Encoding.UTF8.GetBytes(text ?? string.Empty), ct);

    /// <summary>
    /// One pass per signal: send any pending move, then every control packet with a move check
    /// after each, then at most one bulk packet. Sending a single bulk packet per pass lets control
    /// packets and moves queued meanwhile go out between file chunks.
    /// </summary>
    private async Task WriterLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _signal.WaitAsync(ct).ConfigureAwait(false);
                await DrainMouseMovesAsync(ct).ConfigureAwait(false);
                while (_controlQ.TryDequeue(out OutPacket ctrl))
                {
                    await WriteOneAsync(ctrl, ctrl.Flush, ct).ConfigureAwait(false);
                    await DrainMouseMovesAsync(ct).ConfigureAwait(false);
                }
                if (_bulkQ.TryDequeue(out OutPacket bulk))
                {
                    await WriteOneAsync(bulk, forceFlush: true, ct).ConfigureAwait(false);
                    if (!_bulkQ.IsEmpty || !_controlQ.IsEmpty || HasPendingMove())
                    {
                        try { _signal.Release(); } catch { }
                    }
                    continue;
                }

                // Covers a move or control packet that arrived after this pass drained them;
                // without the release it would wait for an unrelated signal.
                if (HasPendingMove() || !_controlQ.IsEmpty)
                {
                    try { _signal.Release(); } catch { }
                    continue;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // A failed write or disposal ends the writer; what is still queued fails instead of
            // waiting forever.
            Volatile.Write(ref _writerStopped, 1);
            FailQueued();
        }
    }

    /// <summary>
    /// Tries the control queue first and, when it is empty, the bulk queue, until both are empty.
    /// </summary>
    private void FailQueued()
    {
        while (_controlQ.TryDequeue(out OutPacket packet) || _bulkQ.TryDequeue(out packet))
            packet.Done?.TrySetException(new IOException("The session connection is closed."));
    }

    private bool HasPendingMove()
        => Volatile.Read(ref _moveSeq) != Volatile.Read(ref _moveSentSeq);

    /// <summary>
    /// The sequence is read before the position and marked sent before writing, so a move queued
    /// during the write gets a newer sequence and goes out on a later pass. These packets have no
    /// completion task.
    /// </summary>
    private async Task DrainMouseMovesAsync(CancellationToken ct)
    {
        int seq = Volatile.Read(ref _moveSeq);
        if (seq == Volatile.Read(ref _moveSentSeq))
            return;

        long move = Volatile.Read(ref _latestMove);
        int x = (int)(move >> 32);
        int y = (int)move;
        Volatile.Write(ref _moveSentSeq, seq);
        var tinyPayload = Encoding.UTF8.GetBytes($"INP|M|{x}|{y}");
        var tiny = new OutPacket(10, tinyPayload, Flush: true, Done: null);
        await WriteOneAsync(tiny, forceFlush: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Example header for a 65536-byte type 3 chunk: 03 00 01 00 00. On failure the packet's task
    /// is failed and the exception is rethrown, which ends the writer loop.
    /// </summary>
    private async Task WriteOneAsync(OutPacket packet, bool forceFlush, CancellationToken ct)
    {
        try
        {
            var header = new byte[1 + sizeof(int)];
            header[0] = packet.Type;
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), packet.Payload.Length);

            await _stream.WriteAsync(header, ct).ConfigureAwait(false);
            if (packet.Payload.Length > 0)
                await _stream.WriteAsync(packet.Payload, ct).ConfigureAwait(false);

            long now = Environment.TickCount64;
            if (forceFlush || now - _lastFlushTick >= 8)
            {
                await _stream.FlushAsync(ct).ConfigureAwait(false);
                _lastFlushTick = now;
            }

            packet.Done?.TrySetResult();
        }
        catch (Exception ex)
        {
            packet.Done?.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// The length is checked before allocating, so a corrupt or hostile header can't request a
    /// negative buffer or one over 64,000,000 bytes.
    /// </summary>
    public async Task<(byte Type, byte[] Payload)> ReadAsync(CancellationToken ct = default)
    {
        byte[] header = new byte[1 + sizeof(int)];
        await ReadExactAsync(header, ct).ConfigureAwait(false);

        byte type = header[0];
        int length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        if (length < 0 || length > 64000000)
            throw new InvalidOperationException("Invalid packet size");

        var payload = length == 0 ? Array.Empty<byte>() : new byte[length];
        if (length > 0)
            await ReadExactAsync(payload, ct).ConfigureAwait(false);

        return (type, payload);
    }

    /// <summary>
    /// Stream.ReadAsync may return fewer bytes than asked, so it loops; a zero read means the peer
    /// closed mid-packet.
    /// </summary>
    private async Task ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await _stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct)
                .ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException();
            offset += read;
        }
    }

    public Task SendFileAsync(string path, IProgress<TransferUpdate>? progress, CancellationToken ct = default)
        => SendFileAsync(path, Path.GetFileName(path), progress, ct);

    public async Task SendFileAsync(string path, string remoteRelativePath, IProgress<TransferUpdate>? progress,
        CancellationToken ct = default)
    {
        var batch = new TransferProgress(
            Path.GetFileName(path),
            TransferProgress.Measure(path),
            1);
        await SendFileAsync(path, remoteRelativePath, progress, batch, ct).ConfigureAwait(false);
        batch.ReportDone(progress, "Sent");
    }

    /// <summary>
    /// When no batch is given, batchTotal falls back to this file's size. Only the first file of a
    /// batch reports with the first-report flag set.
    /// </summary>
    public async Task SendFileAsync(string path, string remoteRelativePath, IProgress<TransferUpdate>? progress,
        TransferProgress? batch, CancellationToken ct)
    {
        remoteRelativePath = SanitizeRelative(remoteRelativePath);
        long fileSize = new FileInfo(path).Length;

        batch?.StartFile(Path.GetFileName(path));
        long batchTotal = batch?.TotalBytes ?? fileSize;

        await WriteTextAsync(2,
            $"{remoteRelativePath}|{fileSize}|F|{batchTotal}", ct).ConfigureAwait(false);
        batch?.Report(progress, "Sending", batch.FileIndex <= 1);

        var buffer = new byte[64 * 1024];
        await using var fs = File.OpenRead(path);
        int read;
        while ((read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            // The copy has exactly read bytes, because the frame length is taken from the payload
            // array's length and the last chunk is usually shorter than 64 KiB.
            var chunk = new byte[read];
            Buffer.BlockCopy(buffer, 0, chunk, 0, read);
            await WriteAsync(3, chunk, ct).ConfigureAwait(false);

            batch?.AddBytes(read);
            batch?.Report(progress, "Sending", false);
        }

        await WriteAsync(4, Array.Empty<byte>(), ct).ConfigureAwait(false);
    }

    public async Task SendFolderAsync(string folderPath, IProgress<TransferUpdate>? progress,
        CancellationToken ct = default)
    {
        string rootName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var batch = new TransferProgress(
            string.IsNullOrWhiteSpace(rootName) ? "Folder" : rootName,
            TransferProgress.Measure(folderPath),
            TransferProgress.CountFiles(folderPath));
        await SendFolderAsync(folderPath, progress, batch, ct).ConfigureAwait(false);
        batch.ReportDone(progress, "Sent folder");
    }

    /// <summary>
    /// Sends a header and end marker for the root folder and then for every subfolder, so empty
    /// folders are created on the other side, and only after that the files, as paths like
    /// "Root/sub/doc.txt".
    /// </summary>
    public async Task SendFolderAsync(string folderPath, IProgress<TransferUpdate>? progress, TransferProgress? batch,
        CancellationToken ct)
    {
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException(folderPath);

        folderPath = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string rootName = Path.GetFileName(folderPath);
        if (string.IsNullOrWhiteSpace(rootName))
            rootName = "Folder";

        long batchTotal = batch?.TotalBytes ?? 0;
        await WriteTextAsync(2,
            $"{rootName}|0|D|{batchTotal}", ct).ConfigureAwait(false);
        await WriteAsync(4, Array.Empty<byte>(), ct).ConfigureAwait(false);
        batch?.Report(progress, "Sending", true);

        foreach (string dir in Directory.EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string rel = rootName + "/" + ToUnixRelative(folderPath, dir);
            await WriteTextAsync(2, $"{rel}|0|D|{batchTotal}", ct).ConfigureAwait(false);
            await WriteAsync(4, Array.Empty<byte>(), ct).ConfigureAwait(false);
        }

        foreach (string file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string rel = rootName + "/" + ToUnixRelative(folderPath, file);
            await SendFileAsync(file, rel, progress, batch, ct).ConfigureAwait(false);
        }
    }

    private static string ToUnixRelative(string root, string full)
    {
        string relative = Path.GetRelativePath(root, full);
        return relative.Replace('\\', '/');
    }

    /// <summary>
    /// Example: "..\docs//a.txt" becomes "../docs//a.txt", then parts "..", "docs", "a.txt", giving
    /// "docs/a.txt". Characters invalid in file names on the running platform are dropped. Null
    /// becomes "file.bin"; if nothing is left, as for "../..", a name like "file_142530.bin" is
    /// used.
    /// </summary>
    public static string SanitizeRelative(string? relative)
    {
        relative ??= "file.bin";
        relative = relative.Replace('\\', '/').Trim('/');
        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var safe = parts
            .Where(p => p is not "." and not "..")
            .Select(p => string.Concat(p.Where(c => !Path.GetInvalidFileNameChars().Contains(c))))
            .Where(p => p.Length > 0);
        string joined = string.Join("/", safe);
        return string.IsNullOrWhiteSpace(joined) ? $"file_{DateTime.Now:HHmmss}.bin" : joined;
    }

    /// <summary>
    /// Built and created again on every access, so a deleted folder is recreated.
    /// </summary>
    public static string TransferFolder
    {
        get
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NS Remote Desktop", "Transfers");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Cancels and wakes the writer, then waits at most 2 seconds for it before disposing the token
    /// source and semaphore. The stream is not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try { _writerCts.Cancel(); } catch { }
        try { _signal.Release(); } catch { }
        try { await _writerTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
        try { _writerCts.Dispose(); } catch { }
        try { _signal.Dispose(); } catch { }
    }

    private readonly record struct OutPacket(byte Type, byte[] Payload, bool Flush, TaskCompletionSource? Done);
}
