/*
 * Builds and drives the timeline's interactive parts: a per-audio-track volume pop-up, the
 * handlers that hide, fade and reorder visual layers, the playhead and selection-guide lines on
 * each track canvas, and the code that keeps one clip selected across the editing list boxes. The
 * main video has no item object of its own, so every handler recognises it by reference equality
 * with MainVideoTimelineSelectionToken and stores its state in fields such as _mainVideoIsHidden
 * and _mainVideoOpacity. Playhead and guide lines live in parallel lists paired by index with the
 * canvas each was drawn on; the update methods walk those lists to reposition every line. Handlers
 * change the model, refresh the affected list box, re-render the overlay preview and then rebuild
 * the timeline; visibility and order changes push an undo snapshot first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Media = System.Windows.Media;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Returns a Grid holding only the "Vol" toggle button; the Popup holding the vertical slider
    /// and its value label is not added to the Grid and is kept reachable only through the event
    /// lambdas. Checking the button opens the pop-up, and closing the pop-up unchecks the button.
    /// </summary>
    private UIElement CreateTimelineAudioVolumeButton(AudioTrackItem track)
    {
        var root = new Grid
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };

        var button = new ToggleButton
        {
            Content = "Vol",
            Padding = new Thickness(7, 2, 7, 2),
            MinWidth = 38,
            VerticalAlignment = VerticalAlignment.Top,
            Tag = track,
            ToolTip = $"Volumen de '{track.DisplayName}'"
        };
        root.Children.Add(button);

        var popupContent = new Border
        {
            Background = ParseBrush("#162533"),
            BorderBrush = ParseBrush("#4B6B86"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 10, 10, 8)
        };
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical
        };
        panel.Children.Add(new TextBlock
        {
            Text = "Volumen",
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // The range 0–2 matches the clamp in SetTimelineAudioTrackVolume. Value is set in the
        // initializer, before the ValueChanged handlers are attached below, so building the pop-up
        // does not itself write the volume back or change the status text.
        var slider = new Slider
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            Minimum = 0,
            Maximum = TimelineAudioVolumeMax,
            Value = track.Volume,
            TickFrequency = 0.05,
            SmallChange = 0.05,
            LargeChange = 0.2,
            IsSnapToTickEnabled = false,
            Height = 116,
            Width = 26,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = track
        };
        // Each slider move writes the volume with refreshTimeline set to false, so the timeline is
        // not rebuilt on every tick of a drag.
        slider.ValueChanged += TimelineAudioVolumeSlider_ValueChanged;
        panel.Children.Add(slider);

        var valueText = new TextBlock
        {
            Text = track.Volume.ToString("0.00", CultureInfo.InvariantCulture),
            FontSize = 10,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // A second handler keeps the label in step with the slider; the invariant culture gives a
        // '.' decimal separator, e.g. 1.25 shows as "1.25".
        slider.ValueChanged += (_, _) => valueText.Text = slider.Value.ToString("0.00", CultureInfo.InvariantCulture);
        panel.Children.Add(valueText);

        popupContent.Child = panel;
        // StaysOpen = false lets a click outside close the pop-up, and AllowsTransparency lets the
        // border's rounded corners show without a rectangular backing.
        var popup = new Popup
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = popupContent
        };

        button.Checked += (_, _) =>
        {
            popup.IsOpen = true;
        };
        button.Unchecked += (_, _) =>
        {
            popup.IsOpen = false;
        };
        // When the pop-up closes by itself, such as after a click outside, this unchecks the
        // button. The Unchecked handler then sets IsOpen to false again, which has no effect
        // because the pop-up is already closed.
        popup.Closed += (_, _) =>
        {
            button.IsChecked = false;
        };

        return root;
    }

    /// <summary>
    /// The button's Tag holds the layer to toggle: a VideoTrackItem, an OverlayItem or the
    /// main-video token. The undo snapshot is taken before the switch, so the previous visibility
    /// can be restored.
    /// </summary>
    private void TimelineLayerVisibilityButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: { } item })
        {
            return;
        }

        PushUndoSnapshot();
        switch (item)
        {
            case VideoTrackItem track:
                track.IsHidden = !track.IsHidden;
                // Items.Refresh regenerates the list rows, so the track row shows the new hidden
                // state.
                VideoTracksListBox.Items.Refresh();
                RenderOverlayPreview();
                RefreshPreviewForCurrentPosition();
                UpdateTimelineTracks();
                SetStatus(track.IsHidden ? $"Capa '{track.DisplayName}' oculta." : $"Capa '{track.DisplayName}' visible.");
                break;
            case OverlayItem overlay:
                overlay.IsHidden = !overlay.IsHidden;
                OverlayItemsListBox.Items.Refresh();
                RenderOverlayPreview();
                UpdateTimelineTracks();
                SetStatus(overlay.IsHidden ? $"Capa '{overlay.DisplayName}' oculta." : $"Capa '{overlay.DisplayName}' visible.");
                break;
            // The main video is matched by reference against the selection token, and its
            // visibility is kept in a field rather than on an item.
            case var value when ReferenceEquals(value, MainVideoTimelineSelectionToken):
                _mainVideoIsHidden = !_mainVideoIsHidden;
                RenderOverlayPreview();
                RefreshPreviewForCurrentPosition();
                UpdateTimelineTracks();
                SetStatus(_mainVideoIsHidden ? "Video principal oculto." : "Video principal visible.");
                break;
        }
    }

    /// <summary>
    /// The Tag is an (item, button) tuple, so the handler can both update the layer and rewrite the
    /// button caption. The opacity is clamped to 0.05–1.0, so a layer never becomes fully invisible
    /// this way; e.g. 0.734 gives 73.4, which rounds to 73 and shows "73%", and 0.01 is raised to
    /// 0.05 and shows "5%". No undo snapshot is taken here.
    /// </summary>
    private void TimelineLayerOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider { Tag: ValueTuple<object, ToggleButton> tag })
        {
            return;
        }

        var (item, button) = tag;
        var opacity = Math.Clamp(e.NewValue, 0.05, 1.0);
        // The caption is updated before the switch, so it changes even when the item matches no
        // case and the default branch returns without re-rendering.
        button.Content = $"{Math.Round(opacity * 100):0}%";

        switch (item)
        {
            case VideoTrackItem track:
                track.Opacity = opacity;
                VideoTracksListBox.Items.Refresh();
                break;
            case OverlayItem overlay:
                overlay.Opacity = opacity;
                OverlayItemsListBox.Items.Refresh();
                break;
            case var value when ReferenceEquals(value, MainVideoTimelineSelectionToken):
                _mainVideoOpacity = opacity;
                break;
            default:
                return;
        }

        RenderOverlayPreview();
        UpdateTimelineTracks();
    }

    /// <summary>
    /// The Tag is an (item, direction) tuple; a negative direction moves the layer toward the start
    /// of the ordered list, which the status text reports as moving it up. CanMoveTimelineLayer
    /// rejects moves past either end before the undo snapshot is pushed.
    /// </summary>
    private void TimelineLayerOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ValueTuple<object, int> tag })
        {
            return;
        }

        var (item, direction) = tag;
        if (!CanMoveTimelineLayer(item, direction))
        {
            return;
        }

        PushUndoSnapshot();
        switch (item)
        {
            case VideoTrackItem track:
            {
                // GetOrderedVisualLayerItems gives video tracks, overlays and the main-video token
                // in one list, so a layer can move past a layer of another kind. For example, with
                // [A, token, B], moving B by -1 turns oldIndex 2 into newIndex 1 and gives [A, B,
                // token], which ApplyOrderedVisualLayerItems then writes back.
                var ordered = GetOrderedVisualLayerItems();
                var oldIndex = ordered.IndexOf(track);
                var newIndex = Math.Clamp(oldIndex + direction, 0, ordered.Count - 1);
                if (newIndex == oldIndex)
                {
                    return;
                }

                ordered.RemoveAt(oldIndex);
                ordered.Insert(newIndex, track);
                ApplyOrderedVisualLayerItems(ordered);
                VideoTracksListBox.SelectedItem = track;
                SetStatus(direction < 0 ? $"Capa de video '{track.DisplayName}' subida." : $"Capa de video '{track.DisplayName}' bajada.");
                break;
            }
            case OverlayItem overlay:
            {
                var ordered = GetOrderedVisualLayerItems();
                var oldIndex = ordered.IndexOf(overlay);
                var newIndex = Math.Clamp(oldIndex + direction, 0, ordered.Count - 1);
                if (newIndex == oldIndex)
                {
                    return;
                }

                ordered.RemoveAt(oldIndex);
                ordered.Insert(newIndex, overlay);
                ApplyOrderedVisualLayerItems(ordered);
                OverlayItemsListBox.SelectedItem = overlay;
                SetStatus(direction < 0 ? $"Overlay '{overlay.DisplayName}' subido." : $"Overlay '{overlay.DisplayName}' bajado.");
                break;
            }
            case var value when ReferenceEquals(value, MainVideoTimelineSelectionToken):
            {
                var ordered = GetOrderedVisualLayerItems();
                var oldIndex = ordered.IndexOf(MainVideoTimelineSelectionToken);
                var newIndex = Math.Clamp(oldIndex + direction, 0, ordered.Count - 1);
                if (newIndex == oldIndex)
                {
                    return;
                }

                ordered.RemoveAt(oldIndex);
                ordered.Insert(newIndex, MainVideoTimelineSelectionToken);
                ApplyOrderedVisualLayerItems(ordered);
                // The main video has no list row, so its selection is marked by the flag, and the
                // video track list selection is cleared so only one layer reads as selected.
                _isMainVideoTrackSelected = true;
                VideoTracksListBox.SelectedItem = null;
                SetStatus(direction < 0 ? "Video principal subido de capa." : "Video principal bajado de capa.");
                break;
            }
        }

        // Rendering and the timeline rebuild run once for all three cases, after the new order has
        // been applied.
        RenderOverlayPreview();
        UpdateTimelineTracks();
    }

    /// <summary>
    /// Each case builds a fresh ordered layer list and asks whether index + direction stays in
    /// range; items of any other type cannot move.
    /// </summary>
    private bool CanMoveTimelineLayer(object item, int direction)
    {
        return item switch
        {
            VideoTrackItem track => CanMoveCollectionItem(GetOrderedVisualLayerItems(), track, direction),
            OverlayItem overlay => CanMoveCollectionItem(GetOrderedVisualLayerItems(), overlay, direction),
            var value when ReferenceEquals(value, MainVideoTimelineSelectionToken) => CanMoveCollectionItem(GetOrderedVisualLayerItems(), MainVideoTimelineSelectionToken, direction),
            _ => false
        };
    }

    /// <summary>
    /// Returns false when the item is absent (IndexOf gives -1) or when index + direction falls
    /// outside [0, Count); e.g. index 0 with direction -1 gives -1 and returns false.
    /// </summary>
    private static bool CanMoveCollectionItem<T>(ObservableCollection<T> collection, T item, int direction)
    {
        var index = collection.IndexOf(item);
        if (index < 0)
        {
            return false;
        }

        var target = index + direction;
        return target >= 0 && target < collection.Count;
    }

    /// <summary>
    /// Applies the same rule to any read-only list, finding the index by a linear search with the
    /// default equality comparer and stopping at the first match.
    /// </summary>
    private static bool CanMoveCollectionItem<T>(IReadOnlyList<T> collection, T item, int direction)
    {
        var index = -1;
        for (var i = 0; i < collection.Count; i++)
        {
            if (EqualityComparer<T>.Default.Equals(collection[i], item))
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            return false;
        }

        var target = index + direction;
        return target >= 0 && target < collection.Count;
    }

    /// <summary>
    /// Each wheel event changes the volume by a fixed 0.05 step, up for a positive Delta and down
    /// otherwise, whatever the size of Delta. Marking the event handled keeps the wheel from also
    /// reaching elements further along the route.
    /// </summary>
    private void TimelineAudioClip_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AudioTrackItem track })
        {
            return;
        }

        AdjustTimelineAudioTrackVolume(track, e.Delta > 0 ? 0.05f : -0.05f);
        e.Handled = true;
    }

    private void TimelineAudioVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider { Tag: AudioTrackItem track })
        {
            return;
        }

        // The slider's double value is narrowed to the track's float volume. The timeline is not
        // rebuilt here; the slider's own label shows the new value.
        SetTimelineAudioTrackVolume(track, (float)e.NewValue, refreshTimeline: false);
    }

    /// <summary>
    /// The step is added to the current volume and any overshoot is clamped later, e.g. 1.98 + 0.05
    /// = 2.03 is stored as 2.0.
    /// </summary>
    private void AdjustTimelineAudioTrackVolume(AudioTrackItem track, float delta)
    {
        SetTimelineAudioTrackVolume(track, track.Volume + delta);
    }

    /// <summary>
    /// Clamps the volume to 0–2, selects the track in the audio list, and refreshes both the list
    /// row and the editor fields so all three show the same value. It rebuilds the timeline only
    /// when asked, then restarts preview audio if needed so the new level can be heard.
    /// </summary>
    private void SetTimelineAudioTrackVolume(AudioTrackItem track, float volume, bool refreshTimeline = true)
    {
        track.Volume = Math.Clamp(volume, 0f, 2f);
        AudioTracksListBox.SelectedItem = track;
        AudioTracksListBox.Items.Refresh();
        PopulateAudioEditorFields(track);
        if (refreshTimeline)
        {
            UpdateTimelineTracks();
        }
        RestartPreviewAudioIfNeeded();
        SetStatus($"Volumen de '{track.DisplayName}' ajustado a {track.Volume.ToString("0.00", CultureInfo.InvariantCulture)}x.");
    }

    /// <summary>
    /// Adds a full-height playhead line to the canvas and records the line and its canvas at the
    /// same index in the two parallel lists read by UpdateTimelinePlayheads. The line ignores hit
    /// testing, so clicks pass through to the clips below.
    /// </summary>
    private void AddTimelinePlayhead(Canvas canvas)
    {
        var playhead = new Line
        {
            Stroke = ParseBrush("#66C7FF"),
            StrokeThickness = 2.6,
            Y1 = 0,
            Y2 = canvas.Height,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false
        };
        // High z-index ensures playhead renders above clips regardless of canvas paint order.
        canvas.Children.Add(playhead);
        System.Windows.Controls.Panel.SetZIndex(playhead, 900);
        _timelinePlayheadLines.Add(playhead);
        _timelinePlayheadCanvases.Add(canvas);
    }

    /// <summary>
    /// Adds hidden, dashed start and end guide lines to the canvas and records them at the same
    /// index in three parallel lists. UpdateTimelineSelectionGuides shows them once a range is
    /// selected.
    /// </summary>
    private void AddTimelineSelectionGuides(Canvas canvas)
    {
        var startGuide = new Line
        {
            Stroke = ParseBrush("#78E7FF"),
            StrokeThickness = 1.2,
            StrokeDashArray = [3, 3],
            Y1 = 0,
            Y2 = canvas.Height,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        var endGuide = new Line
        {
            Stroke = ParseBrush("#FFCC74"),
            StrokeThickness = 1.2,
            StrokeDashArray = [3, 3],
            Y1 = 0,
            Y2 = canvas.Height,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        canvas.Children.Add(startGuide);
        canvas.Children.Add(endGuide);
        _timelineGuideCanvases.Add(canvas);
        _timelineSelectionStartLines.Add(startGuide);
        _timelineSelectionEndLines.Add(endGuide);
    }

    /// <summary>
    /// Maps the position to a fraction of the timeline duration and places each playhead at that
    /// fraction of its canvas width. For example, with a 10 s duration, a position of 4 s and a
    /// width of 500, x is 200; a position of 12 s is clamped to ratio 1, and x is held at width - 1
    /// = 499 so the line stays inside the canvas. With no lines or a zero duration, the method
    /// returns and the lines stay where they were.
    /// </summary>
    private void UpdateTimelinePlayheads(TimeSpan position)
    {
        var duration = GetTimelineDuration();
        if (_timelinePlayheadLines.Count == 0 || duration <= TimeSpan.Zero)
        {
            return;
        }

        var ratio = Math.Clamp(position.TotalSeconds / duration.TotalSeconds, 0d, 1d);
        for (var i = 0; i < _timelinePlayheadLines.Count; i++)
        {
            var canvas = _timelinePlayheadCanvases[i];
            // Before layout has run, ActualWidth is 0, so the canvas's declared Width is used
            // instead.
            var width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            var x = Math.Max(0, Math.Min(Math.Max(0, width - 1), width * ratio));
            var line = _timelinePlayheadLines[i];
            line.X1 = x;
            line.X2 = x;
            // Y2 and the z-index are set again on each update, so the line still spans the canvas
            // and stays on top if either changed after the line was created.
            line.Y2 = canvas.Height;
            line.Visibility = Visibility.Visible;
            System.Windows.Controls.Panel.SetZIndex(line, 900);
        }
    }

    /// <summary>
    /// Hides every guide when nothing with a time range is selected or the duration is zero.
    /// Otherwise it places the guides proportionally on each canvas; e.g. width 600, duration 20 s
    /// and a range of 5–15 s put the lines at x = 150 and x = 450. Unlike the playhead, these
    /// positions are not clamped.
    /// </summary>
    private void UpdateTimelineSelectionGuides()
    {
        var duration = GetTimelineDuration();
        if (!TryGetSelectedTimelineRange(out var start, out var end) || duration <= TimeSpan.Zero)
        {
            foreach (var line in _timelineSelectionStartLines)
            {
                line.Visibility = Visibility.Collapsed;
            }
            foreach (var line in _timelineSelectionEndLines)
            {
                line.Visibility = Visibility.Collapsed;
            }

            return;
        }

        for (var i = 0; i < _timelineSelectionStartLines.Count; i++)
        {
            // The index is checked against the canvas list, so a guide with no matching canvas
            // entry is skipped.
            var canvas = i < _timelineGuideCanvases.Count ? _timelineGuideCanvases[i] : null;
            if (canvas is null)
            {
                continue;
            }

            var width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            var startX = width * start.TotalSeconds / duration.TotalSeconds;
            var endX = width * end.TotalSeconds / duration.TotalSeconds;
            var startLine = _timelineSelectionStartLines[i];
            startLine.X1 = startX;
            startLine.X2 = startX;
            startLine.Y2 = canvas.Height;
            startLine.Visibility = Visibility.Visible;

            var endLine = _timelineSelectionEndLines[i];
            endLine.X1 = endX;
            endLine.X2 = endX;
            endLine.Y2 = canvas.Height;
            endLine.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Takes the range from the first selection found, in this order: timing effect, overlay, video
    /// track, audio track, then the main video. A selected timing effect counts only when its
    /// project range can be resolved, and the main video counts only when its metadata duration is
    /// positive.
    /// </summary>
    private bool TryGetSelectedTimelineRange(out TimeSpan start, out TimeSpan end)
    {
        if (TimingEffectsListBox.SelectedItem is VideoTimingEffect timingEffect &&
            TryGetProjectTimingRangeForEffect(timingEffect, out start, out end))
        {
            return true;
        }

        if (OverlayItemsListBox.SelectedItem is OverlayItem overlay)
        {
            start = overlay.StartTime;
            end = overlay.EndTime;
            return true;
        }

        if (VideoTracksListBox.SelectedItem is VideoTrackItem videoTrack)
        {
            start = videoTrack.StartTime;
            end = videoTrack.EndTime;
            return true;
        }

        if (AudioTracksListBox.SelectedItem is AudioTrackItem track)
        {
            start = track.StartTime;
            end = track.EndTime;
            return true;
        }

        if (_isMainVideoTrackSelected && _metadata.Duration > TimeSpan.Zero)
        {
            start = _mainVideoStart;
            end = GetMainVideoEnd();
            return true;
        }

        start = TimeSpan.Zero;
        end = TimeSpan.Zero;
        return false;
    }

    /// <summary>
    /// A clip interaction is active only while a drag item is set and the drag mode is not None.
    /// </summary>
    private bool IsTimelineClipInteractionActive()
    {
        return _timelineDragItem is not null && _timelineDragMode != TimelineDragMode.None;
    }

    /// <summary>
    /// Makes the given item the only selection across the four list boxes and the main-video flag.
    /// For each list, a selection is cleared only when something is selected, and the target is
    /// assigned only when it differs, so no needless selection changes are made. The flag is held
    /// true while these changes happen and is reset in finally, even if a handler throws. Each case
    /// then fills the matching editor: the main video passes null to the video/audio editor, and a
    /// timing effect passes null to the creation text tool state.
    /// </summary>
    private void SelectTimelineClipForEditing(object item, bool rebuildTimeline = true)
    {
        _suppressTimelineSelectionRefresh = true;
        try
        {
            switch (item)
            {
                case var value when ReferenceEquals(value, MainVideoTimelineSelectionToken):
                    _isMainVideoTrackSelected = true;
                    if (OverlayItemsListBox.SelectedItem is not null)
                    {
                        OverlayItemsListBox.SelectedItem = null;
                    }
                    if (AudioTracksListBox.SelectedItem is not null)
                    {
                        AudioTracksListBox.SelectedItem = null;
                    }
                    if (VideoTracksListBox.SelectedItem is not null)
                    {
                        VideoTracksListBox.SelectedItem = null;
                    }
                    if (TimingEffectsListBox.SelectedItem is not null)
                    {
                        TimingEffectsListBox.SelectedItem = null;
                    }
                    PopulateVideoAudioEditorFields(null);
                    break;
                case AudioTrackItem track:
                    ClearMainVideoTrackSelection();
                    if (VideoTracksListBox.SelectedItem is not null)
                    {
                        VideoTracksListBox.SelectedItem = null;
                    }
                    if (OverlayItemsListBox.SelectedItem is not null)
                    {
                        OverlayItemsListBox.SelectedItem = null;
                    }
                    if (TimingEffectsListBox.SelectedItem is not null)
                    {
                        TimingEffectsListBox.SelectedItem = null;
                    }
                    if (!ReferenceEquals(AudioTracksListBox.SelectedItem, track))
                    {
                        AudioTracksListBox.SelectedItem = track;
                    }
                    PopulateAudioEditorFields(track);
                    break;
                case VideoTrackItem videoTrack:
                    ClearMainVideoTrackSelection();
                    if (OverlayItemsListBox.SelectedItem is not null)
                    {
                        OverlayItemsListBox.SelectedItem = null;
                    }
                    if (AudioTracksListBox.SelectedItem is not null)
                    {
                        AudioTracksListBox.SelectedItem = null;
                    }
                    if (TimingEffectsListBox.SelectedItem is not null)
                    {
                        TimingEffectsListBox.SelectedItem = null;
                    }
                    if (!ReferenceEquals(VideoTracksListBox.SelectedItem, videoTrack))
                    {
                        VideoTracksListBox.SelectedItem = videoTrack;
                    }
                    PopulateVideoAudioEditorFields(videoTrack);
                    break;
                case OverlayItem overlay:
                    ClearMainVideoTrackSelection();
                    if (VideoTracksListBox.SelectedItem is not null)
                    {
                        VideoTracksListBox.SelectedItem = null;
                    }
                    if (AudioTracksListBox.SelectedItem is not null)
                    {
                        AudioTracksListBox.SelectedItem = null;
                    }
                    if (TimingEffectsListBox.SelectedItem is not null)
                    {
                        TimingEffectsListBox.SelectedItem = null;
                    }
                    if (!ReferenceEquals(OverlayItemsListBox.SelectedItem, overlay))
                    {
                        OverlayItemsListBox.SelectedItem = overlay;
                    }
                    PopulateOverlayEditorFields(overlay);
                    break;
                case VideoTimingEffect timingEffect:
                    ClearMainVideoTrackSelection();
                    if (VideoTracksListBox.SelectedItem is not null)
                    {
                        VideoTracksListBox.SelectedItem = null;
                    }
                    if (AudioTracksListBox.SelectedItem is not null)
                    {
                        AudioTracksListBox.SelectedItem = null;
                    }
                    if (OverlayItemsListBox.SelectedItem is not null)
                    {
                        OverlayItemsListBox.SelectedItem = null;
                    }
                    if (!ReferenceEquals(TimingEffectsListBox.SelectedItem, timingEffect))
                    {
                        TimingEffectsListBox.SelectedItem = timingEffect;
                    }
                    UpdateCreationTextToolState(null);
                    break;
            }
        }
        finally
        {
            _suppressTimelineSelectionRefresh = false;
        }

        // After the selection settles, the property panel is updated. A full timeline rebuild
        // happens by default; with rebuildTimeline set to false, only the selection guides are
        // moved, which is the lighter path.
        UpdatePropertyPanelState();
        if (rebuildTimeline)
        {
            UpdateTimelineTracks();
        }
        else
        {
            UpdateTimelineSelectionGuides();
        }
        UpdateControlState();
    }
}
