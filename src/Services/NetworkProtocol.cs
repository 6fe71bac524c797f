/*
 * Reads and writes newline-terminated UTF-8 lines on any stream, one byte at a time, so bytes
 * after the line stay unread for the next user of the stream.
 */
using System.IO;
using System.Text;

namespace RenvoNex.Services;

/// <summary>Line-based handshake helpers.</summary>
public static class NetworkProtocol
{
    public static async Task<string> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new List<byte>(128);
        var one = new byte[1];
        while (true)
        {
            var n = await stream.ReadAsync(one.AsMemory(0, 1), ct);
            // End of stream throws even in the middle of a line, and more than 4096 bytes without
            // a newline also throws. CR bytes are dropped.
            if (n == 0) throw new EndOfStreamException();
            if (one[0] == '\n') break;
            if (one[0] != '\r') buffer.Add(one[0]);
            if (buffer.Count > 4096) throw new InvalidOperationException("Line too long");
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, ct);
        await stream.FlushAsync(ct);
    }
}
