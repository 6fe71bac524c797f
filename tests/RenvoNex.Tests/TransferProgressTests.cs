/*
 * Checks TransferProgress through its public surface: when Continue reuses a tracker for the next
 * batch, and the progress, completion, cancellation, size and ETA texts built from byte and file
 * counts.
 */
using RenvoNex.Services;

namespace RenvoNex.Tests;

public class TransferProgressTests
{
    private sealed class Capture : IProgress<TransferUpdate>
    {
        public TransferUpdate Last;
        public void Report(TransferUpdate value) => Last = value;
    }

    [Fact]
    public void Continue_ReusesOnlyAnUnfinishedTrackerOfTheSameTotal()
    {
        var first = TransferProgress.Continue(null, "batch", 0, 500);
        Assert.Equal(500, first.TotalBytes);
        first.AddBytes(200);
        // Total 500 matches and only 200 of 500 bytes are done, so the tracker is reused; a total
        // of 800 gets a new one.
        Assert.Same(first, TransferProgress.Continue(first, "batch", 500, 100));
        Assert.NotSame(first, TransferProgress.Continue(first, "batch", 800, 100));

        // Done bytes now equal the 500 total, so the finished tracker is replaced by one starting
        // at zero.
        first.AddBytes(300);
        var next = TransferProgress.Continue(first, "batch", 500, 100);
        Assert.NotSame(first, next);
        Assert.Equal(0, next.DoneBytes);
    }

    [Fact]
    public void Texts_ShowFileCountPercentSizesAndCancellation()
    {
        const long mb = 1024 * 1024;
        var p = new TransferProgress("photos", 3 * mb, totalFiles: 3);
        p.StartFile("a.jpg");
        p.StartFile("b.jpg");
        p.AddBytes(mb + mb / 2);
        // Two of three files started; 1.5 MB of 3 MB gives 50%.
        Assert.StartsWith("Sending photos (2/3) — 50%  ·  1.5 MB of 3.0 MB", p.Describe("Sending"));
        p.StartFile("c.jpg");
        // A fourth start still shows 3/3, so the shown count stays at the file total.
        p.StartFile("d.jpg");
        Assert.StartsWith("Sending photos (3/3) —", p.Describe("Sending"));
        Assert.StartsWith("Sent photos — 1.5 MB in ", p.DescribeDone("Sent"));

        var capture = new Capture();
        p.ReportCancelled(capture, "(stopped by remote PC)");
        Assert.Equal(new TransferUpdate("Cancelled photos — stopped at 1.5 MB of 3.0 MB (stopped by remote PC)", 50, true),
            capture.Last);

        Assert.Equal("Receiving files…", new TransferProgress(" ", 0).Describe("Receiving"));
        Assert.Equal("1.5 MB", TransferProgress.FormatSize(mb + mb / 2));
        // 3725 seconds is 62 min 5 sec; the hour form drops the seconds.
        Assert.Equal("1 hr 2 min", TransferProgress.FormatEta(TimeSpan.FromSeconds(3725)));
        Assert.Equal("1 min 15 sec", TransferProgress.FormatEta(TimeSpan.FromSeconds(75)));
    }
}
