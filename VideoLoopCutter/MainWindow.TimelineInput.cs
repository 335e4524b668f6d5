/*
 * Handles pointer input on the timeline: a click on empty canvas seeks, while a press on a tagged
 * clip element records that clip's original start, end and source values, captures the mouse and
 * starts a drag. Each mouse move turns the pixel distance from the press point into seconds. It
 * passes that delta to the ApplyTimelineDrag overload or to ApplyMainVideoTimelineDrag, which
 * recompute from the recorded values rather than from the previous move. A throttled feedback step
 * then refreshes the editor fields and preview. Release, lost capture or a button found released
 * ends the drag through ResetTimelineDragState, which clears the shared drag fields and rebuilds
 * the tracks; tick spacing and ruler labels are computed at the end.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoLoopCutter;

/// <summary>
/// Timeline interactions: click to seek, drag clips to move or resize them.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Starts a drag on a clip element whose Tag holds the clip object. The license check runs
    /// first and marks the event handled on refusal, so no other handler acts on the press. A
    /// timing effect is only selected and seeked to. Any other tag records the drag snapshot, picks
    /// move or resize from the press point and captures the mouse, so moves outside the element
    /// still arrive here.
    /// </summary>
    private void TimelineBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar capas en la timeline", true))
        {
            e.Handled = true;
            return;
        }

        if (sender is not FrameworkElement element || element.Tag == null)
        {
            return;
        }

        // A timing effect is selected and the playhead moved to its project start when a range is
        // found; it never enters the drag fields.
        if (element.Tag is VideoTimingEffect timingItem)
        {
            if (_isPlaying)
            {
                PausePlayback("Reproduccion pausada para seleccionar efecto.");
            }

            SelectTimelineClipForEditing(timingItem, true);
            if (TryGetProjectTimingRangeForEffect(timingItem, out TimeSpan timingStart, out TimeSpan _))
            {
                SeekTo(timingStart);
            }

            e.Handled = true;
            return;
        }

        if (_isPlaying)
        {
            PausePlayback("Reproduccion pausada para editar clip.");
        }
        // The position at press time is kept so the playheads can stay there while the main-video
        // trim preview seeks elsewhere.
        var currentPosition = CurrentPosition();
        _timelineDragReferencePosition = currentPosition;
        _timelineDragItem = element.Tag;
        // The start X is measured against the parent, the same element MouseMove measures against,
        // so the later difference is a pure canvas offset.
        _timelineDragStartX = e.GetPosition(element.Parent as IInputElement).X;
        // The timeline length is cached here so clip geometry and empty-canvas seeks during the
        // drag use the scale from the press.
        _timelineDragTimelineDuration = GetTimelineDuration();
        _isDraggingTimeline = true;
        _timelineInteractionState = TimelineInteractionState.Dragging;
        // DateTime.MinValue makes the first throttled refresh fire at once, since any current time
        // minus it exceeds the refresh intervals.
        _lastTimelineDragPreviewRefreshUtc = DateTime.MinValue;
        _lastTimelineDragDetailRefreshUtc = DateTime.MinValue;

        // Every clip type stores its pre-drag start and end here, and the drag handlers derive all
        // later values from these fields, not from values changed by earlier moves.
        switch (_timelineDragItem)
        {
            case AudioTrackItem audioTrack:
                _timelineOriginalStart = audioTrack.StartTime;
                _timelineOriginalEnd = audioTrack.EndTime;
                _timelineOriginalSourceOffset = audioTrack.SourceOffset;
                // The source length is normalized from the stored duration, offset and clip length
                // and written back, so ResizeEnd limits against the same value the clip now holds.
                _timelineOriginalSourceDuration = NormalizeSourceTotalDuration(audioTrack.SourceDuration, audioTrack.SourceOffset, audioTrack.Duration);
                audioTrack.SourceDuration = _timelineOriginalSourceDuration;
                // The main-video-only fields are zeroed for other clips so no value from an
                // earlier main-video drag remains.
                _timelineOriginalMainVideoRawDuration = TimeSpan.Zero;
                _timelineOriginalMainVideoSourceEnd = TimeSpan.Zero;
                break;
            case VideoTrackItem videoTrack:
                _timelineOriginalStart = videoTrack.StartTime;
                _timelineOriginalEnd = videoTrack.EndTime;
                _timelineOriginalSourceOffset = videoTrack.SourceOffset;
                _timelineOriginalSourceDuration = NormalizeSourceTotalDuration(videoTrack.SourceDuration, videoTrack.SourceOffset, videoTrack.Duration);
                videoTrack.SourceDuration = _timelineOriginalSourceDuration;
                _timelineOriginalMainVideoRawDuration = TimeSpan.Zero;
                _timelineOriginalMainVideoSourceEnd = TimeSpan.Zero;
                break;
            case OverlayItem overlayItem:
                _timelineOriginalStart = overlayItem.StartTime;
                _timelineOriginalEnd = overlayItem.EndTime;
                _timelineOriginalMainVideoRawDuration = TimeSpan.Zero;
                _timelineOriginalMainVideoSourceEnd = TimeSpan.Zero;
                break;
            // The main video has no item object; a shared token stands for it, and its values come
            // from window fields. The fields named for audio are reused here for the main video's
            // source offset and full source length.
            case object token when ReferenceEquals(token, MainVideoTimelineSelectionToken):
                _timelineOriginalStart = _mainVideoStart;
                _timelineOriginalEnd = GetMainVideoEnd();
                _timelineOriginalSourceOffset = _mainVideoSourceOffset;
                // The full source length falls back to the current clip duration when no source
                // length is known.
                _timelineOriginalSourceDuration = _sourceVideoDuration > TimeSpan.Zero
                    ? _sourceVideoDuration
                    : _metadata.Duration;
                // The source end is offset plus clip length, held between zero and the full source
                // length; offset 4 s, length 20 s and source 22 s gives 22 s rather than 24 s.
                _timelineOriginalMainVideoSourceEnd = ClampTime(
                    _mainVideoSourceOffset + _metadata.Duration,
                    TimeSpan.Zero,
                    _timelineOriginalSourceDuration);
                _timelineOriginalMainVideoRawDuration = _timelineOriginalSourceDuration;
                break;
        }

        // The mode comes from the press that started the drag, so the handle under the pointer
        // decides whether this drag moves or trims for its whole length.
        _timelineDragMode = ResolveTimelineDragMode(element, e);
        _timelineInteractionState = _timelineDragMode switch
        {
            TimelineDragMode.ResizeStart => TimelineInteractionState.ResizingLeft,
            TimelineDragMode.ResizeEnd => TimelineInteractionState.ResizingRight,
            _ => TimelineInteractionState.Dragging
        };
        // Selection here passes false, unlike the timing-effect path, and no seek follows, so the
        // playhead stays where it was.
        SelectTimelineClipForEditing(_timelineDragItem, false);

        // A white 2 px border marks the dragged clip; MouseLeave and MouseEnter later read that 2
        // px thickness to decide the glow.
        if (element is Border clipBorder)
        {
            clipBorder.BorderBrush = Brushes.White;
            clipBorder.BorderThickness = new Thickness(2);
            clipBorder.Effect = CreateTimelineClipGlow(true);
        }

        element.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Seeks when empty canvas is clicked. A press on any element with a Tag belongs to the clip
    /// handlers and is ignored here.
    /// </summary>
    private void TimelineCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!EnsureLicenseForFeature("usar la timeline", true))
        {
            e.Handled = true;
            return;
        }

        // A drag's cached timeline length is used when set, so a click during a drag maps with the
        // drag's scale.
        var timelineDuration = _timelineDragTimelineDuration > TimeSpan.Zero
            ? _timelineDragTimelineDuration
            : GetTimelineDuration();
        var projectDuration = GetProjectDuration();
        if (!_isMediaOpened || timelineDuration <= TimeSpan.Zero || sender is not Canvas canvas)
        {
            return;
        }

        if (e.OriginalSource is FrameworkElement hitElement && hitElement.Tag != null)
        {
            return;
        }

        var position = e.GetPosition(canvas);
        // The X position becomes a 0 to 1 ratio of the canvas width, with Math.Max(1, width)
        // avoiding a division by zero before layout. For example, x 200 on an 800 px canvas over
        // 60 s gives 15 s.
        var ratio = Math.Clamp(position.X / Math.Max(1, canvas.ActualWidth), 0, 1);
        var seekPosition = TimeSpan.FromSeconds(timelineDuration.TotalSeconds * ratio);
        // The timeline can be longer than the project, so the result is cut to the project length
        // when one exists; the 15 s above becomes 10 s for a 10 s project.
        if (projectDuration > TimeSpan.Zero && seekPosition > projectDuration)
        {
            seekPosition = projectDuration;
        }

        SeekTo(seekPosition);
        SetStatus("Posicion ajustada a " + FormatTime(seekPosition) + ".");
        e.Handled = true;
    }

    /// <summary>
    /// Shows the frame at the edge being trimmed on the main video: the first frame for a start
    /// trim, and for an end trim the frame one frame before the end. Move drags return without
    /// seeking.
    /// </summary>
    private void UpdateMainVideoTrimPreviewDuringDrag()
    {
        if (!_isMediaOpened)
        {
            return;
        }

        // Frame duration is held at one tick or more so the end preview always steps back from the
        // end.
        var frameDuration = TimeSpan.FromTicks(Math.Max(1, _frameDuration.Ticks));
        TimeSpan previewPosition;
        switch (_timelineDragMode)
        {
            case TimelineDragMode.ResizeStart:
                previewPosition = _mainVideoStart;
                break;
            case TimelineDragMode.ResizeEnd:
                previewPosition = GetMainVideoEnd() - frameDuration;
                break;
            default:
                return;
        }

        // On a clip shorter than one frame the end preview would fall before the start, so it is
        // held at the start.
        if (previewPosition < _mainVideoStart)
        {
            previewPosition = _mainVideoStart;
        }

        SeekTo(previewPosition);
        // The playheads are drawn at the pre-drag position when one was recorded, so the marker
        // does not jump to the preview frame.
        UpdateTimelinePlayheads(_timelineDragReferencePosition ?? previewPosition);
    }

    /// <summary>
    /// Runs on every pointer move over a clip. It updates the cursor and ends the drag if the
    /// button was released unseen. During a drag it converts the pixel offset from the press point
    /// into seconds for the clip's drag handler.
    /// </summary>
    private void TimelineBar_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        UpdateTimelineClipCursor(element, e);

        // A drag whose button is no longer pressed is ended as cancelled, which covers a release
        // the element never received.
        if (_timelineDragItem != null && e.LeftButton != MouseButtonState.Pressed)
        {
            ResetTimelineDragState(true, true);
            return;
        }

        if (_timelineDragItem == null || _timelineDragMode == TimelineDragMode.None)
        {
            return;
        }

        // The clip's parent is cast directly to Canvas and gives the pixel width that maps to the
        // timeline length.
        Canvas canvas = (Canvas)element.Parent;
        TimeSpan totalDuration = GetTimelineDuration();
        if (canvas.ActualWidth <= 0 || totalDuration <= TimeSpan.Zero)
        {
            return;
        }

        double currentX = e.GetPosition(canvas).X;
        double deltaX = currentX - _timelineDragStartX;
        // Seconds per pixel is timeline length over canvas width; 40 px on a 1000 px canvas over
        // 50 s gives 2 s. The delta is always taken from the press point, so each move replaces
        // the previous result instead of adding to it.
        double deltaSeconds = deltaX * totalDuration.TotalSeconds / canvas.ActualWidth;

        switch (_timelineDragItem)
        {
            case AudioTrackItem track:
                ApplyTimelineDrag(track, deltaSeconds);
                break;
            case VideoTrackItem videoTrack:
                ApplyTimelineDrag(videoTrack, deltaSeconds);
                break;
            case OverlayItem overlay:
                ApplyTimelineDrag(overlay, deltaSeconds);
                break;
            case object token when ReferenceEquals(token, MainVideoTimelineSelectionToken):
                ApplyMainVideoTimelineDrag(deltaSeconds);
                break;
        }

        // The element is repositioned from the changed clip times, then feedback runs unforced so
        // the throttle decides whether fields and preview update.
        UpdateTimelineClipVisual(element, canvas);
        RefreshTimelineDragFeedback(false, false);
    }

    /// <summary>
    /// Outside a drag, leaving a clip sets the hand cursor for timing effects and the move cursor
    /// otherwise. The glow stays only on a border 2 px or thicker.
    /// </summary>
    private void TimelineBar_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_timelineDragItem == null && sender is FrameworkElement element)
        {
            element.Cursor = element.Tag is VideoTimingEffect ? Cursors.Hand : Cursors.SizeAll;
            if (element is Border border)
            {
                border.Effect = border.BorderThickness.Left >= 2
                    ? CreateTimelineClipGlow(true)
                    : null;
            }
        }
    }

    /// <summary>
    /// Entering adds a glow, called with true for a border of 2 px or more.
    /// </summary>
    private void TimelineBar_MouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is Border border)
        {
            border.Effect = CreateTimelineClipGlow(border.BorderThickness.Left >= 2);
        }
    }

    /// <summary>
    /// Sets the hover cursor: hand for timing effects, horizontal resize over an edge or handle,
    /// and move elsewhere.
    /// </summary>
    private void UpdateTimelineClipCursor(FrameworkElement element, MouseEventArgs e)
    {
        if (element.Tag is VideoTimingEffect)
        {
            element.Cursor = Cursors.Hand;
            return;
        }

        var dragMode = ResolveTimelineDragMode(element, e);
        element.Cursor = dragMode is TimelineDragMode.ResizeStart or TimelineDragMode.ResizeEnd
            ? Cursors.SizeWE
            : Cursors.SizeAll;
    }

    /// <summary>
    /// Chooses the drag mode. Tagged handle elements win first, a timing effect gets None, and a
    /// clip with no width yet moves. Otherwise the edge zone is 8 % of the width held between 12
    /// and 22 px: a 100 px clip gets 12 px, a 200 px clip 16 px and a 500 px clip 22 px. On a clip
    /// narrower than 24 px the zones overlap, and the start edge wins because it is checked first.
    /// </summary>
    private TimelineDragMode ResolveTimelineDragMode(FrameworkElement element, MouseEventArgs e)
    {
        var clickedHandleTag = (e.OriginalSource as FrameworkElement)?.Tag as string;
        if (clickedHandleTag == "TimelineResizeStart")
        {
            return TimelineDragMode.ResizeStart;
        }

        if (clickedHandleTag == "TimelineResizeEnd")
        {
            return TimelineDragMode.ResizeEnd;
        }

        if (element.Tag is VideoTimingEffect)
        {
            return TimelineDragMode.None;
        }

        // ActualWidth is zero before the first layout pass, so the set Width is used instead.
        var width = element.ActualWidth > 0 ? element.ActualWidth : element.Width;
        if (width <= 0)
        {
            return TimelineDragMode.Move;
        }

        var x = e.GetPosition(element).X;
        var edgeThreshold = Math.Clamp(width * 0.08, 12, 22);
        if (x <= edgeThreshold)
        {
            return TimelineDragMode.ResizeStart;
        }

        if (x >= width - edgeThreshold)
        {
            return TimelineDragMode.ResizeEnd;
        }

        return TimelineDragMode.Move;
    }

    /// <summary>
    /// Ends a drag on button release: capture is released and the drag state is reset with the
    /// tracks rebuilt.
    /// </summary>
    private void TimelineBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is UIElement element)
        {
            element.ReleaseMouseCapture();
        }

        ResetTimelineDragState(true);
    }

    /// <summary>
    /// Capture can be lost while a drag is still active; any such drag is then ended as cancelled.
    /// </summary>
    private void TimelineBar_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_timelineDragItem != null || _timelineDragMode != TimelineDragMode.None)
        {
            ResetTimelineDragState(true, true);
        }
    }

    /// <summary>
    /// Clears every drag field. When asked, it also refreshes the lists, editor fields and preview
    /// for the dragged item and rebuilds the tracks.
    /// </summary>
    private void ResetTimelineDragState(bool rebuildTimeline, bool cancelled = false)
    {
        // The item is read before the fields are cleared so FinalizeTimelineDragFeedback still
        // knows what was dragged.
        object? draggedItem = _timelineDragItem;
        if (Mouse.Captured is UIElement captured)
        {
            captured.ReleaseMouseCapture();
        }

        _timelineDragItem = null;
        _timelineDragMode = TimelineDragMode.None;
        _timelineDragReferencePosition = null;
        _timelineDragStartX = 0;
        _timelineDragTimelineDuration = TimeSpan.Zero;
        _timelineOriginalMainVideoSourceEnd = TimeSpan.Zero;
        _timelineOriginalMainVideoRawDuration = TimeSpan.Zero;
        _isDraggingTimeline = false;
        _lastTimelineDragPreviewRefreshUtc = DateTime.MinValue;
        _lastTimelineDragDetailRefreshUtc = DateTime.MinValue;
        // The interaction state is Cancelled or Committing only while the finalize and rebuild
        // calls below run, and is Idle again when this method returns.
        _timelineInteractionState = cancelled
            ? TimelineInteractionState.Cancelled
            : TimelineInteractionState.Committing;

        if (rebuildTimeline)
        {
            FinalizeTimelineDragFeedback(draggedItem);
            UpdateTimelineTracks();
        }

        _timelineInteractionState = TimelineInteractionState.Idle;
    }

    /// <summary>
    /// Throttles drag feedback. The detail refresh and the preview refresh each run when forced or
    /// when their own interval has passed since their last run, and only a run stamps its time.
    /// Editor fields refresh only when the dragged item is the one selected in its list.
    /// </summary>
    private void RefreshTimelineDragFeedback(bool forcePreview, bool forceDetails)
    {
        var now = DateTime.UtcNow;
        var shouldRefreshDetails = forceDetails || now - _lastTimelineDragDetailRefreshUtc >= TimelineDragDetailRefreshInterval;
        var shouldRefreshPreview = forcePreview || now - _lastTimelineDragPreviewRefreshUtc >= TimelineDragPreviewRefreshInterval;

        if (_timelineDragItem is AudioTrackItem audioTrack)
        {
            if (shouldRefreshDetails && ReferenceEquals(AudioTracksListBox.SelectedItem, audioTrack))
            {
                PopulateAudioEditorFields(audioTrack);
                _lastTimelineDragDetailRefreshUtc = now;
            }

            // Audio rarely affects visible preview; keep its drag path light.
            return;
        }

        // For a video track the detail step redraws the selection guides rather than editor
        // fields.
        if (_timelineDragItem is VideoTrackItem videoTrack)
        {
            if (shouldRefreshDetails && ReferenceEquals(VideoTracksListBox.SelectedItem, videoTrack))
            {
                UpdateTimelineSelectionGuides();
                _lastTimelineDragDetailRefreshUtc = now;
            }

            if (shouldRefreshPreview)
            {
                RefreshPreviewForCurrentPosition();
                _lastTimelineDragPreviewRefreshUtc = now;
            }

            return;
        }

        if (_timelineDragItem is OverlayItem overlay)
        {
            if (shouldRefreshDetails && ReferenceEquals(OverlayItemsListBox.SelectedItem, overlay))
            {
                PopulateOverlayEditorFields(overlay);
                _lastTimelineDragDetailRefreshUtc = now;
            }

            if (shouldRefreshPreview)
            {
                RenderOverlayPreview();
                _lastTimelineDragPreviewRefreshUtc = now;
            }

            return;
        }

        // The main video has no editor fields in this path; only its trim preview runs, limited by
        // the preview interval.
        if (ReferenceEquals(_timelineDragItem, MainVideoTimelineSelectionToken))
        {
            if (shouldRefreshPreview)
            {
                UpdateMainVideoTrimPreviewDuringDrag();
                _lastTimelineDragPreviewRefreshUtc = now;
            }
        }
    }

    /// <summary>
    /// Runs once after the drag ends, when the drag fields are already cleared, so it receives the
    /// item as an argument. Items.Refresh makes each list re-read the changed times. Audio preview
    /// restarts if needed, and overlays always re-render.
    /// </summary>
    private void FinalizeTimelineDragFeedback(object? draggedItem)
    {
        switch (draggedItem)
        {
            case AudioTrackItem audioTrack:
                AudioTracksListBox.Items.Refresh();
                if (ReferenceEquals(AudioTracksListBox.SelectedItem, audioTrack))
                {
                    PopulateAudioEditorFields(audioTrack);
                }

                RestartPreviewAudioIfNeeded();
                break;

            case VideoTrackItem videoTrack:
                VideoTracksListBox.Items.Refresh();
                if (ReferenceEquals(VideoTracksListBox.SelectedItem, videoTrack))
                {
                    RefreshPreviewForCurrentPosition();
                }
                break;

            case OverlayItem overlay:
                OverlayItemsListBox.Items.Refresh();
                if (ReferenceEquals(OverlayItemsListBox.SelectedItem, overlay))
                {
                    PopulateOverlayEditorFields(overlay);
                }

                RenderOverlayPreview();
                break;

            default:
                if (ReferenceEquals(draggedItem, MainVideoTimelineSelectionToken))
                {
                    RefreshPreviewForCurrentPosition();
                }
                break;
        }
    }

    /// <summary>
    /// Moves and resizes the dragged element from the clip's current times, using the timeline
    /// length cached at press time so the scale matches the one from the drag's start.
    /// </summary>
    private void UpdateTimelineClipVisual(FrameworkElement element, Canvas canvas)
    {
        TimeSpan totalDuration = _timelineDragTimelineDuration > TimeSpan.Zero
            ? _timelineDragTimelineDuration
            : GetTimelineDuration();
        if (_timelineDragItem == null || totalDuration <= TimeSpan.Zero)
        {
            return;
        }

        (TimeSpan startTime, TimeSpan endTime) = _timelineDragItem switch
        {
            AudioTrackItem audioTrack => (audioTrack.StartTime, audioTrack.EndTime),
            VideoTrackItem videoTrack => (videoTrack.StartTime, videoTrack.EndTime),
            OverlayItem overlay => (overlay.StartTime, overlay.EndTime),
            object token when ReferenceEquals(token, MainVideoTimelineSelectionToken) => (_mainVideoStart, GetMainVideoEnd()),
            _ => (TimeSpan.Zero, TimeSpan.Zero)
        };

        (double left, double width) = CalculateTimelineClipGeometry(
            canvas.ActualWidth,
            totalDuration,
            startTime,
            endTime,
            _timelineDragItem,
            _timelineDragMode);

        // The new geometry is set on the element directly so it follows the pointer without
        // waiting for the track rebuild at the end.
        Canvas.SetLeft(element, left);
        element.Width = width;
        UpdateTimelineSelectionGuides();
    }

    /// <summary>
    /// Applies a drag to an audio track from the recorded values. Move shifts only the start, held
    /// at zero or later. ResizeStart moves start and source offset together so the audio under the
    /// fixed end stays in place. ResizeEnd changes only the duration.
    /// </summary>
    private void ApplyTimelineDrag(AudioTrackItem track, double deltaSeconds)
    {
        TimeSpan sourceRange = _timelineOriginalEnd - _timelineOriginalStart;
        TimeSpan minDuration = TimeSpan.FromMilliseconds(100);

        switch (_timelineDragMode)
        {
            case TimelineDragMode.Move:
            {
                TimeSpan newStart = _timelineOriginalStart + TimeSpan.FromSeconds(deltaSeconds);
                if (newStart < TimeSpan.Zero)
                {
                    newStart = TimeSpan.Zero;
                }

                track.StartTime = newStart;
                break;
            }

            case TimelineDragMode.ResizeStart:
            {
                // The start may move left only by the smaller of the original start and source
                // offset, so neither goes below zero, and right until 100 ms are left. With start
                // 5 s, offset 2 s and length 10 s, the range is -2 s to 9.9 s; a -3 s drag clamps
                // to -2 s and gives start 3 s, offset 0 and duration 12 s.
                TimeSpan proposedDelta = TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan minDelta = -(_timelineOriginalStart < _timelineOriginalSourceOffset
                    ? _timelineOriginalStart
                    : _timelineOriginalSourceOffset);
                TimeSpan maxDelta = sourceRange - minDuration;
                TimeSpan actualDelta = ClampTime(proposedDelta, minDelta, maxDelta);

                track.StartTime = _timelineOriginalStart + actualDelta;
                track.SourceOffset = _timelineOriginalSourceOffset + actualDelta;
                track.Duration = sourceRange - actualDelta;
                break;
            }

            case TimelineDragMode.ResizeEnd:
            {
                // The new length is the original length plus the delta, held between 100 ms and
                // the normalized source length minus the original offset. If that normalization
                // returns 30 s with offset 2 s, the cap is 28 s, so a 10 s clip dragged 25 s right
                // becomes 28 s long.
                TimeSpan newDuration = sourceRange + TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan maxDuration = NormalizeSourceTotalDuration(
                    _timelineOriginalSourceDuration,
                    _timelineOriginalSourceOffset,
                    sourceRange) - _timelineOriginalSourceOffset;
                // When less than 100 ms of source lies past the offset, the cap is raised to the
                // 100 ms floor.
                if (maxDuration < minDuration)
                {
                    maxDuration = minDuration;
                }

                if (newDuration < minDuration)
                {
                    newDuration = minDuration;
                }
                else if (newDuration > maxDuration)
                {
                    newDuration = maxDuration;
                }

                track.Duration = newDuration;
                break;
            }
        }
    }

    /// <summary>
    /// Same rules as the audio overload, applied to a video track's start, source offset and
    /// duration using the same recorded fields.
    /// </summary>
    private void ApplyTimelineDrag(VideoTrackItem track, double deltaSeconds)
    {
        TimeSpan sourceRange = _timelineOriginalEnd - _timelineOriginalStart;
        TimeSpan minDuration = TimeSpan.FromMilliseconds(100);

        switch (_timelineDragMode)
        {
            case TimelineDragMode.Move:
            {
                TimeSpan newStart = _timelineOriginalStart + TimeSpan.FromSeconds(deltaSeconds);
                if (newStart < TimeSpan.Zero)
                {
                    newStart = TimeSpan.Zero;
                }

                track.StartTime = newStart;
                break;
            }

            case TimelineDragMode.ResizeStart:
            {
                TimeSpan proposedDelta = TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan minDelta = -(_timelineOriginalStart < _timelineOriginalSourceOffset
                    ? _timelineOriginalStart
                    : _timelineOriginalSourceOffset);
                TimeSpan maxDelta = sourceRange - minDuration;
                TimeSpan actualDelta = ClampTime(proposedDelta, minDelta, maxDelta);

                track.StartTime = _timelineOriginalStart + actualDelta;
                track.SourceOffset = _timelineOriginalSourceOffset + actualDelta;
                track.Duration = sourceRange - actualDelta;
                break;
            }

            case TimelineDragMode.ResizeEnd:
            {
                TimeSpan newDuration = sourceRange + TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan maxDuration = NormalizeSourceTotalDuration(
                    _timelineOriginalSourceDuration,
                    _timelineOriginalSourceOffset,
                    sourceRange) - _timelineOriginalSourceOffset;
                if (maxDuration < minDuration)
                {
                    maxDuration = minDuration;
                }

                if (newDuration < minDuration)
                {
                    newDuration = minDuration;
                }
                else if (newDuration > maxDuration)
                {
                    newDuration = maxDuration;
                }

                track.Duration = newDuration;
                break;
            }
        }
    }

    /// <summary>
    /// Applies a drag to the main video by writing the window fields for start and source offset,
    /// and the duration in _metadata. All limits come from the values recorded at the press, and
    /// the normalized full source length caps the source end.
    /// </summary>
    private void ApplyMainVideoTimelineDrag(double deltaSeconds)
    {
        TimeSpan sourceRange = _timelineOriginalEnd - _timelineOriginalStart;
        TimeSpan minDuration = TimeSpan.FromMilliseconds(100);
        TimeSpan maximumSourceTotalDuration = NormalizeSourceTotalDuration(
            _timelineOriginalSourceDuration,
            _timelineOriginalSourceOffset,
            _timelineOriginalMainVideoSourceEnd - _timelineOriginalSourceOffset);
        // The original source end is held at least 100 ms past the original offset and within the
        // source length; a start trim that runs out of room is pinned to end here.
        TimeSpan originalSourceEnd = ClampTime(
            _timelineOriginalMainVideoSourceEnd,
            _timelineOriginalSourceOffset + minDuration,
            maximumSourceTotalDuration);

        switch (_timelineDragMode)
        {
            case TimelineDragMode.Move:
            {
                TimeSpan newStart = _timelineOriginalStart + TimeSpan.FromSeconds(deltaSeconds);
                if (newStart < TimeSpan.Zero)
                {
                    newStart = TimeSpan.Zero;
                }

                _mainVideoStart = newStart;
                break;
            }

            case TimelineDragMode.ResizeStart:
            {
                TimeSpan proposedDelta = TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan minDelta = -(_timelineOriginalStart < _timelineOriginalSourceOffset
                    ? _timelineOriginalStart
                    : _timelineOriginalSourceOffset);
                TimeSpan maxDelta = sourceRange - minDuration;
                TimeSpan actualDelta = ClampTime(proposedDelta, minDelta, maxDelta);

                // Start trim: the delta is limited as for tracks, then the remaining length is cut
                // so offset plus length stays within the source. With start 5 s, offset 2 s,
                // length 10 s, source 30 s and a +3 s drag, the result is start 8 s, offset 5 s
                // and length 7 s, ending at source 12 s.
                TimeSpan newProjectStart = _timelineOriginalStart + actualDelta;
                TimeSpan newSourceOffset = _timelineOriginalSourceOffset + actualDelta;
                TimeSpan remainingDuration = sourceRange - actualDelta;
                if (newSourceOffset + remainingDuration > maximumSourceTotalDuration)
                {
                    remainingDuration = maximumSourceTotalDuration - newSourceOffset;
                }

                // When the cut leaves under 100 ms, the clip becomes the last 100 ms before the
                // original source end. The project start moves by the same amount as the offset,
                // keeping the two in step.
                if (remainingDuration < minDuration)
                {
                    remainingDuration = minDuration;
                    newSourceOffset = originalSourceEnd - minDuration;
                    newProjectStart = _timelineOriginalStart + (newSourceOffset - _timelineOriginalSourceOffset);
                }

                // Both start and offset are floored at zero.
                _mainVideoStart = newProjectStart < TimeSpan.Zero ? TimeSpan.Zero : newProjectStart;
                _mainVideoSourceOffset = newSourceOffset < TimeSpan.Zero ? TimeSpan.Zero : newSourceOffset;
                // _metadata is replaced through a with expression rather than changed in place.
                _metadata = _metadata with { Duration = remainingDuration };
                break;
            }

            case TimelineDragMode.ResizeEnd:
            {
                // End trim works in project time. The proposed end is held at least 100 ms after
                // the original start. It may be no later than the project position of the source's
                // last point, mapped with the pre-drag geometry. It is then mapped back to a
                // source position, and the length from the current offset is held between 100 ms
                // and the room left in the source.
                TimeSpan proposedProjectEnd = _timelineOriginalEnd + TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan minProjectEnd = _timelineOriginalStart + minDuration;
                if (proposedProjectEnd < minProjectEnd)
                {
                    proposedProjectEnd = minProjectEnd;
                }

                TimeSpan maxProjectEnd = MapOriginalMainSourcePositionToProjectPosition(maximumSourceTotalDuration);
                if (proposedProjectEnd > maxProjectEnd)
                {
                    proposedProjectEnd = maxProjectEnd;
                }

                TimeSpan proposedSourceEnd = MapOriginalMainProjectPositionToSourcePosition(proposedProjectEnd);
                // The room left is floored at 100 ms so the upper bound of the length clamp below
                // never falls under its lower bound.
                TimeSpan remaining = maximumSourceTotalDuration - _mainVideoSourceOffset;
                if (remaining < minDuration)
                {
                    remaining = minDuration;
                }

                TimeSpan actualDuration = proposedSourceEnd - _mainVideoSourceOffset;
                if (actualDuration < minDuration)
                {
                    actualDuration = minDuration;
                }
                else if (actualDuration > remaining)
                {
                    actualDuration = remaining;
                }

                _metadata = _metadata with { Duration = actualDuration };
                break;
            }
        }

        // The project range is recomputed after the clip changes, and a playhead now past the
        // shortened project is moved to its end.
        UpdateProjectPositionRange();
        var currentPosition = CurrentPosition();
        var projectDuration = GetProjectDuration();
        if (currentPosition > projectDuration)
        {
            SeekTo(projectDuration);
        }
    }

    /// <summary>
    /// Maps a project position to a source position as if the main video still had its pre-drag
    /// start and offset and its full source length. The fields are swapped in for the call and
    /// restored in finally, so even a throwing call leaves the live drag values in place.
    /// </summary>
    private TimeSpan MapOriginalMainProjectPositionToSourcePosition(TimeSpan projectPosition)
    {
        var originalStart = _mainVideoStart;
        var originalOffset = _mainVideoSourceOffset;
        var originalDuration = _metadata.Duration;
        _mainVideoStart = _timelineOriginalStart;
        _mainVideoSourceOffset = _timelineOriginalSourceOffset;
        _metadata = _metadata with { Duration = _timelineOriginalMainVideoRawDuration };
        try
        {
            return GetMainVideoSourcePositionForProjectPosition(projectPosition);
        }
        finally
        {
            _mainVideoStart = originalStart;
            _mainVideoSourceOffset = originalOffset;
            _metadata = _metadata with { Duration = originalDuration };
        }
    }

    /// <summary>
    /// Does the reverse mapping with the same swap and restore of pre-drag values;
    /// includeFreezeHoldAtBoundary is passed through unchanged.
    /// </summary>
    private TimeSpan MapOriginalMainSourcePositionToProjectPosition(
        TimeSpan sourcePosition,
        bool includeFreezeHoldAtBoundary = true)
    {
        var originalStart = _mainVideoStart;
        var originalOffset = _mainVideoSourceOffset;
        var originalDuration = _metadata.Duration;
        _mainVideoStart = _timelineOriginalStart;
        _mainVideoSourceOffset = _timelineOriginalSourceOffset;
        _metadata = _metadata with { Duration = _timelineOriginalMainVideoRawDuration };
        try
        {
            return GetProjectPositionForMainVideoSourcePosition(sourcePosition, includeFreezeHoldAtBoundary);
        }
        finally
        {
            _mainVideoStart = originalStart;
            _mainVideoSourceOffset = originalOffset;
            _metadata = _metadata with { Duration = originalDuration };
        }
    }

    /// <summary>
    /// Applies a drag to an overlay, which stores start and end rather than a duration. Move keeps
    /// the original span and floors the start at zero. Each resize edge passes through the
    /// one-argument ClampTime and then stays at least 100 ms from the opposite edge's current
    /// value.
    /// </summary>
    private void ApplyTimelineDrag(OverlayItem overlay, double deltaSeconds)
    {
        switch (_timelineDragMode)
        {
            case TimelineDragMode.Move:
            {
                TimeSpan delta = TimeSpan.FromSeconds(deltaSeconds);
                TimeSpan span = _timelineOriginalEnd - _timelineOriginalStart;
                TimeSpan newStart = _timelineOriginalStart + delta;
                if (newStart < TimeSpan.Zero)
                {
                    newStart = TimeSpan.Zero;
                }

                overlay.StartTime = newStart;
                overlay.EndTime = newStart + span;
                break;
            }

            case TimelineDragMode.ResizeStart:
            {
                TimeSpan newStart = ClampTime(_timelineOriginalStart + TimeSpan.FromSeconds(deltaSeconds));
                overlay.StartTime = newStart > overlay.EndTime - TimeSpan.FromMilliseconds(100) ? overlay.EndTime - TimeSpan.FromMilliseconds(100) : newStart;
                break;
            }

            case TimelineDragMode.ResizeEnd:
            {
                TimeSpan newEnd = ClampTime(_timelineOriginalEnd + TimeSpan.FromSeconds(deltaSeconds));
                overlay.EndTime = newEnd < overlay.StartTime + TimeSpan.FromMilliseconds(100) ? overlay.StartTime + TimeSpan.FromMilliseconds(100) : newEnd;
                break;
            }
        }
    }

    /// <summary>
    /// Picks the major tick spacing: it finds the seconds covered by 96 px, then the smallest
    /// listed step at least that long. 960 px over 120 s is 8 px per second, so 96 px is 12 s and
    /// 15 s is chosen. A target above 1800 s gives 3600 s, and an unknown length or width gives 1
    /// s.
    /// </summary>
    private double GetMajorTickStepSeconds(double timelineWidth)
    {
        double totalSeconds = GetTimelineDuration().TotalSeconds;
        if (totalSeconds <= 0 || timelineWidth <= 0)
        {
            return 1;
        }

        // Target at least 96 px between major ticks.
        double targetSeconds = 96d / (timelineWidth / totalSeconds);

        foreach (double candidate in new[] { 0.25d, 0.5d, 1d, 2d, 5d, 10d, 15d, 20d, 30d, 60d, 120d, 300d, 600d, 900d, 1800d })
        {
            if (targetSeconds <= candidate)
            {
                return candidate;
            }
        }

        return 3600d;
    }

    /// <summary>
    /// Sub-second steps add tenths so neighboring labels differ: 75.3 s shows 01:15.3 at a 0.5 s
    /// step and 01:15 at a 5 s step. The hour field appears only from one hour on.
    /// </summary>
    private static string FormatRulerTime(TimeSpan time, double stepSeconds)
    {
        if (stepSeconds < 1d)
        {
            return time.TotalHours >= 1d
                ? time.ToString(@"hh\:mm\:ss\.f", System.Globalization.CultureInfo.InvariantCulture)
                : time.ToString(@"mm\:ss\.f", System.Globalization.CultureInfo.InvariantCulture);
        }

        return time.TotalHours >= 1d
            ? time.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : time.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same layout as the whole-second ruler labels, without tenths.
    /// </summary>
    private static string FormatShortTime(TimeSpan time)
    {
        return time.TotalHours >= 1d
            ? time.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : time.ToString(@"mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}
