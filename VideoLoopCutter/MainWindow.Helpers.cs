/*
 * Shared helpers of the editor window: brushes from hex text, the status bar, time and number
 * text in both directions, clamping, label shortening, tool and temp folder lookup, the overlay
 * geometry used by both the preview and the export, and the small selection tests that the
 * handlers ask before they act.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Text that is not a colour gives a transparent brush. Brushes are frozen so they can be
    /// shared between elements.
    /// </summary>
    private static SolidColorBrush ParseBrush(string? hex)
    {
        Color color;
        try
        {
            color = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? "#00000000" : hex.Trim());
        }
        catch (FormatException)
        {
            color = Colors.Transparent;
        }

        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void SetStatus(string message, StatusTone tone = StatusTone.Neutral)
    {
        StatusTextBlock.Text = message;
        StatusTextBlock.ToolTip = message;
        StatusIndicatorEllipse.Fill = ParseBrush(tone switch
        {
            StatusTone.Success => "#4CD68A",
            StatusTone.Error => "#FF6B6B",
            _ => "#7BC8FF"
        });
    }

    private void SetStatusToolTip(string message)
    {
        TopBarStatusBorder.ToolTip = message;
    }

    private static string FormatTime(TimeSpan time)
    {
        return (time < TimeSpan.Zero ? TimeSpan.Zero : time).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Numbers for ffmpeg filter graphs always use a dot and at most six decimals.
    /// </summary>
    private static string FormatFilterNumber(double value)
    {
        return value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static TimeSpan ClampTime(TimeSpan value)
    {
        return value < TimeSpan.Zero ? TimeSpan.Zero : value;
    }

    /// <summary>
    /// A maximum below the minimum gives the minimum.
    /// </summary>
    private static TimeSpan ClampTime(TimeSpan value, TimeSpan minimum, TimeSpan maximum)
    {
        if (value > maximum)
        {
            value = maximum;
        }

        return value < minimum ? minimum : value;
    }

    /// <summary>
    /// Accepts the TimeFormats patterns, so "1:05.250" is 65.25 s, and plain seconds such as "12,5".
    /// </summary>
    private static bool TryParseTime(string? text, out TimeSpan time)
    {
        var trimmed = text?.Trim() ?? string.Empty;
        if (TimeSpan.TryParseExact(trimmed, TimeFormats, CultureInfo.InvariantCulture, out time))
        {
            return true;
        }

        if (TryParseDouble(trimmed, out var seconds) && seconds >= 0 && seconds < TimeSpan.MaxValue.TotalSeconds)
        {
            time = TimeSpan.FromSeconds(seconds);
            return true;
        }

        time = TimeSpan.Zero;
        return false;
    }

    /// <summary>
    /// Both the comma and the dot are read as the decimal separator.
    /// </summary>
    private static bool TryParseDouble(string? text, out double value)
    {
        return double.TryParse(
            (text ?? string.Empty).Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value) && double.IsFinite(value);
    }

    /// <summary>
    /// A stored source length shorter than the part in use is raised to offset plus duration, so
    /// trims never run past what the clip already shows.
    /// </summary>
    private static TimeSpan NormalizeSourceTotalDuration(TimeSpan sourceDuration, TimeSpan sourceOffset, TimeSpan duration)
    {
        var used = ClampTime(sourceOffset) + ClampTime(duration);
        return sourceDuration > used ? sourceDuration : used;
    }

    private static string ShortenLabelSafe(string? value, int maxLength)
    {
        var text = value ?? string.Empty;
        if (maxLength <= 0)
        {
            return string.Empty;
        }

        if (text.Length <= maxLength)
        {
            return text;
        }

        return maxLength == 1 ? text[..1] : text[..(maxLength - 1)] + "…";
    }

    private static string QuoteArgument(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// A subfolder of the user's temp folder, created when missing.
    /// </summary>
    private static string GetWritableAppTempFolder(string subfolder)
    {
        var folder = Path.Combine(Path.GetTempPath(), AppVendorFolderName, AppDataFolderName, subfolder);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Looks next to the program, then in its tools subfolder, then in each folder on PATH; null
    /// when the tool is in none of them.
    /// </summary>
    private static string? ResolveToolPath(string fileName)
    {
        var folders = new List<string> { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "tools") };
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return folders
            .Select(folder => Path.Combine(folder.Trim('"'), fileName))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Margin kept between a shape overlay's outline and its box, 4.5% of the shorter side and
    /// never under 8 px, so the stroke is not cut at the edge.
    /// </summary>
    private static double GetOverlayExportInset(int width, int height)
    {
        return Math.Max(8, Math.Min(width, height) * 0.045);
    }

    /// <summary>
    /// Scale that keeps a box rotated by the given angle inside its own unrotated bounds: 1 at 0°
    /// or 180°, and for a square at 45° 1/√2.
    /// </summary>
    private static double GetOverlayExportFitScale(int width, int height, double rotationDegrees)
    {
        if (width <= 0 || height <= 0)
        {
            return 1;
        }

        var radians = rotationDegrees * Math.PI / 180.0;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));
        var rotatedWidth = width * cos + height * sin;
        var rotatedHeight = width * sin + height * cos;
        return Math.Min(1, Math.Min(width / rotatedWidth, height / rotatedHeight));
    }

    /// <summary>
    /// Pushes one transform, so the caller pops once: flip and fit scale, then rotation, both about
    /// the box centre, as the preview does.
    /// </summary>
    private static void PushOverlayExportTransform(DrawingContext context, OverlayItem item, int width, int height)
    {
        var fitScale = GetOverlayExportFitScale(width, height, item.RotationDegrees);
        var matrix = Matrix.Identity;
        matrix.Translate(-width / 2.0, -height / 2.0);
        matrix.Scale((item.IsFlippedHorizontally ? -1 : 1) * fitScale, fitScale);
        matrix.Rotate(item.RotationDegrees);
        matrix.Translate(width / 2.0, height / 2.0);
        context.PushTransform(new MatrixTransform(matrix));
    }

    private static string OverlayKindLabel(OverlayKind kind)
    {
        return kind switch
        {
            OverlayKind.Image => "Imagen",
            OverlayKind.Text => "Texto",
            OverlayKind.Arrow => "Flecha",
            OverlayKind.Circle => "Circulo",
            OverlayKind.Square => "Cuadrado",
            _ => "Triangulo"
        };
    }

    private static Brush GetOverlayBrush(OverlayKind kind)
    {
        return ParseBrush(kind switch
        {
            OverlayKind.Image => "#2F6FA8",
            OverlayKind.Text => "#8A4FC8",
            _ => "#2F8F9C"
        });
    }

    private static Brush GetOverlayStrokeBrush(OverlayKind kind)
    {
        return ParseBrush(kind switch
        {
            OverlayKind.Image => "#9CCBFF",
            OverlayKind.Text => "#DCC2FF",
            _ => "#A8EEF5"
        });
    }

    private static bool IsOrderedRange(TimeSpan? start, TimeSpan? end)
    {
        return start.HasValue && end.HasValue && end.Value > start.Value;
    }

    private bool HasRangeSelection() => IsOrderedRange(_markA, _markB);

    private bool HasSlowMotionRangeSelection() => IsOrderedRange(_slowMotionMarkA, _slowMotionMarkB);

    private bool HasFastMotionRangeSelection() => IsOrderedRange(_fastMotionMarkA, _fastMotionMarkB);

    /// <summary>
    /// The ffprobe answer when there was one, else what the metadata says.
    /// </summary>
    private bool MainVideoHasAudio()
    {
        return _mainVideoHasAudioProbe ?? _metadata.HasAudio;
    }

    private bool EnsureVideoReady()
    {
        if (_isMediaOpened && !string.IsNullOrWhiteSpace(_sourceFilePath))
        {
            return true;
        }

        SetStatus("Abre primero un video.", StatusTone.Error);
        return false;
    }

    /// <summary>
    /// The sound tools are in use while the audio tab of the creation panel is open.
    /// </summary>
    private bool SoundsProModeActive => _activeCreationTab == CreationPanelTab.Audio;

    private void OnTimelineCollectionChanged(string status)
    {
        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        RestartPreviewAudioIfNeeded();
        UpdateControlState();
        SetStatus(status);
    }

    /// <summary>
    /// A list row: the item's text and an X button whose Tag is the item, as the row delete
    /// handlers read it.
    /// </summary>
    private static DataTemplate CreateListRowTemplate(RoutedEventHandler deleteHandler)
    {
        var row = new FrameworkElementFactory(typeof(DockPanel));
        var deleteButton = new FrameworkElementFactory(typeof(Button));
        deleteButton.SetValue(DockPanel.DockProperty, Dock.Right);
        deleteButton.SetValue(ContentControl.ContentProperty, "X");
        deleteButton.SetValue(FrameworkElement.ToolTipProperty, "Eliminar");
        deleteButton.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        deleteButton.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding());
        deleteButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, deleteHandler);
        row.AppendChild(deleteButton);
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        row.AppendChild(text);
        return new DataTemplate { VisualTree = row };
    }
}
