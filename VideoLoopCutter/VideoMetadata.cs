/*
 * Immutable description of a video's length, frame rate, size and audio presence.
 */
using System.Globalization;
using System.Text.Json;

namespace VideoLoopCutter;

public sealed record VideoMetadata(
    TimeSpan Duration,
    double FramesPerSecond,
    int Width,
    int Height,
    bool HasAudio)
{
    public static VideoMetadata Empty { get; } = new(TimeSpan.Zero, 25, 1920, 1080, false);

    /// <summary>
    /// Reads the JSON that ffprobe writes with -show_format -show_streams: the first video
    /// stream gives size and frame rate ("30000/1001" style, average rate first), the container
    /// gives the duration (the video stream's when the container has none), and any audio stream
    /// sets HasAudio. A missing or unreadable rate gives defaultFps.
    /// </summary>
    public static VideoMetadata FromFfprobeJson(string json, double defaultFps)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var (width, height, fps) = (Empty.Width, Empty.Height, defaultFps);
        double? videoDuration = null;
        var hasVideo = false;
        var hasAudio = false;
        if (root.TryGetProperty("streams", out var streams))
        {
            foreach (var stream in streams.EnumerateArray())
            {
                var codecType = stream.TryGetProperty("codec_type", out var type) ? type.GetString() : null;
                if (codecType == "video" && !hasVideo)
                {
                    hasVideo = true;
                    width = stream.TryGetProperty("width", out var w) ? w.GetInt32() : width;
                    height = stream.TryGetProperty("height", out var h) ? h.GetInt32() : height;
                    fps = ReadRate(stream, "avg_frame_rate") ?? ReadRate(stream, "r_frame_rate") ?? defaultFps;
                    videoDuration = ReadSeconds(stream, null);
                }
                else if (codecType == "audio")
                {
                    hasAudio = true;
                }
            }
        }

        var duration = ReadSeconds(root, "format") ?? videoDuration ?? 0;
        return new VideoMetadata(TimeSpan.FromSeconds(duration), fps, width, height, hasAudio);
    }

    private static double? ReadSeconds(JsonElement element, string? child)
    {
        if (child != null && !element.TryGetProperty(child, out element))
            return null;

        return element.TryGetProperty("duration", out var value)
               && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
               && seconds > 0
            ? seconds
            : null;
    }

    private static double? ReadRate(JsonElement stream, string name)
    {
        if (!stream.TryGetProperty(name, out var value) || value.GetString() is not { } text)
            return null;

        var parts = text.Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator))
            return null;

        var denominator = 1.0;
        if (parts.Length > 1 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator))
            return null;

        return numerator > 0 && denominator > 0 ? numerator / denominator : null;
    }
}
