/*
 * Builds the WPF pieces of the editing timeline: the buttons on each layer row, the time ruler and
 * guide lines, the loop and speed-range overlays, and the clip bars. Every drawing method places a
 * time by multiplying it by the given timeline width and dividing by GetTimelineDuration, so each
 * one returns early when that duration is zero or negative. The ruler and the guides use the same
 * major, medium and minor step tables, so ruler ticks fall on guide lines. Zoom is a slider value
 * from 0 to 2, mapped in two pieces to a factor that GetTimelinePixelWidth multiplies in. Clip
 * bars take their position from CalculateTimelineClipGeometry and carry tags and mouse handlers
 * for dragging and resizing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VideoLoopCutter;

public partial class MainWindow
{
    private Button CreateTimelineLayerVisibilityButton(object item)
    {
        // The token arm must stay first because it compares the object by reference before any
        // type pattern can match it. Items of any other type count as visible.
        var hidden = item switch
        {
            _ when item == MainVideoTimelineSelectionToken => _mainVideoIsHidden,
            VideoTrackItem video => video.IsHidden,
            OverlayItem overlay => overlay.IsHidden,
            _ => false
        };

        // The tooltip names the action a click will perform, so a hidden layer offers "Mostrar
        // capa". Tag carries the layer item for the click handler.
        var button = new Button
        {
            Width = 28,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(0),
            ToolTip = hidden ? "Mostrar capa" : "Ocultar capa",
            Tag = item,
            Content = CreateTimelineEyeIcon(hidden),
            Background = hidden ? ParseBrush("#1A2234") : ParseBrush("#203248"),
            BorderBrush = hidden ? ParseBrush("#4F677B") : ParseBrush("#6EB8FF")
        };
        button.Click += TimelineLayerVisibilityButton_Click;
        return button;
    }

    /// <summary>
    /// Draws an eye in a 14×14 grid: an outer 12×8 ellipse and a 3.5 px pupil. Both are dimmed when
    /// the layer is hidden.
    /// </summary>
    private UIElement CreateTimelineEyeIcon(bool isHidden)
    {
        var root = new Grid { Width = 14, Height = 14 };
        root.Children.Add(new Ellipse
        {
            Width = 12,
            Height = 8,
            Stroke = isHidden ? ParseBrush("#8FA4B7") : ParseBrush("#BEE6FF"),
            StrokeThickness = 1.2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        root.Children.Add(new Ellipse
        {
            Width = 3.5,
            Height = 3.5,
            Fill = isHidden ? ParseBrush("#8FA4B7") : ParseBrush("#BEE6FF"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // A hidden layer also gets a red slash from bottom-left (1, 12.5) to top-right (13, 1.5),
        // which crosses the eye.
        if (isHidden)
            root.Children.Add(new Line
            {
                X1 = 1,
                Y1 = 12.5,
                X2 = 13,
                Y2 = 1.5,
                Stroke = ParseBrush("#FF7E7E"),
                StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            });
        return root;
    }

    private UIElement CreateTimelineLayerOpacityButton(object item)
    {
        // Reads the same three kinds of layer as the visibility button. Anything else shows as
        // fully opaque (1.0).
        var opacity = item switch
        {
            _ when item == MainVideoTimelineSelectionToken => _mainVideoOpacity,
            VideoTrackItem video => video.Opacity,
            OverlayItem overlay => overlay.Opacity,
            _ => 1.0
        };
        var root = new Grid { Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Top };
        // Shows the opacity as a rounded percentage: for example, 0.374 becomes "37%".
        var toggleButton = new ToggleButton
        {
            Content = $"{Math.Round(opacity * 100):0}%",
            MinWidth = 46,
            Height = 24,
            Padding = new Thickness(7, 2, 7, 2),
            Tag = item,
            ToolTip = "Ajustar transparencia"
        };
        root.Children.Add(toggleButton);
        // The slider's minimum is 0.05, so this control cannot make a layer fully transparent. Tag
        // pairs the layer with the toggle button, so the value-changed handler receives both.
        var slider = new Slider
        {
            Minimum = 0.05,
            Maximum = 1,
            Value = opacity,
            TickFrequency = 0.05,
            SmallChange = 0.05,
            LargeChange = 0.1,
            IsSnapToTickEnabled = false,
            Width = 120,
            Tag = (item, toggleButton)
        };
        slider.ValueChanged += TimelineLayerOpacitySlider_ValueChanged;
        var popup = new Popup
        {
            PlacementTarget = toggleButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = ParseBrush("#162533"),
                BorderBrush = ParseBrush("#4B6B86"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Transparencia",
                            FontSize = 10,
                            FontWeight = FontWeights.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0, 0, 0, 8)
                        },
                        slider
                    }
                }
            }
        };
        // Keeps the toggle and the popup in step. StaysOpen = false closes the popup on an outside
        // click, and the Closed handler then unchecks the toggle. Without that, the next click
        // would uncheck it instead of reopening the popup.
        toggleButton.Checked += (_, _) => popup.IsOpen = true;
        toggleButton.Unchecked += (_, _) => popup.IsOpen = false;
        popup.Closed += (_, _) => toggleButton.IsChecked = false;
        // Returns the wrapping grid, not the toggle, so the grid's right margin spaces it from the
        // next button.
        return root;
    }

    private Button CreateTimelineLayerOrderButton(object item, int direction)
    {
        // A negative direction moves the layer up (↑) and any other value moves it down. The
        // button is disabled when the move is not possible, and Tag hands both values to the click
        // handler.
        var canMove = CanMoveTimelineLayer(item, direction);
        var button = new Button
        {
            Content = direction < 0 ? "↑" : "↓",
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(0),
            Tag = (item, direction),
            ToolTip = direction < 0 ? "Subir capa" : "Bajar capa",
            IsEnabled = canMove
        };
        button.Click += TimelineLayerOrderButton_Click;
        return button;
    }

    private double GetTimelinePixelWidth()
    {
        // Uses the viewport width once layout has measured it, otherwise ActualWidth, otherwise 0
        // when there is no scroll viewer. The lifted comparison with a null viewer yields false.
        var viewportWidth = TimelineRowsScrollViewer?.ViewportWidth > 0
            ? TimelineRowsScrollViewer.ViewportWidth
            : TimelineRowsScrollViewer?.ActualWidth ?? 0;
        // The base width is never below 760. The zoom result is clamped to 240–200000; for
        // example, a 1200 px viewport gives 1174, and at zoom 2 that becomes 2348. A base of 760
        // at zoom 0.2 gives 152, which is raised to 240.
        var baseWidth = Math.Max(760, viewportWidth - 26);
        return Math.Clamp(baseWidth * _timelineZoom, 240, 200000);
    }

    /// <summary>
    /// Piecewise linear mapping: slider 0–1 covers zoom 0.2–1 and slider 1–2 covers zoom 1–20. This
    /// gives the zoomed-out half finer control. For example, 0.5 → 0.6 and 1.5 → 10.5.
    /// </summary>
    private static double GetTimelineZoomForSliderValue(double sliderValue)
    {
        var normalized = Math.Clamp(sliderValue, 0, 2);
        return normalized <= 1
            ? 0.2 + (normalized * 0.8)
            : 1 + ((normalized - 1) * 19);
    }

    /// <summary>
    /// Inverse of GetTimelineZoomForSliderValue over the same two pieces. For example, zoom 10.5 →
    /// 1 + 9.5/19 = 1.5, and zoom 0.6 → 0.4/0.8 = 0.5.
    /// </summary>
    private static double GetTimelineZoomSliderValueForZoom(double zoom)
    {
        var clamped = Math.Clamp(zoom, 0.2, 20.0);
        return clamped <= 1
            ? (clamped - 0.2) / 0.8
            : 1 + ((clamped - 1) / 19);
    }

    private void DrawTimelineTicks(Canvas canvas, double timelineWidth)
    {
        var timelineDuration = GetTimelineDuration();
        if (timelineDuration <= TimeSpan.Zero)
            return;
        var majorStepSeconds = GetMajorTickStepSeconds(timelineWidth);
        var mediumStepSeconds = GetMediumTickStepSeconds(majorStepSeconds);
        // When medium ticks are at least 78 px apart, every medium tick gets a label. Otherwise
        // labels go on every second medium step, capped at the major step. For example, 40 px
        // spacing with medium 2 s and major 10 s gives labels every 4 s.
        var mediumPixelStep = timelineWidth / timelineDuration.TotalSeconds * mediumStepSeconds;
        var labelStepSeconds = mediumPixelStep >= 78 ? mediumStepSeconds : Math.Min(majorStepSeconds, mediumStepSeconds * 2);
        var lastLabelRight = double.NegativeInfinity;

        // The 0.001 slack lets the loop reach the exact end time even though repeated
        // floating-point additions of the step may overshoot it slightly.
        for (double seconds = 0; seconds <= timelineDuration.TotalSeconds + 0.001; seconds += mediumStepSeconds)
        {
            var x = timelineWidth * seconds / timelineDuration.TotalSeconds;
            var isMajor = IsTimelineStepAligned(seconds, majorStepSeconds);
            // Here "medium" means a non-major tick that falls on the label step. Major ticks start
            // higher (Y 18 rather than 24) and are drawn brighter.
            var isMedium = !isMajor && IsTimelineStepAligned(seconds, labelStepSeconds);
            canvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = isMajor ? 18 : 24,
                Y2 = canvas.Height,
                Stroke = isMajor ? ParseBrush("#7FB4E8") : ParseBrush("#4C7290"),
                StrokeThickness = isMajor ? 1.35 : 0.95,
                Opacity = isMajor ? 0.9 : 0.6
            });

            if (!isMajor && !isMedium)
                continue;

            var label = new TextBlock
            {
                Text = FormatRulerTime(TimeSpan.FromSeconds(seconds), isMajor ? majorStepSeconds : labelStepSeconds),
                FontSize = isMajor ? 11 : 9,
                Foreground = isMajor ? ParseBrush("#E4F0FA") : ParseBrush("#9EB8CE"),
                FontWeight = isMajor ? FontWeights.SemiBold : FontWeights.Medium
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The label is measured before it is added so its width is known. Its left edge sits 4
            // px right of the tick and is clamped so the label never spills past either canvas
            // edge.
            var labelWidth = Math.Max(24, label.DesiredSize.Width);
            var labelLeft = Math.Max(0, Math.Min(timelineWidth - labelWidth, x + 4));
            // A non-major label is dropped when it would start within 8 px of the previous label's
            // right edge. Major labels are always drawn.
            if (!isMajor && labelLeft <= lastLabelRight + 8)
                continue;

            Canvas.SetLeft(label, labelLeft);
            Canvas.SetTop(label, isMajor ? 0 : 2);
            canvas.Children.Add(label);
            lastLabelRight = labelLeft + labelWidth;
        }
    }

    private void DrawTimelineGuides(Canvas canvas, double timelineWidth, double height, double opacity)
    {
        var timelineDuration = GetTimelineDuration();
        if (timelineDuration <= TimeSpan.Zero)
            return;
        var majorStepSeconds = GetMajorTickStepSeconds(timelineWidth);
        var mediumStepSeconds = GetMediumTickStepSeconds(majorStepSeconds);
        var minorStepSeconds = GetMinorTickStepSeconds(mediumStepSeconds);
        // Draws one line at every minor step across the full height in three tiers. The passed
        // opacity is raised by 0.14 for major lines and 0.06 for medium ones.
        for (double seconds = 0; seconds <= timelineDuration.TotalSeconds + 0.001; seconds += minorStepSeconds)
        {
            var x = timelineWidth * seconds / timelineDuration.TotalSeconds;
            var isMajor = IsTimelineStepAligned(seconds, majorStepSeconds);
            var isMedium = !isMajor && IsTimelineStepAligned(seconds, mediumStepSeconds);
            canvas.Children.Add(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = 0,
                Y2 = height,
                Stroke = isMajor ? ParseBrush("#3D5770") : isMedium ? ParseBrush("#2E4C63") : ParseBrush("#24394A"),
                StrokeThickness = isMajor ? 1.1 : isMedium ? 0.9 : 0.7,
                Opacity = isMajor ? opacity + 0.14 : isMedium ? opacity + 0.06 : opacity
            });
        }
    }

    /// <summary>
    /// Uses a tolerance on the ratio, so accumulated float drift still counts as aligned. For
    /// example, 4.5 s with a 1.5 s step gives ratio 3, which is aligned. A zero or negative step
    /// never aligns.
    /// </summary>
    private static bool IsTimelineStepAligned(double seconds, double step)
    {
        if (step <= 0)
            return false;
        var ratio = seconds / step;
        return Math.Abs(ratio - Math.Round(ratio)) < 0.001;
    }

    /// <summary>
    /// Maps the major step to a medium step by thresholds. For example, major 300 → 60, major 10 →
    /// 2, and anything below 5 → 0.5.
    /// </summary>
    private static double GetMediumTickStepSeconds(double majorStep) => majorStep switch
    {
        >= 600 => 120,
        >= 300 => 60,
        >= 60 => 15,
        >= 30 => 5,
        >= 10 => 2,
        >= 5 => 1,
        _ => 0.5
    };

    /// <summary>
    /// Same scheme one level down. For example, medium 15 → 5, medium 2 → 0.5, and medium 1 or 0.5
    /// → 0.25.
    /// </summary>
    private static double GetMinorTickStepSeconds(double mediumStep) => mediumStep switch
    {
        >= 120 => 30,
        >= 60 => 15,
        >= 15 => 5,
        >= 5 => 1,
        >= 2 => 0.5,
        _ => 0.25
    };

    private void AddRangeSelectionDecoration(Canvas canvas, double timelineWidth, double height)
    {
        var timelineDuration = GetTimelineDuration();
        // Both local helpers read the captured timelineDuration. They are only called after the
        // zero-duration check below, so they never divide by zero.
        void AddMarker(TimeSpan? point, string colorHex)
        {
            if (point == null)
                return;
            var x = timelineWidth * point.Value.TotalSeconds / timelineDuration.TotalSeconds;
            canvas.Children.Add(CreateMarkerLine(x, height, colorHex));
        }

        void AddRange(TimeSpan? start, TimeSpan? end, string fillHex, string strokeHex)
        {
            // Ranges that are missing an end, empty (end equal to start) or reversed are not
            // drawn.
            if (start == null || end == null || end.Value <= start.Value)
                return;
            var left = timelineWidth * start.Value.TotalSeconds / timelineDuration.TotalSeconds;
            var right = timelineWidth * end.Value.TotalSeconds / timelineDuration.TotalSeconds;
            var rect = new Rectangle
            {
                Width = Math.Max(4, right - left),
                Height = Math.Max(10, height - 10),
                Fill = (Brush)new BrushConverter().ConvertFrom(fillHex)!,
                Stroke = ParseBrush(strokeHex),
                StrokeThickness = 1,
                RadiusX = 8,
                RadiusY = 8,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, 5);
            canvas.Children.Add(rect);
        }

        if (timelineDuration <= TimeSpan.Zero)
            return;

        // Each loop mark draws its own dashed line even when the other mark is unset, so a
        // half-set loop is still visible.
        if (_markA != null)
        {
            var x = timelineWidth * _markA.Value.TotalSeconds / timelineDuration.TotalSeconds;
            canvas.Children.Add(CreateMarkerLine(x, height, "#7FD4FF"));
        }
        if (_markB != null)
        {
            var x = timelineWidth * _markB.Value.TotalSeconds / timelineDuration.TotalSeconds;
            canvas.Children.Add(CreateMarkerLine(x, height, "#FFD27F"));
        }
        // From here on both loop marks are read with the null-forgiving operator. This method
        // therefore depends on HasRangeSelection returning true only when _markA and _markB both
        // have values.
        if (!HasRangeSelection())
            return;
        var timelineLeft = timelineWidth * _markA!.Value.TotalSeconds / timelineDuration.TotalSeconds;
        var timelineRight = timelineWidth * _markB!.Value.TotalSeconds / timelineDuration.TotalSeconds;
        // The loop box is inset 5 px top and bottom and is at least 4 px wide. It ignores hit
        // testing so clicks reach the clip bars beneath it.
        var rect = new Rectangle
        {
            Width = Math.Max(4, timelineRight - timelineLeft),
            Height = Math.Max(10, height - 10),
            Fill = new SolidColorBrush(Color.FromArgb(56, 84, 183, 255)),
            Stroke = ParseBrush("#8BD6FF"),
            StrokeThickness = 1,
            RadiusX = 8,
            RadiusY = 8,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, timelineLeft);
        Canvas.SetTop(rect, 5);
        canvas.Children.Add(rect);
        // The slow- and fast-motion marks and ranges are drawn only when a loop range exists, and
        // they are layered above the loop box.
        AddMarker(_slowMotionMarkA, "#6FA8FF");
        AddMarker(_slowMotionMarkB, "#E9B56A");
        AddRange(_slowMotionMarkA, _slowMotionMarkB, "#244A7A55", "#85B8FF");
        AddMarker(_fastMotionMarkA, "#5FD09D");
        AddMarker(_fastMotionMarkB, "#E6D46B");
        AddRange(_fastMotionMarkA, _fastMotionMarkB, "#205E4B55", "#8BE0B0");
    }

    /// <summary>
    /// Dashed vertical line inset 2 px from top and bottom. It ignores hit testing so it never
    /// intercepts mouse input.
    /// </summary>
    private static Line CreateMarkerLine(double x, double height, string colorHex) =>
        new()
        {
            X1 = x,
            Y1 = 2,
            X2 = x,
            Y2 = height - 2,
            Stroke = ParseBrush(colorHex),
            StrokeThickness = 1.2,
            StrokeDashArray = [4, 3],
            IsHitTestVisible = false
        };

    private void AddTimelineClip(Canvas canvas, double timelineWidth, TimelineClipDescriptor descriptor)
    {
        var timelineDuration = GetTimelineDuration();
        if (timelineDuration <= TimeSpan.Zero)
            return;
        // Passing TimelineDragMode.None means a rendered bar never gets the resize-start shift
        // that CalculateTimelineClipGeometry applies while dragging.
        var geometry = CalculateTimelineClipGeometry(timelineWidth, timelineDuration, descriptor.Start, descriptor.End, descriptor.Item, TimelineDragMode.None);
        var left = geometry.Left;
        var width = geometry.Width;
        var border = new Border
        {
            Width = width,
            Height = Math.Max(22, TimelineLaneHeight - 6),
            Background = descriptor.Fill,
            BorderBrush = descriptor.IsSelected ? Brushes.White : descriptor.Stroke,
            BorderThickness = descriptor.IsSelected ? new Thickness(2) : new Thickness(1.2),
            CornerRadius = new CornerRadius(8),
            Tag = descriptor.Item,
            Cursor = descriptor.Item is VideoTimingEffect ? Cursors.Hand : Cursors.SizeAll,
            Effect = descriptor.IsSelected ? CreateTimelineClipGlow(true) : null
        };
        border.MouseLeftButtonDown += TimelineBar_MouseLeftButtonDown;
        border.MouseEnter += TimelineBar_MouseEnter;
        border.MouseMove += TimelineBar_MouseMove;
        border.MouseLeftButtonUp += TimelineBar_MouseLeftButtonUp;
        border.LostMouseCapture += TimelineBar_LostMouseCapture;
        border.MouseLeave += TimelineBar_MouseLeave;
        // Only audio bars react to the mouse wheel. PreviewMouseWheel lets the bar handle the
        // wheel before the scroll viewer sees it.
        if (descriptor.Item is AudioTrackItem)
            border.PreviewMouseWheel += TimelineAudioClip_PreviewMouseWheel;

        // Three columns: the resize handles sit in the two auto columns, and the label sits in the
        // star column between them. When resizing is not allowed, the auto columns collapse to
        // zero width.
        var textPanel = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
        textPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        textPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        textPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (descriptor.AllowResize)
        {
            var startHandle = CreateClipHandle(true);
            textPanel.Children.Add(startHandle);
            var endHandle = CreateClipHandle(false);
            Grid.SetColumn(endHandle, 2);
            textPanel.Children.Add(endHandle);
        }

        var title = new TextBlock
        {
            Text = descriptor.Title,
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        FrameworkElement content;
        // The label shrinks with the bar: at 168 px or more it shows the title and subtitle, from
        // 110 px the title only, and below that a shortened title. The tooltip always carries the
        // full title and subtitle.
        if (width >= 168)
        {
            var layout = new Grid
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.Children.Add(title);

            var subtitle = new TextBlock
            {
                Text = descriptor.Subtitle,
                FontSize = 9,
                Foreground = ParseBrush("#E4F5FF"),
                Opacity = 0.95,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(subtitle, 1);
            layout.Children.Add(subtitle);
            content = layout;
        }
        else if (width >= 110)
        {
            title.Margin = new Thickness(8, 0, 8, 0);
            content = title;
        }
        else
        {
            content = new TextBlock
            {
                Text = ShortenLabelSafe(descriptor.Title, 3),
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        content.ToolTip = $"{descriptor.Title} | {descriptor.Subtitle}";
        Grid.SetColumn(content, 1);
        textPanel.Children.Add(content);
        border.Child = textPanel;
        Canvas.SetLeft(border, left);
        // Centres the bar vertically in its lane, never closer than 4 px to the top. The bar
        // height is at least 22 px.
        Canvas.SetTop(border, Math.Max(4, (TimelineLaneHeight - border.Height) / 2));
        canvas.Children.Add(border);
    }

    private (double Left, double Width) CalculateTimelineClipGeometry(double canvasWidth, TimeSpan timelineDuration, TimeSpan start, TimeSpan end, object clipItem, TimelineDragMode dragMode)
    {
        if (canvasWidth <= 0 || timelineDuration <= TimeSpan.Zero)
            return (0, 0);

        // Clamps the start to zero or later and the end to the start or later, so a reversed clip
        // gets zero raw width rather than a negative one.
        var clampedStart = Math.Max(0, start.TotalSeconds);
        var clampedEnd = Math.Max(clampedStart, end.TotalSeconds);
        var left = canvasWidth * clampedStart / timelineDuration.TotalSeconds;
        var right = canvasWidth * clampedEnd / timelineDuration.TotalSeconds;
        var rawWidth = Math.Max(1, right - left);
        // The minimum width is 18 px at zoom 1 or above and shrinks with zoom, but never below 10
        // px. For example, zoom 0.5 gives 9, which is raised to 10.
        var minWidth = Math.Max(10, 18 * Math.Min(1.0, _timelineZoom));
        var width = Math.Max(minWidth, rawWidth);
        var adjustedLeft = left;
        // When the item's start edge is being dragged and the minimum width has widened the bar,
        // the bar grows leftward so its right edge stays on the true end. For example, on a 1000
        // px canvas for 100 s, a clip from 10 to 10.5 s has left 100, right 105 and width 18, so
        // its left moves to 87.
        if (_timelineDragItem == clipItem && dragMode == TimelineDragMode.ResizeStart && width > rawWidth)
            adjustedLeft = right - width;

        // Keeps the whole bar inside the canvas. For example, a clip from 99.8 to 100 s has left
        // 998 and width 18, so it is pulled back to 982.
        var maxLeft = Math.Max(0, canvasWidth - width);
        adjustedLeft = Math.Max(0, Math.Min(maxLeft, adjustedLeft));
        return (adjustedLeft, width);
    }

    private static UIElement CreateClipHandle(bool leading)
    {
        // The 14 px grab area extends 6 px past the bar edge through a negative margin. Its
        // transparent background makes the whole area hit-testable. Its mouse-down bubbles to the
        // parent bar's handler, and the tag string names the edge being resized.
        var root = new Grid
        {
            Width = 14,
            HorizontalAlignment = leading ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Margin = leading ? new Thickness(-6, 2, 0, 2) : new Thickness(0, 2, -6, 2),
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeWE,
            Tag = leading ? "TimelineResizeStart" : "TimelineResizeEnd"
        };
        // Only the 3 px grip is visible. It ignores hit testing so events land on the tagged grid.
        root.Children.Add(new Border
        {
            Width = 3,
            HorizontalAlignment = leading ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            IsHitTestVisible = false
        });
        return root;
    }

    private static System.Windows.Media.Effects.Effect CreateTimelineClipGlow(bool selected)
    {
        // A shadow depth of 0 centres the shadow under the bar, so it shows as an even glow around
        // all edges.
        return new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = selected ? Color.FromRgb(95, 173, 255) : Color.FromRgb(58, 141, 255),
            BlurRadius = selected ? 18 : 14,
            ShadowDepth = 0,
            Opacity = selected ? 0.85 : 0.72
        };
    }
}
