/*
 * Checks the editor's data model without any window. The first two facts feed hand-written ffprobe
 * JSON to VideoMetadata.FromFfprobeJson and compare whole records, so any field that is read
 * wrongly fails them. The theory turns each effect's span, ratio and hold into the extra timeline
 * time it expects. The round trip builds one EditorProjectDocument, serializes it, reads it back
 * and serializes again. Two equal JSON strings then show that no field was lost.
 */
using System.Text.Json;
using Xunit;

namespace VideoLoopCutter.Tests;

/// <summary>
/// The editor's WPF-free data: what opening a video reads from ffprobe, how much time a timing
/// effect adds to the timeline, and the .vlproj document written on save and read on open.
/// </summary>
public sealed class EditorModelTests
{
    [Fact]
    public void FfprobeReportBecomesVideoMetadata()
    {
        // Holds both a non-zero avg_frame_rate and an r_frame_rate, plus an audio stream, so the
        // expected record pins which rate wins and that audio is detected.
        const string json = """
            {"streams": [
              {"codec_type": "video", "width": 1280, "height": 720, "avg_frame_rate": "30000/1001", "r_frame_rate": "30/1"},
              {"codec_type": "audio"}],
             "format": {"duration": "12.500000"}}
            """;

        // The expected rate, 30000/1001 (about 29.97), comes from avg_frame_rate and not from the
        // 30/1 r_frame_rate. The 25 passed here goes unused because a usable rate is present.
        var metadata = VideoMetadata.FromFfprobeJson(json, 25);

        Assert.Equal(new VideoMetadata(TimeSpan.FromSeconds(12.5), 30000d / 1001d, 1280, 720, true), metadata);
    }

    [Fact]
    public void FfprobeReportWithoutRateOrContainerDurationFallsBack()
    {
        // The "0/0" average rate cannot be used, and format has no duration, so the stream's own
        // "3.0" is the only duration on offer.
        const string json = """
            {"streams": [{"codec_type": "video", "width": 640, "height": 480, "avg_frame_rate": "0/0", "duration": "3.0"}],
             "format": {}}
            """;

        // The expected record takes 25 from this argument and reports no audio, since the only
        // stream is video.
        var metadata = VideoMetadata.FromFfprobeJson(json, 25);

        Assert.Equal(new VideoMetadata(TimeSpan.FromSeconds(3), 25, 640, 480, false), metadata);
    }

    /// <summary>
    /// Each row expects the span divided by the ratio, minus the span, plus the hold. Slow 2 to 6
    /// at 0.5 stretches 4 s to 8 s, so 4 extra. Fast at 2 shrinks it to 2 s, so -2. A zero-length
    /// freeze adds only its 3 s hold. A reversed span adds nothing.
    /// </summary>
    [Theory]
    [InlineData(VideoTimingEffectKind.SlowMotion, 2, 6, 0.5, 0, 4)]
    [InlineData(VideoTimingEffectKind.FastMotion, 2, 6, 2, 0, -2)]
    [InlineData(VideoTimingEffectKind.FreezeFrame, 2, 2, 0.5, 3, 3)]
    [InlineData(VideoTimingEffectKind.SlowMotion, 6, 2, 0.5, 0, 0)]
    public void TimingEffectAddsItsExtraTime(VideoTimingEffectKind kind, double start, double end, double ratio, double hold, double expectedExtra)
    {
        var effect = new VideoTimingEffect
        {
            Kind = kind,
            SourceStart = TimeSpan.FromSeconds(start),
            SourceEnd = TimeSpan.FromSeconds(end),
            SpeedRatio = ratio,
            HoldDuration = TimeSpan.FromSeconds(hold)
        };

        Assert.Equal(TimeSpan.FromSeconds(expectedExtra), effect.ExtraDuration);
    }

    [Fact]
    public void ProjectDocumentRoundTripsEveryField()
    {
        // Every field gets a distinct non-default value, so a property dropped on write or read
        // would change the second serialization.
        var document = new EditorProjectDocument
        {
            SourceVideo = new ProjectPathReference { RelativePath = "media/clip.mp4", AbsolutePath = "/p/media/clip.mp4" },
            MainVideoStartTicks = 1, MainVideoSourceOffsetTicks = 2, MainVideoDurationTicks = 3, MainVideoHidden = true,
            MainVideoOpacity = 0.5, MainVideoLayerIndex = 4, SourceVideoDurationTicks = 5, CurrentPositionTicks = 6,
            MarkATicks = 7, MarkBTicks = 8, SourceAudioVolume = 0.25f, SourceAudioBalance = -0.5f, SourceAudioMuted = true,
            SpeedRatio = 1.5, SmoothSlowMotionOnExport = true, ExportFrameRateMode = "source", PreviewZoom = 2,
            TimelineZoom = 3, ViewerVolumePercent = 40, LoopEnabled = true, RangeModeIndex = 1,
            VideoTimingEffects = { new ProjectVideoTimingEffectDocument { Kind = VideoTimingEffectKind.FreezeFrame, DisplayName = "f", SourceStartTicks = 9, SourceEndTicks = 10, SpeedRatio = 0.25, HoldDurationTicks = 11 } },
            AudioTracks = { new ProjectAudioTrackDocument { File = new ProjectPathReference { RelativePath = "a.wav" }, DisplayName = "a", StartTicks = 12, SourceOffsetTicks = 13, SourceDurationTicks = 14, DurationTicks = 15, FadeOutStartTicks = 16, Volume = 0.75f, Balance = 0.5f, IsMicrophone = true } },
            VideoTracks = { new ProjectVideoTrackDocument { File = new ProjectPathReference { AbsolutePath = "/v.mp4" }, DisplayName = "v", StartTicks = 17, SourceOffsetTicks = 18, SourceDurationTicks = 19, DurationTicks = 20, SourceWidth = 640, SourceHeight = 360, HasAudio = true, IsHidden = true, Opacity = 0.3, Volume = 0.6f, Balance = -0.2f, IsMuted = true, LayerIndex = 2 } },
            Overlays = { new ProjectOverlayDocument { Kind = OverlayKind.Text, DisplayName = "t", Source = null, Text = "hola", ColorHex = "#FF000000", FontFamilyName = "Arial", TextFontSize = 20, StrokeThickness = 2, StrokeColorHex = "#FFFFFFFF", StartTicks = 21, EndTicks = 22, XPercent = 1, YPercent = 2, WidthPercent = 3, HeightPercent = 4, RotationDegrees = 5, IsFlippedHorizontally = true, IsHidden = true, Opacity = 0.9, LayerIndex = 3 } }
        };

        // The same options as the editor's ProjectJsonOptions.
        var options = new JsonSerializerOptions { WriteIndented = true };
        // These options add no enum converter. The "FreezeFrame" check below can only pass if
        // VideoTimingEffectKind brings its own converter.
        var json = JsonSerializer.Serialize(document, options);
        var reread = JsonSerializer.Deserialize<EditorProjectDocument>(json, options);

        // The strings are compared rather than the objects, because the document classes define no
        // equality of their own and Assert.Equal would only compare references.
        Assert.Equal(json, JsonSerializer.Serialize(reread, options));
        // An enum written as a number would still round-trip, so only this line proves that the
        // kind is stored by name.
        Assert.Contains("\"FreezeFrame\"", json);
    }
}
