/*
 * Handles the detached preview's tool bar and deletes timeline items, and defines the overlay data
 * model. The tool toggle pins the controls shown or hidden, and the pointer handlers reveal the
 * bar near the top of the window only while it is pinned hidden. Both paths keep
 * `_detachedPreviewToolbarHoverVisible` current and then call `UpdateDetachedPreviewControlsState`
 * to apply it.
 * Deletion checks the licence first, then chooses a branch by the type or identity of the sender's
 * `Tag`. `OverlayItem` holds one overlay's content, style, placement, timing and layer order.
 */
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using NAudio.Wave;
using NAudio.MediaFoundation;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Grid = System.Windows.Controls.Grid;
using IDataObject = System.Windows.IDataObject;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Path = System.IO.Path;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    private enum CreationPanelTab
    {
        Audio,
        Video,
        Visual,
        Layers,
        Effects
    }

    private enum StatusTone
    {
        Neutral,
        Success,
        Error
    }

    private enum TimelineDragMode
    {
        None,
        Move,
        ResizeStart,
        ResizeEnd
    }

    private enum TimelineInteractionState
    {
        Idle,
        Dragging,
        ResizingLeft,
        ResizingRight,
        Completed,
        Committing,
        Cancelled
    }

    /// <summary>
    /// Flips the pinned state, and the hover flag is set to match it so that hiding the tools also
    /// hides the bar until the pointer returns to the top. Collapsing the row to zero height frees
    /// that space for the preview.
    /// </summary>
    private void DetachedPreviewToggleToolsButton_Click(object? sender, RoutedEventArgs e)
    {
        _detachedPreviewControlsVisible = !_detachedPreviewControlsVisible;
        ControlsPanelBorder.Visibility = _detachedPreviewControlsVisible ? Visibility.Visible : Visibility.Collapsed;
        _detachedPreviewControlsRow.Height = _detachedPreviewControlsVisible ? GridLength.Auto : new GridLength(0);
        _detachedPreviewToggleToolsButton.Content = _detachedPreviewControlsVisible ? "Ocultar herramientas" : "Mostrar herramientas";
        _detachedPreviewToolbarHoverVisible = _detachedPreviewControlsVisible;

        if (_detachedPreviewWindow is not null)
        {
            // The window's minimum size is 360x280 with the tools shown and 300x200 with them
            // hidden.
            _detachedPreviewWindow.MinWidth = _detachedPreviewControlsVisible ? 360 : 300;
            _detachedPreviewWindow.MinHeight = _detachedPreviewControlsVisible ? 280 : 200;
        }

        // The stage is resized after the row height changes, so it is measured against the new
        // layout.
        UpdatePreviewStageSize();
        UpdateDetachedPreviewControlsState();
    }

    /// <summary>
    /// Only acts while the tools are pinned hidden; for example, Y=40 over `_detachedPreviewHost`
    /// shows the bar and Y=60 hides it.
    /// </summary>
    private void DetachedPreviewHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (_detachedPreviewControlsVisible)
        {
            return;
        }

        var shouldShowToolbar = e.GetPosition(_detachedPreviewHost).Y <= 54;
        // Returns early when the state is unchanged, so the controls are not updated on every
        // pointer move.
        if (_detachedPreviewToolbarHoverVisible == shouldShowToolbar)
        {
            return;
        }

        _detachedPreviewToolbarHoverVisible = shouldShowToolbar;
        UpdateDetachedPreviewControlsState();
    }

    /// <summary>
    /// Hides the hover bar when the pointer leaves, unless the tools are pinned visible or the bar
    /// is already hidden.
    /// </summary>
    private void DetachedPreviewHost_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_detachedPreviewControlsVisible || !_detachedPreviewToolbarHoverVisible)
        {
            return;
        }

        _detachedPreviewToolbarHoverVisible = false;
        UpdateDetachedPreviewControlsState();
    }

    /// <summary>
    /// The licence check runs before anything is read or changed. A tag that matches no branch
    /// leaves the timeline as it is.
    /// </summary>
    private async void DeleteTimelineItemAsync(object? sender)
    {
        if (!EnsureLicenseForFeature("editar capas de timeline", showDialog: true))
        {
            return;
        }

        var tag = (sender as FrameworkElement)?.Tag;
        // The main video is recognised by reference to a shared token object rather than by type.
        if (ReferenceEquals(tag, MainVideoTimelineSelectionToken))
        {
            await DeleteMainVideoTrackAsync();
            return;
        }

        if (tag is OverlayItem overlay)
        {
            // Each branch takes an undo snapshot before it changes anything, and clears a list box
            // selection that points at the item before removing it from its collection.
            PushUndoSnapshot();
            if (ReferenceEquals(OverlayItemsListBox.SelectedItem, overlay))
            {
                OverlayItemsListBox.SelectedItem = null;
            }

            _overlayItems.Remove(overlay);
            OnOverlayCollectionChanged("Overlay eliminado.");
            UpdateControlState();
            return;
        }

        if (tag is AudioTrackItem audioTrack)
        {
            PushUndoSnapshot();
            if (ReferenceEquals(AudioTracksListBox.SelectedItem, audioTrack))
            {
                AudioTracksListBox.SelectedItem = null;
            }

            _audioTracks.Remove(audioTrack);
            // Tracks are rebuilt before preview audio is restarted, so playback reflects the
            // removal.
            UpdateTimelineTracks();
            RestartPreviewAudioIfNeeded();
            UpdateControlState();
            SetStatus("Pista de audio eliminada.");
            return;
        }

        if (tag is VideoTrackItem videoTrack)
        {
            RemoveVideoTrack(videoTrack);
            return;
        }

        if (tag is VideoTimingEffect timingEffect)
        {
            RemoveTimingEffect(timingEffect, true);
        }
    }

    private void RemoveVideoTrack(VideoTrackItem videoTrack)
    {
        PushUndoSnapshot();
        if (ReferenceEquals(VideoTracksListBox.SelectedItem, videoTrack))
        {
            VideoTracksListBox.SelectedItem = null;
        }

        _videoTracks.Remove(videoTrack);
        UpdateTimelineTracks();
        RefreshPreviewForCurrentPosition();
        UpdateControlState();
        SetStatus("Pista de video eliminada.");
    }

    /// <summary>
    /// Takes the effect out of the main clip and pulls every later item back by the time the
    /// effect added (its project end is read before removal, as the add handlers read it).
    /// </summary>
    private void RemoveTimingEffect(VideoTimingEffect effect, bool pushUndo)
    {
        if (!_mainVideoEffects.Contains(effect))
        {
            return;
        }

        var hasRange = TryGetProjectTimingRangeForEffect(effect, out _, out var projectEnd);
        if (pushUndo)
        {
            PushUndoSnapshot();
        }

        _mainVideoEffects.Remove(effect);
        if (hasRange)
        {
            ShiftTimelineItemsAfter(projectEnd, -effect.ExtraDuration);
        }

        RefreshTimingEffectsPresentation();
        UpdateProjectPositionRange();
        UpdateMarkerLabels();
        UpdateTimelineTracks();
        UpdateControlState();
        SetStatus("Efecto temporal eliminado.");
    }
}

/// <summary>
/// `Id` is assigned once per instance. The remaining properties are settable and are given their
/// defaults here.
/// </summary>
public sealed class OverlayItem
{
    public Guid Id { get; } = Guid.NewGuid();

    public OverlayKind Kind { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Colours are stored as eight-digit hex strings with alpha first.
    /// </summary>
    public string ColorHex { get; set; } = "#FF4FC3F7";

    public string FontFamilyName { get; set; } = "Segoe UI";

    public double TextFontSize { get; set; } = 54;

    public string StrokeColorHex { get; set; } = "#FF0B1220";

    public double StrokeThickness { get; set; }

    /// <summary>
    /// Default placement is X 8, Y 8, width 20 and height 12.
    /// </summary>
    public double XPercent { get; set; } = 8;

    public double YPercent { get; set; } = 8;

    public double WidthPercent { get; set; } = 20;

    public double HeightPercent { get; set; } = 12;

    public double Opacity { get; set; } = 1;

    public TimeSpan StartTime { get; set; }

    public TimeSpan EndTime { get; set; }

    public double RotationDegrees { get; set; }

    public bool IsFlippedHorizontally { get; set; }

    public bool IsHidden { get; set; }

    public int LayerIndex { get; set; }

    public override string ToString()
    {
        // The colons and dot are escaped because custom `TimeSpan` formats need literal separators
        // escaped. A 1.5 s start gives "00:00:01.500".
        return $"{Kind} | {DisplayName} | {StartTime:hh\\:mm\\:ss\\.fff} - {EndTime:hh\\:mm\\:ss\\.fff}";
    }
}
