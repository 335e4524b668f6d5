/*
 * Moves the project playhead: the current position, seeks, play and pause, the stop at the end of
 * the playback range, and the two clock-driven modes that run while the player itself stands
 * still: a freeze-frame hold on the main clip, and the project tail after the last video layer.
 * Both run from a stopwatch scaled by the playback speed, anchored at the project position where
 * they began.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// In order: a freeze hold, the project tail, a seek still settling, the paused override, and
    /// finally the player's own position mapped into project time.
    /// </summary>
    private TimeSpan CurrentPosition()
    {
        if (_isFreezeFramePlaybackActive)
            return GetFreezeFramePlaybackPosition();
        if (_isProjectTailPlaybackActive)
            return GetTailPlaybackPosition();
        if (_pendingSeekTarget.HasValue)
            return _pendingSeekTarget.Value;
        if (!_isPlaying && _projectPositionOverride.HasValue)
            return _projectPositionOverride.Value;

        return _isMediaOpened ? GetProjectPositionForPlayerPosition(Player.Position) : _projectPositionOverride ?? TimeSpan.Zero;
    }

    /// <summary>
    /// Clamps to the project, then either hands the position to the player (loading another layer's
    /// file when needed) or, past every video layer, starts the tail clock while playing.
    /// </summary>
    private void SeekTo(TimeSpan position)
    {
        var projectDuration = GetProjectDuration();
        position = ClampTime(position, TimeSpan.Zero, projectDuration > TimeSpan.Zero ? projectDuration : ClampTime(position));
        StopFreezeFramePlayback();
        StopProjectTailPlayback();
        _projectPositionOverride = _isPlaying ? null : position;

        if (GetActiveVideoSegmentAt(position) is null)
        {
            _pendingSeekTarget = null;
            if (_isMediaOpened)
                Player.Pause();
            if (_isPlaying)
                StartProjectTailPlayback(position);
        }
        else
        {
            _pendingSeekTarget = position;
            _pendingSeekSetAtUtc = DateTime.UtcNow;
            ArmNextFreezeEffect(position);
            if (EnsurePreviewSourceForPosition(position, _isPlaying))
            {
                Player.SpeedRatio = GetEffectivePlaybackSpeedForPosition(position);
                Player.Position = GetPlayerPositionForProjectPosition(position);
                _lastObservedMainVideoPlayerPosition = Player.Position;
                if (!_isPlaying)
                    Player.Pause();
                else if (!TryStartFreezeFramePlaybackIfNeeded(position))
                    Player.Play();
            }
        }

        if (!_isDraggingTimeline)
            SetPlayerSliders(position.TotalSeconds);
        UpdateTimelineText(position);
        UpdateVideoSurfaceState(position);
        SyncPreviewAudioForPlayback(position);
        RenderOverlayPreview();
    }

    /// <summary>
    /// True when the player already shows the file of the layer under the position, so it can be
    /// positioned now. Otherwise the file is loaded and Player_MediaOpened finishes the move, and
    /// false is returned; false too when no layer covers the position.
    /// </summary>
    private bool EnsurePreviewSourceForPosition(TimeSpan position, bool resumePlayback)
    {
        var segment = GetActiveVideoSegmentAt(position);
        if (segment is null)
            return false;

        if (Player.Source is not null && string.Equals(Player.Source.LocalPath, segment.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            _activeVideoSegment = segment;
            return true;
        }

        _pendingActiveVideoSegment = segment;
        _isPreviewSourceChanging = true;
        _resumePlaybackAfterSourceChange = resumePlayback;
        Player.Source = new Uri(segment.FilePath, UriKind.Absolute);
        Player.Pause();
        return false;
    }

    /// <summary>
    /// The user's speed, times the ratio of the main clip's speed effect under the position.
    /// </summary>
    private double GetEffectivePlaybackSpeedForPosition(TimeSpan position)
    {
        if (GetActiveVideoSegmentAt(position)?.IsMain == true &&
            GetMainVideoTimingSliceAtProjectPosition(position) is { IsFreezeFrame: false, SpeedRatio: > 0 } slice)
        {
            return _speedRatio * slice.SpeedRatio;
        }

        return _speedRatio;
    }

    /// <summary>
    /// Shows the player where a visible layer covers the position, at that layer's opacity, and
    /// the placeholder only while no video is open.
    /// </summary>
    private void UpdateVideoSurfaceState(TimeSpan position)
    {
        var hasSource = !string.IsNullOrWhiteSpace(_sourceFilePath);
        var segment = hasSource && _isMediaOpened ? GetActiveVideoSegmentAt(position) : null;
        Player.Visibility = segment is null ? Visibility.Hidden : Visibility.Visible;
        Player.Opacity = segment?.IsMain == true ? _mainVideoOpacity : GetActiveVideoTrackAt(position)?.Opacity ?? 1d;
        PreviewPlaceholderOverlay.Visibility = hasSource ? Visibility.Collapsed : Visibility.Visible;
        RenderVideoLayerPreview();
    }

    private void StartPlayback()
    {
        if (!EnsureVideoReady())
            return;

        var position = CurrentPosition();
        var rangeStart = GetPlaybackRangeStart();
        var rangeEnd = GetPlaybackRangeEnd();
        // Playing from the end, or from outside a marked range, starts over at the range start.
        if (position < rangeStart || (rangeEnd > TimeSpan.Zero && position >= rangeEnd - _frameDuration))
            position = rangeStart;

        _isPlaying = true;
        SeekTo(position);
        UpdatePlayPauseButton();
        UpdateControlState();
        SetStatus(UseMarkedPlaybackRange() ? "Reproduciendo tramo A-B." : "Reproduciendo.");
    }

    private void PausePlayback(string message)
    {
        var position = CurrentPosition();
        _isPlaying = false;
        StopFreezeFramePlayback();
        StopProjectTailPlayback();
        if (_isMediaOpened)
            Player.Pause();
        StopPreviewAudio();
        _projectPositionOverride = position;
        UpdatePlayPauseButton();
        UpdateControlState();
        SetStatus(message);
    }

    private void StopProjectPlaybackAt(TimeSpan position, string message)
    {
        PausePlayback(message);
        SeekTo(position);
    }

    private void StartProjectTailPlayback(TimeSpan position)
    {
        _projectTailPlaybackAnchor = position;
        _projectTailPlaybackStopwatch = Stopwatch.StartNew();
        _isProjectTailPlaybackActive = true;
    }

    private TimeSpan GetTailPlaybackPosition()
    {
        return _projectTailPlaybackAnchor + ScaleTimeSpan(_projectTailPlaybackStopwatch?.Elapsed ?? TimeSpan.Zero, _speedRatio);
    }

    private void StopProjectTailPlayback()
    {
        _isProjectTailPlaybackActive = false;
        _projectTailPlaybackStopwatch?.Stop();
        _projectTailPlaybackStopwatch = null;
    }

    /// <summary>
    /// While playing the main clip, a position inside a freeze slice holds the player on the
    /// frozen frame and runs the hold clock until the slice's project end.
    /// </summary>
    private bool TryStartFreezeFramePlaybackIfNeeded(TimeSpan projectPosition)
    {
        if (!_isPlaying || _isFreezeFramePlaybackActive || GetActiveVideoSegmentAt(projectPosition)?.IsMain != true)
            return false;

        if (GetMainVideoTimingSliceAtProjectPosition(projectPosition) is not { IsFreezeFrame: true } slice)
            return false;

        _freezeFramePlaybackAnchor = projectPosition;
        _freezeFramePlaybackEnd = slice.ProjectStart + slice.ProjectDuration;
        _freezeFramePlaybackStopwatch = Stopwatch.StartNew();
        _isFreezeFramePlaybackActive = true;
        _armedFreezeEffectId = null;
        Player.Pause();
        Player.Position = slice.SourceStart;
        return true;
    }

    private TimeSpan GetFreezeFramePlaybackPosition()
    {
        var position = _freezeFramePlaybackAnchor + ScaleTimeSpan(_freezeFramePlaybackStopwatch?.Elapsed ?? TimeSpan.Zero, _speedRatio);
        return position > _freezeFramePlaybackEnd ? _freezeFramePlaybackEnd : position;
    }

    private void StopFreezeFramePlayback()
    {
        _isFreezeFramePlaybackActive = false;
        _freezeFramePlaybackStopwatch?.Stop();
        _freezeFramePlaybackStopwatch = null;
    }

    /// <summary>
    /// Remembers the first freeze of the main clip at or after the source point under the
    /// position, so playback can stop on it even when a timer tick lands past the frame.
    /// </summary>
    private void ArmNextFreezeEffect(TimeSpan projectPosition)
    {
        var sourcePosition = GetMainVideoSourcePositionForProjectPosition(projectPosition);
        var holdStart = GetMainVideoTimingSliceAtProjectPosition(projectPosition) is { IsFreezeFrame: true } slice ? slice.ProjectStart : (TimeSpan?)null;
        _armedFreezeEffectId = GetOrderedMainVideoEffects()
            .Where(effect => effect.Kind == VideoTimingEffectKind.FreezeFrame && effect.SourceStart >= sourcePosition)
            .Where(effect => holdStart is null || GetProjectPositionForMainVideoSourcePosition(effect.SourceStart, false) >= holdStart)
            .Select(effect => (Guid?)effect.Id)
            .FirstOrDefault();
    }

    private bool TryStartArmedFreezePlayback(TimeSpan playerPosition, out TimeSpan freezePosition)
    {
        freezePosition = TimeSpan.Zero;
        var armed = _armedFreezeEffectId is Guid id ? _mainVideoEffects.FirstOrDefault(effect => effect.Id == id) : null;
        if (armed is null || !_isPlaying || _isPreviewSourceChanging || _activeVideoSegment?.IsMain != true || playerPosition < armed.SourceStart)
            return false;

        return StartFreezeAtSourcePoint(armed, out freezePosition);
    }

    /// <summary>
    /// Catches a freeze point that the player passed between two timer ticks.
    /// </summary>
    private bool TryGetFreezePlaybackStartFromSourceCrossing(TimeSpan playerPosition, out TimeSpan freezePosition)
    {
        freezePosition = TimeSpan.Zero;
        var previous = _lastObservedMainVideoPlayerPosition;
        _lastObservedMainVideoPlayerPosition = playerPosition;
        if (previous is null || !_isPlaying || _isFreezeFramePlaybackActive || _activeVideoSegment?.IsMain != true || playerPosition <= previous)
            return false;

        var crossed = GetOrderedMainVideoEffects()
            .FirstOrDefault(effect => effect.Kind == VideoTimingEffectKind.FreezeFrame
                && effect.HoldDuration > TimeSpan.Zero
                && effect.SourceStart > previous.Value
                && effect.SourceStart <= playerPosition);
        return crossed is not null && StartFreezeAtSourcePoint(crossed, out freezePosition);
    }

    private bool StartFreezeAtSourcePoint(VideoTimingEffect freeze, out TimeSpan freezePosition)
    {
        freezePosition = GetProjectPositionForMainVideoSourcePosition(freeze.SourceStart, false);
        return TryStartFreezeFramePlaybackIfNeeded(freezePosition);
    }

    /// <summary>
    /// Reads the time box; on a bad entry the status says so and, when asked, the box keeps focus.
    /// </summary>
    private bool TrySeekFromTimeInput(bool showError)
    {
        if (!_isMediaOpened || !TryParseTime(CurrentTimeTextBox.Text, out var target))
        {
            if (showError)
                SetStatus("Formato de tiempo no valido. Usa hh:mm:ss.fff.", StatusTone.Error);
            return false;
        }

        SeekTo(target);
        return true;
    }
}
