/*
 * Tests how SessionStreamController picks a StreamProfile from reported frame timings and elapsed
 * time. There is a warm-up phase, an automatic ladder that steps down after slow frames, and a
 * fixed mode that climbs toward its target one rung at a time. The tests sleep real time because
 * the controller's thresholds depend on the clock.
 */
using RenvoNex.Services;

namespace RenvoNex.Tests;

public class SessionStreamControllerTests
{
    private static readonly TimeSpan Fast = TimeSpan.Zero;
    /// <summary>
    /// Half a second per frame, which counts as slow to the automatic ladder.
    /// </summary>
    private static readonly TimeSpan Slow = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Reports count frames, all with the same first argument and the given duration.
    /// </summary>
    private static void Frames(SessionStreamController c, int count, TimeSpan took)
    {
        for (var i = 0; i < count; i++) c.NoteFrameTiming(10_000, took);
    }

    [Fact]
    public void Warmup_NeedsBothFourFramesAnd700Ms_FpsCappedByGivenRate()
    {
        var framesFirst = new SessionStreamController("Original", 10);
        var timeFirst = new SessionStreamController("Original", 60);

        Frames(framesFirst, 4, Fast);
        Frames(timeFirst, 3, Fast);
        // Warm-up frame rate is capped by the given rate: 10 stays 10, while 60 is held at 18.
        Assert.Equal(new StreamProfile(640, 28, 10, "Warmup"), framesFirst.GetProfile());
        Assert.Equal(new StreamProfile(640, 28, 18, "Warmup"), timeFirst.GetProfile());

        // After 750 ms the controller that has four frames leaves warm-up, but the one with three
        // needs a fourth frame first.
        Thread.Sleep(750);
        Assert.NotEqual("Warmup", framesFirst.GetProfile().Name);
        Assert.Equal("Warmup", timeFirst.GetProfile().Name);
        Frames(timeFirst, 1, Fast);
        Assert.NotEqual("Warmup", timeFirst.GetProfile().Name);
    }

    [Fact]
    public void Ladder_AutomaticStartsLowAndStepsDown_FixedModeRampsUpRungByRung()
    {
        var auto = new SessionStreamController("Automatic", 30);
        var fixedMode = new SessionStreamController("Speed", 30);
        Frames(auto, 4, Fast);
        Frames(fixedMode, 4, Fast);

        // A live change before warm-up ends cannot skip warm-up.
        fixedMode.ApplyRemotePreference("Original", 60);
        Assert.Equal("Warmup", fixedMode.GetProfile().Name);
        Thread.Sleep(750);

        // Automatic leaves warm-up at Low, not at its highest rung.
        Assert.Equal(new StreamProfile(960, 38, 15, "Low"), auto.GetProfile());
        // One slow frame is not enough; the second drops the profile to Speed.
        Frames(auto, 1, Slow);
        Assert.Equal("Low", auto.GetProfile().Name);
        Frames(auto, 1, Slow);
        Assert.Equal(new StreamProfile(640, 28, 12, "Speed"), auto.GetProfile());

        // Fixed Original climbs Low -> Balanced -> High -> Original, one rung per ~350 ms.
        Assert.Equal("Low", fixedMode.GetProfile().Name);
        Frames(fixedMode, 1, Fast);
        Assert.Equal("Balanced", fixedMode.GetProfile().Name);
        // A second fast frame straight away stays on Balanced, because the next rung also needs
        // time to pass.
        Frames(fixedMode, 1, Fast);
        Assert.Equal("Balanced", fixedMode.GetProfile().Name);
        Thread.Sleep(400);
        Frames(fixedMode, 1, Fast);
        Assert.Equal(new StreamProfile(1600, 68, 24, "High"), fixedMode.GetProfile());
        Thread.Sleep(400);
        Frames(fixedMode, 1, Fast);
        // The last rung equals what ResolveFixed gives for Original at 60, so the preference
        // applied during warm-up was kept.
        Assert.Equal(SessionStreamController.ResolveFixed("Original", 60), fixedMode.GetProfile());
        Assert.Equal(new StreamProfile(0, 88, 60, "Original"), fixedMode.GetProfile());
    }
}
