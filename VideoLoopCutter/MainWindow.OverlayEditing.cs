/*
 * Edits overlays and timeline segments in the main window and keeps the preview in step with them.
 * Selecting an overlay or timing effect clears selection in the other lists, fills the editor
 * fields and shows the text tools only for text overlays. Text tool controls write back into the
 * selected overlay, except while _syncingTextToolControls is true during loading. Changes to the
 * overlay collection go through OnOverlayCollectionChanged, which re-lays out, rebuilds the
 * timeline, redraws the preview and sets the status. Preview sizing runs from
 * UpdatePreviewStageSize to UpdatePreviewHostSize to RecenterPreviewScrollViewer, and
 * RenderOverlayPreview redraws the layers visible at the current position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Creates an overlay of the given kind with default timing and geometry, names it, selects it
    /// and refreshes the views; does nothing when EnsureVideoReady returns false.
    /// </summary>
    private void AddShapeOverlay(OverlayKind kind, string label)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        var overlay = CreateDefaultOverlay(kind);
        // The suffix is one more than the number of existing overlays of this kind, so with two
        // already present the new one is named "label 3". It comes from the count, not from the
        // existing names.
        overlay.DisplayName = $"{label} {_overlayItems.Count(x => x.Kind == kind) + 1}";
        overlay.WidthPercent = 18;
        overlay.HeightPercent = 18;
        _overlayItems.Add(overlay);
        // Selecting the new item raises OverlayItemsListBox_SelectionChanged, which fills the
        // editor fields before the status refresh below.
        OverlayItemsListBox.SelectedItem = overlay;
        OnOverlayCollectionChanged($"{label} añadido.");
    }

    /// <summary>
    /// Starts the overlay at the current position and ends it five seconds later, capped at the
    /// project duration only when that duration lies past the current position. At 10 s in a 12 s
    /// project the end is 12 s. When the duration is not after the current position, the end stays
    /// at position plus five seconds.
    /// </summary>
    private OverlayItem CreateDefaultOverlay(OverlayKind kind)
    {
        var now = CurrentPosition();
        var duration = GetProjectDuration();
        var end = now + TimeSpan.FromSeconds(5);
        if (duration > now)
        {
            end = TimeSpan.FromSeconds(Math.Min(duration.TotalSeconds, end.TotalSeconds));
        }

        // Position and size are percentages of the preview canvas, because RenderOverlayPreview
        // multiplies them by the canvas size over 100. XPercent 8 on a 960-pixel canvas puts the
        // left edge at 76.8.
        return new OverlayItem
        {
            Kind = kind,
            DisplayName = kind.ToString(),
            StartTime = now,
            EndTime = end,
            XPercent = 8,
            YPercent = 8,
            WidthPercent = 18,
            HeightPercent = 18,
            RotationDegrees = 0,
            ColorHex = "#FF4FC3F7",
            Text = string.Empty,
            FontFamilyName = "Segoe UI",
            TextFontSize = 54,
            StrokeThickness = 0,
            StrokeColorHex = "#FF0B1220",
            Opacity = 1,
            LayerIndex = GetNextVisualLayerIndex()
        };
    }

    /// <summary>
    /// Responds to overlay selection. A selected overlay clears every other selection and loads the
    /// editors. An empty selection hides the text tools and redraws.
    /// </summary>
    private void OverlayItemsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While _suppressTimelineSelectionRefresh is true, only control state is refreshed. Other
        // lists are not cleared and the timeline is not rebuilt.
        if (_suppressTimelineSelectionRefresh)
        {
            UpdateControlState();
            return;
        }

        UpdateControlState();

        if (OverlayItemsListBox.SelectedItem is not OverlayItem selected)
        {
            UpdateCreationTextToolState(null);
            UpdateTimelineTracks();
            RenderOverlayPreview();
            return;
        }

        // Clearing the main video, video track, audio track and timing-effect selections keeps one
        // item selected at a time. The null checks avoid setting SelectedItem, and so raising
        // those lists' own SelectionChanged handlers, when nothing is selected there.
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

        // Fields are filled first, then the text tools are synced to the overlay, then the
        // property panel is updated for the new selection.
        PopulateOverlayEditorFields(selected);
        UpdateCreationTextToolState(selected);
        UpdatePropertyPanelState();

        UpdateTimelineTracks();
        RenderOverlayPreview();
    }

    /// <summary>
    /// Mirrors the overlay handler for timing effects. Selecting one clears the main video, video,
    /// audio and overlay selections. In both branches the text tools are hidden, because the
    /// selection is not a text overlay.
    /// </summary>
    private void TimingEffectsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTimelineSelectionRefresh)
        {
            UpdateControlState();
            return;
        }

        UpdateControlState();

        if (TimingEffectsListBox.SelectedItem is not VideoTimingEffect)
        {
            UpdateCreationTextToolState(null);
            UpdatePropertyPanelState();
            UpdateTimelineTracks();
            return;
        }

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

        UpdateCreationTextToolState(null);
        UpdatePropertyPanelState();
        UpdateTimelineTracks();
    }

    /// <summary>
    /// Copies the overlay into the editor text boxes. Numbers use the invariant culture with at
    /// most two decimals, so 12.5 shows as "12.5" and 18 as "18" in any locale.
    /// </summary>
    private void PopulateOverlayEditorFields(OverlayItem selected)
    {
        OverlayStartTextBox.Text = FormatTime(selected.StartTime);
        OverlayEndTextBox.Text = FormatTime(selected.EndTime);
        OverlayXTextBox.Text = selected.XPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        OverlayYTextBox.Text = selected.YPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        OverlayWidthTextBox.Text = selected.WidthPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        OverlayHeightTextBox.Text = selected.HeightPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        OverlayRotationTextBox.Text = selected.RotationDegrees.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        OverlayColorTextBox.Text = selected.ColorHex;
        OverlayTextValueTextBox.Text = selected.Text;

        // The text editor panel is shown only for text overlays. The null check covers the panel
        // not being assigned.
        if (OverlayTextEditorPanel is not null)
        {
            OverlayTextEditorPanel.Visibility = selected.Kind == OverlayKind.Text
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows the text tool panel only for a text overlay and loads its font, size, stroke and
    /// colours into the controls.
    /// </summary>
    private void UpdateCreationTextToolState(OverlayItem? selected)
    {
        if (CreationTextOptionsPanel is null)
        {
            return;
        }

        var showPanel = selected?.Kind == OverlayKind.Text;
        CreationTextOptionsPanel.Visibility = showPanel ? Visibility.Visible : Visibility.Collapsed;

        if (!showPanel || selected is null)
        {
            return;
        }

        // Setting the controls below raises their change events. With this flag true,
        // ApplyCreationTextToolSettings returns at once, so values are not written back while they
        // are being loaded.
        _syncingTextToolControls = true;

        if (CreationTextFontComboBox is not null)
        {
            // When the font name is not among the combo items, SelectedIndex stays -1. The name is
            // then shown as typed text instead.
            CreationTextFontComboBox.SelectedItem = selected.FontFamilyName;
            if (CreationTextFontComboBox.SelectedIndex < 0 && !string.IsNullOrWhiteSpace(selected.FontFamilyName))
            {
                CreationTextFontComboBox.Text = selected.FontFamilyName;
            }
        }

        if (CreationTextSizeSlider is not null)
        {
            // The slider value is clamped to its range, but the overlay keeps its stored size. A
            // later edit of any text tool control writes the clamped slider value back, because
            // ApplyCreationTextToolSettings reads both sliders.
            CreationTextSizeSlider.Value = Math.Clamp(
                selected.TextFontSize,
                CreationTextSizeSlider.Minimum,
                CreationTextSizeSlider.Maximum);
        }

        if (CreationTextSizeValueTextBlock is not null)
        {
            // Rounded to a whole number, so 54.4 shows as "54".
            CreationTextSizeValueTextBlock.Text = $"{Math.Round(selected.TextFontSize):0}";
        }

        if (CreationTextStrokeSlider is not null)
        {
            CreationTextStrokeSlider.Value = Math.Clamp(
                selected.StrokeThickness,
                CreationTextStrokeSlider.Minimum,
                CreationTextStrokeSlider.Maximum);
        }

        if (CreationTextStrokeValueTextBlock is not null)
        {
            // Shown with one decimal, so 2 shows as "2.0".
            CreationTextStrokeValueTextBlock.Text = $"{selected.StrokeThickness:0.0}";
        }

        UpdateTextToolButtonSwatches(selected);

        _syncingTextToolControls = false;
    }

    /// <summary>
    /// Paints the fill and stroke colour buttons with the overlay's colours. Border and text
    /// colours are fixed.
    /// </summary>
    private void UpdateTextToolButtonSwatches(OverlayItem selected)
    {
        if (CreationTextFillColorButton is not null)
        {
            CreationTextFillColorButton.Background = ParseBrush(selected.ColorHex);
            CreationTextFillColorButton.BorderBrush = ParseBrush("#7BC8FF");
            CreationTextFillColorButton.Foreground = System.Windows.Media.Brushes.White;
        }

        if (CreationTextStrokeColorButton is not null)
        {
            CreationTextStrokeColorButton.Background = ParseBrush(selected.StrokeColorHex);
            CreationTextStrokeColorButton.BorderBrush = ParseBrush("#7BC8FF");
            CreationTextStrokeColorButton.Foreground = System.Windows.Media.Brushes.White;
        }
    }

    /// <summary>
    /// Writes all three text tool controls into a text overlay, whichever one changed, then
    /// refreshes the list, preview and swatches. Returns without changes while the controls are
    /// being loaded.
    /// </summary>
    private void ApplyCreationTextToolSettings(OverlayItem selected)
    {
        if (_syncingTextToolControls || selected.Kind != OverlayKind.Text)
        {
            return;
        }

        // A selected combo item wins over typed text. When both are blank, the font name is left
        // unchanged.
        var selectedFontName = CreationTextFontComboBox?.SelectedItem as string;
        if (!string.IsNullOrWhiteSpace(selectedFontName))
        {
            selected.FontFamilyName = selectedFontName;
        }
        else if (!string.IsNullOrWhiteSpace(CreationTextFontComboBox?.Text))
        {
            selected.FontFamilyName = CreationTextFontComboBox!.Text;
        }

        if (CreationTextSizeSlider is not null)
        {
            selected.TextFontSize = CreationTextSizeSlider.Value;
        }

        if (CreationTextStrokeSlider is not null)
        {
            selected.StrokeThickness = CreationTextStrokeSlider.Value;
        }

        // Items.Refresh makes the list show the changed values.
        OverlayItemsListBox.Items.Refresh();
        RenderOverlayPreview();
        UpdateTextToolButtonSwatches(selected);
    }

    private void CreationTextFontComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (OverlayItemsListBox?.SelectedItem is OverlayItem selected)
        {
            ApplyCreationTextToolSettings(selected);
        }
    }

    /// <summary>
    /// The label updates even with no text overlay selected or while loading. Writing back is still
    /// gated inside ApplyCreationTextToolSettings.
    /// </summary>
    private void CreationTextSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CreationTextSizeValueTextBlock is not null)
        {
            CreationTextSizeValueTextBlock.Text = $"{Math.Round(e.NewValue):0}";
        }

        if (OverlayItemsListBox?.SelectedItem is OverlayItem selected)
        {
            ApplyCreationTextToolSettings(selected);
        }
    }

    private void CreationTextStrokeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CreationTextStrokeValueTextBlock is not null)
        {
            CreationTextStrokeValueTextBlock.Text = $"{e.NewValue:0.0}";
        }

        if (OverlayItemsListBox?.SelectedItem is OverlayItem selected)
        {
            ApplyCreationTextToolSettings(selected);
        }
    }

    /// <summary>
    /// Moves a text tool slider one SmallChange per wheel event in the wheel's direction, whatever
    /// the size of Delta, so a Delta of 240 still moves one step. Marking the event handled keeps
    /// the surrounding scroll viewer from scrolling. The new Value raises ValueChanged, which
    /// writes to the overlay.
    /// </summary>
    private void TextToolSlider_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        var delta = e.Delta > 0 ? slider.SmallChange : -slider.SmallChange;
        slider.Value = Math.Clamp(slider.Value + delta, slider.Minimum, slider.Maximum);
        e.Handled = true;
    }

    /// <summary>
    /// Sets a text overlay's fill colour from the picker. A blank result is treated as cancel and
    /// changes nothing.
    /// </summary>
    private void CreationTextFillColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayItemsListBox.SelectedItem is not OverlayItem selected
            || selected.Kind != OverlayKind.Text)
        {
            return;
        }

        var selectedColor = ShowOverlayColorPickerDialog();
        if (string.IsNullOrWhiteSpace(selectedColor))
        {
            return;
        }

        selected.ColorHex = selectedColor;
        // The colour is mirrored into OverlayColorTextBox because ApplyOverlayChangesButton_Click
        // writes ColorHex from that box. Otherwise a later Apply would restore the old colour.
        OverlayColorTextBox.Text = selectedColor;
        ApplyCreationTextToolSettings(selected);
    }

    private void CreationTextStrokeColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayItemsListBox.SelectedItem is not OverlayItem selected
            || selected.Kind != OverlayKind.Text)
        {
            return;
        }

        // The box holds the stroke colour only while the picker is open. It is then restored so it
        // keeps showing the fill colour that Apply writes to ColorHex.
        var originalColor = OverlayColorTextBox.Text;
        OverlayColorTextBox.Text = selected.StrokeColorHex;
        var selectedStrokeColor = ShowOverlayColorPickerDialog();
        OverlayColorTextBox.Text = originalColor;

        if (string.IsNullOrWhiteSpace(selectedStrokeColor))
        {
            return;
        }

        selected.StrokeColorHex = selectedStrokeColor;
        ApplyCreationTextToolSettings(selected);
    }

    /// <summary>
    /// Parses every field before writing any of them. One bad time or number sets a status message
    /// and leaves the overlay unchanged.
    /// </summary>
    private void ApplyOverlayChangesButton_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayItemsListBox.SelectedItem is not OverlayItem selected)
        {
            return;
        }

        if (!TryParseTime(OverlayStartTextBox.Text, out var start)
            || !TryParseTime(OverlayEndTextBox.Text, out var end))
        {
            SetStatus("Tiempo de overlay invalido.");
            return;
        }

        if (!TryParseDouble(OverlayXTextBox.Text, out var x)
            || !TryParseDouble(OverlayYTextBox.Text, out var y)
            || !TryParseDouble(OverlayWidthTextBox.Text, out var width)
            || !TryParseDouble(OverlayHeightTextBox.Text, out var height)
            || !TryParseDouble(OverlayRotationTextBox.Text, out var angle))
        {
            SetStatus("Parametros de overlay invalidos.");
            return;
        }

        // Start and end are stored as parsed, and their order is not compared here. Rotation is
        // not clamped.
        selected.StartTime = start;
        selected.EndTime = end;
        // Position is clamped between OverlayPositionMinPercent and OverlayPositionMaxPercent, and
        // size between 1 and OverlaySizeMaxPercent (200), so a width of 250 becomes 200 and 0
        // becomes 1.
        selected.XPercent = Math.Clamp(x, OverlayPositionMinPercent, OverlayPositionMaxPercent);
        selected.YPercent = Math.Clamp(y, OverlayPositionMinPercent, OverlayPositionMaxPercent);
        selected.WidthPercent = Math.Clamp(width, 1, OverlaySizeMaxPercent);
        selected.HeightPercent = Math.Clamp(height, 1, OverlaySizeMaxPercent);
        selected.RotationDegrees = angle;
        // A blank colour box falls back to the default fill colour.
        selected.ColorHex = string.IsNullOrWhiteSpace(OverlayColorTextBox.Text) ? "#FF4FC3F7" : OverlayColorTextBox.Text.Trim();
        if (selected.Kind == OverlayKind.Text)
        {
            // Text is taken only for text overlays, so shapes keep their stored text.
            selected.Text = OverlayTextValueTextBox.Text ?? string.Empty;
        }

        OverlayItemsListBox.Items.Refresh();
        OnOverlayCollectionChanged("Cambios de overlay aplicados.");
    }

    /// <summary>
    /// Deletes the selected overlay after the license check. The undo snapshot is taken before
    /// removal so undo can bring it back.
    /// </summary>
    private void DeleteOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar overlays", requireVideo: true))
        {
            return;
        }

        if (OverlayItemsListBox.SelectedItem is not OverlayItem selected)
        {
            return;
        }

        PushUndoSnapshot();
        _overlayItems.Remove(selected);
        OnOverlayCollectionChanged("Overlay eliminado.");
    }

    /// <summary>
    /// Deletes the overlay carried in the row button's Tag. If it is the selected one, the
    /// selection is cleared first so the editors stop pointing at a removed item.
    /// </summary>
    private void DeleteOverlayListItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar overlays", requireVideo: true))
        {
            return;
        }

        if (sender is not FrameworkElement element
            || element.Tag is not OverlayItem overlay)
        {
            return;
        }

        if (OverlayItemsListBox.SelectedItem == overlay)
        {
            OverlayItemsListBox.SelectedItem = null;
        }

        PushUndoSnapshot();
        _overlayItems.Remove(overlay);
        OnOverlayCollectionChanged("Overlay eliminado.");
        UpdateControlState();
    }

    /// <summary>
    /// Deletes whatever the button's Tag holds. Timing effects, clips and video tracks go to their
    /// own removers, audio tracks are removed here, and overlays are handled after the type checks.
    /// </summary>
    private async void TimelineDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("eliminar tramos", requireVideo: true))
        {
            return;
        }

        if (sender is not Button { Tag: OverlayItem overlay })
        {
            if (sender is Button { Tag: VideoTimingEffect effect })
            {
                RemoveTimingEffect(effect, true);
                return;
            }

            if (sender is Button { Tag: VideoTrackItem videoTrack })
            {
                RemoveVideoTrack(videoTrack);
                return;
            }

            if (sender is not Button { Tag: AudioTrackItem track })
            {
                return;
            }

            // An undo snapshot for an audio removal is taken only in SOUNDS PRO mode, and the
            // status text says which mode was used.
            if (SoundsProModeActive)
            {
                PushUndoSnapshot();
            }

            _audioTracks.Remove(track);
            OnTimelineCollectionChanged(SoundsProModeActive ? "Tramo de audio eliminado (SOUNDS PRO)." : "Tramo de audio eliminado.");
            return;
        }

        if (OverlayItemsListBox.SelectedItem == overlay)
        {
            OverlayItemsListBox.SelectedItem = null;
        }

        PushUndoSnapshot();
        _overlayItems.Remove(overlay);
        OnOverlayCollectionChanged("Overlay eliminado de la timeline.");
        UpdateControlState();
    }

    /// <summary>
    /// Common refresh after overlays change: layout, timeline rows, scroll to the bottom of the
    /// timeline, preview and then status.
    /// </summary>
    private void OnOverlayCollectionChanged(string status)
    {
        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        ScrollTimelineToBottom();
        RenderOverlayPreview();
        SetStatus(status);
    }

    private void OverlayPreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RenderOverlayPreview();
    }

    /// <summary>
    /// Clears the selection only when the click hits the canvas background itself, not an overlay
    /// element drawn on it. The timing-effect selection is left as it is.
    /// </summary>
    private void OverlayPreviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, OverlayPreviewCanvas))
        {
            return;
        }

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

        ClearMainVideoTrackSelection();
        UpdateCreationTextToolState(null);
        RenderOverlayPreview();
        UpdateTimelineTracks();
        UpdateControlState();
    }

    private void PreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePreviewStageSize();
    }

    private void PreviewZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PreviewZoomSlider is null)
        {
            return;
        }

        // The slider value is a zoom multiplier, so 1.5 shows as "150%".
        _previewZoom = PreviewZoomSlider.Value;
        if (PreviewZoomValueTextBlock is not null)
        {
            PreviewZoomValueTextBlock.Text = $"{Math.Round(_previewZoom * 100)}%";
        }

        UpdatePreviewStageSize();
    }

    private void TimelineZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TimelineZoomSlider is null)
        {
            return;
        }

        // The slider value is mapped through GetTimelineZoomForSliderValue, and the label shows
        // one decimal, such as "2.0x".
        _timelineZoom = GetTimelineZoomForSliderValue(TimelineZoomSlider.Value);
        if (TimelineZoomValueTextBlock is not null)
        {
            TimelineZoomValueTextBlock.Text = _timelineZoom.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "x";
        }

        // Before the window is loaded or the timeline panels exist, only the zoom value and label
        // are updated.
        if (!IsLoaded || TimelineHeaderPanel is null || TimelineRowsPanel is null)
        {
            return;
        }

        UpdateTimelineTracks();
    }

    /// <summary>
    /// Sizes the preview stage to the video's aspect ratio, fitted to the viewport and multiplied
    /// by the zoom, then sizes the host grid and recentres.
    /// </summary>
    private void UpdatePreviewStageSize()
    {
        if (PreviewScrollViewer is null || PreviewStage is null || PreviewStageBorder is null)
        {
            return;
        }

        // Max(1, …) avoids dividing by zero when the metadata has no size.
        var videoWidth = Math.Max(1, _metadata.Width);
        var videoHeight = Math.Max(1, _metadata.Height);
        // ViewportWidth and ViewportHeight can be 0 before layout, so ActualWidth and ActualHeight
        // are used instead. If both are still tiny, nothing is sized.
        var viewportWidth = PreviewScrollViewer.ViewportWidth > 1 ? PreviewScrollViewer.ViewportWidth : PreviewScrollViewer.ActualWidth;
        var viewportHeight = PreviewScrollViewer.ViewportHeight > 1 ? PreviewScrollViewer.ViewportHeight : PreviewScrollViewer.ActualHeight;

        if (viewportWidth <= 1 || viewportHeight <= 1)
        {
            return;
        }

        var previewMargin = _viewerModeEnabled ? 4 : 8;
        var availableWidth = Math.Max(220, viewportWidth - previewMargin);
        var availableHeight = Math.Max(160, viewportHeight - previewMargin);

        // With no media open, a placeholder stage fills 92% by 82% of the available space, at
        // least 700 by 380, and the placeholder is shown.
        if (!_isMediaOpened)
        {
            PreviewStage.Width = Math.Max(700, availableWidth * 0.92);
            PreviewStage.Height = Math.Max(380, availableHeight * 0.82);
            PreviewStageBorder.Width = PreviewStage.Width;
            PreviewStageBorder.Height = PreviewStage.Height;
            UpdatePreviewHostSize(availableWidth, availableHeight);
            PreviewPlaceholderOverlay.Visibility = Visibility.Visible;
            PreviewPlaceholderTextBlock.Visibility = Visibility.Visible;
            RecenterPreviewScrollViewer();
            return;
        }

        PreviewPlaceholderOverlay.Visibility = Visibility.Collapsed;
        PreviewPlaceholderTextBlock.Visibility = Visibility.Collapsed;

        // The fit scale is the smaller of the two ratios. A 1920x1080 video in 960x720 gets
        // min(0.5, 0.667) = 0.5, giving a 960x540 stage at zoom 1.
        var fitScale = Math.Min(
            availableWidth / videoWidth,
            availableHeight / videoHeight);
        fitScale = double.IsFinite(fitScale) && fitScale > 0 ? fitScale : 1.0;
        // Outside viewer mode, a portrait video may use 10% more height than is available. A
        // 1080x1920 video in 1200x800 goes from 0.4167 to min(1.111, 880/1920) = 0.4583, about
        // 495x880.
        if (!_viewerModeEnabled && videoHeight > videoWidth)
        {
            var verticalViewportHeight = availableHeight * 1.1;
            var verticalFillScale = Math.Min(
                availableWidth / videoWidth,
                verticalViewportHeight / videoHeight);
            fitScale = Math.Max(fitScale, verticalFillScale);
        }
        const double minimumPreviewPixels = 96.0;
        // The floor scale keeps both sides at least 96 pixels. For 1920x1080 it is max(0.05,
        // 0.0889), so the stage is at least 170.7x96.
        var minimumScale = Math.Max(
            minimumPreviewPixels / videoWidth,
            minimumPreviewPixels / videoHeight);
        var scale = Math.Max(minimumScale, fitScale * _previewZoom);

        PreviewStage.Width = Math.Max(minimumPreviewPixels, videoWidth * scale);
        PreviewStage.Height = Math.Max(minimumPreviewPixels, videoHeight * scale);
        PreviewStageBorder.Width = PreviewStage.Width;
        PreviewStageBorder.Height = PreviewStage.Height;
        UpdatePreviewHostSize(availableWidth, availableHeight);
        RecenterPreviewScrollViewer();
    }

    private void UpdatePreviewHostSize(double availableWidth, double availableHeight)
    {
        // In viewer mode and detached mode, the gutters are small fixed values that depend on
        // whether menus or controls are visible. Docked, they are 12% of the width clamped to
        // 24–120 and 10% of the height clamped to 20–96, so a 960 width gives 115.2.
        var horizontalGutter = _viewerModeEnabled
            ? (_viewerMenuVisible ? 12.0 : 6.0)
            : _isPreviewDetached
                ? (_detachedPreviewControlsVisible ? 10.0 : 4.0)
            : Math.Max(24.0, Math.Min(availableWidth * 0.12, 120.0));
        var verticalGutter = _viewerModeEnabled
            ? (_viewerMenuVisible ? 18.0 : 8.0)
            : _isPreviewDetached
                ? (_detachedPreviewControlsVisible ? 12.0 : 4.0)
            : Math.Max(20.0, Math.Min(availableHeight * 0.10, 96.0));

        double hostWidth;
        double hostHeight;

        // Detached, the host always wraps the stage plus gutters. Docked, it fills the available
        // space unless the stage is larger, in which case it adds a gutter on both sides. A
        // 1200-wide stage in 960 becomes 1430.4.
        if (_isPreviewDetached)
        {
            hostWidth = PreviewStageBorder.Width + (horizontalGutter * 2.0);
            hostHeight = PreviewStageBorder.Height + (verticalGutter * 2.0);
        }
        else
        {
            hostWidth = PreviewStageBorder.Width > availableWidth
                ? PreviewStageBorder.Width + (horizontalGutter * 2)
                : availableWidth;
            hostHeight = PreviewStageBorder.Height > availableHeight
                ? PreviewStageBorder.Height + (verticalGutter * 2)
                : availableHeight;
        }

        PreviewHostGrid.Width = hostWidth;
        PreviewHostGrid.Height = hostHeight;
    }

    private void RecenterPreviewScrollViewer()
    {
        if (PreviewScrollViewer is null || PreviewHostGrid is null)
        {
            return;
        }

        // Deferred at Background priority so it runs after layout has turned the new Width and
        // Height into ActualWidth and ActualHeight. The null checks are repeated because the
        // callback runs later.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (PreviewScrollViewer is null || PreviewHostGrid is null)
            {
                return;
            }

            var viewportWidth = PreviewScrollViewer.ViewportWidth > 1 ? PreviewScrollViewer.ViewportWidth : PreviewScrollViewer.ActualWidth;
            var viewportHeight = PreviewScrollViewer.ViewportHeight > 1 ? PreviewScrollViewer.ViewportHeight : PreviewScrollViewer.ActualHeight;

            if (viewportWidth <= 1 || viewportHeight <= 1)
            {
                return;
            }

            // The scroll offset is half the overflow, so a host of 1430.4 in a 960 viewport
            // scrolls to 235.2. When the host fits, the offset is 0.
            var offsetX = Math.Max(0, (PreviewHostGrid.ActualWidth - viewportWidth) / 2);
            var offsetY = Math.Max(0, (PreviewHostGrid.ActualHeight - viewportHeight) / 2);
            PreviewScrollViewer.ScrollToHorizontalOffset(offsetX);
            PreviewScrollViewer.ScrollToVerticalOffset(offsetY);
        });
    }

    /// <summary>
    /// Redraws the video layers, then rebuilds the overlay canvas from scratch on each call. The
    /// canvas is left empty when no media is open or it is under 4 pixels in either direction.
    /// </summary>
    private void RenderOverlayPreview()
    {
        RenderVideoLayerPreview();

        OverlayPreviewCanvas.Children.Clear();

        if (!_isMediaOpened
            || OverlayPreviewCanvas.ActualWidth < 4
            || OverlayPreviewCanvas.ActualHeight < 4)
        {
            return;
        }

        var position = CurrentPosition();

        // Overlays are sorted by LayerIndex ascending and walked from the end. ZIndex is Count −
        // index, so with LayerIndex 0, 1 and 2 the ZIndex values are 3, 2 and 1, and a lower
        // LayerIndex is drawn on top.
        var orderedOverlays = _overlayItems
            .OrderBy(item => item.LayerIndex)
            .ToList();
        for (var index = orderedOverlays.Count - 1; index >= 0; index--)
        {
            var overlay = orderedOverlays[index];
            // An overlay is drawn when it is not hidden and the position lies within StartTime and
            // EndTime, both ends included.
            if (overlay.IsHidden || position < overlay.StartTime || position > overlay.EndTime)
            {
                continue;
            }

            var element = CreateOverlayPreviewElement(overlay);
            if (element is null)
            {
                continue;
            }

            // Only the top-left corner is placed here, as a percentage of the canvas size.
            var x = OverlayPreviewCanvas.ActualWidth * overlay.XPercent / 100.0;
            var y = OverlayPreviewCanvas.ActualHeight * overlay.YPercent / 100.0;

            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            element.Opacity = Math.Clamp(overlay.Opacity, 0.0, 1.0);
            Panel.SetZIndex(element, orderedOverlays.Count - index);
            OverlayPreviewCanvas.Children.Add(element);
        }
    }

    /// <summary>
    /// Drops preview elements for video tracks that no longer exist, then sets the main player's
    /// visibility and opacity for the current position.
    /// </summary>
    private void RenderVideoLayerPreview()
    {
        if (VideoLayerPreviewCanvas is null)
        {
            return;
        }

        var validTrackIds = _videoTracks.Select(track => track.Id).ToHashSet();
        // ToList copies the stale keys first, because the dictionary is changed inside the loop.
        // Each stale element is stopped, its source cleared and it is removed from the canvas
        // before its entry is dropped.
        foreach (var staleTrackId in _videoLayerPreviewElements.Keys.Where(id => !validTrackIds.Contains(id)).ToList())
        {
            if (_videoLayerPreviewElements.TryGetValue(staleTrackId, out var staleElement))
            {
                staleElement.Stop();
                staleElement.Source = null;
                VideoLayerPreviewCanvas.Children.Remove(staleElement);
            }

            _videoLayerPreviewElements.Remove(staleTrackId);
        }

        // With no media or a tiny canvas, every layer element and the main clone are paused and
        // hidden.
        if (!_isMediaOpened
            || VideoLayerPreviewCanvas.ActualWidth < 4
            || VideoLayerPreviewCanvas.ActualHeight < 4)
        {
            foreach (var previewElement in _videoLayerPreviewElements.Values)
            {
                previewElement.Pause();
                previewElement.Visibility = Visibility.Collapsed;
            }

            if (_mainVideoPreviewCloneElement is not null)
            {
                _mainVideoPreviewCloneElement.Pause();
                _mainVideoPreviewCloneElement.Visibility = Visibility.Collapsed;
            }

            return;
        }

        var position = CurrentPosition();
        var activeSegment = GetActiveVideoSegmentAt(position);
        var hasMainSegment = activeSegment is not null;

        // The player is shown only when a segment is active at this position. _mainVideoOpacity
        // applies only when that segment is the main one, and the opacity is 1 otherwise.
        Player.Visibility = hasMainSegment ? Visibility.Visible : Visibility.Collapsed;
        Player.Opacity = activeSegment?.IsMain == true
            ? Math.Clamp(_mainVideoOpacity, 0.0, 1.0)
            : 1.0;

        // After the player is set, every layer element and the main clone are hidden and paused,
        // whatever the position.
        foreach (var previewElement in _videoLayerPreviewElements.Values)
        {
            previewElement.Visibility = Visibility.Collapsed;
            previewElement.Pause();
        }

        if (_mainVideoPreviewCloneElement is not null)
        {
            _mainVideoPreviewCloneElement.Visibility = Visibility.Collapsed;
            _mainVideoPreviewCloneElement.Pause();
        }
    }

    /// <summary>
    /// The main video token is matched by reference and depends on its hidden flag and range. A
    /// track counts when it is not hidden and StartTime ≤ position &lt; EndTime, with the end
    /// excluded. Anything else is not visible.
    /// </summary>
    private bool IsVideoLayerVisibleAtPosition(object layer, TimeSpan position)
    {
        return layer switch
        {
            _ when ReferenceEquals(layer, MainVideoTimelineSelectionToken) => !_mainVideoIsHidden && IsProjectPositionWithinMainVideo(position),
            VideoTrackItem track => !track.IsHidden && position >= track.StartTime && position < track.EndTime,
            _ => false
        };
    }
}
