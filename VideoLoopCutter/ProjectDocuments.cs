/*
 * The .vlproj project file: the editor session written as JSON, with every time stored as ticks
 * and every media path stored both relative to the project file and absolute.
 */
namespace VideoLoopCutter;

/// <summary>
/// Both paths are optional. Nothing here requires at least one of them or checks that the two name
/// the same file.
/// </summary>
public sealed class ProjectPathReference
{
    public string? RelativePath { get; set; }

    public string? AbsolutePath { get; set; }
}

public sealed class EditorProjectDocument
{
    public ProjectPathReference? SourceVideo { get; set; }

    public long MainVideoStartTicks { get; set; }

    public long MainVideoSourceOffsetTicks { get; set; }

    public long MainVideoDurationTicks { get; set; }

    public bool MainVideoHidden { get; set; }

    /// <summary>
    /// A JSON file without this property deserializes to 1 and not 0, because System.Text.Json
    /// keeps the initializer for absent members.
    /// </summary>
    public double MainVideoOpacity { get; set; } = 1;

    public int MainVideoLayerIndex { get; set; }

    public long SourceVideoDurationTicks { get; set; }

    public long CurrentPositionTicks { get; set; }

    /// <summary>
    /// Nullable, so an unset mark stays distinct from a mark at tick 0. The same holds for
    /// MarkBTicks.
    /// </summary>
    public long? MarkATicks { get; set; }

    public long? MarkBTicks { get; set; }

    public float SourceAudioVolume { get; set; } = 1;

    public float SourceAudioBalance { get; set; }

    public bool SourceAudioMuted { get; set; }

    public double SpeedRatio { get; set; } = 1;

    public bool SmoothSlowMotionOnExport { get; set; }

    /// <summary>
    /// Kept as a plain string, so any value round-trips, as "source" does in the test. Nothing here
    /// checks it against the modes the exporter supports.
    /// </summary>
    public string ExportFrameRateMode { get; set; } = "min30";

    public double PreviewZoom { get; set; } = 1;

    public double TimelineZoom { get; set; } = 1;

    public double ViewerVolumePercent { get; set; } = 70;

    public bool LoopEnabled { get; set; }

    public int RangeModeIndex { get; set; }

    /// <summary>
    /// A file without the array keeps this empty list. An explicit JSON null would set the list to
    /// null instead.
    /// </summary>
    public List<ProjectVideoTimingEffectDocument> VideoTimingEffects { get; set; } = new();

    public List<ProjectAudioTrackDocument> AudioTracks { get; set; } = new();

    public List<ProjectVideoTrackDocument> VideoTracks { get; set; } = new();

    public List<ProjectOverlayDocument> Overlays { get; set; } = new();
}

public sealed class ProjectVideoTimingEffectDocument
{
    public VideoTimingEffectKind Kind { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public long SourceStartTicks { get; set; }

    public long SourceEndTicks { get; set; }

    /// <summary>
    /// A missing ratio reads back as 0.5, and the same applies to freeze entries, where the ratio
    /// still round-trips.
    /// </summary>
    public double SpeedRatio { get; set; } = 0.5;

    public long HoldDurationTicks { get; set; }
}

public sealed class ProjectAudioTrackDocument
{
    public ProjectPathReference? File { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public long StartTicks { get; set; }

    public long SourceOffsetTicks { get; set; }

    public long SourceDurationTicks { get; set; }

    public long DurationTicks { get; set; }

    /// <summary>
    /// Null and tick 0 are different values here, so the nullability must be kept when the value is
    /// mapped to a TimeSpan.
    /// </summary>
    public long? FadeOutStartTicks { get; set; }

    public float Volume { get; set; } = 1;

    public float Balance { get; set; }

    public bool IsMicrophone { get; set; }
}

public sealed class ProjectVideoTrackDocument
{
    public ProjectPathReference? File { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public long StartTicks { get; set; }

    public long SourceOffsetTicks { get; set; }

    public long SourceDurationTicks { get; set; }

    public long DurationTicks { get; set; }

    /// <summary>
    /// A track saved without its size reads back as 1920 by 1080. The same applies to SourceHeight.
    /// </summary>
    public int SourceWidth { get; set; } = 1920;

    public int SourceHeight { get; set; } = 1080;

    public bool HasAudio { get; set; }

    public bool IsHidden { get; set; }

    public double Opacity { get; set; } = 1;

    public float Volume { get; set; } = 1;

    public float Balance { get; set; }

    public bool IsMuted { get; set; }

    public int LayerIndex { get; set; }
}

public sealed class ProjectOverlayDocument
{
    public OverlayKind Kind { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// May be null, as the text overlay in the test has it. Null is written to the JSON as null and
    /// read back unchanged.
    /// </summary>
    public ProjectPathReference? Source { get; set; }

    public string Text { get; set; } = string.Empty;

    public string ColorHex { get; set; } = "#FF4FC3F7";

    public string FontFamilyName { get; set; } = "Segoe UI";

    public double TextFontSize { get; set; } = 54;

    public double StrokeThickness { get; set; }

    public string StrokeColorHex { get; set; } = "#FF0B1220";

    public long StartTicks { get; set; }

    public long EndTicks { get; set; }

    public double XPercent { get; set; } = 8;

    public double YPercent { get; set; } = 8;

    public double WidthPercent { get; set; } = 20;

    public double HeightPercent { get; set; } = 12;

    public double RotationDegrees { get; set; }

    public bool IsFlippedHorizontally { get; set; }

    public bool IsHidden { get; set; }

    public double Opacity { get; set; } = 1;

    public int LayerIndex { get; set; }
}
