/*
 * Presents a client WebSocket as a byte stream. Each write is sent as one complete binary message,
 * and reads hand out received frame bytes in order, keeping any remainder for the next read.
 * Synchronous Read and Write block on the async versions, and disposing closes the socket.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;

namespace RenvoNex.Services;

/// <summary>Stream over a WebSocket client.</summary>
public sealed class WebSocketStream : Stream
{
    private readonly ClientWebSocket _ws;
    private readonly byte[] _buf = new byte[65536];
    private readonly MemoryStream _pending = new();
    private bool _gotOk = true;

    public WebSocketStream(ClientWebSocket ws) => _ws = ws;

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override void Flush() { }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // Receives again only after the buffered bytes are fully consumed. An empty frame leaves
        // the buffer empty, so the loop simply receives again.
        while (_pending.Length - _pending.Position == 0)
        {
            // A message larger than 64 KiB arrives over several receives, and its bytes are
            // returned consecutively.
            var r = await _ws.ReceiveAsync(new ArraySegment<byte>(_buf), ct);
            // A Close frame returns 0, which callers read as end of stream.
            if (r.MessageType == WebSocketMessageType.Close) return 0;
            // While _gotOk is false, a text frame reading OK, in any case, is consumed rather than
            // returned.
            if (!_gotOk && r.MessageType == WebSocketMessageType.Text &&
                Encoding.UTF8.GetString(_buf, 0, r.Count).Equals("OK", StringComparison.OrdinalIgnoreCase))
            {
                _gotOk = true;
                continue;
            }
            _pending.SetLength(0);
            _pending.Write(_buf, 0, r.Count);
            _pending.Position = 0;
            _gotOk = true;
        }
        return await _pending.ReadAsync(buffer, ct);
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (_ws.State != WebSocketState.Open)
            throw new IOException("WebSocket closed");
        await _ws.SendAsync(buffer, WebSocketMessageType.Binary, true, ct);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                    _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(1000);
            }
            catch { }
            _ws.Dispose();
            _pending.Dispose();
        }
        base.Dispose(disposing);
    }
}
