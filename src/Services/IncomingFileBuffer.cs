using System;
using System.IO;

namespace RenvoNex.Services;

/// <summary>
/// Receives one incoming entry at a time. Begin closes any previous file, so an unfinished earlier
/// transfer is kept as a partial file rather than deleted.
/// </summary>
public sealed class IncomingFileBuffer
{
    private FileStream? _fs;
    private string? _fullPath;
    private bool _isDirectory;

    public string? FileName { get; private set; }

    public string? LastRootPath { get; private set; }

    public string? LastRootName { get; private set; }

    public long ExpectedSize { get; private set; }

    public long BatchTotalBytes { get; private set; }

    public string Begin(string meta)
    {
        Close();

        var parts = meta.Split('|');
        string relative = SessionChannel.SanitizeRelative(parts.Length > 0 ? parts[0] : null);

        // A missing or unparsable size or batch total becomes 0, and a missing kind is treated as
        // a file.
        ExpectedSize = parts.Length > 1 && long.TryParse(parts[1], out var size) ? size : 0;
        string kind = parts.Length > 2 ? parts[2].ToUpperInvariant() : "F";
        BatchTotalBytes = parts.Length > 3 && long.TryParse(parts[3], out var total) ? total : 0;

        // Directory entries create the folder only and open no stream, so chunks sent for them are
        // ignored.
        _isDirectory = kind is "D" or "DIR";
        FileName = relative;

        _fullPath = Path.Combine(SessionChannel.TransferFolder, relative.Replace('/', Path.DirectorySeparatorChar));

        // Top segment ("Folder" in "Folder/sub/doc.txt", or whole name for single file)
        string rootName = relative.Split('/')[0];
        LastRootName = rootName;
        LastRootPath = Path.Combine(SessionChannel.TransferFolder, rootName);

        if (_isDirectory)
        {
            Directory.CreateDirectory(_fullPath);
            return _fullPath;
        }

        string? dir = Path.GetDirectoryName(_fullPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // An existing file is never overwritten. The new one gets a time suffix, such as
        // "doc_142530.txt" (then "doc_142530_2.txt" if that is taken too), and FileName is
        // updated to match.
        if (File.Exists(_fullPath))
        {
            string baseName = Path.GetFileNameWithoutExtension(_fullPath);
            string ext = Path.GetExtension(_fullPath);
            string? parent = Path.GetDirectoryName(_fullPath);
            _fullPath = Path.Combine(parent!, $"{baseName}_{DateTime.Now:HHmmss}{ext}");
            for (int n = 2; File.Exists(_fullPath); n++)
                _fullPath = Path.Combine(parent!, $"{baseName}_{DateTime.Now:HHmmss}_{n}{ext}");
            FileName = Path.GetRelativePath(SessionChannel.TransferFolder, _fullPath).Replace('\\', '/');
        }

        _fs = File.Create(_fullPath);
        return _fullPath;
    }

    public void WriteChunk(byte[] data)
    {
        if (_isDirectory || _fs is null) return;
        _fs.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Valid only after Begin, because _fullPath is null once closed. Null when the last buffered
    /// bytes cannot be written (a full disk): the partial file is removed, as on Abort.
    /// </summary>
    public string? Complete()
    {
        string path = _fullPath!;
        try { _fs?.Dispose(); }
        catch
        {
            Abort();
            return null;
        }
        Close();
        return path;
    }

    public void Close()
    {
        try { _fs?.Dispose(); } catch { }
        _fs = null;
        _fullPath = null;
        _isDirectory = false;
        ExpectedSize = 0;
    }

    public void Abort()
    {
        // The path is captured before Close clears it. Directories are never deleted on abort.
        string? path = _isDirectory ? null : _fullPath;
        Close();
        try
        {
            if (path is not null && File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
