/*
 * Holds shared settings for the main window's partial class: the float stereo preview mixer
 * format, indented JSON output, seek step and tolerance, accepted time-entry patterns, drag
 * refresh throttles and a common button style. The nested records carry clips, active segments,
 * export slices and timing slices between other parts of the class.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// NAudio IEEE float format at 44,100 samples per second with two channels.
    /// </summary>
    private static readonly WaveFormat PreviewMixerWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2);
    private static readonly JsonSerializerOptions ProjectJsonOptions = new()
    {
        WriteIndented = true
    };
    private static readonly TimeSpan SeekStep = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SeekTolerance = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// TimeSpan custom patterns, longest first; backslashes escape the separators and fff takes
    /// exactly three millisecond digits, so "01:02:03.500" fits the first entry and "2:05" fits
    /// m\:ss.
    /// </summary>
    private static readonly string[] TimeFormats =
    [
        @"hh\:mm\:ss\.fff",
        @"hh\:mm\:ss",
        @"h\:mm\:ss\.fff",
        @"h\:mm\:ss",
        @"mm\:ss\.fff",
        @"mm\:ss",
        @"m\:ss\.fff",
        @"m\:ss",
        @"ss\.fff",
        @"ss"
    ];
    /// <summary>
    /// A plain object equals only itself by reference, so it serves as a unique marker.
    /// </summary>
    private static readonly object MainVideoTimelineSelectionToken = new();
    private static readonly TimeSpan TimelineDragPreviewRefreshInterval = TimeSpan.FromMilliseconds(45);
    private static readonly TimeSpan TimelineDragDetailRefreshInterval = TimeSpan.FromMilliseconds(60);

    /// <summary>
    /// The accent flag only swaps background and border colors; the right-only margin spaces
    /// buttons placed in a row.
    /// </summary>
    internal static void ApplyButtonStyle(System.Windows.Controls.Button button, bool accent = false)
    {
        button.Foreground = ParseBrush("#F4F8FC");
        button.Background = accent ? ParseBrush("#1F7AE0") : ParseBrush("#1A2835");
        button.BorderBrush = accent ? ParseBrush("#7BC8FF") : ParseBrush("#46657F");
        button.BorderThickness = new Thickness(1);
        button.Padding = new Thickness(12, 6, 12, 6);
        button.Margin = new Thickness(0, 0, 8, 0);
        button.FontWeight = System.Windows.FontWeights.SemiBold;
        button.Cursor = System.Windows.Input.Cursors.Hand;
    }

    /// <summary>
    /// Records compare by value; AllowResize is true when a caller omits it.
    /// </summary>
    private sealed record TimelineClipDescriptor(
        TimeSpan Start,
        TimeSpan End,
        System.Windows.Media.Brush Fill,
        System.Windows.Media.Brush Stroke,
        object Item,
        string Title,
        string Subtitle,
        bool IsSelected,
        bool AllowResize = true);
    private sealed record ActiveVideoSegment(
        Guid? TrackId,
        string FilePath,
        TimeSpan StartTime,
        TimeSpan SourceOffset,
        TimeSpan Duration,
        bool IsMain,
        bool HasAudio,
        float AudioVolume,
        float AudioBalance,
        bool AudioMuted,
        int SourceWidth,
        int SourceHeight);

    /// <summary>
    /// Both segments are nullable, so a slice may hold video without audio, audio without video, or
    /// neither.
    /// </summary>
    private sealed record ExportTimelineSegment(
        TimeSpan Start,
        TimeSpan End,
        ActiveVideoSegment? VideoSegment,
        ActiveVideoSegment? AudioSegment);

    private sealed record MainVideoTimingSlice(
        TimeSpan ProjectStart,
        TimeSpan ProjectDuration,
        TimeSpan SourceStart,
        TimeSpan SourceDuration,
        double SpeedRatio,
        bool IsFreezeFrame);
}
