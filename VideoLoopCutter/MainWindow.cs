/*
 * Drives the preview player across the project timeline. The main clip is mapped between project
 * time and source time through its ordered speed and freeze-frame effects, while other video
 * tracks map linearly through their source offset. The first visible layer covering a position
 * decides which file the player shows. Player_MediaOpened, Player_MediaEnded and the playback
 * timer share state: the active and pending segments, the pending seek target with its timestamp,
 * the paused position override, and the freeze-frame and tail playback flags. Each timer tick
 * derives one display position, settles pending seeks, hands off between freeze, tail and player
 * playback, reacts to layer changes and refreshes the UI, while slider and time-box handlers feed
 * user seeks into SeekTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NSec.Cryptography;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Handles two cases: a layer swap that reloaded the player with another file, and the first
    /// load of the project's source video. The swap branch returns early so layout, timeline tracks
    /// and editor fields are not reset mid-playback.
    /// </summary>
    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        if (_isPreviewSourceChanging)
        {
            _isPreviewSourceChanging = false;
            if (_pendingActiveVideoSegment != null)
            {
                _activeVideoSegment = _pendingActiveVideoSegment;
                _pendingActiveVideoSegment = null;
            }

            // Position to restore, in priority order: the paused override, the seek that triggered
            // the swap, the new segment's start, then zero. It is project time and is mapped back
            // to the new file's source time below.
            var freshProjectPosition = _projectPositionOverride
                                       ?? _pendingSeekTarget
                                       ?? _activeVideoSegment?.StartTime
                                       ?? TimeSpan.Zero;
            Player.Position = GetPlayerPositionForProjectPosition(freshProjectPosition);
            // Speed is looked up for the same project position, so playback resumes at the rate
            // that applies there.
            Player.SpeedRatio = GetEffectivePlaybackSpeedForPosition(freshProjectPosition);
            ApplyOriginalVideoAudioPreviewSettings();
            // Playback resumes only when the swap happened during play and the preview is still
            // playing; a freeze frame at the restored position takes over instead of starting the
            // player.
            if (_resumePlaybackAfterSourceChange && _isPlaying)
            {
                if (!TryStartFreezeFramePlaybackIfNeeded(freshProjectPosition))
                    Player.Play();
            }
            else
            {
                Player.Pause();
            }

            UpdateVideoSurfaceState(freshProjectPosition);
            RenderOverlayPreview();
            return;
        }

        _isMediaOpened = true;
        UpdateAdaptiveLayout();

        // When a project is opened without a stored duration, the player's natural duration fills
        // it in, and the project range is recomputed from it.
        if (_loadingProjectSource && _metadata.Duration <= TimeSpan.Zero)
        {
            if (Player.NaturalDuration.HasTimeSpan)
            {
                _metadata = _metadata with { Duration = Player.NaturalDuration.TimeSpan };
                _sourceVideoDuration = Player.NaturalDuration.TimeSpan;
                UpdateProjectPositionRange();
            }
        }
        // The flag is cleared whether or not the duration was filled, so later opens skip this
        // branch unless it is set again.
        _loadingProjectSource = false;

        UpdatePreviewStageSize();
        UpdateTimelineTracks();
        // A fresh load always shows the timeline from zero with no audio editor selection.
        UpdateTimelineText(TimeSpan.Zero);
        UpdateVideoSurfaceState(TimeSpan.Zero);
        PopulateVideoAudioEditorFields(null);
        ApplyOriginalVideoAudioPreviewSettings();
        UpdateControlState();
        SetStatus("Video cargado. Ya puedes editar audio, overlays o exportar.");
    }

    /// <summary>
    /// Multiplies a duration by a factor, rounding to the nearest tick; zero or negative inputs
    /// give zero. For example 4 s with factor 0.5 gives 2 s, and callers pass 1/SpeedRatio to turn
    /// a source span into its project length.
    /// </summary>
    private static TimeSpan ScaleTimeSpan(TimeSpan value, double factor)
    {
        if (value <= TimeSpan.Zero || factor <= 0)
            return TimeSpan.Zero;

        return TimeSpan.FromTicks((long)Math.Round(value.Ticks * factor));
    }

    /// <summary>
    /// Source-time end of the main clip: its trim offset plus its unscaled metadata duration.
    /// </summary>
    private TimeSpan GetMainVideoSourceEnd()
    {
        return _mainVideoSourceOffset + _metadata.Duration;
    }

    /// <summary>
    /// Effects whose start lies inside the main clip's source range, bounds included, sorted by
    /// start. At equal starts a freeze frame sorts first, so every walk below plays the hold before
    /// a speed effect starting on the same frame. The query is lazy and is re-run on each
    /// enumeration.
    /// </summary>
    private IEnumerable<VideoTimingEffect> GetOrderedMainVideoEffects()
    {
        var clipStart = _mainVideoSourceOffset;
        var clipEnd = GetMainVideoSourceEnd();
        return _mainVideoEffects
            .Where(effect => effect.SourceStart >= clipStart && effect.SourceStart <= clipEnd)
            .OrderBy(effect => effect.SourceStart)
            .ThenBy(effect => effect.Kind == VideoTimingEffectKind.FreezeFrame ? 0 : 1);
    }

    /// <summary>
    /// True for the two speed-changing kinds; freeze frames are not speed effects.
    /// </summary>
    private static bool IsSpeedTimingEffect(VideoTimingEffect effect)
    {
        return effect.Kind is VideoTimingEffectKind.FastMotion or VideoTimingEffectKind.SlowMotion;
    }

    /// <summary>
    /// Project length of the main clip: its source duration plus what each effect adds or removes.
    /// A speed effect, clipped to the clip range, turns its source span into that span divided by
    /// the ratio; 4 s at ratio 2 becomes 2 s, adding -2 s, while 2 s at 0.5 becomes 4 s, adding 2
    /// s. A freeze adds its hold. Zero or unknown duration gives zero.
    /// </summary>
    private TimeSpan GetEffectiveMainVideoDuration()
    {
        var baseDuration = _metadata.Duration;
        if (baseDuration <= TimeSpan.Zero)
            return TimeSpan.Zero;

        var clipStart = _mainVideoSourceOffset;
        var clipEnd = GetMainVideoSourceEnd();
        var extraDuration = TimeSpan.Zero;

        foreach (var effect in GetOrderedMainVideoEffects())
        {
            switch (effect.Kind)
            {
                case VideoTimingEffectKind.FastMotion:
                case VideoTimingEffectKind.SlowMotion:
                    // Ratios at or below zero, or within 0.0001 of 1, change nothing and are
                    // skipped.
                    if (effect.SpeedRatio <= 0 || Math.Abs(effect.SpeedRatio - 1d) <= 0.0001)
                        continue;

                    var effectStart = effect.SourceStart < clipStart ? clipStart : effect.SourceStart;
                    var effectEnd = effect.SourceEnd > clipEnd ? clipEnd : effect.SourceEnd;
                    if (effectEnd <= effectStart)
                        continue;

                    var sourceSpan = effectEnd - effectStart;
                    var projectSpan = ScaleTimeSpan(sourceSpan, 1d / effect.SpeedRatio);
                    extraDuration += projectSpan - sourceSpan;
                    break;

                case VideoTimingEffectKind.FreezeFrame:
                    // Unlike the speed case, a freeze exactly at the clip end is excluded, so a
                    // hold on the last source position adds nothing.
                    if (effect.HoldDuration <= TimeSpan.Zero || effect.SourceStart < clipStart || effect.SourceStart >= clipEnd)
                        continue;

                    extraDuration += effect.HoldDuration;
                    break;
            }
        }

        return baseDuration + extraDuration;
    }

    private TimeSpan GetMainVideoEnd()
    {
        return _mainVideoStart + GetEffectiveMainVideoDuration();
    }

    /// <summary>
    /// Converts project time to main-clip source time by walking the ordered effects and consuming
    /// the project distance piece by piece: normal gaps at 1:1, freeze holds with no source
    /// movement, speed spans at the effect ratio. Example: clip placed at 10 s, offset 0, slow
    /// motion 0.5 from source 5 s to 7 s. Project 18 s leaves 8 s; the 5 s normal gap leaves 3 s;
    /// the effect's 4 s project span contains it, giving source 5 + 3×0.5 = 6.5 s.
    /// </summary>
    private TimeSpan GetMainVideoSourcePositionForProjectPosition(TimeSpan projectPosition)
    {
        var clipStart = _mainVideoSourceOffset;
        var clipEnd = GetMainVideoSourceEnd();
        // Positions at or before the clip's placement pin to the first source frame.
        if (projectPosition <= _mainVideoStart)
            return clipStart;

        var remainingProject = projectPosition - _mainVideoStart;
        var previousSourceEnd = clipStart;

        foreach (var effect in GetOrderedMainVideoEffects())
        {
            if (effect.SourceStart > clipEnd)
                break;

            // An effect starting at or before the previous piece's end contributes no normal
            // stretch before it.
            var normalSpan = effect.SourceStart > previousSourceEnd
                ? effect.SourceStart - previousSourceEnd
                : TimeSpan.Zero;
            if (remainingProject <= normalSpan)
                return previousSourceEnd + remainingProject;

            remainingProject -= normalSpan;
            previousSourceEnd = effect.SourceStart;

            if (effect.Kind == VideoTimingEffectKind.FreezeFrame)
            {
                // Inside a hold the source stays on the frozen frame; at exactly the hold's end
                // the walk continues past it.
                if (remainingProject < effect.HoldDuration)
                    return effect.SourceStart;

                remainingProject -= effect.HoldDuration;
                continue;
            }

            // The speed span is cut at the clip's end; empty spans and non-positive ratios are
            // passed over without consuming project time.
            var effectEnd = effect.SourceEnd > clipEnd ? clipEnd : effect.SourceEnd;
            if (effectEnd <= effect.SourceStart || effect.SpeedRatio <= 0)
                continue;

            var projectedSpan = ScaleTimeSpan(effectEnd - effect.SourceStart, 1d / effect.SpeedRatio);
            if (remainingProject <= projectedSpan)
                return effect.SourceStart + ScaleTimeSpan(remainingProject, effect.SpeedRatio);

            remainingProject -= projectedSpan;
            previousSourceEnd = effectEnd;
        }

        // After the last effect the rest is normal 1:1 time, clamped to the clip's source end so
        // positions past the clip hold its last frame.
        var sourcePosition = previousSourceEnd + remainingProject;
        return sourcePosition <= clipEnd ? sourcePosition : clipEnd;
    }

    /// <summary>
    /// Inverse of the project-to-source walk: sums the project length of every piece before the
    /// given source position, which is clamped into the clip first. A source position on a freeze
    /// frame has two project answers, the hold's start and its end; includeFreezeHoldAtBoundary
    /// picks the end when true and the start when false. Continuing the earlier example, source 6.5
    /// s gives 10 + 5 + 1.5/0.5 = 18 s.
    /// </summary>
    private TimeSpan GetProjectPositionForMainVideoSourcePosition(
        TimeSpan sourcePosition,
        bool includeFreezeHoldAtBoundary = true)
    {
        var clipStart = _mainVideoSourceOffset;
        var clipEnd = GetMainVideoSourceEnd();
        var clampedSourcePosition = sourcePosition < clipStart
            ? clipStart
            : sourcePosition > clipEnd
                ? clipEnd
                : sourcePosition;
        var extraProject = TimeSpan.Zero;
        var previousSourceEnd = clipStart;

        foreach (var effect in GetOrderedMainVideoEffects())
        {
            if (effect.SourceStart > clipEnd)
                break;

            var normalSpan = effect.SourceStart > previousSourceEnd
                ? effect.SourceStart - previousSourceEnd
                : TimeSpan.Zero;
            // A source position inside the normal gap before this effect maps 1:1 from the
            // previous piece's end.
            if (clampedSourcePosition < effect.SourceStart)
                return _mainVideoStart + extraProject + (clampedSourcePosition - previousSourceEnd);

            extraProject += normalSpan;
            previousSourceEnd = effect.SourceStart;

            if (effect.Kind == VideoTimingEffectKind.FreezeFrame)
            {
                if (clampedSourcePosition < effect.SourceStart || (!includeFreezeHoldAtBoundary && clampedSourcePosition == effect.SourceStart))
                    return _mainVideoStart + extraProject;

                if (clampedSourcePosition == effect.SourceStart)
                    return _mainVideoStart + extraProject + effect.HoldDuration;

                extraProject += effect.HoldDuration;
                continue;
            }

            var effectEnd = effect.SourceEnd > clipEnd ? clipEnd : effect.SourceEnd;
            if (effectEnd <= effect.SourceStart || effect.SpeedRatio <= 0)
                continue;

            // Inside this speed span the offset from its start is stretched by 1/ratio.
            if (clampedSourcePosition <= effectEnd)
            {
                return _mainVideoStart
                       + extraProject
                       + ScaleTimeSpan(clampedSourcePosition - effect.SourceStart, 1d / effect.SpeedRatio);
            }

            extraProject += ScaleTimeSpan(effectEnd - effect.SourceStart, 1d / effect.SpeedRatio);
            previousSourceEnd = effectEnd;
        }

        // Past every effect the remainder maps 1:1.
        return _mainVideoStart + extraProject + (clampedSourcePosition - previousSourceEnd);
    }

    /// <summary>
    /// Gives the project-time span an effect occupies on the main clip. A freeze starts where its
    /// frame is first reached (boundary flag false, so its own hold is not counted) and lasts its
    /// hold. A speed effect uses true at both ends, so a freeze sharing its start is counted before
    /// it. Returns false when the clip has no duration, the hold is empty, the source range is
    /// empty or the ratio is not positive.
    /// </summary>
    private bool TryGetProjectTimingRangeForEffect(VideoTimingEffect effect, out TimeSpan projectStart, out TimeSpan projectEnd)
    {
        projectStart = TimeSpan.Zero;
        projectEnd = TimeSpan.Zero;
        if (_metadata.Duration <= TimeSpan.Zero)
            return false;

        if (effect.Kind == VideoTimingEffectKind.FreezeFrame)
        {
            projectStart = GetProjectPositionForMainVideoSourcePosition(effect.SourceStart, false);
            projectEnd = projectStart + effect.HoldDuration;
            return effect.HoldDuration > TimeSpan.Zero;
        }

        if (effect.SourceEnd <= effect.SourceStart || effect.SpeedRatio <= 0)
            return false;

        projectStart = GetProjectPositionForMainVideoSourcePosition(effect.SourceStart, true);
        projectEnd = GetProjectPositionForMainVideoSourcePosition(effect.SourceEnd, true);
        return projectEnd > projectStart;
    }

    /// <summary>
    /// Finds the piece of the main clip under a project position, walking the same ordered effects:
    /// a normal 1:1 stretch, a freeze hold, or a speed span. Each result is built from the piece's
    /// project start and length, its source start and length, its ratio, and whether it is a
    /// freeze; a hold has zero source length and ratio 0. Positions outside the clip's project
    /// range give null.
    /// </summary>
    private MainVideoTimingSlice? GetMainVideoTimingSliceAtProjectPosition(TimeSpan projectPosition)
    {
        if (projectPosition < _mainVideoStart || projectPosition > GetMainVideoEnd())
            return null;

        var clipStart = _mainVideoSourceOffset;
        var clipEnd = GetMainVideoSourceEnd();
        var sliceProjectStart = _mainVideoStart;
        var sliceSourceStart = clipStart;
        foreach (var effect in GetOrderedMainVideoEffects())
        {
            if (effect.SourceStart > clipEnd)
                break;

            // A zero-length gap produces no normal slice.
            var normalSpan = effect.SourceStart > sliceSourceStart ? effect.SourceStart - sliceSourceStart : TimeSpan.Zero;

            if (normalSpan > TimeSpan.Zero)
            {
                var normalProjectEnd = sliceProjectStart + normalSpan;
                if (projectPosition < normalProjectEnd)
                    return new MainVideoTimingSlice(sliceProjectStart, normalSpan, sliceSourceStart, normalSpan, 1d, false);

                sliceProjectStart = normalProjectEnd;
                sliceSourceStart = effect.SourceStart;
            }

            switch (effect.Kind)
            {
                // A hold advances project time only; the source start is left where it was.
                case VideoTimingEffectKind.FreezeFrame:
                    var holdProjectEnd = sliceProjectStart + effect.HoldDuration;
                    if (projectPosition < holdProjectEnd)
                        return new MainVideoTimingSlice(sliceProjectStart, effect.HoldDuration, effect.SourceStart, TimeSpan.Zero, 0d, true);

                    sliceProjectStart = holdProjectEnd;
                    break;

                default:
                    var effectEnd = effect.SourceEnd > clipEnd ? clipEnd : effect.SourceEnd;
                    if (effectEnd <= effect.SourceStart || effect.SpeedRatio <= 0)
                        continue;

                    var sourceSpan = effectEnd - effect.SourceStart;
                    var projectSpan = ScaleTimeSpan(sourceSpan, 1d / effect.SpeedRatio);
                    var projectEnd = sliceProjectStart + projectSpan;
                    if (projectPosition < projectEnd)
                        return new MainVideoTimingSlice(sliceProjectStart, projectSpan, effect.SourceStart, sourceSpan, effect.SpeedRatio, false);

                    sliceProjectStart = projectEnd;
                    sliceSourceStart = effectEnd;
                    break;
            }
        }

        // The trailing normal slice is returned without a bound check, which also covers a
        // position equal to the clip's project end; null remains only when no source time is left
        // after the last effect.
        if (clipEnd > sliceSourceStart)
        {
            var normalSpan = clipEnd - sliceSourceStart;
            return new MainVideoTimingSlice(sliceProjectStart, normalSpan, sliceSourceStart, normalSpan, 1d, false);
        }

        return null;
    }

    /// <summary>
    /// Describes the main clip as a layer segment: no track id, the source file, its placement, its
    /// trim offset clamped to zero, and its effect-adjusted project length, so it can be compared
    /// and hit-tested like other layers. Null when there is no source path or no known duration.
    /// </summary>
    private ActiveVideoSegment? CreateMainVideoSegment()
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath) || _metadata.Duration <= TimeSpan.Zero)
            return null;

        return new ActiveVideoSegment(
            null,
            _sourceFilePath,
            _mainVideoStart,
            _mainVideoSourceOffset < TimeSpan.Zero ? TimeSpan.Zero : _mainVideoSourceOffset,
            GetEffectiveMainVideoDuration(),
            true,
            MainVideoHasAudio(),
            _sourceAudioVolume,
            _sourceAudioBalance,
            _sourceAudioMuted,
            _metadata.Width,
            _metadata.Height);
    }

    /// <summary>
    /// Returns the visible video at a position: the first layer in GetOrderedVideoLayerItems order
    /// whose half-open range [start, start+duration) contains it, skipping hidden layers. The list
    /// holds VideoTrackItem entries plus a shared token standing for the main clip, matched by
    /// reference.
    /// </summary>
    private ActiveVideoSegment? GetActiveVideoSegmentAt(TimeSpan position)
    {
        var orderedItems = GetOrderedVideoLayerItems();
        for (var index = 0; index < orderedItems.Count; index++)
        {
            var item = orderedItems[index];
            if (ReferenceEquals(item, MainVideoTimelineSelectionToken))
            {
                if (_mainVideoIsHidden)
                    continue;

                var mainSegment = CreateMainVideoSegment();
                if (mainSegment != null
                    && position >= mainSegment.StartTime
                    && position < mainSegment.StartTime + mainSegment.Duration)
                {
                    return mainSegment;
                }

                continue;
            }

            if (item is not VideoTrackItem track || track.IsHidden)
                continue;

            if (position < track.StartTime || position >= track.EndTime)
                continue;

            // Tracks map without effects; a missing source size falls back to the main video's
            // dimensions.
            return new ActiveVideoSegment(
                track.Id,
                track.FilePath,
                track.StartTime,
                track.SourceOffset < TimeSpan.Zero ? TimeSpan.Zero : track.SourceOffset,
                track.Duration,
                false,
                track.HasAudio,
                track.Volume,
                track.Balance,
                track.IsMuted,
                track.SourceWidth > 0 ? track.SourceWidth : _metadata.Width,
                track.SourceHeight > 0 ? track.SourceHeight : _metadata.Height);
        }

        return null;
    }

    /// <summary>
    /// Same layer walk as GetActiveVideoSegmentAt, but a covering layer is taken only if it has
    /// audio, is not muted and has volume above 0.0001. A silent or muted top layer therefore lets
    /// the first audible layer below it be heard, so the audible and visible layers can differ.
    /// </summary>
    private ActiveVideoSegment? GetActiveAudioVideoSegmentAt(TimeSpan position)
    {
        var orderedItems = GetOrderedVideoLayerItems();
        for (var index = 0; index < orderedItems.Count; index++)
        {
            var item = orderedItems[index];
            ActiveVideoSegment? candidate = null;
            if (ReferenceEquals(item, MainVideoTimelineSelectionToken))
            {
                if (_mainVideoIsHidden)
                    continue;

                var mainSegment = CreateMainVideoSegment();
                if (mainSegment != null
                    && position >= mainSegment.StartTime
                    && position < mainSegment.StartTime + mainSegment.Duration)
                {
                    candidate = mainSegment;
                }
            }
            else
            {
                if (item is not VideoTrackItem track || track.IsHidden)
                    continue;
                if (position < track.StartTime || position >= track.EndTime)
                    continue;

                candidate = new ActiveVideoSegment(
                    track.Id,
                    track.FilePath,
                    track.StartTime,
                    track.SourceOffset < TimeSpan.Zero ? TimeSpan.Zero : track.SourceOffset,
                    track.Duration,
                    false,
                    track.HasAudio,
                    track.Volume,
                    track.Balance,
                    track.IsMuted,
                    track.SourceWidth > 0 ? track.SourceWidth : _metadata.Width,
                    track.SourceHeight > 0 ? track.SourceHeight : _metadata.Height);
            }

            if (candidate is
                {
                    HasAudio: true,
                    AudioMuted: false,
                    AudioVolume: > 0.0001f
                })
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first visible VideoTrackItem covering the position; the main clip's token is
    /// skipped, so this can return a track that lies under the main video in layer order.
    /// </summary>
    private VideoTrackItem? GetActiveVideoTrackAt(TimeSpan position)
    {
        var orderedItems = GetOrderedVideoLayerItems();
        for (var index = 0; index < orderedItems.Count; index++)
        {
            if (orderedItems[index] is not VideoTrackItem track || track.IsHidden)
                continue;
            if (position < track.StartTime || position >= track.EndTime)
                continue;

            return track;
        }

        return null;
    }

    /// <summary>
    /// Decides whether two segments would play the same thing, so the timer only reacts to a real
    /// layer change. File paths compare without case, volume and balance within 0.0001; source
    /// width and height are not compared. Two nulls count as equal.
    /// </summary>
    private static bool ActiveVideoSegmentsEquivalent(ActiveVideoSegment? first, ActiveVideoSegment? second)
    {
        if (ReferenceEquals(first, second))
            return true;
        if (first is null || second is null)
            return false;

        return string.Equals(first.FilePath, second.FilePath, StringComparison.OrdinalIgnoreCase)
               && first.TrackId == second.TrackId
               && first.StartTime == second.StartTime
               && first.SourceOffset == second.SourceOffset
               && first.Duration == second.Duration
               && first.IsMain == second.IsMain
               && first.HasAudio == second.HasAudio
               && first.AudioMuted == second.AudioMuted
               && Math.Abs(first.AudioVolume - second.AudioVolume) < 0.0001f
               && Math.Abs(first.AudioBalance - second.AudioBalance) < 0.0001f;
    }

    /// <summary>
    /// Half-open: the clip's project end is already outside; false while the source duration is
    /// unknown.
    /// </summary>
    private bool IsProjectPositionWithinMainVideo(TimeSpan position)
    {
        return _metadata.Duration > TimeSpan.Zero && position >= _mainVideoStart && position < GetMainVideoEnd();
    }

    /// <summary>
    /// Maps project time to the position to give the player in whatever file serves that time. The
    /// segment is the visible one there, falling back to the loaded segment and then the main clip,
    /// so a position in a gap still gets a value. The main clip goes through the effect walk;
    /// tracks map linearly and clamp to their source range. Example: a track at 30 s with offset 2
    /// s and duration 10 s gives 7 s for project 35 s and 12 s for project 45 s.
    /// </summary>
    private TimeSpan GetPlayerPositionForProjectPosition(TimeSpan projectPosition)
    {
        ActiveVideoSegment? segment = GetActiveVideoSegmentAt(projectPosition)
                                       ?? _activeVideoSegment
                                       ?? CreateMainVideoSegment();

        if (segment == null || segment.Duration <= TimeSpan.Zero)
            return TimeSpan.Zero;

        if (segment.IsMain)
            return GetMainVideoSourcePositionForProjectPosition(projectPosition);

        var sourceStart = segment.SourceOffset < TimeSpan.Zero ? TimeSpan.Zero : segment.SourceOffset;
        var sourceEnd = sourceStart + segment.Duration;
        if (projectPosition <= segment.StartTime)
            return sourceStart;
        if (projectPosition >= segment.StartTime + segment.Duration)
            return sourceEnd;

        var mapped = sourceStart + (projectPosition - segment.StartTime);
        if (mapped < TimeSpan.Zero)
            mapped = TimeSpan.Zero;

        return mapped;
    }

    /// <summary>
    /// Reverse mapping from the player's position, based on the loaded segment rather than on a
    /// project position, since the player only knows its own file. A frozen main-clip frame maps to
    /// the start of its hold, so progress through a hold has to come from the freeze clock. A track
    /// at 30 s with offset 2 s turns player 7 s into 35 s, clamped to the track's range.
    /// </summary>
    private TimeSpan GetProjectPositionForPlayerPosition(TimeSpan playerPosition)
    {
        var segment = _activeVideoSegment ?? CreateMainVideoSegment();
        if (segment == null || segment.Duration <= TimeSpan.Zero)
            return TimeSpan.Zero;

        if (segment.IsMain)
            return GetProjectPositionForMainVideoSourcePosition(playerPosition, false);

        var sourceOffset = segment.SourceOffset < TimeSpan.Zero ? TimeSpan.Zero : segment.SourceOffset;
        var projectPosition = segment.StartTime + (playerPosition - sourceOffset);
        if (projectPosition < segment.StartTime)
            projectPosition = segment.StartTime;

        var segmentEnd = segment.StartTime + segment.Duration;
        if (projectPosition > segmentEnd)
            projectPosition = segmentEnd;

        return projectPosition;
    }

    /// <summary>
    /// Runs when the loaded file reaches its end. In order: continue into another visible layer
    /// just after this one, hand off to tail playback when the playback range runs past the main
    /// clip, loop to the range start, or stop.
    /// </summary>
    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        var playbackEnd = GetPlaybackRangeEnd();
        var mainVideoEnd = GetMainVideoEnd();
        var currentProjectPosition = GetProjectPositionForPlayerPosition(Player.Position);
        // One millisecond past the current point lands just outside the half-open end of the layer
        // that finished.
        var nextProjectPosition = currentProjectPosition + TimeSpan.FromMilliseconds(1);

        if (_isPlaying && GetActiveVideoSegmentAt(nextProjectPosition) != null && nextProjectPosition <= playbackEnd)
        {
            UpdateTimelineText(nextProjectPosition);
            SeekTo(nextProjectPosition);
            return;
        }

        if (_isPlaying && playbackEnd > mainVideoEnd)
        {
            StartProjectTailPlayback(currentProjectPosition);
            UpdateTimelineText(currentProjectPosition);
            RenderOverlayPreview();
            SetStatus("Reproduciendo cola del proyecto.");
            return;
        }

        if (_isPlaying && LoopCheckBox.IsChecked == true)
        {
            SeekTo(GetPlaybackRangeStart());
            return;
        }

        // With no playback range end the stop lands on the main clip's end.
        StopProjectPlaybackAt(
            playbackEnd <= TimeSpan.Zero ? mainVideoEnd : playbackEnd,
            UseMarkedPlaybackRange() ? "Reproduccion del tramo A-B terminada." : "Reproduccion terminada.");
    }

    /// <summary>
    /// Clearing both the playing and opened flags makes the timer's guard return on every tick
    /// until a source opens again.
    /// </summary>
    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        _isPlaying = false;
        _isMediaOpened = false;
        StopPreviewAudio();
        UpdatePlayPauseButton();
        UpdateControlState();
        SetStatus("No se pudo abrir el video: " + (e.ErrorException?.Message ?? "error desconocido"));
    }

    /// <summary>
    /// Main playback loop. Each tick builds one display position in project time and resolves
    /// pending seeks, then checks in order: freeze playback, tail playback, range end, visible
    /// layer change, audible layer change, main-clip speed and source end, freeze start, and
    /// finally refreshes sliders, text, surface and overlays. Most hand-offs call SeekTo and return
    /// so the next tick starts from the new state.
    /// </summary>
    private void PlaybackTimer_Tick(object sender, EventArgs e)
    {
        // Runs when media is open, or during a file swap while playing with a seek pending, so the
        // displayed time keeps moving while the next file loads.
        if (!_isMediaOpened && (!_isPreviewSourceChanging || !_isPlaying || _pendingSeekTarget == null))
            return;

        var playerPosition = Player.Position;
        var playbackStart = GetPlaybackRangeStart();
        var playbackEnd = GetPlaybackRangeEnd();
        var projectPosition = GetProjectPositionForPlayerPosition(playerPosition);
        // A freeze that is about to start, or whose frame the player just passed, overrides the
        // position read from the player.
        if (TryStartArmedFreezePlayback(playerPosition, out var freezePosition))
        {
            projectPosition = freezePosition;
        }
        else if (TryGetFreezePlaybackStartFromSourceCrossing(playerPosition, out var crossedFreezePosition))
        {
            projectPosition = crossedFreezePosition;
        }
        // Source of the display position: the freeze clock, then the tail clock, then the player
        // while playing; when paused the stored override wins so a parked position is not replaced
        // by the player's mapped one.
        var displayPosition = _isFreezeFramePlaybackActive ? GetFreezeFramePlaybackPosition()
            : _isProjectTailPlaybackActive ? GetTailPlaybackPosition()
            : _isPlaying ? projectPosition : (_projectPositionOverride ?? projectPosition);
        // During a playing file swap the player's position belongs to the old file, so time is
        // estimated from the wall clock since the seek was set, kept between the seek target and
        // the range end or project length. A target of 12 s set 300 ms ago shows 12.3 s.
        if (_isPreviewSourceChanging && _isPlaying && _pendingSeekTarget != null)
        {
            var transitionPosition = _pendingSeekTarget.Value + (DateTime.UtcNow - _pendingSeekSetAtUtc);
            var transitionEnd = playbackEnd > TimeSpan.Zero ? playbackEnd : GetProjectDuration();
            if (transitionEnd > TimeSpan.Zero && transitionPosition > transitionEnd)
                transitionPosition = transitionEnd;
            if (transitionPosition < _pendingSeekTarget.Value)
                transitionPosition = _pendingSeekTarget.Value;

            displayPosition = transitionPosition;
        }

        // A pending seek onto visible video is settled once the player is within SeekTolerance of
        // the mapped target, or after 1.5 s, and never during a swap.
        if (_pendingSeekTarget != null && GetActiveVideoSegmentAt(_pendingSeekTarget.Value) != null)
        {
            var pendingPlayerPosition = GetPlayerPositionForProjectPosition(_pendingSeekTarget.Value);
            var delta = (playerPosition - pendingPlayerPosition).Duration();
            var timedOut = DateTime.UtcNow - _pendingSeekSetAtUtc > TimeSpan.FromSeconds(1.5);
            if (!_isPreviewSourceChanging && (delta <= SeekTolerance || timedOut))
            {
                var reachedPosition = _pendingSeekTarget.Value;
                _pendingSeekTarget = null;
                // Only a paused preview keeps the reached position as override; while playing, the
                // player is read again.
                _projectPositionOverride = _isPlaying ? null : reachedPosition;
                displayPosition = reachedPosition;
            }
            else
            {
                if (!_isPreviewSourceChanging)
                    displayPosition = _pendingSeekTarget.Value;
                // A paused player is pushed to the target on every tick until it arrives or the
                // wait times out.
                if (!_isPlaying)
                    Player.Position = GetPlayerPositionForProjectPosition(_pendingSeekTarget.Value);
            }
        }
        else
        {
            // A target over no video is dropped only when it lies past the project end, becoming
            // the paused override; one in a gap inside the project stays pending.
            if (_pendingSeekTarget != null && _pendingSeekTarget.Value > GetProjectDuration())
            {
                _projectPositionOverride = _pendingSeekTarget.Value;
                displayPosition = _pendingSeekTarget.Value;
                _pendingSeekTarget = null;
            }
        }

        // While a freeze hold plays the player stands still, so the freeze clock alone decides
        // range end and hold end, and the layer checks below are skipped.
        if (_isPlaying && _isFreezeFramePlaybackActive)
        {
            if (playbackEnd > TimeSpan.Zero && displayPosition >= playbackEnd)
            {
                StopFreezeFramePlayback();
                if (LoopCheckBox.IsChecked == true)
                {
                    SeekTo(playbackStart);
                    return;
                }

                StopProjectPlaybackAt(
                    playbackEnd,
                    UseMarkedPlaybackRange() ? "Reproduccion del tramo A-B terminada." : "Reproduccion terminada.");
                return;
            }

            if (displayPosition >= _freezeFramePlaybackEnd)
            {
                // Resuming 1 ms past the hold end, clamped to the project length, puts the seek
                // beyond the hold's boundary instead of on it.
                var resumePosition = _freezeFramePlaybackEnd + TimeSpan.FromMilliseconds(1);
                var projectDuration = GetProjectDuration();
                if (projectDuration > TimeSpan.Zero && resumePosition > projectDuration)
                    resumePosition = projectDuration;

                StopFreezeFramePlayback();
                SeekTo(resumePosition);
                return;
            }

            if (!_isDraggingTimeline)
                SetPlayerSliders(displayPosition.TotalSeconds);

            UpdateTimelineText(displayPosition);
            UpdateVideoSurfaceState(displayPosition);
            if (_activeTextOverlayEditorId == null && _pendingTextOverlayFocusId == null)
                RenderOverlayPreview();
            return;
        }

        // Tail playback that has reached the main clip's range again gives control back to the
        // player through a seek.
        if (_isPlaying && _isProjectTailPlaybackActive && IsProjectPositionWithinMainVideo(displayPosition))
        {
            UpdateTimelineText(displayPosition);
            SeekTo(displayPosition);
            return;
        }

        if (_isPlaying && playbackEnd > TimeSpan.Zero && displayPosition >= playbackEnd)
        {
            if (LoopCheckBox.IsChecked == true)
            {
                SeekTo(playbackStart);
                return;
            }

            StopProjectPlaybackAt(
                playbackEnd,
                UseMarkedPlaybackRange() ? "Reproduccion del tramo A-B terminada." : "Reproduccion terminada.");
            return;
        }

        // A change of visible layer while playing either starts tail playback in a gap, with the
        // player paused and segment state cleared, or seeks so the new layer's file is loaded.
        var activeSegment = GetActiveVideoSegmentAt(displayPosition);
        if (_isPlaying && !ActiveVideoSegmentsEquivalent(_activeVideoSegment, activeSegment))
        {
            if (activeSegment == null)
            {
                _activeVideoSegment = null;
                _pendingActiveVideoSegment = null;
                _isPreviewSourceChanging = false;
                Player.Pause();
                StartProjectTailPlayback(displayPosition);
                SyncPreviewAudioForPlayback(displayPosition);
            }
            else
            {
                SeekTo(displayPosition);
                return;
            }

            UpdateTimelineText(displayPosition);
            RenderOverlayPreview();
            return;
        }

        // The audible layer is tracked separately, so a change there only re-applies source audio
        // settings and resyncs preview audio without touching the video.
        var activeAudioSegment = GetActiveAudioVideoSegmentAt(displayPosition);
        if (_isPlaying && !ActiveVideoSegmentsEquivalent(_activeAudioVideoSegment, activeAudioSegment))
        {
            ApplyOriginalVideoAudioPreviewSettings();
            SyncPreviewAudioForPlayback(displayPosition);
        }

        if (_isPlaying && activeSegment?.IsMain == true)
        {
            var desiredSpeed = GetEffectivePlaybackSpeedForPosition(displayPosition);
            // The speed is written only when it differs by more than 0.001, leaving the player
            // alone on ticks where nothing changed.
            if (Math.Abs(Player.SpeedRatio - desiredSpeed) > 0.001)
                Player.SpeedRatio = desiredSpeed;

            // Half a frame, but at least 10 ms: at 30 fps that is about 16.7 ms, at 60 fps the 10
            // ms floor applies.
            var sourceTolerance = TimeSpan.FromTicks(
                Math.Max(_frameDuration.Ticks / 2, TimeSpan.FromMilliseconds(10).Ticks));
            // The player near the end of the clip's source range means the clip is done even if
            // the file runs longer; playback stops or loops when the clip's end reaches the range
            // end, otherwise it seeks to the clip's project end so the next layer or tail takes
            // over.
            if (playerPosition >= GetMainVideoSourceEnd() - sourceTolerance)
            {
                var tailProjectEnd = GetMainVideoEnd();
                if (playbackEnd > TimeSpan.Zero && tailProjectEnd >= playbackEnd)
                {
                    if (LoopCheckBox.IsChecked == true)
                    {
                        SeekTo(playbackStart);
                        return;
                    }

                    StopProjectPlaybackAt(
                        playbackEnd,
                        UseMarkedPlaybackRange() ? "Reproduccion del tramo A-B terminada." : "Reproduccion terminada.");
                    return;
                }

                SeekTo(tailProjectEnd);
                return;
            }

            // A freeze starting here takes over; the UI is updated now because the early return
            // skips the refresh at the end.
            if (TryStartFreezeFramePlaybackIfNeeded(displayPosition))
            {
                if (!_isDraggingTimeline)
                    SetPlayerSliders(displayPosition.TotalSeconds);

                UpdateTimelineText(displayPosition);
                UpdateVideoSurfaceState(displayPosition);
                return;
            }
        }

        // Catches a display position past the main clip's end while the main clip is still the
        // loaded segment and the range continues, moving on by seeking to the clip's end.
        if (_isPlaying && !_isProjectTailPlaybackActive && _activeVideoSegment?.IsMain == true && displayPosition >= GetMainVideoEnd() && playbackEnd > GetMainVideoEnd())
        {
            SeekTo(GetMainVideoEnd());
            return;
        }

        if (!_isDraggingTimeline)
            SetPlayerSliders(displayPosition.TotalSeconds);

        // While a timeline clip interaction is active only the sliders move; text, surface and
        // overlays are left alone.
        if (IsTimelineClipInteractionActive())
            return;

        UpdateTimelineText(displayPosition);
        UpdateVideoSurfaceState(displayPosition);
        // Overlays are not redrawn while a text overlay is being edited or waiting for focus.
        if (_activeTextOverlayEditorId == null && _pendingTextOverlayFocusId == null)
            RenderOverlayPreview();
    }

    /// <summary>
    /// Marks a drag so the timer stops moving the slider under the mouse.
    /// </summary>
    private void PositionSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingTimeline = true;
    }

    /// <summary>
    /// The seek happens once, on release, using the slider's value in project seconds.
    /// </summary>
    private void PositionSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _isDraggingTimeline = false;
        if (!_isMediaOpened)
            return;

        if (sender is Slider slider)
            SeekTo(TimeSpan.FromSeconds(slider.Value));
    }

    /// <summary>
    /// Shared by both sliders. Changes made while the ignore flag is set are dropped. During a drag
    /// only the time text and overlays preview the value; the seek waits for release. Otherwise a
    /// change seeks only when the slider has keyboard focus, so arrow-key steps seek while changes
    /// the timer makes to an unfocused slider do not.
    /// </summary>
    private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_ignoreSliderChange)
            return;

        if (sender is not Slider slider)
            return;

        if (_isDraggingTimeline)
        {
            UpdateTimelineText(TimeSpan.FromSeconds(slider.Value));
            RenderOverlayPreview();
            return;
        }

        if (!_isMediaOpened || !slider.IsKeyboardFocusWithin)
            return;

        SeekTo(TimeSpan.FromSeconds(slider.Value));
    }

    /// <summary>
    /// The viewer slider reuses the timeline slider handlers; the sender passed on is the viewer
    /// slider, so its own value is used.
    /// </summary>
    private void ViewerPositionSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        PositionSlider_PreviewMouseLeftButtonDown(sender, e);
    }

    private void ViewerPositionSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        PositionSlider_PreviewMouseLeftButtonUp(sender, e);
    }

    private void ViewerPositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        PositionSlider_ValueChanged(sender, e);
    }

    /// <summary>
    /// The editing flag marks that the user is typing a time; selecting all lets a new value
    /// replace the old one.
    /// </summary>
    private void CurrentTimeTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _isEditingCurrentTime = true;
        CurrentTimeTextBox.SelectAll();
    }

    /// <summary>
    /// Leaving the box seeks to the typed time; if that fails, the text is reset to the current
    /// position, and the editing flag is cleared only afterwards.
    /// </summary>
    private void CurrentTimeTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!TrySeekFromTimeInput(false))
            UpdateTimelineText(CurrentPosition());

        _isEditingCurrentTime = false;
    }
}
