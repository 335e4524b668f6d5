/*
 * Hold the mutable state for clips on timeline layers, for timing effects and for the overlay
 * kinds. A VideoTrackItem places a window of a source file, starting at SourceOffset, at StartTime
 * on the timeline for Duration. Its read-only properties derive end points and aliases from those
 * fields. VideoTimingEffect covers a source range and reports through ExtraDuration how much time
 * it adds.
 */
using System.Text.Json.Serialization;

namespace VideoLoopCutter;

public sealed class VideoTrackItem
{
    public Guid Id { get; } = Guid.NewGuid();

    public string FilePath { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public int SourceWidth { get; set; } = 1920;

    public int SourceHeight { get; set; } = 1080;

    /// <summary>
    /// Time (in the timeline) when this clip begins.
    /// </summary>
    public TimeSpan StartTime { get; set; }

    /// <summary>
    /// Offset within the source media where this clip starts.
    /// </summary>
    public TimeSpan SourceOffset { get; set; }

    /// <summary>
    /// Total source duration available to this clip.
    /// </summary>
    public TimeSpan SourceDuration { get; set; }

    /// <summary>
    /// Exported clip duration.
    /// </summary>
    public TimeSpan Duration { get; set; }

    public bool HasAudio { get; set; }

    public double Opacity { get; set; } = 1;

    public float Volume { get; set; } = 1;

    public bool IsHidden { get; set; }

    public float Balance { get; set; }

    public bool IsMuted { get; set; }

    public int LayerIndex { get; set; }

    /// <summary>Timeline end (<see cref="StartTime"/> + <see cref="Duration"/>), for multi-track preview.</summary>
    public TimeSpan EndTime => StartTime + Duration;

    /// <summary>Offset within source where this segment ends (<see cref="SourceOffset"/> + visible length).</summary>
    public TimeSpan SourceEnd => SourceOffset + Duration;

    /// <summary><c>Clip</c> naming; matches <see cref="StartTime"/>.</summary>
    public TimeSpan TimelineStart => StartTime;

    /// <summary>Visible length on the timeline (= <see cref="Duration"/>).</summary>
    public TimeSpan VisibleDuration => Duration;

    /// <summary>Source file length; aliases <see cref="SourceDuration"/>.</summary>
    public TimeSpan SourceTotalDuration => SourceDuration;

    /// <summary>Last available source timecode; equals <see cref="SourceDuration"/>.</summary>
    public TimeSpan SourceAvailableEnd => SourceDuration;

    /// <summary>
    /// The escaped colons and dot are required by TimeSpan custom format strings.
    /// </summary>
    public override string ToString() =>
        $"VIDEO | {DisplayName} | {StartTime:hh\\:mm\\:ss\\.fff} - {EndTime:hh\\:mm\\:ss\\.fff}";
}

/// <summary>
/// An audio file, or a microphone take, placed at StartTime on the timeline for Duration, read from
/// SourceOffset within the file. FadeOutStart is a timeline time from which the volume falls to
/// silence at EndTime.
/// </summary>
public sealed class AudioTrackItem
{
    public Guid Id { get; } = Guid.NewGuid();

    public string FilePath { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public TimeSpan StartTime { get; set; }

    public TimeSpan SourceOffset { get; set; }

    public TimeSpan SourceDuration { get; set; }

    public TimeSpan Duration { get; set; }

    public TimeSpan? FadeOutStart { get; set; }

    public float Volume { get; set; } = 1;

    public float Balance { get; set; }

    public bool IsMicrophone { get; set; }

    public TimeSpan EndTime => StartTime + Duration;

    public override string ToString() =>
        $"{(IsMicrophone ? "MIC" : "AUDIO")} | {DisplayName} | {StartTime:hh\\:mm\\:ss\\.fff} - {EndTime:hh\\:mm\\:ss\\.fff}";
}

/// <summary>
/// Kinds are written to and read from JSON as their names rather than numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VideoTimingEffectKind
{
    SlowMotion,
    FastMotion,
    FreezeFrame
}

public sealed class VideoTimingEffect
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public VideoTimingEffectKind Kind { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public TimeSpan SourceStart { get; set; }

    public TimeSpan SourceEnd { get; set; }

    public TimeSpan HoldDuration { get; set; }

    /// <summary>
    /// The 0.5 default makes a slowed range last twice its source length, since ExtraDuration then
    /// equals the range length.
    /// </summary>
    public double SpeedRatio { get; set; } = 0.5;

    /// <summary>
    /// For slow or fast motion this is the source range length times (1/SpeedRatio − 1), rounded to
    /// whole ticks. For a freeze frame it is the hold length. Otherwise it is zero, including for
    /// empty or reversed ranges and for ratios of zero or below. Example: range 2s–6s at ratio 0.5
    /// gives 4s × 1 = 4s, while ratio 2 gives 4s × −0.5 = −2s.
    /// </summary>
    public TimeSpan ExtraDuration => Kind switch
    {
        VideoTimingEffectKind.SlowMotion or VideoTimingEffectKind.FastMotion
            when SourceEnd > SourceStart && SpeedRatio > 0 =>
            TimeSpan.FromTicks(
                (long)Math.Round((SourceEnd - SourceStart).Ticks * ((1.0 / SpeedRatio) - 1.0))),
        VideoTimingEffectKind.FreezeFrame when HoldDuration > TimeSpan.Zero => HoldDuration,
        _ => TimeSpan.Zero
    };

    public override string ToString() => DisplayName;
}

public enum OverlayKind
{
    Image,
    Text,
    Arrow,
    Circle,
    Square,
    Triangle
}
