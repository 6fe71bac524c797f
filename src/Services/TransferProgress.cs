using System.Diagnostics;

namespace RenvoNex.Services;

/// <summary>
/// A progress update with real numbers: how much is done, how fast it's going,
/// and how long it should take — instead of just a percentage that stalls.
/// <see cref="Percent"/> is 0-100.
/// </summary>
public readonly record struct TransferUpdate(string Text, double Percent, bool Done = false);

/// <summary>
/// Tracks the state of one (possibly batched) transfer: total bytes, bytes so
/// far, a smoothed throughput, and an ETA. The byte counter is interlocked so it
/// can be fed from any thread.
///
/// Typical use:
/// <code>
/// var p = new TransferProgress("folder.zip", stream.Length);
/// // per read:
/// p.AddBytes(n);
/// p.Report(progress, "Sending");     // throttled to about 3 updates a second
/// // when finished:
/// p.ReportDone(progress, "Saved");
/// </code>
/// When sending many items in one batch, create one instance, AddBytes across
/// all of them and call StartFile before each item so the text says which file
/// is moving right now.
/// </summary>
public sealed class TransferProgress
{
    private const int ReportIntervalMs = 350;
    private const int SpeedWindowMs = 600;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _done;
    /// <summary>
    /// -1 means nothing has been reported yet, so the first Report always goes through.
    /// </summary>
    private long _lastReportMs = -1;

    // Sliding window so one slow moment doesn't whipsaw the reading.
    private long _speedMarkBytes;
    private long _speedMarkMs;
    private double _speed;

    public TransferProgress(string label, long totalBytes, int totalFiles = 1)
    {
        // A blank label reads as "files" in every message.
        Label = string.IsNullOrWhiteSpace(label) ? "files" : label;
        TotalBytes = Math.Max(0, totalBytes);
        // The file count is at least 1; the "(n/total)" suffix only appears above 1.
        TotalFiles = Math.Max(1, totalFiles);
    }

    public string Label { get; }
    public long TotalBytes { get; }
    public int TotalFiles { get; }
    public int FileIndex { get; private set; }
    public string CurrentFile { get; private set; } = string.Empty;
    public long DoneBytes => Interlocked.Read(ref _done);
    /// <summary>
    /// With an unknown (zero) total this is never true.
    /// </summary>
    public bool IsComplete => TotalBytes > 0 && DoneBytes >= TotalBytes;
    public TimeSpan Elapsed => _clock.Elapsed;

    /// <summary>Names the item that is about to transfer, bumping the file counter.</summary>
    public void StartFile(string name)
    {
        CurrentFile = name ?? string.Empty;
        // The counter can run past TotalFiles; Describe caps the shown value.
        FileIndex++;
    }

    public void AddBytes(long count)
    {
        // Zero and negative counts are ignored, so the byte total only grows.
        if (count > 0) Interlocked.Add(ref _done, count);
    }

    /// <summary>
    /// Reports status while transferring. Rate-limited so a progress bar bound to
    /// this gets a handful of updates a second rather than one per 64KB buffer.
    /// Pass force for the first and last updates.
    /// </summary>
    public void Report(IProgress<TransferUpdate>? progress, string verb, bool force = false)
    {
        if (progress is null) return;
        var now = _clock.ElapsedMilliseconds;
        // Only the rate limiter is guarded; _lastReportMs and the speed fields are not
        // interlocked, so Report should be called from one thread at a time.
        if (!force && _lastReportMs >= 0 && now - _lastReportMs < ReportIntervalMs) return;
        _lastReportMs = now;
        progress.Report(new TransferUpdate(Describe(verb), Percent));
    }

    /// <summary>Final line, e.g. "Saved folder.zip — 240 MB in 1 min 12 sec (3.4 MB/s)".</summary>
    public void ReportDone(IProgress<TransferUpdate>? progress, string verb)
    {
        progress?.Report(new TransferUpdate(DescribeDone(verb), 100, true));
    }

    /// <summary>
    /// Reports a cancellation in the same shape as a completion, so a progress bar cannot be left
    /// sitting mid-transfer: the transfer is finished one way or the other, and the text says so.
    /// </summary>
    public void ReportCancelled(IProgress<TransferUpdate>? progress, string note = "")
    {
        var text = "Cancelled " + Label + " — stopped at " + FormatSize(DoneBytes);
        if (TotalBytes > 0) text += " of " + FormatSize(TotalBytes);
        if (!string.IsNullOrWhiteSpace(note)) text += " " + note;
        progress?.Report(new TransferUpdate(text, Percent, true));
    }

    public double Percent => TotalBytes <= 0 ? 0 : Math.Min(100, DoneBytes * 100.0 / TotalBytes);

    public string Describe(string verb)
    {
        var done = DoneBytes;
        var head = verb + " " + Label;
        if (TotalFiles > 1) head += $" ({Math.Min(FileIndex, TotalFiles)}/{TotalFiles})";

        // Unknown total (e.g. a stream of unknown length) — just show what has moved.
        if (TotalBytes <= 0) return head + "…";

        var speed = CurrentSpeed(done);
        var line = $"{head} — {Percent:0}%  ·  {FormatSize(done)} of {FormatSize(TotalBytes)}";
        if (speed > 0) line += "  ·  " + FormatSpeed(speed);
        var remaining = TotalBytes - done;
        if (remaining <= 0) line += "  ·  finishing…";
        else if (speed > 0) line += "  ·  " + FormatEta(TimeSpan.FromSeconds(remaining / speed)) + " left";
        else line += "  ·  estimating time left…";
        return line;
    }

    /// <summary>Completion text including the average speed over the whole transfer.</summary>
    public string DescribeDone(string verb)
    {
        // If no bytes were counted, the full total is shown instead.
        var bytes = DoneBytes > 0 ? DoneBytes : TotalBytes;
        // The 1 ms floor keeps the average from dividing by zero.
        var seconds = Math.Max(_clock.Elapsed.TotalSeconds, 0.001);
        var avg = bytes / seconds;
        var line = $"{verb} {Label} — {FormatSize(bytes)} in {FormatEta(_clock.Elapsed)}";
        if (avg > 0) line += " (" + FormatSpeed(avg) + ")";
        return line;
    }

    // Recent speed = bytes in the last ~600ms window / time of that window.
    // Falls back to the overall average until the window has enough signal.
    private double CurrentSpeed(long done)
    {
        var now = _clock.ElapsedMilliseconds;
        var window = now - _speedMarkMs;
        if (window >= SpeedWindowMs)
        {
            var rate = (done - _speedMarkBytes) * 1000.0 / window;
            // Light smoothing so the number doesn't flicker between updates.
            _speed = _speed <= 0 ? rate : (_speed * 0.6 + rate * 0.4);
            _speedMarkBytes = done;
            _speedMarkMs = now;
        }

        if (_speed > 0) return _speed;
        // In the first 250 ms the overall average would be too noisy, so no speed is shown.
        if (now <= 250) return 0;
        return done * 1000.0 / now;
    }

    // ------------------------------------------------------------------
    // Batch helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Returns the tracker a running batch should keep using, or a fresh one when this file
    /// starts a new batch — i.e. when there is no tracker yet, the last one has finished its
    /// batch (so reusing it would leave the bar pinned at 100% for the whole next transfer), or
    /// it was sized for a different batch.
    /// </summary>
    public static TransferProgress Continue(TransferProgress? current, string label, long batchTotalBytes, long fileBytes)
    {
        var total = batchTotalBytes > 0 ? batchTotalBytes : fileBytes;
        // Reuse needs an unfinished tracker with exactly the same total; a finished or differently
        // sized one is replaced.
        if (current is not null && !current.IsComplete && current.TotalBytes == total) return current;
        return new TransferProgress(label, total);
    }

    /// <summary>Total bytes under a path (file or folder). 0 if it can't be measured.</summary>
    public static long Measure(string path)
    {
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (!Directory.Exists(path)) return 0;
            long total = 0;
            foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                // One unreadable file is skipped and the rest are still counted.
                try { total += new FileInfo(f).Length; } catch { /* file vanished mid-scan */ }
            }
            return total;
        }
        catch { return 0; }
    }

    public static long Measure(IEnumerable<string> paths)
    {
        long total = 0;
        foreach (var p in paths) total += Measure(p);
        return total;
    }

    /// <summary>Number of files a path expands to (folders are walked). 1 when it can't be counted.</summary>
    public static int CountFiles(string path)
    {
        try
        {
            if (File.Exists(path)) return 1;
            if (!Directory.Exists(path)) return 0;
            // A failed walk returns 1, but a path that does not exist returns 0.
            return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Count();
        }
        catch { return 1; }
    }

    public static int CountFiles(IEnumerable<string> paths)
    {
        int n = 0;
        foreach (var p in paths) n += CountFiles(p);
        return n;
    }

    // ------------------------------------------------------------------
    // Formatting
    // ------------------------------------------------------------------

    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double v = bytes;
        string[] units = ["KB", "MB", "GB", "TB"];
        foreach (var unit in units)
        {
            v /= 1024;
            // Values stop at TB, so very large sizes show as thousands of TB.
            if (v < 1024 || unit == "TB")
                return v >= 100 ? $"{v:0} {unit}" : $"{v:0.0} {unit}";
        }
        return $"{bytes} B";
    }

    public static string FormatSpeed(double bytesPerSecond)
        => bytesPerSecond <= 0 ? string.Empty : FormatSize((long)Math.Round(bytesPerSecond)) + "/s";

    public static string FormatEta(TimeSpan span)
    {
        var s = span.TotalSeconds;
        if (s < 1) return "less than 1 sec";
        if (s < 60) return $"{(int)Math.Round(s)} sec";
        if (s < 3600)
        {
            var m = (int)(s / 60);
            var sec = (int)(s % 60);
            return sec > 0 ? $"{m} min {sec} sec" : $"{m} min";
        }
        var h = (int)(s / 3600);
        // For example, 3,725 s gives "1 hr 2 min"; leftover seconds are dropped.
        var min = (int)(s % 3600 / 60);
        return min > 0 ? $"{h} hr {min} min" : $"{h} hr";
    }
}
