/*
 * Builds the preview pane's media players and overlay visuals and keeps them in step with the
 * playhead. Video uses muted, manually driven MediaElement objects on VideoLayerPreviewCanvas: one
 * lazily created clone of the main source, plus one element per video track cached by track id.
 * Both kinds are re-synced against the shared _speedRatio and _isPlaying fields, and MediaOpened
 * syncs a track again once its duration is known. Each overlay is sized from canvas percentages
 * and built by a per-kind factory. It is wrapped in a Canvas container tagged with its item, and
 * gets a dashed frame and five action handles when selected. Text overlays render as stacked
 * outline layers, or as a TextBox when the pending-focus or active-editor id matches.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Color = System.Windows.Media.Color;
using Path = System.Windows.Shapes.Path;

namespace VideoLoopCutter;

public partial class MainWindow
{
/// <summary>
/// Returns the cached clone, creating it only on the first call. It starts collapsed, muted and in
/// manual load mode, so nothing plays or shows until a sync call sets its source and other code
/// makes it visible.
/// </summary>
private MediaElement GetOrCreateMainVideoPreviewCloneElement()
{
if (_mainVideoPreviewCloneElement is not null)
{
return _mainVideoPreviewCloneElement;
}


_mainVideoPreviewCloneElement = new MediaElement
{
    LoadedBehavior = MediaState.Manual,
    UnloadedBehavior = MediaState.Manual,
    Stretch = Stretch.Fill,
    ScrubbingEnabled = true,
    IsMuted = true,
    Volume = 0,
    Visibility = Visibility.Collapsed
};
// The clone is added to the canvas only here, and later calls return the cached field, so the
// canvas never holds two clones.
VideoLayerPreviewCanvas.Children.Add(_mainVideoPreviewCloneElement);
return _mainVideoPreviewCloneElement;


}
/// <summary>
/// Aligns the clone with the main source at a project position. With no source path it is collapsed
/// and playback is left untouched.
/// </summary>
private void SyncMainVideoClonePreviewElement(MediaElement element, TimeSpan projectPosition)
{
if (string.IsNullOrWhiteSpace(_sourceFilePath))
{
element.Visibility = Visibility.Collapsed;
return;
}


// Source is reassigned only when the local path differs, compared case-insensitively, because
// assigning Source reopens the media on every sync.
if (element.Source is null || !string.Equals(element.Source.LocalPath, _sourceFilePath, StringComparison.OrdinalIgnoreCase))
{
    element.Source = new Uri(_sourceFilePath, UriKind.Absolute);
}

element.SpeedRatio = _speedRatio;
var targetPosition = GetPlayerPositionForProjectPosition(projectPosition);
// Seeks only when drift exceeds 120 ms while playing or 20 ms while paused; Duration() ignores the
// sign. Example: element at 5.00 s, target 5.10 s. Playing gives 100 ms ≤ 120, so no seek; paused
// gives 100 > 20, so it seeks.
if ((element.Position - targetPosition).Duration() > TimeSpan.FromMilliseconds(_isPlaying ? 120 : 20))
{
    element.Position = targetPosition;
}

// Play or Pause is called on every sync, so the element's state follows _isPlaying rather than its
// own history.
if (_isPlaying)
{
    element.Play();
}
else
{
    element.Pause();
}


}
/// <summary>
/// Elements are cached by track.Id, so tracks sharing an id share one element. Tag holds the track
/// so the open and failure handlers can recover it from the sender.
/// </summary>
private MediaElement GetOrCreateVideoLayerPreviewElement(VideoTrackItem track)
{
if (_videoLayerPreviewElements.TryGetValue(track.Id, out var existing))
{
return existing;
}


var element = new MediaElement
{
    LoadedBehavior = MediaState.Manual,
    UnloadedBehavior = MediaState.Manual,
    Stretch = Stretch.Fill,
    ScrubbingEnabled = true,
    IsMuted = true,
    Volume = 0,
    Visibility = Visibility.Collapsed,
    Tag = track
};
// These are subscribed at creation, before SyncVideoLayerPreviewElement assigns any Source, so the
// first open or failure reaches them.
element.MediaOpened += VideoLayerPreviewElement_MediaOpened;
element.MediaFailed += VideoLayerPreviewElement_MediaFailed;
_videoLayerPreviewElements[track.Id] = element;
VideoLayerPreviewCanvas.Children.Add(element);
return element;


}
/// <summary>
/// targetPosition is a time within the track's own file, not on the project timeline.
/// </summary>
private void SyncVideoLayerPreviewElement(MediaElement element, VideoTrackItem track, TimeSpan targetPosition)
{
if (element.Source is null || !string.Equals(element.Source.LocalPath, track.FilePath, StringComparison.OrdinalIgnoreCase))
{
element.Source = new Uri(track.FilePath, UriKind.Absolute);
}

element.SpeedRatio = _speedRatio;
// Negative targets clamp to zero. The upper clamp applies only once NaturalDuration has a value:
// for example, 12 s in a 10 s file seeks to 10 s.
var clampedTarget = targetPosition < TimeSpan.Zero ? TimeSpan.Zero : targetPosition;
if (element.NaturalDuration.HasTimeSpan)
{
    var sourceDuration = element.NaturalDuration.TimeSpan;
    if (clampedTarget > sourceDuration)
    {
        clampedTarget = sourceDuration;
    }
}

// Same drift tolerance as the clone: 120 ms while playing, 20 ms while paused.
if ((element.Position - clampedTarget).Duration() > TimeSpan.FromMilliseconds(_isPlaying ? 120 : 20))
{
    element.Position = clampedTarget;
}

if (_isPlaying)
{
    element.Play();
}
else
{
    element.Pause();
}


}
/// <summary>
/// Runs when a layer's media finishes opening. NaturalDuration is known by then, so this sync can
/// apply the upper clamp at the current playhead.
/// </summary>
private void VideoLayerPreviewElement_MediaOpened(object sender, RoutedEventArgs e)
{
if (sender is not MediaElement element || element.Tag is not VideoTrackItem track)
{
return;
}

var projectPos = CurrentPosition();
// The track interval is start-inclusive and end-exclusive. Hidden tracks, or a playhead outside
// the interval, leave the element paused and collapsed.
if (track.IsHidden || projectPos < track.StartTime || projectPos >= track.EndTime)
{
    element.Pause();
    element.Visibility = Visibility.Collapsed;
    return;
}

// Maps project time to file time. Example: StartTime 10 s, SourceOffset 2 s and playhead 13 s give
// 2 + (13 − 10) = 5 s into the file.
var sourcePos = track.SourceOffset + (projectPos - track.StartTime);
SyncVideoLayerPreviewElement(element, track, sourcePos);


}
/// <summary>
/// A failure only hides the element and reports status. The element stays cached with the same
/// Source, so later syncs do not reassign it.
/// </summary>
private void VideoLayerPreviewElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
{
if (sender is not MediaElement element || element.Tag is not VideoTrackItem track)
{
return;
}


element.Visibility = Visibility.Collapsed;
SetStatus($"No se pudo reproducir la pista de video '{track.DisplayName}'.");


}
/// <summary>
/// Builds one overlay visual, or null for an unhandled kind. Size is canvas size × percent / 100
/// with a 16 px floor: on an 800 px-wide canvas, 25% gives 200 and 1% gives 8, raised to 16.
/// </summary>
private FrameworkElement? CreateOverlayPreviewElement(OverlayItem item)
{
var width = Math.Max(16, OverlayPreviewCanvas.ActualWidth * item.WidthPercent / 100.0);
var height = Math.Max(16, OverlayPreviewCanvas.ActualHeight * item.HeightPercent / 100.0);
var brush = ParseBrush(item.ColorHex);
// Selection uses reference equality with the list box, so an equal but distinct instance is not
// treated as selected.
var isSelected = ReferenceEquals(OverlayItemsListBox.SelectedItem, item);


FrameworkElement? contentElement = item.Kind switch
{
    OverlayKind.Image => CreateImagePreview(item, width, height),
    OverlayKind.Text => CreateTextOverlayPreview(item, width, height, brush, isSelected),
    OverlayKind.Circle => CreateCirclePreview(width, height, brush),
    OverlayKind.Square => CreateSquarePreview(width, height, brush),
    OverlayKind.Triangle => CreateTrianglePreview(width, height, brush),
    OverlayKind.Arrow => CreateArrowPreview(width, height, brush),
    _ => null
};


if (contentElement is null)
{
    return null;
}

// The transform is centred so that rotation and the horizontal flip keep the content within its
// box.
contentElement.RenderTransformOrigin = new Point(0.5, 0.5);
contentElement.RenderTransform = BuildOverlayRenderTransform(item, width, height);
contentElement.UseLayoutRounding = true;
contentElement.SnapsToDevicePixels = true;

// Here this flag only switches the cursor to an I-beam, for a text overlay being edited or about
// to receive focus.
var shouldSuppressChrome = item.Kind == OverlayKind.Text
    && ((_pendingTextOverlayFocusId == item.Id)
        || (_activeTextOverlayEditorId == item.Id));
// Tag lets the shared mouse handlers identify the overlay. The transparent background makes the
// whole box hit-testable, including the empty interior of outline shapes.
var container = new Canvas
{
    Width = width,
    Height = height,
    Tag = item,
    Cursor = shouldSuppressChrome ? Cursors.IBeam : Cursors.SizeAll,
    Background = Brushes.Transparent,
    UseLayoutRounding = true,
    SnapsToDevicePixels = true
};
container.Children.Add(contentElement);
Canvas.SetLeft(contentElement, 0);
Canvas.SetTop(contentElement, 0);

container.MouseLeftButtonDown += OverlayContainer_MouseLeftButtonDown;
container.MouseMove += OverlayContainer_MouseMove;
container.MouseLeftButtonUp += OverlayContainer_MouseLeftButtonUp;

// Frame and rotate line have IsHitTestVisible false, so clicks on them reach the container. Each
// chrome part is labelled by its Uid.
if (isSelected)
{
var selectionFrame = new Rectangle
{
Width = width,
Height = height,
Stroke = Brushes.White,
StrokeThickness = 1.5,
StrokeDashArray = [4, 2],
Fill = Brushes.Transparent,
IsHitTestVisible = false,
Uid = "SelectionFrame"
};
container.Children.Add(selectionFrame);
Canvas.SetLeft(selectionFrame, 0);
Canvas.SetTop(selectionFrame, 0);

        // The line sits above the top edge at negative Y. Canvas does not clip to bounds by
        // default, so it still shows.
        var rotateLine = new Line
        {
            X1 = width / 2,
            Y1 = -2,
            X2 = width / 2,
            Y2 = -18,
            Stroke = Brushes.White,
            StrokeThickness = 1.4,
            IsHitTestVisible = false,
            Uid = "RotateLine"
        };
        container.Children.Add(rotateLine);

        // The rotate, move and resize handles also take the container's move and button-up
        // handlers, so a drag begun on them continues through the shared path. Delete and flip
        // react only to the press.
        var rotateHandle = CreateOverlayActionHandle("⟳", "#214D7A", Cursors.Hand, item);
        rotateHandle.Uid = "RotateHandle";
        rotateHandle.MouseLeftButtonDown += OverlayRotateHandle_MouseLeftButtonDown;
        rotateHandle.MouseMove += OverlayContainer_MouseMove;
        rotateHandle.MouseLeftButtonUp += OverlayContainer_MouseLeftButtonUp;
        container.Children.Add(rotateHandle);

        var deleteHandle = CreateOverlayActionHandle("✕", "#8A2334", Cursors.Hand, item);
        deleteHandle.Uid = "DeleteHandle";
        deleteHandle.MouseLeftButtonDown += OverlayDeleteHandle_MouseLeftButtonDown;
        container.Children.Add(deleteHandle);

        var flipHandle = CreateOverlayActionHandle("⇄", "#6A4C13", Cursors.Hand, item);
        flipHandle.Uid = "FlipHandle";
        flipHandle.MouseLeftButtonDown += OverlayFlipHandle_MouseLeftButtonDown;
        container.Children.Add(flipHandle);

        var moveHandle = CreateOverlayActionHandle("☰", "#325D84", Cursors.SizeAll, item);
        moveHandle.Uid = "MoveHandle";
        moveHandle.MouseLeftButtonDown += OverlayMoveHandle_MouseLeftButtonDown;
        moveHandle.MouseMove += OverlayContainer_MouseMove;
        moveHandle.MouseLeftButtonUp += OverlayContainer_MouseLeftButtonUp;
        container.Children.Add(moveHandle);

        var resizeHandle = CreateOverlayActionHandle("↘", "#1E6D45", Cursors.SizeNWSE, item);
        resizeHandle.Uid = "ResizeHandle";
        resizeHandle.MouseLeftButtonDown += OverlayResizeHandle_MouseLeftButtonDown;
        resizeHandle.MouseMove += OverlayContainer_MouseMove;
        resizeHandle.MouseLeftButtonUp += OverlayContainer_MouseLeftButtonUp;
        container.Children.Add(resizeHandle);

        // Handle positions are set in one call, after every chrome part exists.
        UpdateOverlaySelectionChromeLayout(container, item, width, height);
    }

    return container;
}

/// <summary>
/// TransformGroup applies its children in order. The flip and fit scale therefore act on unrotated
/// axes before rotating; flipping after rotation would mirror the angle. The scale from
/// GetOverlayExportFitScale, computed for the rounded size and the rotation, is applied equally to
/// both axes.
/// </summary>
private static Transform BuildOverlayRenderTransform(OverlayItem item, double width, double height)
{
    var transformGroup = new TransformGroup();
    var fitScale = GetOverlayExportFitScale((int)Math.Round(width), (int)Math.Round(height), item.RotationDegrees);
    transformGroup.Children.Add(new ScaleTransform(
        (item.IsFlippedHorizontally ? -1 : 1) * fitScale,
        fitScale));
    transformGroup.Children.Add(new RotateTransform(item.RotationDegrees));
    return transformGroup;
}

/// <summary>
/// The shape is centred in a full-size grid, inset on each side by GetOverlayExportInset and never
/// under 8 px. Stroke is 4.5% of the smaller side, at least 3: 200×100 gives 4.5, and 40×40 gives
/// 1.8, raised to 3.
/// </summary>
private static FrameworkElement CreateCirclePreview(double width, double height, Brush brush)
{
    var inset = GetOverlayExportInset((int)Math.Round(width), (int)Math.Round(height));
    var grid = new Grid
    {
        Width = width,
        Height = height
    };
    grid.Children.Add(new Ellipse
    {
        Width = Math.Max(8, width - (inset * 2)),
        Height = Math.Max(8, height - (inset * 2)),
        Stroke = brush,
        StrokeThickness = Math.Max(3, Math.Min(width, height) * 0.045),
        Fill = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        SnapsToDevicePixels = true
    });
    grid.UseLayoutRounding = true;
    grid.SnapsToDevicePixels = true;
    return grid;
}

/// <summary>
/// Same layout, inset and stroke rule as the circle, with a rectangle.
/// </summary>
private static FrameworkElement CreateSquarePreview(double width, double height, Brush brush)
{
    var inset = GetOverlayExportInset((int)Math.Round(width), (int)Math.Round(height));
    var grid = new Grid
    {
        Width = width,
        Height = height
    };
    grid.Children.Add(new Rectangle
    {
        Width = Math.Max(8, width - (inset * 2)),
        Height = Math.Max(8, height - (inset * 2)),
        Stroke = brush,
        StrokeThickness = Math.Max(3, Math.Min(width, height) * 0.045),
        Fill = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        SnapsToDevicePixels = true
    });
    grid.UseLayoutRounding = true;
    grid.SnapsToDevicePixels = true;
    return grid;
}

/// <summary>
/// Points are in unit space, and Stretch.Fill scales them to the polygon's inset size: apex at top
/// centre, base along the bottom edge.
/// </summary>
private static FrameworkElement CreateTrianglePreview(double width, double height, Brush brush)
{
    var inset = GetOverlayExportInset((int)Math.Round(width), (int)Math.Round(height));
    var polygon = new Polygon
    {
        Width = Math.Max(8, width - (inset * 2)),
        Height = Math.Max(8, height - (inset * 2)),
        Stroke = brush,
        StrokeThickness = Math.Max(3, Math.Min(width, height) * 0.045),
        Fill = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Stretch = Stretch.Fill,
        SnapsToDevicePixels = true,
        Points =
        [
            new Point(0.5, 0),
            new Point(1, 1),
            new Point(0, 1)
        ]
    };

    var grid = new Grid
    {
        Width = width,
        Height = height
    };
    grid.Children.Add(polygon);

    grid.UseLayoutRounding = true;
    grid.SnapsToDevicePixels = true;
    return grid;
}

/// <summary>
/// The arrow is a filled path with no stroke. Its unit-space geometry is stretched to the inset box
/// and points right before any flip or rotation.
/// </summary>
private static FrameworkElement CreateArrowPreview(double width, double height, Brush brush)
{
    var inset = GetOverlayExportInset((int)Math.Round(width), (int)Math.Round(height));
    var grid = new Grid
    {
        Width = width,
        Height = height
    };

    var path = new Path
    {
        Width = Math.Max(8, width - (inset * 2)),
        Height = Math.Max(8, height - (inset * 2)),
        Stretch = Stretch.Fill,
        Fill = brush,
        Stroke = null,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        SnapsToDevicePixels = true
    };
    path.Data = Geometry.Parse("M 0.08,0.45 L 0.72,0.45 L 0.72,0.28 L 1,0.5 L 0.72,0.72 L 0.72,0.55 L 0.08,0.55 Z");

    grid.Children.Add(path);
    grid.UseLayoutRounding = true;
    grid.SnapsToDevicePixels = true;
    return grid;
}

/// <summary>
/// The editor is used only for a selected item whose id matches the pending-focus or active-editor
/// id; otherwise the outlined static display is returned.
/// </summary>
private FrameworkElement CreateTextOverlayPreview(OverlayItem item, double width, double height, Brush brush, bool isSelected)
{
    var textValue = item.Text ?? string.Empty;
    var fontSize = GetOverlayPreviewTextFontSize(item, height);
    // A null, empty or whitespace font name falls back to Segoe UI.
    var fontFamily = new FontFamily(string.IsNullOrWhiteSpace(item.FontFamilyName) ? "Segoe UI" : item.FontFamilyName);
    var strokeThickness = GetOverlayPreviewStrokeThickness(item);
    var shouldOpenEditor = isSelected && ((_pendingTextOverlayFocusId == item.Id) || (_activeTextOverlayEditorId == item.Id));
    if (!shouldOpenEditor)
    {
        return BuildPreviewTextDisplay(textValue, width, fontSize, fontFamily, brush, ParseBrush(item.StrokeColorHex), strokeThickness);
    }
    // Height is at least 1.12 × font size, so a single line is not clipped when the overlay box is
    // shorter.
    var editor = new TextBox
    {
        Text = textValue,
        Foreground = brush,
        CaretBrush = brush,
        SelectionBrush = new SolidColorBrush(Color.FromArgb(90, 58, 141, 255)),
        Background = Brushes.Transparent,
        BorderBrush = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        FontWeight = FontWeights.Bold,
        FontFamily = fontFamily,
        FontSize = fontSize,
        TextWrapping = TextWrapping.NoWrap,
        AcceptsReturn = true,
        Width = width,
        Height = Math.Max(height, fontSize * 1.12),
        MinHeight = Math.Max(height, fontSize * 1.12),
        Padding = new Thickness(0),
        Margin = new Thickness(0),
        Tag = item,
        UseLayoutRounding = true,
        SnapsToDevicePixels = true,
        VerticalContentAlignment = VerticalAlignment.Center
    };
    // Spell checking is turned off so no underlines appear over the preview text.
    System.Windows.Controls.SpellCheck.SetIsEnabled(editor, false);

    editor.TextChanged += OverlayTextEditor_TextChanged;
    editor.PreviewMouseLeftButtonDown += OverlayTextEditor_PreviewMouseLeftButtonDown;
    editor.Loaded += OverlayTextEditor_Loaded;
    editor.GotKeyboardFocus += OverlayTextEditor_GotKeyboardFocus;
    editor.LostKeyboardFocus += OverlayTextEditor_LostKeyboardFocus;
    System.Windows.Media.TextOptions.SetTextFormattingMode(editor, TextFormattingMode.Display);
    System.Windows.Media.TextOptions.SetTextRenderingMode(editor, System.Windows.Media.TextRenderingMode.ClearType);

    return editor;
}

/// <summary>
/// Scales the item's font size by canvas height / metadata height, with an 18 floor: size 48 on a
/// 1080-high source in a 540-high canvas gives 24. If either height is unknown, it uses the item
/// size, or 55% of the box height when the size is unset, capped at 220.
/// </summary>
private double GetOverlayPreviewTextFontSize(OverlayItem item, double fallbackHeight)
{
    if (_metadata.Height <= 0 || OverlayPreviewCanvas.ActualHeight <= 0)
    {
        return Math.Max(18, Math.Min(220, item.TextFontSize > 0 ? item.TextFontSize : fallbackHeight * 0.55));
    }

    var previewScale = OverlayPreviewCanvas.ActualHeight / _metadata.Height;
    return Math.Max(18, item.TextFontSize * previewScale);
}

/// <summary>
/// Thickness at or below 0.05 means no outline. Otherwise it is scaled like the font size and
/// clamped to 0.75–18.
/// </summary>
private double GetOverlayPreviewStrokeThickness(OverlayItem item)
{
    if (item.StrokeThickness <= 0.05)
    {
        return 0;
    }

    if (_metadata.Height <= 0 || OverlayPreviewCanvas.ActualHeight <= 0)
    {
        return Math.Max(0.75, Math.Min(18, item.StrokeThickness));
    }

    var previewScale = OverlayPreviewCanvas.ActualHeight / _metadata.Height;
    return Math.Max(0.75, Math.Min(18, item.StrokeThickness * previewScale));
}

/// <summary>
/// Fakes an outline by drawing the text eight times in the stroke brush, shifted by the thickness,
/// then the fill layer last. A Grid draws later children on top, so the fill covers the middle.
/// </summary>
private static FrameworkElement BuildPreviewTextDisplay(string? textValue, double width, double fontSize, FontFamily fontFamily, Brush fillBrush, Brush strokeBrush, double strokeThickness)
{
    var rootGrid = new Grid
    {
        Width = width,
        SnapsToDevicePixels = true,
        UseLayoutRounding = true
    };

    if (strokeThickness > 0.05)
    {
        // Only left and top margins are set, so each layer is shifted by those amounts. With
        // distance 2 the copies sit at (±2, 0), (0, ±2) and (±2, ±2).
        var offsets = GetStrokeOffsets(Math.Max(0.75, Math.Min(18, strokeThickness)));
        foreach (var offset in offsets)
        {
            rootGrid.Children.Add(CreatePreviewTextLayer(textValue, width, fontSize, fontFamily, strokeBrush, offset));
        }
    }

    rootGrid.Children.Add(CreatePreviewTextLayer(textValue, width, fontSize, fontFamily, fillBrush, new Thickness(0)));
    return rootGrid;
}

private static IEnumerable<Thickness> GetStrokeOffsets(double distance)
{
    yield return new Thickness(-distance, 0, 0, 0);
    yield return new Thickness(distance, 0, 0, 0);
    yield return new Thickness(0, -distance, 0, 0);
    yield return new Thickness(0, distance, 0, 0);
    yield return new Thickness(-distance, -distance, 0, 0);
    yield return new Thickness(distance, -distance, 0, 0);
    yield return new Thickness(-distance, distance, 0, 0);
    yield return new Thickness(distance, distance, 0, 0);
}

/// <summary>
/// A fixed LineHeight of 1.02 × font size with BlockLineHeight gives every layer identical line
/// spacing, keeping the outline copies aligned with the fill.
/// </summary>
private static TextBlock CreatePreviewTextLayer(string? textValue, double width, double fontSize, FontFamily fontFamily, Brush brush, Thickness margin)
{
    var layer = new TextBlock
    {
        Text = textValue,
        Foreground = brush,
        FontWeight = FontWeights.Bold,
        FontFamily = fontFamily,
        FontSize = fontSize,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.None,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        LineHeight = fontSize * 1.02,
        Width = width,
        Margin = margin,
        SnapsToDevicePixels = true
    };
    System.Windows.Media.TextOptions.SetTextFormattingMode(layer, TextFormattingMode.Display);
    System.Windows.Media.TextOptions.SetTextRenderingMode(layer, System.Windows.Media.TextRenderingMode.ClearType);
    return layer;
}

/// <summary>
/// The editor's Tag may be the item itself, as set above, or a PreviewTextEditorContext wrapping
/// it; any other value yields null.
/// </summary>
private static OverlayItem? GetOverlayItemFromTextEditor(TextBox editor)
{
    return editor.Tag switch
    {
        OverlayItem item => item,
        PreviewTextEditorContext context => context.Item,
        _ => null
    };
}
}
