/*
 * Builds an FFmpeg filter-complex script from the export timeline, along with helpers for layer
 * order, split checks and undo snapshots. The script gives each timeline segment a video label,
 * and also an audio label when any segment carries audio. It concatenates these labels into one
 * timeline stream, chains overlays on top of it, and then mixes the separate audio tracks with the
 * timeline audio. The layer helpers sort the main video token, video tracks and overlays by
 * LayerIndex and can renumber them. The undo helpers copy the current edit state into new item
 * instances and push that copy onto a stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Returns every filter chain joined with ";". Input 0 is always the main source ([0:v] and
    /// [0:a]), and the other input indexes come from the three lists. The final outputs are [vout]
    /// and, only when at least one audio label was produced, [aout]. Labels include the segment and
    /// piece indexes so that they stay unique across the whole script.
    /// </summary>
    private string BuildFilterScript(List<(int InputIndex, VideoTrackItem Track)> videoInputs, List<(int InputIndex, AudioTrackItem Track)> audioInputs, List<(int InputIndex, OverlayItem Overlay)> overlayInputs, TimeSpan exportStart, TimeSpan exportEnd, double exportFrameRate)
    {
        var filters = new List<string>();
        var exportDuration = exportEnd - exportStart;
        // The null-conditional check treats the checkbox as unchecked if it has not been created
        // yet.
        var smoothSlowMotion = SmoothSlowMotionExportCheckBox?.IsChecked == true;
        // Width and height are clamped to at least 1 so the scale and color filters never receive
        // a zero size.
        var canvasWidth = Math.Max(1, _metadata.Width);
        var canvasHeight = Math.Max(1, _metadata.Height);
        // ToDictionary throws if two video inputs share the same track Id.
        var videoInputIndexByTrackId = videoInputs.ToDictionary(entry => entry.Track.Id, entry => entry.InputIndex);
        var timelineSegments = BuildExportTimelineSegments(exportStart, exportEnd);
        var videoConcatLabels = new List<string>();
        var audioConcatLabels = new List<string>();
        // This is decided once for the whole export, so either every segment gets an audio label
        // (silence where needed) or none does, which keeps the audio concat count equal to the
        // video segment count.
        var hasExportAudio = timelineSegments.Any(segment => segment.AudioSegment is not null);
        // Falls back to one frame at the metadata frame rate, with the rate clamped to at least 1.
        // For example, 25 fps gives 0.04 s, and a rate of 0 gives 1 s.
        var frameDuration = _frameDuration > TimeSpan.Zero ? _frameDuration : TimeSpan.FromSeconds(1.0 / Math.Max(1.0, _metadata.FramesPerSecond));

        for (var segmentIndex = 0; segmentIndex < timelineSegments.Count; segmentIndex++)
        {
            var segment = timelineSegments[segmentIndex];
            var segmentDuration = segment.End - segment.Start;
            var videoSegmentLabel = $"vtseg{segmentIndex}";
            var audioSegmentLabel = $"atseg{segmentIndex}";

            // A gap with no video becomes an opaque black canvas for the segment's length, paired
            // with silence when the export has audio.
            if (segment.VideoSegment is null)
            {
                filters.Add($"color=c=black@1:s={canvasWidth}x{canvasHeight}:r={FormatFilterNumber(exportFrameRate)}:d={FormatFilterNumber(segmentDuration.TotalSeconds)},setsar=1,format=rgba[{videoSegmentLabel}]");
                if (hasExportAudio)
                {
                    // The 44100 Hz stereo silence matches the aformat used on real audio, so
                    // concat receives inputs with the same format.
                    filters.Add($"anullsrc=r=44100:cl=stereo:d={FormatFilterNumber(segmentDuration.TotalSeconds)}[{audioSegmentLabel}]");
                    audioConcatLabels.Add($"[{audioSegmentLabel}]");
                }

                videoConcatLabels.Add($"[{videoSegmentLabel}]");
                continue;
            }

            var videoSegment = segment.VideoSegment;

            if (videoSegment.IsMain)
            {
                var mainVideoPieceLabels = new List<string>();
                // Splits this segment's project range into slices of the main source, each with
                // its own source range, speed or freeze.
                var mainVideoPieces = BuildMainVideoTimingSlices(segment.Start, segment.End);

                for (var pieceIndex = 0; pieceIndex < mainVideoPieces.Count; pieceIndex++)
                {
                    var slice = mainVideoPieces[pieceIndex];
                    var pieceLabel = $"vms{segmentIndex}_{pieceIndex}";

                    if (slice.IsFreezeFrame)
                    {
                        // A freeze takes at most one frame of source. For a 2 s slice with a 0.04
                        // s frame, it trims 0.04 s, tpad clones the last frame for 1.96 s, and the
                        // final trim caps the result at exactly 2 s.
                        var freezeDuration = slice.ProjectDuration < frameDuration ? slice.ProjectDuration : frameDuration;
                        var freezeFilters = new List<string>
                        {
                            $"trim=start={FormatFilterNumber(slice.SourceStart.TotalSeconds)}:duration={FormatFilterNumber(freezeDuration.TotalSeconds)}",
                            "setpts=PTS-STARTPTS",
                            $"scale={canvasWidth}:{canvasHeight}",
                            "setsar=1",
                            "format=rgba"
                        };

                        var padDuration = slice.ProjectDuration > freezeDuration ? slice.ProjectDuration - freezeDuration : TimeSpan.Zero;
                        if (padDuration > TimeSpan.Zero)
                        {
                            freezeFilters.Add($"tpad=stop_mode=clone:stop_duration={FormatFilterNumber(padDuration.TotalSeconds)}");
                        }

                        freezeFilters.Add($"trim=duration={FormatFilterNumber(slice.ProjectDuration.TotalSeconds)}");
                        // Resets timestamps so each piece starts at zero when it is concatenated.
                        freezeFilters.Add("setpts=PTS-STARTPTS");

                        filters.Add($"[0:v]{string.Join(",", freezeFilters)}[{pieceLabel}]");
                    }
                    else
                    {
                        // Trims SourceDuration of source time, and the speed filters stretch or
                        // compress it to the slice's timeline length.
                        var pieceFilters = new List<string>
                        {
                            $"trim=start={FormatFilterNumber(slice.SourceStart.TotalSeconds)}:duration={FormatFilterNumber(slice.SourceDuration.TotalSeconds)}"
                        };

                        pieceFilters.AddRange(BuildVideoSpeedFilters(slice.SpeedRatio, smoothSlowMotion));

                        pieceFilters.AddRange(new[]
                        {
                            $"scale={canvasWidth}:{canvasHeight}",
                            "setsar=1",
                            "format=rgba"
                        });

                        filters.Add($"[0:v]{string.Join(",", pieceFilters)}[{pieceLabel}]");
                    }

                    mainVideoPieceLabels.Add($"[{pieceLabel}]");
                }

                // With zero slices, black fill still creates the segment label. One slice is
                // renamed through a null passthrough, and two or more are concatenated.
                if (mainVideoPieceLabels.Count == 0)
                {
                    filters.Add($"color=c=black@1:s={canvasWidth}x{canvasHeight}:r={FormatFilterNumber(exportFrameRate)}:d={FormatFilterNumber(segmentDuration.TotalSeconds)},setsar=1,format=rgba[{videoSegmentLabel}]");
                }
                else if (mainVideoPieceLabels.Count == 1)
                {
                    filters.Add($"{mainVideoPieceLabels[0]}null[{videoSegmentLabel}]");
                }
                else
                {
                    filters.Add($"{string.Concat(mainVideoPieceLabels)}concat=n={mainVideoPieceLabels.Count}:v=1:a=0[{videoSegmentLabel}]");
                }
            }
            else
            {
                // Finds the extra video input belonging to this segment; if none matches, the
                // segment is filled with black.
                var videoTrack = videoInputs.FirstOrDefault(entry => ExportSegmentMatchesTrack(videoSegment, entry.Track));

                if (videoTrack.Track is null)
                {
                    filters.Add($"color=c=black@1:s={canvasWidth}x{canvasHeight}:r={FormatFilterNumber(exportFrameRate)}:d={FormatFilterNumber(segmentDuration.TotalSeconds)},setsar=1,format=rgba[{videoSegmentLabel}]");
                }
                else
                {
                    // The source position is the track's offset plus how far this segment starts
                    // past the track's start. For example, offset 5 s, track start 10 s and
                    // segment start 12 s give a trim from 7 s.
                    var sourceStart = videoSegment.SourceOffset + (segment.Start - videoSegment.StartTime);
                    filters.Add(
                        $"[{videoTrack.InputIndex}:v]" +
                        $"trim=start={FormatFilterNumber(sourceStart.TotalSeconds)}:duration={FormatFilterNumber(segmentDuration.TotalSeconds)}," +
                        $"setpts=PTS-STARTPTS," +
                        $"scale={canvasWidth}:{canvasHeight}," +
                        $"setsar=1,format=rgba[{videoSegmentLabel}]");
                }
            }

            if (hasExportAudio)
            {
                // Picks the audio for this segment: silence when it has none, the main source when
                // IsMain is set, or otherwise the audio of the matching extra video track.
                var effectiveAudioSegment = segment.AudioSegment;
                if (effectiveAudioSegment is null)
                {
                    filters.Add($"anullsrc=r=44100:cl=stereo:d={FormatFilterNumber(segmentDuration.TotalSeconds)}[{audioSegmentLabel}]");
                }
                else if (effectiveAudioSegment.IsMain)
                {
                    var mainAudioSourceLabels = new List<string>();
                    // Uses the same timing slices as the main video, so audio pieces line up with
                    // the video pieces of this segment.
                    var mainAudioPieces = BuildMainVideoTimingSlices(segment.Start, segment.End);
                    var sourceAudioLabel = $"{audioSegmentLabel}raw";

                    for (var pieceIndex = 0; pieceIndex < mainAudioPieces.Count; pieceIndex++)
                    {
                        var slice = mainAudioPieces[pieceIndex];
                        var pieceLabel = $"ams{segmentIndex}_{pieceIndex}";

                        if (slice.IsFreezeFrame)
                        {
                            // Freeze slices are silent for their full timeline duration.
                            filters.Add($"anullsrc=r=44100:cl=stereo:d={FormatFilterNumber(slice.ProjectDuration.TotalSeconds)}[{pieceLabel}]");
                        }
                        else
                        {
                            var audioFilters = new List<string>
                            {
                                $"atrim=start={FormatFilterNumber(slice.SourceStart.TotalSeconds)}:duration={FormatFilterNumber(slice.SourceDuration.TotalSeconds)}",
                                "asetpts=PTS-STARTPTS",
                                "aformat=sample_rates=44100:channel_layouts=stereo"
                            };

                            // Speed filters are added only when the ratio differs from 1 by more
                            // than 0.0001.
                            if (Math.Abs(slice.SpeedRatio - 1.0) > 0.0001)
                            {
                                audioFilters.AddRange(BuildAudioSpeedFilters(slice.SpeedRatio));
                            }

                            filters.Add($"[0:a]{string.Join(",", audioFilters)}[{pieceLabel}]");
                        }

                        mainAudioSourceLabels.Add($"[{pieceLabel}]");
                    }

                    // The pieces are first joined into a "raw" label, and volume and pan are then
                    // applied once to produce the segment label. With zero pieces, silence is
                    // written straight to the segment label, so the step below is skipped.
                    if (mainAudioSourceLabels.Count == 0)
                    {
                        filters.Add($"anullsrc=r=44100:cl=stereo:d={FormatFilterNumber(segmentDuration.TotalSeconds)}[{audioSegmentLabel}]");
                    }
                    else if (mainAudioSourceLabels.Count == 1)
                    {
                        filters.Add($"{mainAudioSourceLabels[0]}anull[{sourceAudioLabel}]");
                    }
                    else
                    {
                        filters.Add($"{string.Concat(mainAudioSourceLabels)}concat=n={mainAudioSourceLabels.Count}:v=0:a=1[{sourceAudioLabel}]");
                    }

                    if (mainAudioSourceLabels.Count > 0)
                    {
                        // Positive balance lowers the left channel and negative balance lowers the
                        // right. For example, 0.25 gives left 0.75 and right 1.0, while -0.4 gives
                        // left 1.0 and right 0.6.
                        var leftGain = effectiveAudioSegment.AudioBalance > 0 ? 1.0f - effectiveAudioSegment.AudioBalance : 1.0f;
                        var rightGain = effectiveAudioSegment.AudioBalance < 0 ? 1.0f + effectiveAudioSegment.AudioBalance : 1.0f;
                        filters.Add($"[{sourceAudioLabel}]volume={FormatFilterNumber(effectiveAudioSegment.AudioVolume)},{BuildStereoPanFilter(leftGain, rightGain)}[{audioSegmentLabel}]");
                    }
                }
                else
                {
                    var videoTrack = videoInputs.FirstOrDefault(entry => ExportSegmentMatchesTrack(effectiveAudioSegment, entry.Track));
                    if (videoTrack.Track is null)
                    {
                        filters.Add($"anullsrc=r=44100:cl=stereo:d={FormatFilterNumber(segmentDuration.TotalSeconds)}[{audioSegmentLabel}]");
                    }
                    else
                    {
                        // Uses the same offset formula as the video trim, so the track's audio
                        // stays in sync with its picture.
                        var sourceStart = effectiveAudioSegment.SourceOffset + (segment.Start - effectiveAudioSegment.StartTime);
                        var audioFilters = new List<string>
                        {
                            $"atrim=start={FormatFilterNumber(sourceStart.TotalSeconds)}:duration={FormatFilterNumber(segmentDuration.TotalSeconds)}",
                            "asetpts=PTS-STARTPTS",
                            "aformat=sample_rates=44100:channel_layouts=stereo",
                            $"volume={FormatFilterNumber(effectiveAudioSegment.AudioVolume)}"
                        };

                        var leftGain = effectiveAudioSegment.AudioBalance > 0 ? 1.0f - effectiveAudioSegment.AudioBalance : 1.0f;
                        var rightGain = effectiveAudioSegment.AudioBalance < 0 ? 1.0f + effectiveAudioSegment.AudioBalance : 1.0f;
                        audioFilters.Add(BuildStereoPanFilter(leftGain, rightGain));

                        filters.Add($"[{videoTrack.InputIndex}:a]{string.Join(",", audioFilters)}[{audioSegmentLabel}]");
                    }
                }

                // Reached only when the export has audio, so every segment adds exactly one audio
                // label.
                audioConcatLabels.Add($"[{audioSegmentLabel}]");
            }

            videoConcatLabels.Add($"[{videoSegmentLabel}]");
        }

        // Zero labels happen only when there are no segments, in which case black covers the whole
        // export duration.
        if (videoConcatLabels.Count == 0)
        {
            filters.Add($"color=c=black@1:s={canvasWidth}x{canvasHeight}:r={FormatFilterNumber(exportFrameRate)}:d={FormatFilterNumber(exportDuration.TotalSeconds)},setsar=1,format=rgba[vtimeline]");
        }
        else if (videoConcatLabels.Count == 1)
        {
            filters.Add($"{videoConcatLabels[0]}null[vtimeline]");
        }
        else
        {
            filters.Add($"{string.Concat(videoConcatLabels)}concat=n={videoConcatLabels.Count}:v=1:a=0[vtimeline]");
        }

        // Overlays are chained in list order, and each output becomes the base for the next, so
        // later entries are drawn on top of earlier ones.
        var currentOverlayInput = "vtimeline";
        foreach (var (inputIndex, overlay) in overlayInputs)
        {
            // Times are made relative to the export start and clamped to it. The end is capped at
            // exportEnd and kept at least 10 ms after the start. For example, an overlay from 8 s
            // to 25 s in a 10–20 s export becomes between(t,0,10).
            var overlayStart = Math.Max(0.0, (overlay.StartTime - exportStart).TotalSeconds);
            var overlayEnd = Math.Max(overlayStart + 0.01, (TimeSpan.FromTicks(Math.Min(overlay.EndTime.Ticks, exportEnd.Ticks)) - exportStart).TotalSeconds);
            // Percent positions are converted to pixels on the canvas and rounded. For example,
            // 25% of 1920 is 480.
            var overlayX = (int)Math.Round(canvasWidth * overlay.XPercent / 100.0);
            var overlayY = (int)Math.Round(canvasHeight * overlay.YPercent / 100.0);
            var overlayNext = $"v{inputIndex}";
            var overlaySource = $"{inputIndex}:v";

            // Below 0.999 opacity, the overlay's alpha is scaled on an rgba copy; otherwise the
            // raw input is overlaid as it is.
            if (overlay.Opacity < 0.999)
            {
                var alphaOverlay = $"ov{inputIndex}";
                filters.Add($"[{inputIndex}:v]setsar=1,format=rgba,colorchannelmixer=aa={FormatFilterNumber(overlay.Opacity)}[{alphaOverlay}]");
                overlaySource = alphaOverlay;
            }

            filters.Add($"[{currentOverlayInput}][{overlaySource}]overlay={overlayX}:{overlayY}:enable='between(t,{FormatFilterNumber(overlayStart)},{FormatFilterNumber(overlayEnd)})'[{overlayNext}]");
            currentOverlayInput = overlayNext;
        }

        // Converts the composited timeline to yuv420p as the final video output.
        filters.Add($"[{currentOverlayInput}]setsar=1,format=yuv420p[vout]");

        var audioLabels = new List<string>();
        // The timeline audio, when present, comes first in the mix list.
        if (audioConcatLabels.Count > 0)
        {
            filters.Add($"{string.Concat(audioConcatLabels)}concat=n={audioConcatLabels.Count}:v=0:a=1[avideo]");
            audioLabels.Add("[avideo]");
        }
        foreach (var (inputIndex, audio) in audioInputs)
        {
            // Advances the source offset by how much of the clip lies before the export start. For
            // example, a track starting at 3 s with offset 1 s in an export from 5 s reads source
            // from 3 s.
            var sourceOffsetAtExportStart = audio.SourceOffset + TimeSpan.FromTicks(Math.Max(0, exportStart.Ticks - audio.StartTime.Ticks));
            var clipStart = TimeSpan.FromTicks(Math.Max(audio.StartTime.Ticks, exportStart.Ticks));
            var clipEnd = TimeSpan.FromTicks(Math.Min(audio.EndTime.Ticks, exportEnd.Ticks));
            var trimmedDuration = clipEnd - clipStart;
            // Tracks lying entirely outside the export range are skipped.
            if (trimmedDuration <= TimeSpan.Zero)
            {
                continue;
            }

            // Delays clips that begin after the export start. For example, a clip at 7.5 s in an
            // export from 5 s gets 2500 ms, applied to both channels.
            var delayMilliseconds = Math.Max(0, (int)Math.Round((clipStart - exportStart).TotalMilliseconds));
            var trackLabel = $"a{inputIndex}";
            var trackFilters = new List<string>
            {
                $"atrim=start={FormatFilterNumber(sourceOffsetAtExportStart.TotalSeconds)}:duration={FormatFilterNumber(trimmedDuration.TotalSeconds)}",
                "asetpts=PTS-STARTPTS",
                $"volume={FormatFilterNumber(audio.Volume)}",
                "aformat=channel_layouts=stereo"
            };
            var leftGain = audio.Balance > 0 ? 1.0f - audio.Balance : 1.0f;
            var rightGain = audio.Balance < 0 ? 1.0f + audio.Balance : 1.0f;
            trackFilters.Add(BuildStereoPanFilter(leftGain, rightGain));

            var effectiveTrackFadeStart = NormalizeTrackFadeOutStart(audio, audio.FadeOutStart);
            if (effectiveTrackFadeStart is not null)
            {
                // The fade start is measured from the trimmed clip start and clamped to zero, and
                // the fade runs to the clip's end. For example, a clip trimmed to 6–10 s with a
                // fade from 8 s fades at st=2 for d=2.
                var relativeFadeStart = effectiveTrackFadeStart.Value - clipStart;
                var clampedFadeStart = relativeFadeStart < TimeSpan.Zero ? TimeSpan.Zero : relativeFadeStart;
                var fadeDuration = trimmedDuration - clampedFadeStart;
                if (fadeDuration > TimeSpan.Zero)
                {
                    trackFilters.Add($"afade=t=out:st={FormatFilterNumber(clampedFadeStart.TotalSeconds)}:d={FormatFilterNumber(fadeDuration.TotalSeconds)}");
                }
            }

            // adelay comes after afade, so the fade times stay relative to the trimmed clip rather
            // than the delayed stream.
            trackFilters.Add($"adelay={delayMilliseconds}|{delayMilliseconds}");
            filters.Add($"[{inputIndex}:a]{string.Join(",", trackFilters)}[{trackLabel}]");
            audioLabels.Add($"[{trackLabel}]");
        }

        // A single label passes through anull. Several labels are mixed with normalize=0, so
        // inputs are summed without scaling. With no labels, no [aout] is produced.
        if (audioLabels.Count == 1)
        {
            filters.Add($"{audioLabels[0]}anull[aout]");
        }
        else if (audioLabels.Count > 1)
        {
            filters.Add($"{string.Concat(audioLabels)}amix=inputs={audioLabels.Count}:normalize=0[aout]");
        }

        return string.Join(";", filters);
    }

    /// <summary>
    /// Scales each output channel by its own gain from the same input channel, with no crossfeed
    /// between channels.
    /// </summary>
    private string BuildStereoPanFilter(float leftGain, float rightGain)
    {
        return $"pan=stereo|c0={FormatFilterNumber(leftGain)}*c0|c1={FormatFilterNumber(rightGain)}*c1";
    }

    private void RefreshPreviewForCurrentPosition()
    {
        if (!_isMediaOpened)
        {
            return;
        }

        var position = CurrentPosition();
        // While paused, the position is pinned as an override; during playback the override is
        // cleared.
        _projectPositionOverride = _isPlaying ? null : position;
        // Player speed and position are updated only when a preview source for this position is
        // available. Speed is set before the seek, and a paused state is re-applied afterwards.
        if (EnsurePreviewSourceForPosition(position, _isPlaying))
        {
            Player.SpeedRatio = GetEffectivePlaybackSpeedForPosition(position);
            Player.Position = GetPlayerPositionForProjectPosition(position);
            if (!_isPlaying)
            {
                Player.Pause();
            }
        }
        ApplyOriginalVideoAudioPreviewSettings();
        UpdateVideoSurfaceState(position);
        UpdateTimelineText(position);
    }

    /// <summary>
    /// Resolves the selection in priority order: the main video flag, then the overlay, audio and
    /// video list selections.
    /// </summary>
    private object? GetSelectedTimelineItem()
    {
        if (_isMainVideoTrackSelected)
        {
            return MainVideoTimelineSelectionToken;
        }

        if (OverlayItemsListBox?.SelectedItem is OverlayItem overlay)
        {
            return overlay;
        }

        if (AudioTracksListBox?.SelectedItem is AudioTrackItem audio)
        {
            return audio;
        }

        if (VideoTracksListBox?.SelectedItem is VideoTrackItem video)
        {
            return video;
        }

        return null;
    }

    /// <summary>
    /// Same as the selected item, except that the main video token yields null so it cannot be cut.
    /// </summary>
    private object? GetCuttableTimelineSelection()
    {
        return GetSelectedTimelineItem() is { } selection && !ReferenceEquals(selection, MainVideoTimelineSelectionToken)
            ? selection
            : null;
    }

    private object? GetCopyableTimelineSelection()
    {
        return GetSelectedTimelineItem();
    }

    /// <summary>
    /// Uses strict bounds, so a position exactly at an item's start or end cannot split it. For
    /// example, a clip from 2 s to 5 s splits only for positions strictly between 2 and 5.
    /// </summary>
    private bool CanSplitCurrentTimelineSelection()
    {
        if (GetSelectedTimelineItem() is not { } selected)
        {
            return false;
        }

        var position = CurrentPosition();
        return selected switch
        {
            AudioTrackItem audio => position > audio.StartTime && position < audio.EndTime,
            VideoTrackItem video => position > video.StartTime && position < video.EndTime,
            OverlayItem overlay => position > overlay.StartTime && position < overlay.EndTime,
            not null when ReferenceEquals(selected, MainVideoTimelineSelectionToken) => position > _mainVideoStart && position < GetMainVideoEnd(),
            _ => false
        };
    }

    /// <summary>
    /// Copies the listed properties into a new instance so that later edits of the live item do not
    /// change the copy.
    /// </summary>
    private static AudioTrackItem CloneAudioTrack(AudioTrackItem source)
    {
        return new AudioTrackItem
        {
            FilePath = source.FilePath,
            DisplayName = source.DisplayName,
            StartTime = source.StartTime,
            SourceOffset = source.SourceOffset,
            SourceDuration = source.SourceDuration,
            Duration = source.Duration,
            FadeOutStart = source.FadeOutStart,
            Volume = source.Volume,
            Balance = source.Balance,
            IsMicrophone = source.IsMicrophone
        };
    }

    private static VideoTimingEffect CloneTimingEffect(VideoTimingEffect source)
    {
        return new VideoTimingEffect
        {
            Kind = source.Kind,
            DisplayName = source.DisplayName,
            SourceStart = source.SourceStart,
            SourceEnd = source.SourceEnd,
            SpeedRatio = source.SpeedRatio,
            HoldDuration = source.HoldDuration
        };
    }

    private static VideoTrackItem CloneVideoTrack(VideoTrackItem source)
    {
        return new VideoTrackItem
        {
            FilePath = source.FilePath,
            DisplayName = source.DisplayName,
            StartTime = source.StartTime,
            SourceOffset = source.SourceOffset,
            SourceDuration = source.SourceDuration,
            Duration = source.Duration,
            SourceWidth = source.SourceWidth,
            SourceHeight = source.SourceHeight,
            HasAudio = source.HasAudio,
            IsHidden = source.IsHidden,
            Opacity = source.Opacity,
            Volume = source.Volume,
            Balance = source.Balance,
            IsMuted = source.IsMuted,
            LayerIndex = source.LayerIndex
        };
    }

    private static OverlayItem CloneOverlayItem(OverlayItem source)
    {
        return new OverlayItem
        {
            Kind = source.Kind,
            DisplayName = source.DisplayName,
            SourcePath = source.SourcePath,
            Text = source.Text,
            ColorHex = source.ColorHex,
            FontFamilyName = source.FontFamilyName,
            TextFontSize = source.TextFontSize,
            StrokeThickness = source.StrokeThickness,
            StrokeColorHex = source.StrokeColorHex,
            StartTime = source.StartTime,
            EndTime = source.EndTime,
            XPercent = source.XPercent,
            YPercent = source.YPercent,
            WidthPercent = source.WidthPercent,
            HeightPercent = source.HeightPercent,
            RotationDegrees = source.RotationDegrees,
            IsFlippedHorizontally = source.IsFlippedHorizontally,
            IsHidden = source.IsHidden,
            Opacity = source.Opacity,
            LayerIndex = source.LayerIndex
        };
    }

    private List<object> GetOrderedVisualLayerItems()
    {
        // The main video token is added first, followed by video tracks and then overlays, each in
        // collection order.
        var ordered = new List<(object Item, int LayerIndex)>
        {
            (MainVideoTimelineSelectionToken, _mainVideoLayerIndex)
        };
        ordered.AddRange(_videoTracks.Select(track => ((object)track, track.LayerIndex)));
        ordered.AddRange(_overlayItems.Select(overlay => ((object)overlay, overlay.LayerIndex)));
        // Lower LayerIndex comes first. On ties, OrderBy is stable and the ThenBy key places the
        // main video and tracks before overlays, keeping insertion order within each group.
        return ordered
            .OrderBy(entry => entry.LayerIndex)
            .ThenBy(entry => entry.Item is OverlayItem ? 1 : 0)
            .Select(entry => entry.Item)
            .ToList();
    }

    /// <summary>
    /// Keeps the visual order but drops the overlays.
    /// </summary>
    private List<object> GetOrderedVideoLayerItems()
    {
        return GetOrderedVisualLayerItems()
            .Where(item => ReferenceEquals(item, MainVideoTimelineSelectionToken) || item is VideoTrackItem)
            .ToList();
    }

    private IEnumerable<VideoTrackItem> GetOrderedVideoTracks()
    {
        return GetOrderedVideoLayerItems().OfType<VideoTrackItem>();
    }

    /// <summary>
    /// Rewrites layer indexes to each item's position in the given list, so the result is 0 to n−1.
    /// Items of any other type still take up an index.
    /// </summary>
    private void ApplyOrderedVisualLayerItems(IReadOnlyList<object> orderedItems)
    {
        for (var index = 0; index < orderedItems.Count; index++)
        {
            var item = orderedItems[index];
            switch (item)
            {
                case not null when ReferenceEquals(item, MainVideoTimelineSelectionToken):
                    _mainVideoLayerIndex = index;
                    break;
                case VideoTrackItem track:
                    track.LayerIndex = index;
                    break;
                case OverlayItem overlay:
                    overlay.LayerIndex = index;
                    break;
            }
        }
    }

    /// <summary>
    /// Returns one above the highest index among the main video, video tracks and overlays. For
    /// example, main 0, tracks up to 2 and overlays up to 4 give 5.
    /// </summary>
    private int GetNextVisualLayerIndex()
    {
        var nextIndex = _mainVideoLayerIndex;
        if (_videoTracks.Count > 0)
        {
            nextIndex = Math.Max(nextIndex, _videoTracks.Max(track => track.LayerIndex));
        }

        if (_overlayItems.Count > 0)
        {
            nextIndex = Math.Max(nextIndex, _overlayItems.Max(overlay => overlay.LayerIndex));
        }

        return nextIndex + 1;
    }

    /// <summary>
    /// Records the playhead, the main video fields and copies of every track, overlay and timing
    /// effect list.
    /// </summary>
    private EditorUndoSnapshot CaptureUndoSnapshot()
    {
        return new EditorUndoSnapshot(
            CurrentPosition(),
            _mainVideoStart,
            _mainVideoSourceOffset,
            _metadata.Duration,
            _sourceVideoDuration,
            _mainVideoIsHidden,
            _mainVideoOpacity,
            _mainVideoLayerIndex,
            _audioTracks.Select(CloneAudioTrack).ToList(),
            _videoTracks.Select(CloneVideoTrack).ToList(),
            _overlayItems.Select(CloneOverlayItem).ToList(),
            _mainVideoEffects.Select(CloneTimingEffect).ToList());
    }

    private void PushUndoSnapshot()
    {
        // No snapshot is taken while an undo is being restored, so the restore does not record
        // itself, or while no media is open.
        if (_isRestoringUndo || !_isMediaOpened)
        {
            return;
        }

        _undoSnapshots.Push(CaptureUndoSnapshot());
        UpdateControlState();
    }
}
