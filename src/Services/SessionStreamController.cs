namespace RenvoNex.Services;

/// <summary>
/// Computes an effective <see cref="StreamProfile"/> per frame for an active
/// session and owns the adaptive ladder.
/// </summary>
public sealed class SessionStreamController
{
    /// <summary>
    /// Guards every mutable field below; the capture loop and the preference handler call in from
    /// different threads.
    /// </summary>
    private readonly object _gate = new();
    private string _mode;
    private int _fps;
    private int _bandwidthKbps;
    private int _autoLevel;
    private int _stableGood;   // consecutive over-fast frames
    private int _stableBad;    // consecutive over-slow frames
    private DateTime _lastAdjust = DateTime.MinValue;
    private DateTime _streamStart = DateTime.UtcNow;
    private int _frameCount;

    /// <summary>
    /// Warmup ends only when both this frame count and WarmupMinDuration have passed, whichever
    /// comes later.
    /// </summary>
    private const int WarmupMinFrames = 4;
    private static readonly StreamProfile WarmupProfile = new(640, 28, 18, "Warmup");
    private static readonly TimeSpan WarmupMinDuration = TimeSpan.FromMilliseconds(700);

    private int _rampLevel;
    private bool _warmupComplete;
    private DateTime _warmupEnded = DateTime.MinValue;

    /// <summary>
    /// quality: Automatic | Original | High | Balanced | Low | Speed | (Best,Auto,Lowest legacy)
    /// frameRate: remote cap 5-60, 0 = automatic
    /// bandwidthKbps: link budget used to judge frames and throttle sending, 0 = no cap.
    /// </summary>
    public SessionStreamController(string qualityMode, int frameRate, int bandwidthKbps = 0)
    {
        // A null mode becomes "Automatic"; other text is only trimmed and mapped from the legacy
        // names.
        _mode = Normalize(qualityMode);
        // Zero or a negative rate means automatic and is stored as 30.
        _fps = frameRate > 0 ? frameRate : 30;
        _bandwidthKbps = Math.Max(0, bandwidthKbps);
        // Every mode starts in warmup (Speed-class) until the first frames and a short minimum
        // time have passed — never blast Original/High quality + fps on frame 1.
        _autoLevel = 0;
        _rampLevel = 0;
        _streamStart = DateTime.UtcNow;
    }

    public string Mode { get { lock (_gate) return _mode; } }

    /// <summary>Re-applies viewer preferences mid-session (live quality / FPS change).</summary>
    public void ApplyRemotePreference(string qualityMode, int frameRate)
    {
        lock (_gate)
        {
            if (!string.IsNullOrWhiteSpace(qualityMode)) _mode = Normalize(qualityMode);
            if (frameRate > 0) _fps = frameRate;
            _stableGood = 0;
            _stableBad = 0;
            // Before warmup ends both ladders stay at the bottom, so a live change can never skip
            // warmup.
            if (!_warmupComplete)
            {
                _autoLevel = 0;
                _rampLevel = 0;
                return;
            }
            switch (_mode)
            {
                case "Automatic" or "Auto":
                    // After a live switch to Automatic the level is capped at Balanced (index 2)
                    // so it does not jump straight to High or Original.
                    _autoLevel = Math.Clamp(_autoLevel, 0, 2);
                    break;
                default:
                    // A fixed mode chosen mid-session is applied at once instead of ramping up
                    // from below.
                    _rampLevel = LadderIndexForMode(_mode);
                    break;
            }
        }
    }

    /// <summary>Current effective profile for this frame.</summary>
    public StreamProfile GetProfile()
    {
        lock (_gate)
        {
            if (!_warmupComplete)
            {
                var elapsed = DateTime.UtcNow - _streamStart;
                // For example, 10 frames within 300 ms still get the warmup profile until 700 ms
                // have passed.
                if (_frameCount < WarmupMinFrames || elapsed < WarmupMinDuration)
                {
                    var f = Math.Min(_fps, WarmupProfile.TargetFps);
                    return WarmupProfile with { TargetFps = f };
                }
                _warmupComplete = true;
                _warmupEnded = DateTime.UtcNow;
                // After warmup, Automatic and the fixed-mode ramp both begin one rung up, at Low.
                _autoLevel = 1;
                _rampLevel = 1;
            }

            switch (_mode)
            {
                case "Automatic" or "Auto":
                {
                    var p = AutoLadder[Math.Clamp(_autoLevel, 0, AutoLadder.Length - 1)];
                    var f = Math.Min(_fps, p.TargetFps);
                    return p with { TargetFps = f };
                }
                default:
                {
                    var targetIdx = LadderIndexForMode(_mode);
                    // A fixed mode climbs the AutoLadder rungs first and uses its own fixed
                    // profile only once the ramp reaches its index.
                    if (_rampLevel < targetIdx)
                    {
                        var rampP = AutoLadder[Math.Clamp(_rampLevel, 0, AutoLadder.Length - 1)];
                        var f = Math.Min(_fps, rampP.TargetFps);
                        return rampP with { TargetFps = f };
                    }
                    return ResolveFixed(_mode, _fps);
                }
            }
        }
    }

    /// <summary>Feed back how long this frame's encode + send took. Adapts Automatic mode.</summary>
    public void NoteFrameTiming(int frameBytes, TimeSpan encodeAndSend)
    {
        lock (_gate)
        {
            _frameCount++;

            // The ramp timer shares _lastAdjust with the Automatic adjustments; only one of them
            // runs for a given mode.
            if (_warmupComplete && _mode is not ("Automatic" or "Auto"))
            {
                // Fixed-tier ramp up: one step per ~350ms until the chosen tier is reached.
                var target = LadderIndexForMode(_mode);
                if (_rampLevel < target)
                {
                    var rampElapsed = DateTime.UtcNow - _lastAdjust;
                    if (rampElapsed.TotalMilliseconds > 350)
                    {
                        _rampLevel++;
                        _lastAdjust = DateTime.UtcNow;
                    }
                }
            }

            if (_mode is not ("Automatic" or "Auto")) return;

            var prof = AutoLadder[Math.Clamp(_autoLevel, 0, AutoLadder.Length - 1)];
            // This matches the interval GetProfile gives for the same level, so frames are judged
            // against the rate actually requested.
            var frameInterval = TimeSpan.FromMilliseconds(Math.Clamp(1000.0 / Math.Max(1, Math.Min(_fps, prof.TargetFps)), 16, 200));

            // If we know the link budget, a frame that needs more than the link allows is a bad frame.
            if (_bandwidthKbps > 0)
            {
                // Kbps is bits per millisecond, so bytes × 8 / kbps gives ms; 50,000 bytes at
                // 4,000 kbps takes 100 ms.
                var linkTime = (double)frameBytes * 8 / _bandwidthKbps;  // ms
                if (linkTime > frameInterval.TotalMilliseconds)
                {
                    // A frame the link cannot carry inside one interval is counted as slow even if
                    // the send returned quickly.
                    encodeAndSend = TimeSpan.FromMilliseconds(Math.Max(encodeAndSend.TotalMilliseconds, linkTime));
                }
            }

            // Shortly after warmup: react faster in both directions; afterwards stay conservative.
            var warmup = (DateTime.UtcNow - _warmupEnded).TotalSeconds < 12;
            var badN = warmup ? 2 : 3;
            var goodN = warmup ? 4 : 8;
            var minHold = warmup ? 1.2 : 2.5;

            // At 20 fps (50 ms) a frame is slow above 67.5 ms and fast below 27.5 ms; the gap
            // between them is a dead band.
            if (encodeAndSend > TimeSpan.FromMilliseconds(frameInterval.TotalMilliseconds * 1.35))
            {
                _stableBad++;
                _stableGood = 0;
                // Steps down need at least 1 s since the last change; steps up wait the longer
                // minHold, so the ladder falls faster than it climbs.
                if (_stableBad >= badN && (DateTime.UtcNow - _lastAdjust).TotalSeconds > 1)
                {
                    if (_autoLevel > 0) { _autoLevel--; _lastAdjust = DateTime.UtcNow; }
                    _stableBad = 0;
                }
            }
            else if (encodeAndSend < TimeSpan.FromMilliseconds(frameInterval.TotalMilliseconds * 0.55))
            {
                _stableGood++;
                _stableBad = 0;
                if (_stableGood >= goodN && (DateTime.UtcNow - _lastAdjust).TotalSeconds > minHold)
                {
                    if (_autoLevel < AutoLadder.Length - 1) { _autoLevel++; _lastAdjust = DateTime.UtcNow; }
                    // The counter resets even at the top rung, so a full run of fast frames is
                    // needed again after any change.
                    _stableGood = 0;
                }
            }
            else
            {
                // Frames in the dead band wear both streaks down by one instead of resetting them,
                // so a single in-between frame does not wipe out a run.
                _stableGood = Math.Max(0, _stableGood - 1);
                _stableBad = Math.Max(0, _stableBad - 1);
            }
        }
    }

    /// <summary>
    /// How long to wait after a frame of this size to stay within the configured
    /// bandwidth cap. 0 = no cap (no throttle).
    /// </summary>
    public TimeSpan BandwidthThrottleDelay(int frameBytes, TimeSpan alreadySpent)
    {
        lock (_gate)
        {
            if (_bandwidthKbps <= 0) return TimeSpan.Zero;
            // For example, 100,000 bytes at 8,000 kbps needs 100 ms; if 30 ms were spent already,
            // the wait is 70 ms.
            var linkMs = ((double)frameBytes * 8) / _bandwidthKbps;  // ms needed at nominal rate
            var wait = linkMs - alreadySpent.TotalMilliseconds;
            // Waits of 1 ms or less are returned as zero.
            return wait > 1 ? TimeSpan.FromMilliseconds(wait) : TimeSpan.Zero;
        }
    }

    public static StreamProfile ResolveFixed(string mode, int fps)
    {
        mode = Normalize(mode);
        var p = mode switch
        {
            "Original" or "Best" or "Ultra" => new StreamProfile(0, 88, 30, "Original"),
            "High" => new StreamProfile(1600, 72, 28, "High"),
            "Balanced" => new StreamProfile(1280, 55, 22, "Balanced"),
            "Low" => new StreamProfile(960, 40, 15, "Low"),
            "Speed" or "Lowest" => new StreamProfile(640, 28, 12, "Speed"),
            _ => new StreamProfile(1280, 55, 22, "Balanced")
        };

        var chosenFps = fps > 0 ? Math.Min(fps, p.TargetFps) : p.TargetFps;
        // UI sends 30 as "auto". For HD tiers that default must actually unlock the advertised FPS.
        if (fps > 0 && mode is "Original" or "Best" or "Ultra" or "High")
            chosenFps = Math.Clamp(fps, 5, 60);

        return p with { TargetFps = chosenFps };
    }

    /// <summary>
    /// Indexes match LadderIndexForMode; Original has MaxWidth 0, the same value ResolveFixed uses
    /// for its Original tier.
    /// </summary>
    private static readonly StreamProfile[] AutoLadder =
    [
        new(640,  28, 12, "Speed"),
        new(960,  38, 15, "Low"),
        new(1280, 52, 20, "Balanced"),
        new(1600, 68, 24, "High"),
        new(0,    82, 30, "Original"),
    ];

    private static int LadderIndexForMode(string mode) => Normalize(mode) switch
    {
        "Speed" or "Lowest" => 0,
        "Low" => 1,
        "Balanced" => 2,
        "High" => 3,
        "Ultra" or "Original" or "Best" => 4,
        _ => 2
    };

    private static string Normalize(string mode)
    {
        mode = (mode ?? "Automatic").Trim();
        return mode switch
        {
            "Best" => "Original",
            "Auto" => "Automatic",
            "Lowest" => "Speed",
            _ => mode
        };
    }
}
