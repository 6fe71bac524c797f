namespace RenvoNex.Services;

/// <summary>Capture and encode settings for one frame of a session stream.</summary>
public readonly record struct StreamProfile(int MaxWidth, long JpegQuality, int TargetFps, string Name)
{
    /// <summary>
    /// The interval is held between 16 and 200 ms, so 60 fps gives about 16.7 ms and 3 fps gives
    /// 200 ms rather than 333 ms.
    /// </summary>
    public TimeSpan FrameInterval => TimeSpan.FromMilliseconds(Math.Clamp(1000.0 / Math.Max(1, TargetFps), 16, 200));
}
