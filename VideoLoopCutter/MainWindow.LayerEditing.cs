/*
 * Edits the timeline's layers (the main video, extra video tracks, audio tracks and overlays)
 * through undo restore, a clipboard, and split, and measures how far the timeline extends. Cut,
 * copy, split and paste each pass a feature check first, then act on the current selection or the
 * stored clipboard item, and finish by refreshing layout, timeline tracks and control state in
 * that order. Cut and copy store a clone in the clipboard field, and paste clones it again, so the
 * stored item itself is never added to a collection. Fade-out helpers clamp a track's fade start
 * into its bounds for splitting and preview playback. Export renders overlays to PNG files, and
 * external processes run with both output streams drained and logged, while a shared
 * active-process field lets cancellation kill them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the whole editing state with the snapshot's contents. Items are added through their
    /// clone helpers rather than directly, so the live collections do not hold the snapshot's own
    /// item objects.
    /// </summary>
    private void RestoreUndoSnapshot(EditorUndoSnapshot snapshot)
    {
        // The flag stays set while the collections and selections change below. The finally block
        // clears it even when a step throws, so a failed restore cannot leave it set.
        _isRestoringUndo = true;

        try
        {
            _mainVideoStart = snapshot.MainVideoStart;
            _mainVideoSourceOffset = snapshot.MainVideoSourceOffset;
            // The with-expression changes only Duration and keeps the other metadata of the loaded
            // source, such as width and height.
            _metadata = _metadata with { Duration = snapshot.MainVideoDuration };
            _sourceVideoDuration = snapshot.SourceVideoDuration;
            _mainVideoIsHidden = snapshot.MainVideoHidden;
            _mainVideoOpacity = snapshot.MainVideoOpacity;
            _mainVideoLayerIndex = snapshot.MainVideoLayerIndex;

            // Each collection is cleared and refilled in place rather than replaced by a new
            // instance.
            _audioTracks.Clear();
            foreach (var track in snapshot.AudioTracks.Select(CloneAudioTrack))
            {
                _audioTracks.Add(track);
            }

            _videoTracks.Clear();
            foreach (var track in snapshot.VideoTracks.Select(CloneVideoTrack))
            {
                _videoTracks.Add(track);
            }

            _overlayItems.Clear();
            foreach (var overlay in snapshot.Overlays.Select(CloneOverlayItem))
            {
                _overlayItems.Add(overlay);
            }

            _mainVideoEffects.Clear();
            foreach (var effect in snapshot.VideoTimingEffects.Select(CloneTimingEffect))
            {
                _mainVideoEffects.Add(effect);
            }

            // Selections are dropped because the previously selected objects were removed by the
            // Clear calls above.
            ClearMainVideoTrackSelection();
            AudioTracksListBox.SelectedItem = null;
            VideoTracksListBox.SelectedItem = null;
            OverlayItemsListBox.SelectedItem = null;
            TimingEffectsListBox.SelectedItem = null;

            // Layout and timeline tracks are rebuilt before seeking, so the seek runs against the
            // restored tracks and duration. The overlay preview is rendered last, for the restored
            // position.
            UpdateAdaptiveLayout();
            RefreshTimingEffectsPresentation();
            UpdateTimelineTracks();
            SeekTo(snapshot.Position);
            RenderOverlayPreview();
        }
        finally
        {
            _isRestoringUndo = false;
        }

        // Runs after the flag is cleared, so control state is computed as it is during normal
        // editing.
        UpdateControlState();
    }

    /// <summary>
    /// Clones any of the three layer types and turns the main-video selection token into a new
    /// video track. It returns null for anything else, including null input, and callers treat null
    /// as nothing to copy or paste.
    /// </summary>
    private object? CloneTimelineClipboardItem(object? source)
    {
        return source switch
        {
            AudioTrackItem audio => CloneAudioTrack(audio),
            VideoTrackItem video => CloneVideoTrack(video),
            OverlayItem overlay => CloneOverlayItem(overlay),
            _ when ReferenceEquals(source, MainVideoTimelineSelectionToken) => CreateClipboardVideoTrackFromMainVideo(),
            _ => null
        };
    }

    /// <summary>
    /// Builds a free-standing video track that mirrors the main video's timeline start, source
    /// trim, opacity, audio settings and layer index. It returns null when no source path is set or
    /// the main video has no positive duration. SourceDuration falls back to the trimmed duration
    /// when the full source length is zero or less.
    /// </summary>
    private VideoTrackItem? CreateClipboardVideoTrackFromMainVideo()
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath) || _metadata.Duration <= TimeSpan.Zero)
        {
            return null;
        }

        return new VideoTrackItem
        {
            FilePath = _sourceFilePath,
            DisplayName = Path.GetFileNameWithoutExtension(_sourceFilePath) + " copia",
            StartTime = _mainVideoStart,
            SourceOffset = _mainVideoSourceOffset,
            SourceDuration = _sourceVideoDuration > TimeSpan.Zero ? _sourceVideoDuration : _metadata.Duration,
            Duration = _metadata.Duration,
            SourceWidth = _metadata.Width,
            SourceHeight = _metadata.Height,
            HasAudio = MainVideoHasAudio(),
            IsHidden = false,
            Opacity = _mainVideoOpacity,
            Volume = _sourceAudioVolume,
            Balance = _sourceAudioBalance,
            IsMuted = _sourceAudioMuted,
            LayerIndex = _mainVideoLayerIndex
        };
    }

    /// <summary>
    /// Pushes an undo snapshot before any collection changes and stores a clone of the selection.
    /// It then removes the live item and refreshes only the preview that matches the item's type.
    /// </summary>
    private void CutClipButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("cortar capas de timeline", true))
        {
            return;
        }

        var selection = GetCuttableTimelineSelection();
        if (selection is null)
        {
            SetStatus("Selecciona una pista de audio, video u overlay para cortar.");
            return;
        }

        PushUndoSnapshot();
        _timelineClipboardItem = CloneTimelineClipboardItem(selection);

        switch (selection)
        {
            case AudioTrackItem audio:
                // The list box selection is cleared first, and only when it points at the removed
                // item, so the list box is not left selecting an object that is no longer in the
                // collection.
                if (ReferenceEquals(AudioTracksListBox.SelectedItem, audio))
                {
                    AudioTracksListBox.SelectedItem = null;
                }

                _audioTracks.Remove(audio);
                // Audio preview is restarted because the set of tracks being mixed changed. Video
                // and overlay cuts instead redraw the current frame.
                RestartPreviewAudioIfNeeded();
                SetStatus("Pista de audio cortada y copiada.");
                break;
            case VideoTrackItem video:
                if (ReferenceEquals(VideoTracksListBox.SelectedItem, video))
                {
                    VideoTracksListBox.SelectedItem = null;
                }

                _videoTracks.Remove(video);
                RefreshPreviewForCurrentPosition();
                SetStatus("Pista de video cortada y copiada.");
                break;
            case OverlayItem overlay:
                if (ReferenceEquals(OverlayItemsListBox.SelectedItem, overlay))
                {
                    OverlayItemsListBox.SelectedItem = null;
                }

                _overlayItems.Remove(overlay);
                RenderOverlayPreview();
                SetStatus("Overlay cortado y copiado.");
                break;
        }

        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        UpdateControlState();
    }

    /// <summary>
    /// No undo snapshot is pushed because no layer changes. Only the clipboard is replaced, and
    /// control state is refreshed because the clipboard contents changed.
    /// </summary>
    private void CopyClipButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("copiar capas de timeline", true))
        {
            return;
        }

        var selection = GetCopyableTimelineSelection();
        if (selection is null)
        {
            SetStatus("Selecciona una capa antes de copiar.");
            return;
        }

        // The clone is null for the main-video token when no source is loaded. This is reported,
        // and the previous clipboard contents are kept.
        var copiedItem = CloneTimelineClipboardItem(selection);
        if (copiedItem is null)
        {
            SetStatus("No se pudo copiar la capa seleccionada.");
            return;
        }

        _timelineClipboardItem = copiedItem;
        UpdateControlState();
        SetStatus("Capa copiada para pegarla como nueva pista.");
    }

    /// <summary>
    /// Splits the selected layer at the playhead. The left part stays in place and keeps its
    /// object. The right part is a clone inserted after it and selected. Source offsets are carried
    /// forward, so the right part resumes where the left part stops in the source media.
    /// </summary>
    private void SplitClipButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("dividir capas de timeline", true))
        {
            return;
        }

        var selection = GetSelectedTimelineItem();
        if (selection is null)
        {
            SetStatus("Selecciona una pista o clip antes de dividir.");
            return;
        }

        var position = CurrentPosition();
        // This 100 ms floor applies only to the main-video case below. The track and overlay cases
        // rely on the strict position checks in their case guards.
        var minimumSplitLength = TimeSpan.FromMilliseconds(100);
        // This check runs before the undo snapshot, so this refusal leaves the undo history
        // untouched.
        if (!CanSplitCurrentTimelineSelection())
        {
            SetStatus("Coloca la reproduccion dentro del clip para dividirlo.");
            return;
        }

        PushUndoSnapshot();

        switch (selection)
        {
            // Example: with the playhead at 13 s on a track that starts at 10 s with a source
            // offset of 2 s, relativeSplit is 3 s. The right part starts at 13 s with offset 5 s
            // and lasts EndTime minus 13 s, and the left part's Duration becomes 3 s. A playhead
            // exactly on an edge fails the guard and falls to default.
            case AudioTrackItem audio when position > audio.StartTime && position < audio.EndTime:
            {
                var relativeSplit = position - audio.StartTime;
                var rightTrack = CloneAudioTrack(audio);
                rightTrack.StartTime = position;
                rightTrack.SourceOffset = audio.SourceOffset + relativeSplit;
                rightTrack.Duration = audio.EndTime - position;
                if (audio.FadeOutStart.HasValue)
                {
                    rightTrack.FadeOutStart = audio.FadeOutStart;
                }

                audio.Duration = relativeSplit;
                // Both halves are clamped again against their new bounds. A fade that now lies
                // past the left part's end is pulled back to 100 ms before that end. A fade
                // earlier than the right part's start moves up to that start.
                audio.FadeOutStart = NormalizeTrackFadeOutStart(audio, audio.FadeOutStart);
                rightTrack.FadeOutStart = NormalizeTrackFadeOutStart(rightTrack, rightTrack.FadeOutStart);

                // The right part is inserted directly after the left part, so the two halves stay
                // adjacent in list order.
                var index = _audioTracks.IndexOf(audio);
                _audioTracks.Insert(index + 1, rightTrack);
                AudioTracksListBox.SelectedItem = rightTrack;
                RestartPreviewAudioIfNeeded();
                SetStatus("Pista de audio dividida.");
                break;
            }
            case VideoTrackItem video when position > video.StartTime && position < video.EndTime:
            {
                var relativeSplit = position - video.StartTime;
                var rightVideoTrack = CloneVideoTrack(video);
                rightVideoTrack.StartTime = position;
                rightVideoTrack.SourceOffset = video.SourceOffset + relativeSplit;
                rightVideoTrack.Duration = video.EndTime - position;

                video.Duration = relativeSplit;

                var index = _videoTracks.IndexOf(video);
                _videoTracks.Insert(index + 1, rightVideoTrack);
                VideoTracksListBox.SelectedItem = rightVideoTrack;
                RefreshPreviewForCurrentPosition();
                SetStatus("Pista de video dividida.");
                break;
            }
            // Overlays are bounded by start and end times rather than by duration and source
            // offset. The right part takes the old end, and the left part now ends at the
            // playhead.
            case OverlayItem overlay when position > overlay.StartTime && position < overlay.EndTime:
            {
                var rightOverlay = CloneOverlayItem(overlay);
                rightOverlay.StartTime = position;
                rightOverlay.EndTime = overlay.EndTime;
                overlay.EndTime = position;

                var index = _overlayItems.IndexOf(overlay);
                _overlayItems.Insert(index + 1, rightOverlay);
                OverlayItemsListBox.SelectedItem = rightOverlay;
                RenderOverlayPreview();
                SetStatus("Overlay dividido.");
                break;
            }
            // Reached for the main-video token and for any track or overlay whose position guard
            // failed.
            default:
                if (ReferenceEquals(selection, MainVideoTimelineSelectionToken) && position > _mainVideoStart && position < GetMainVideoEnd())
                {
                    // The split is refused while any main-video timing effect exists, because the
                    // right part becomes an ordinary video track and the effects list is not
                    // copied to it.
                    if (_mainVideoEffects.Count > 0)
                    {
                        SetStatus("Quita primero las ralentizaciones, aceleraciones o pausas del video principal antes de dividirlo.");
                        return;
                    }

                    var leftDuration = position - _mainVideoStart;
                    var rightDuration = GetMainVideoEnd() - position;
                    // Both sides must be at least 100 ms. For example, a main video running from 5
                    // s to 20 s split at 5.05 s gives a 50 ms left side and is refused.
                    if (leftDuration < minimumSplitLength || rightDuration < minimumSplitLength || string.IsNullOrWhiteSpace(_sourceFilePath))
                    {
                        SetStatus("No se puede dividir el video principal en ese punto.");
                        return;
                    }

                    // The right half becomes a new video track that points at the same source. Its
                    // source offset is advanced by the left length: offset 1 s, start 5 s and a
                    // split at 9 s give offset 5 s. It gets a fresh layer index rather than the
                    // main video's, and opacity is not copied.
                    var rightVideoTrack = new VideoTrackItem
                    {
                        FilePath = _sourceFilePath,
                        DisplayName = Path.GetFileNameWithoutExtension(_sourceFilePath) + " parte 2",
                        StartTime = position,
                        SourceOffset = _mainVideoSourceOffset + leftDuration,
                        SourceDuration = _sourceVideoDuration > TimeSpan.Zero ? _sourceVideoDuration : _metadata.Duration,
                        Duration = rightDuration,
                        SourceWidth = _metadata.Width,
                        SourceHeight = _metadata.Height,
                        HasAudio = MainVideoHasAudio(),
                        Volume = _sourceAudioVolume,
                        Balance = _sourceAudioBalance,
                        IsMuted = _sourceAudioMuted,
                        LayerIndex = GetNextVisualLayerIndex()
                    };

                    // The main video keeps its start and source offset. Only its duration shrinks
                    // to the left length.
                    _metadata = _metadata with { Duration = leftDuration };
                    // The new track is inserted at the front of the video track list, unlike
                    // paste, which appends.
                    _videoTracks.Insert(0, rightVideoTrack);
                    VideoTracksListBox.SelectedItem = rightVideoTrack;
                    RefreshPreviewForCurrentPosition();
                    SetStatus("Video principal dividido.");
                    break;
                }

                SetStatus("Coloca la reproduccion dentro del clip para dividirlo.");
                return;
        }

        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        UpdateControlState();
    }

    /// <summary>
    /// Clones the stored item again rather than inserting it, so the clipboard can be pasted
    /// repeatedly. Each paste is placed at the playhead and appended to its collection.
    /// </summary>
    private void PasteClipButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("pegar capas en timeline", true))
        {
            return;
        }

        var copiedItem = CloneTimelineClipboardItem(_timelineClipboardItem);
        if (copiedItem is null)
        {
            SetStatus("No hay nada en memoria para pegar.");
            return;
        }

        PushUndoSnapshot();
        var position = CurrentPosition();

        switch (copiedItem)
        {
            case AudioTrackItem audio:
            {
                // The fade point is an absolute timeline time, so it moves by the same amount as
                // the start. A clipboard track starting at 10 s with a fade at 16 s, pasted at 30
                // s, gets a fade at 36 s. The fade is not clamped again here.
                var originalStart = audio.StartTime;
                audio.StartTime = position;
                if (audio.FadeOutStart.HasValue)
                {
                    audio.FadeOutStart = position + (audio.FadeOutStart.Value - originalStart);
                }

                _audioTracks.Add(audio);
                AudioTracksListBox.SelectedItem = audio;
                RestartPreviewAudioIfNeeded();
                SetStatus("Pista de audio pegada.");
                break;
            }
            // Only the timeline start moves. Duration and source offset stay as copied.
            case VideoTrackItem video:
                video.StartTime = position;
                _videoTracks.Add(video);
                VideoTracksListBox.SelectedItem = video;
                RefreshPreviewForCurrentPosition();
                SetStatus("Pista de video pegada.");
                break;
            case OverlayItem overlay:
            {
                // Overlays store an end time instead of a duration, so the span is measured first
                // and then applied again. An overlay running from 4 s to 9 s, pasted at 20 s, runs
                // from 20 s to 25 s.
                var duration = overlay.EndTime - overlay.StartTime;
                overlay.StartTime = position;
                overlay.EndTime = position + duration;
                _overlayItems.Add(overlay);
                OverlayItemsListBox.SelectedItem = overlay;
                RenderOverlayPreview();
                SetStatus("Overlay pegado.");
                break;
            }
        }

        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        ScrollTimelineToBottom();
        UpdateControlState();
    }

    /// <summary>
    /// Returns the latest end time among the main video and every video track, audio track and
    /// overlay. The result is never earlier than the main video's end, even when no other items
    /// exist.
    /// </summary>
    private TimeSpan GetProjectDuration()
    {
        var mainVideoEnd = GetMainVideoEnd();
        var maxEnd = mainVideoEnd;
        foreach (var video in _videoTracks)
        {
            if (video.EndTime > maxEnd)
            {
                maxEnd = video.EndTime;
            }
        }

        foreach (var track in _audioTracks)
        {
            if (track.EndTime > maxEnd)
            {
                maxEnd = track.EndTime;
            }
        }

        foreach (var overlay in _overlayItems)
        {
            if (overlay.EndTime > maxEnd)
            {
                maxEnd = overlay.EndTime;
            }
        }

        return maxEnd;
    }

    /// <summary>
    /// Extends the project duration to cover the unused source material after each clip, as if
    /// every clip were trimmed out to the end of its source. It falls back to the metadata duration
    /// when everything measures zero or less.
    /// </summary>
    private TimeSpan GetTimelineDuration()
    {
        var timelineDuration = GetProjectDuration();

        if (_sourceVideoDuration > TimeSpan.Zero)
        {
            // Example: a 60 s source with a 20 s offset and the main video starting at 5 s reaches
            // 45 s. An offset past the source end is clamped to zero, so the reach is just the
            // start time.
            var remainingSourceDuration = _sourceVideoDuration - _mainVideoSourceOffset;
            if (remainingSourceDuration < TimeSpan.Zero)
            {
                remainingSourceDuration = TimeSpan.Zero;
            }

            var remainingTimelineEnd = _mainVideoStart + remainingSourceDuration;
            if (remainingTimelineEnd > timelineDuration)
            {
                timelineDuration = remainingTimelineEnd;
            }
        }

        // The audio loop below has no direct EndTime comparison because GetProjectDuration already
        // counted every audio track's end.
        foreach (var video in _videoTracks)
        {
            if (video.EndTime > timelineDuration)
            {
                timelineDuration = video.EndTime;
            }

            var totalSourceDuration = NormalizeSourceTotalDuration(
                video.SourceDuration,
                video.SourceOffset,
                video.Duration);
            var remainingSourceDuration = totalSourceDuration - video.SourceOffset;
            if (remainingSourceDuration < TimeSpan.Zero)
            {
                remainingSourceDuration = TimeSpan.Zero;
            }

            var remainingTimelineEnd = video.StartTime + remainingSourceDuration;
            if (remainingTimelineEnd > timelineDuration)
            {
                timelineDuration = remainingTimelineEnd;
            }
        }
        foreach (var audio in _audioTracks)
        {
            var totalSourceDuration = NormalizeSourceTotalDuration(
                audio.SourceDuration,
                audio.SourceOffset,
                audio.Duration);
            var remainingSourceDuration = totalSourceDuration - audio.SourceOffset;
            if (remainingSourceDuration < TimeSpan.Zero)
            {
                remainingSourceDuration = TimeSpan.Zero;
            }

            var remainingTimelineEnd = audio.StartTime + remainingSourceDuration;
            if (remainingTimelineEnd > timelineDuration)
            {
                timelineDuration = remainingTimelineEnd;
            }
        }

        // The metadata duration is used only when no layer reaches past zero.
        return timelineDuration > TimeSpan.Zero ? timelineDuration : _metadata.Duration;
    }

    /// <summary>
    /// Clamps an absolute fade-out start into the range from StartTime to EndTime minus 100 ms.
    /// Null stays null, and tracks of 100 ms or less lose their fade. Example with start 10 s and
    /// end 20 s: 8 s becomes 10 s, 19.95 s becomes 19.9 s, and 15 s is unchanged.
    /// </summary>
    private static TimeSpan? NormalizeTrackFadeOutStart(AudioTrackItem track, TimeSpan? fadeOutStart)
    {
        if (!fadeOutStart.HasValue)
        {
            return null;
        }

        if (track.Duration <= TimeSpan.FromMilliseconds(100))
        {
            return null;
        }

        if (fadeOutStart.Value < track.StartTime)
        {
            return track.StartTime;
        }

        var maxStart = track.EndTime - TimeSpan.FromMilliseconds(100);
        return fadeOutStart.Value > maxStart ? maxStart : fadeOutStart.Value;
    }

    /// <summary>
    /// Turns the track's absolute fade point into an offset from where this preview take begins,
    /// then clamps it to the take. Playback that begins before the track counts from the track
    /// start. Example: track at 10 s, fade at 18 s, playback from 12 s gives 6 s. With a 5 s take
    /// the limit is 4.9 s, so 4.9 s is returned.
    /// </summary>
    private static TimeSpan? GetPreviewFadeOutStart(AudioTrackItem track, TimeSpan playbackPosition, TimeSpan takeDuration)
    {
        var trackFadeOutStart = NormalizeTrackFadeOutStart(track, track.FadeOutStart);
        if (!trackFadeOutStart.HasValue)
        {
            return null;
        }

        var effectivePosition = playbackPosition > track.StartTime ? playbackPosition : track.StartTime;
        var timelineRelativeFadeStart = trackFadeOutStart.Value - effectivePosition;
        return ClampFadeOutStartToDuration(takeDuration, timelineRelativeFadeStart);
    }

    /// <summary>
    /// Works like the track version but is relative to zero. It keeps a fade start between zero and
    /// duration minus 100 ms, and returns null for null input or durations of 100 ms or less. A
    /// negative start, meaning playback is already past the fade point, becomes zero so the fade
    /// begins at once.
    /// </summary>
    private static TimeSpan? ClampFadeOutStartToDuration(TimeSpan duration, TimeSpan? fadeOutStart)
    {
        if (!fadeOutStart.HasValue)
        {
            return null;
        }

        if (duration <= TimeSpan.FromMilliseconds(100))
        {
            return null;
        }

        if (fadeOutStart.Value < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        var maxStart = duration - TimeSpan.FromMilliseconds(100);
        return fadeOutStart.Value > maxStart ? maxStart : fadeOutStart.Value;
    }
    /// <summary>
    /// Draws one overlay at its export pixel size into a DrawingVisual, rasterizes it at 96 DPI and
    /// saves it as a PNG named after the overlay's Id in the given folder, returning the path. Each
    /// shape case pushes the export transform and pops it after drawing, so the pushes and pops
    /// within a case must stay balanced.
    /// </summary>
    private string RenderOverlayAssetForExport(OverlayItem item, string folder)
    {
        // Size is a percentage of the source frame, rounded, with an 8-pixel floor. A 1920-pixel
        // width at 25% gives 480 px; at 0.1% it gives 8 px instead of 2.
        var width = Math.Max(8, (int)Math.Round(_metadata.Width * item.WidthPercent / 100.0));
        var height = Math.Max(8, (int)Math.Round(_metadata.Height * item.HeightPercent / 100.0));
        var outputPath = Path.Combine(folder, $"{item.Id:N}.png");
        var visual = new DrawingVisual();

        using (var context = visual.RenderOpen())
        {
            var brush = ParseBrush(item.ColorHex);
            var bounds = new Rect(0, 0, width, height);
            switch (item.Kind)
            {
                // An image overlay whose path is blank or missing matches no case, like any kind
                // not listed, so a blank transparent PNG of the computed size is still written.
                case OverlayKind.Image when !string.IsNullOrWhiteSpace(item.SourcePath) && File.Exists(item.SourcePath):
                    PushOverlayExportTransform(context, item, width, height);
                    var bitmap = new BitmapImage(new Uri(item.SourcePath, UriKind.Absolute));
                    context.DrawImage(bitmap, bounds);
                    context.Pop();
                    break;
                case OverlayKind.Text:
                    PushOverlayExportTransform(context, item, width, height);
                    var textValue = item.Text ?? string.Empty;
                    var typeface = new Typeface(
                        new FontFamily(string.IsNullOrWhiteSpace(item.FontFamilyName) ? "Segoe UI" : item.FontFamilyName),
                        FontStyles.Normal,
                        FontWeights.Bold,
                        FontStretches.Normal);
                    // Uses the stored font size when it is positive, otherwise 55% of the box
                    // height, and never goes below 22. At a height of 100 an unset size gives 55.
                    var fontSize = Math.Max(22, item.TextFontSize > 0 ? item.TextFontSize : height * 0.55);
                    // Padding is 4% of the shorter side. Text wraps within the width minus padding
                    // on both sides.
                    var textPadding = Math.Max(0, Math.Min(width, height) * 0.04);
                    var formatted = new FormattedText(
                        textValue,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        fontSize,
                        brush,
                        VisualTreeHelper.GetDpi(this).PixelsPerDip)
                    {
                        MaxTextWidth = Math.Max(8, width - textPadding * 2),
                        MaxTextHeight = Math.Max(8, height),
                        Trimming = TextTrimming.None,
                        TextAlignment = TextAlignment.Left
                    };

                    // The text is centred vertically. The offset is floored at zero, so text
                    // taller than the box starts at the top instead of above it.
                    var point = new Point(textPadding, Math.Max(0, (height - formatted.Height) / 2));
                    var textGeometry = formatted.BuildGeometry(point);
                    var strokeThickness = Math.Max(0, item.StrokeThickness);
                    // The outline is drawn first and the fill on top of it, so the fill covers the
                    // inner half of the stroke. A thickness of 0.05 or less draws no outline.
                    if (strokeThickness > 0.05)
                    {
                        var strokePen = new Pen(ParseBrush(item.StrokeColorHex), strokeThickness)
                        {
                            LineJoin = PenLineJoin.Round
                        };
                        context.DrawGeometry(ParseBrush(item.StrokeColorHex), strokePen, textGeometry);
                    }

                    context.DrawGeometry(brush, null, textGeometry);
                    context.Pop();
                    break;
                case OverlayKind.Circle:
                {
                    // The pen width is 4.5% of the shorter side with a 3-pixel floor. Radii shrink
                    // by the inset and have a 4-pixel floor.
                    var inset = GetOverlayExportInset(width, height);
                    PushOverlayExportTransform(context, item, width, height);
                    context.DrawEllipse(
                        Brushes.Transparent,
                        new Pen(brush, Math.Max(3, Math.Min(width, height) * 0.045)),
                        new Point(width / 2.0, height / 2.0),
                        Math.Max(4, (width - inset * 2) / 2.0),
                        Math.Max(4, (height - inset * 2) / 2.0));
                    context.Pop();
                    break;
                }
                case OverlayKind.Square:
                {
                    var inset = GetOverlayExportInset(width, height);
                    PushOverlayExportTransform(context, item, width, height);
                    context.DrawRectangle(
                        Brushes.Transparent,
                        new Pen(brush, Math.Max(3, Math.Min(width, height) * 0.045)),
                        new Rect(inset, inset, Math.Max(4, width - inset * 2), Math.Max(4, height - inset * 2)));
                    context.Pop();
                    break;
                }
                case OverlayKind.Triangle:
                {
                    var inset = GetOverlayExportInset(width, height);
                    PushOverlayExportTransform(context, item, width, height);
                    var triangle = new StreamGeometry();
                    using (var geometryContext = triangle.Open())
                    {
                        // The apex is at the top centre and the base corners are at the bottom
                        // inset. The figure is closed and unfilled, so only the outline is
                        // stroked.
                        geometryContext.BeginFigure(new Point(width / 2.0, inset), isFilled: false, isClosed: true);
                        geometryContext.LineTo(new Point(width - inset, height - inset), true, true);
                        geometryContext.LineTo(new Point(inset, height - inset), true, true);
                    }

                    context.DrawGeometry(
                        Brushes.Transparent,
                        new Pen(brush, Math.Max(3, Math.Min(width, height) * 0.045)),
                        triangle);
                    context.Pop();
                    break;
                }
                case OverlayKind.Arrow:
                {
                    var inset = GetOverlayExportInset(width, height);
                    PushOverlayExportTransform(context, item, width, height);
                    // The arrow path is in unit coordinates and is mapped onto the inset box by a
                    // translate and then a scale. Three pops follow the draw: two for these
                    // transforms and one for the export transform.
                    var arrow = Geometry.Parse("M 0.08,0.45 L 0.72,0.45 L 0.72,0.28 L 1,0.5 L 0.72,0.72 L 0.72,0.55 L 0.08,0.55 Z").Clone();
                    context.PushTransform(new TranslateTransform(inset, inset));
                    context.PushTransform(new ScaleTransform(Math.Max(4, width - inset * 2), Math.Max(4, height - inset * 2)));
                    context.DrawGeometry(brush, null, arrow);
                    context.Pop();
                    context.Pop();
                    context.Pop();
                    break;
                }
            }
        }

        // Pbgra32 keeps everything outside the drawn shape transparent in the saved PNG.
        var renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        renderTarget.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(renderTarget));
        // File.Create overwrites any existing file with the same name.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
        return outputPath;
    }

    /// <summary>
    /// Starts the process, records it as the active process so cancellation can kill it, drains
    /// both output streams concurrently, and waits for exit. The log is written on both normal exit
    /// and cancellation. A non-zero exit code throws with a message built from the output tail.
    /// startInfo is expected to redirect both streams; otherwise the reader tasks fault and the log
    /// captures nothing.
    /// </summary>
    private async Task RunProcessCheckedAsync(
        ProcessStartInfo startInfo,
        string operationLabel,
        IProgress<TimeSpan>? progress = null,
        CancellationToken cancellationToken = default,
        string? logPath = null)
    {
        using var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("No se pudo iniciar el proceso para " + operationLabel + ".");
        }

        _activeFfmpegProcess = process;
        try
        {
            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            // Each stream is read on its own task, so neither pipe buffer fills up and stalls the
            // child while the other is being awaited. CancellationToken.None keeps the readers
            // draining until the pipes close, even after cancellation.
            var outputTask = Task.Run(async () =>
            {
                while (true)
                {
                    var line = await process.StandardOutput.ReadLineAsync();
                    if (line is null)
                    {
                        break;
                    }

                    outputBuilder.AppendLine(line);
                    // Progress is reported only for lines from which a processed time parses.
                    var processedTime = ParseFfmpegProgressTime(line);
                    if (processedTime.HasValue)
                    {
                        progress?.Report(processedTime.Value);
                    }
                }
            }, CancellationToken.None);

            var errorTask = Task.Run(async () =>
            {
                while (true)
                {
                    var line = await process.StandardError.ReadLineAsync();
                    if (line is null)
                    {
                        break;
                    }

                    errorBuilder.AppendLine(line);
                }
            }, CancellationToken.None);

            try
            {
                // Cancellation only interrupts this wait. The process tree is then killed, the
                // readers are drained so the log holds everything captured, and the cancellation
                // exception is rethrown.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                KillProcessTree(process);
                await WaitForProcessReadersAsync(outputTask, errorTask);
                await WriteProcessLogAsync(logPath, startInfo, outputBuilder.ToString(), errorBuilder.ToString());
                throw;
            }

            // Awaiting the readers after exit ensures both builders hold everything the pipes
            // delivered before they are turned into strings.
            await WaitForProcessReadersAsync(outputTask, errorTask);

            var output = outputBuilder.ToString();
            var error = errorBuilder.ToString();
            await WriteProcessLogAsync(logPath, startInfo, output, error);

            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(BuildProcessFailureMessage(operationLabel, output, error, logPath));
            }
        }
        finally
        {
            // The field is cleared only if it still points at this process, so a later run that
            // replaced it is not lost.
            if (ReferenceEquals(_activeFfmpegProcess, process))
            {
                _activeFfmpegProcess = null;
            }
        }
    }

    /// <summary>
    /// Waits for every reader and swallows any reader failure, so a faulted read cannot replace the
    /// exit-code check or the cancellation exception.
    /// </summary>
    private static async Task WaitForProcessReadersAsync(params Task[] readerTasks)
    {
        try
        {
            await Task.WhenAll(readerTasks);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes the command line, stdout and stderr as labelled sections in UTF-8, replacing any
    /// existing file. A blank path skips logging.
    /// </summary>
    private static async Task WriteProcessLogAsync(
        string? logPath,
        ProcessStartInfo startInfo,
        string output,
        string error)
    {
        if (string.IsNullOrWhiteSpace(logPath))
        {
            return;
        }

        var builder = new StringBuilder();
        builder.AppendLine("COMMAND");
        builder.AppendLine($"{startInfo.FileName} {startInfo.Arguments}");
        builder.AppendLine();
        builder.AppendLine("STDOUT");
        builder.AppendLine(output);
        builder.AppendLine();
        builder.AppendLine("STDERR");
        builder.AppendLine(error);
        await File.WriteAllTextAsync(logPath, builder.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Uses the tail of stderr, falling back to stdout when stderr is blank, and keeps only the
    /// last 5000 characters. The log path and the tail are appended only when they are present.
    /// </summary>
    private static string BuildProcessFailureMessage(string operationLabel, string output, string error, string? logPath)
    {
        var tail = TailText(string.IsNullOrWhiteSpace(error) ? output : error, 5000);
        var message = "No se pudo " + operationLabel + ".";
        if (!string.IsNullOrWhiteSpace(logPath))
        {
            message += Environment.NewLine + Environment.NewLine + "Log completo: " + logPath;
        }

        if (!string.IsNullOrWhiteSpace(tail))
        {
            message += Environment.NewLine + Environment.NewLine + "Ultimas lineas de FFmpeg:" + Environment.NewLine + tail;
        }

        return message;
    }

    /// <summary>
    /// Returns the last maxLength characters using a from-end range. For example, 12000 characters
    /// with a limit of 5000 keeps characters 7000 onward. Null, empty and short values come back
    /// unchanged.
    /// </summary>
    private static string TailText(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[^maxLength..];
    }

    /// <summary>
    /// Cancels the export token source and also kills the recorded process directly rather than
    /// waiting for cancellation to reach it.
    /// </summary>
    private void CancelExportButton_Click(object sender, RoutedEventArgs e)
    {
        CancelActiveExport(killProcess: true);
        SetStatus("Cancelando exportacion...");
    }

    /// <summary>
    /// When killProcess is false, cancellation is only signalled through the token source, and the
    /// running process is left alone. With wait, the killed process is given up to five seconds
    /// to exit before the caller goes on.
    /// </summary>
    private void CancelActiveExport(bool killProcess = true, bool wait = false)
    {
        _exportCancellationTokenSource?.Cancel();
        if (killProcess && _activeFfmpegProcess is not null)
        {
            KillProcessTree(_activeFfmpegProcess);
            if (wait)
            {
                try
                {
                    _activeFfmpegProcess.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Kill(true) ends the process and its descendants. Any exception, such as the process exiting
    /// between the check and the kill, is ignored.
    /// </summary>
    private static void KillProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
        catch
        {
        }
    }

}
