/*
 * Nested helper types for the editor window: a record holding one undoable editor state, a holder
 * pairing an overlay item with its preview grid, and two NAudio sample providers that wrap a
 * source. Each provider pulls samples from the wrapped source in Read and scales them in place in
 * the caller's buffer. The fade provider counts samples from its first read, so its timing is
 * relative to the start of the stream it wraps.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    private sealed class PreviewTextEditorContext
    {
        public PreviewTextEditorContext(OverlayItem item, Grid previewHost)
        {
            Item = item;
            PreviewHost = previewHost;
        }

        public OverlayItem Item { get; }
        public Grid PreviewHost { get; }
    }

    private sealed record EditorUndoSnapshot(
        TimeSpan Position,
        TimeSpan MainVideoStart,
        TimeSpan MainVideoSourceOffset,
        TimeSpan MainVideoDuration,
        TimeSpan SourceVideoDuration,
        bool MainVideoHidden,
        double MainVideoOpacity,
        int MainVideoLayerIndex,
        List<AudioTrackItem> AudioTracks,
        List<VideoTrackItem> VideoTracks,
        List<OverlayItem> Overlays,
        List<VideoTimingEffect> VideoTimingEffects);

    private sealed class AudioEnvelopeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private readonly long _fadeOutStartFrame;
        private readonly long _durationFrames;
        private long _samplesRead;

        public AudioEnvelopeSampleProvider(ISampleProvider source, TimeSpan duration, TimeSpan? fadeOutStart)
        {
            _source = source;
            _channels = Math.Max(1, source.WaveFormat.Channels);
            // Negative times are clamped to zero, and times are converted to frames at the source
            // sample rate. A missing fade time becomes long.MaxValue, which the Read loop treats
            // as meaning no fade.
            _fadeOutStartFrame = fadeOutStart.HasValue
                ? (long)Math.Round(Math.Max(0.0, fadeOutStart.Value.TotalSeconds) * source.WaveFormat.SampleRate)
                : long.MaxValue;
            _durationFrames = (long)Math.Round(Math.Max(0.0, duration.TotalSeconds) * source.WaveFormat.SampleRate);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var samplesRead = _source.Read(buffer, offset, count);
            if (samplesRead <= 0)
            {
                return 0;
            }

            for (int index = 0; index < samplesRead; index++)
            {
                // Samples are interleaved, so the running sample index divided by the channel
                // count gives the frame; for example, stereo sample 10 is frame 5.
                var frame = (_samplesRead + index) / _channels;
                if (frame >= _fadeOutStartFrame && _fadeOutStartFrame != long.MaxValue)
                {
                    // Gain falls linearly to zero at the duration. At 48 kHz with a fade from 9 s
                    // and a 10 s duration, the fade starts at frame 432000 and lasts 48000 frames,
                    // so frame 456000 is scaled by 0.5 and frames past 480000 are clamped to
                    // silence. The minimum of 1 avoids dividing by zero.
                    var fadeFrames = Math.Max(1L, _durationFrames - _fadeOutStartFrame);
                    var progress = Math.Clamp((double)(frame - _fadeOutStartFrame) / fadeFrames, 0.0, 1.0);
                    buffer[offset + index] *= (float)(1.0 - progress);
                }
            }

            // The count carries over between calls, so the fade continues from where the previous
            // buffer stopped.
            _samplesRead += samplesRead;
            return samplesRead;
        }
    }

    private sealed class StereoBalanceSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly float _leftGain;
        private readonly float _rightGain;

        public StereoBalanceSampleProvider(ISampleProvider source, float balance)
        {
            _source = source;
            // A positive balance lowers only the left channel and a negative balance lowers only
            // the right: 0.3 gives left 0.7 and right 1, while -0.4 gives left 1 and right 0.6.
            _leftGain = balance > 0f ? 1f - balance : 1f;
            _rightGain = balance < 0f ? 1f + balance : 1f;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var samplesRead = _source.Read(buffer, offset, count);
            if (samplesRead <= 0)
            {
                return 0;
            }

            var channels = Math.Max(1, WaveFormat.Channels);
            if (channels < 2)
            {
                return samplesRead;
            }

            var index = 0;
            // The loop steps one frame at a time and scales only the first two channels of each
            // frame, counting from the given offset.
            while (index + 1 < samplesRead)
            {
                buffer[offset + index] *= _leftGain;
                buffer[offset + index + 1] *= _rightGain;
                index += channels;
            }

            return samplesRead;
        }
    }
}
