/*
 * Immutable description of a video's length, frame rate, size and audio presence.
 */
namespace VideoLoopCutter;

public sealed record VideoMetadata(
    TimeSpan Duration,
    double FramesPerSecond,
    int Width,
    int Height,
    bool HasAudio)
{
    public static VideoMetadata Empty { get; } = new(TimeSpan.Zero, 25, 1920, 1080, false);
}
