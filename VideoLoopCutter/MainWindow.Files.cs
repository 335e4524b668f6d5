/*
 * Opens the main video and .vlproj projects and saves them. A video is probed with ffprobe into
 * VideoMetadata before the player loads it; Player_MediaOpened finishes the load. A project is
 * read with ProjectJsonOptions, its paths resolved through ResolveProjectPathReference, and every
 * field that BuildProjectDocument writes is put back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoLoopCutter;

public partial class MainWindow
{
    private async void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecciona el video principal",
            Filter = "Video|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v|Todos los archivos|*.*"
        };

        if (dialog.ShowDialog(this) != true || !await ConfirmReplaceMainVideoAsync(dialog.FileName))
        {
            return;
        }

        try
        {
            var metadata = await ReadVideoMetadataAsync(dialog.FileName);
            if (metadata.Duration <= TimeSpan.Zero)
            {
                throw new InvalidOperationException("No se pudo leer la duracion del video seleccionado.");
            }

            ResetEditorToEmptyProject("Cargando video...");
            LoadMainVideo(dialog.FileName, metadata, TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo abrir el video.\n\n" + ex.Message, "Error al abrir video", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Error al abrir video: " + ex.Message, StatusTone.Error);
        }
    }

    /// <summary>
    /// Points the player at the file and pauses it, which opens the media; Player_MediaOpened then
    /// sets _isMediaOpened and refreshes the editor.
    /// </summary>
    private void LoadMainVideo(string path, VideoMetadata metadata, TimeSpan sourceVideoDuration)
    {
        _sourceFilePath = path;
        _metadata = metadata;
        _sourceVideoDuration = sourceVideoDuration > TimeSpan.Zero ? sourceVideoDuration : metadata.Duration;
        _mainVideoHasAudioProbe = metadata.HasAudio;
        var fps = metadata.FramesPerSecond > 0 ? metadata.FramesPerSecond : DefaultFps;
        _frameDuration = TimeSpan.FromSeconds(1.0 / fps);
        FpsTextBlock.Text = $"{fps:0.##} FPS";
        _activeVideoSegment = CreateMainVideoSegment();

        Player.LoadedBehavior = MediaState.Manual;
        Player.Source = new Uri(path, UriKind.Absolute);
        Player.SpeedRatio = _speedRatio;
        Player.Pause();

        UpdateWindowTitle();
        UpdateProjectPositionRange();
        UpdateMarkerLabels();
        UpdateControlState();
    }

    /// <summary>
    /// Runs ffprobe on the file and reads its JSON report into VideoMetadata.
    /// </summary>
    private async Task<VideoMetadata> ReadVideoMetadataAsync(string path)
    {
        if (_ffprobePath is null)
        {
            throw new InvalidOperationException("No se encontro ffprobe.exe junto a la aplicacion, en su carpeta tools ni en el PATH.");
        }

        var startInfo = CreateToolStartInfo(_ffprobePath, $"-v error -print_format json -show_format -show_streams {QuoteArgument(path)}");

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("No se pudo iniciar ffprobe.");
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var output = await outputTask;
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("ffprobe no pudo leer el archivo." + Environment.NewLine + TailText(await errorTask, 2000));
        }

        return VideoMetadata.FromFfprobeJson(output, DefaultFps);
    }

    private async void SaveProjectButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("guardar proyectos", requireVideo: true))
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar proyecto",
            Filter = ProjectFileFilter,
            FileName = !string.IsNullOrWhiteSpace(_currentProjectFilePath)
                ? Path.GetFileName(_currentProjectFilePath)
                : $"{Path.GetFileNameWithoutExtension(_sourceFilePath)}.vlproj"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            await SaveProjectAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo guardar el proyecto.", StatusTone.Error);
            MessageBox.Show(this, ex.Message, "Error al guardar proyecto", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OpenProjectButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Abrir proyecto",
            Filter = ProjectFileFilter
        };

        if (dialog.ShowDialog(this) != true || !await ConfirmReplaceCurrentSessionWithProjectAsync(dialog.FileName))
        {
            return;
        }

        try
        {
            await OpenProjectAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo abrir el proyecto.", StatusTone.Error);
            MessageBox.Show(this, ex.Message, "Error al abrir proyecto", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the document before anything is cleared, so a broken file leaves the session as it
    /// was. Media that cannot be found keeps its stored path.
    /// </summary>
    private async Task OpenProjectAsync(string projectFilePath)
    {
        var document = JsonSerializer.Deserialize<EditorProjectDocument>(await File.ReadAllTextAsync(projectFilePath), ProjectJsonOptions)
                       ?? throw new InvalidDataException("El proyecto esta vacio.");
        var sourcePath = ResolveProjectPathReference(document.SourceVideo, projectFilePath);
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new FileNotFoundException("No se encontro el video principal del proyecto.", sourcePath);
        }

        // Without ffprobe the stored durations are used, and Player_MediaOpened fills a missing one.
        var probed = _ffprobePath is null ? VideoMetadata.Empty : await ReadVideoMetadataAsync(sourcePath);
        var mainDuration = FromTicks(document.MainVideoDurationTicks);

        ResetEditorToEmptyProject("Abriendo proyecto...");
        _loadingProjectSource = true;
        _mainVideoStart = FromTicks(document.MainVideoStartTicks);
        _mainVideoSourceOffset = FromTicks(document.MainVideoSourceOffsetTicks);
        _mainVideoIsHidden = document.MainVideoHidden;
        _mainVideoOpacity = document.MainVideoOpacity;
        _mainVideoLayerIndex = document.MainVideoLayerIndex;
        _sourceAudioVolume = document.SourceAudioVolume;
        _sourceAudioBalance = document.SourceAudioBalance;
        _sourceAudioMuted = document.SourceAudioMuted;
        _speedRatio = document.SpeedRatio > 0 ? document.SpeedRatio : 1.0;
        _markA = FromNullableTicks(document.MarkATicks);
        _markB = FromNullableTicks(document.MarkBTicks);

        foreach (var effect in document.VideoTimingEffects)
        {
            _mainVideoEffects.Add(new VideoTimingEffect
            {
                Kind = effect.Kind,
                DisplayName = effect.DisplayName,
                SourceStart = FromTicks(effect.SourceStartTicks),
                SourceEnd = FromTicks(effect.SourceEndTicks),
                SpeedRatio = effect.SpeedRatio,
                HoldDuration = FromTicks(effect.HoldDurationTicks)
            });
        }

        foreach (var track in document.AudioTracks)
        {
            _audioTracks.Add(new AudioTrackItem
            {
                FilePath = ResolveProjectPathReference(track.File, projectFilePath) ?? string.Empty,
                DisplayName = track.DisplayName,
                StartTime = FromTicks(track.StartTicks),
                SourceOffset = FromTicks(track.SourceOffsetTicks),
                SourceDuration = FromTicks(track.SourceDurationTicks),
                Duration = FromTicks(track.DurationTicks),
                FadeOutStart = FromNullableTicks(track.FadeOutStartTicks),
                Volume = track.Volume,
                Balance = track.Balance,
                IsMicrophone = track.IsMicrophone
            });
        }

        foreach (var track in document.VideoTracks)
        {
            _videoTracks.Add(new VideoTrackItem
            {
                FilePath = ResolveProjectPathReference(track.File, projectFilePath) ?? string.Empty,
                DisplayName = track.DisplayName,
                StartTime = FromTicks(track.StartTicks),
                SourceOffset = FromTicks(track.SourceOffsetTicks),
                SourceDuration = FromTicks(track.SourceDurationTicks),
                Duration = FromTicks(track.DurationTicks),
                SourceWidth = track.SourceWidth,
                SourceHeight = track.SourceHeight,
                HasAudio = track.HasAudio,
                IsHidden = track.IsHidden,
                Opacity = track.Opacity,
                Volume = track.Volume,
                Balance = track.Balance,
                IsMuted = track.IsMuted,
                LayerIndex = track.LayerIndex
            });
        }

        foreach (var overlay in document.Overlays)
        {
            _overlayItems.Add(new OverlayItem
            {
                Kind = overlay.Kind,
                DisplayName = overlay.DisplayName,
                SourcePath = ResolveProjectPathReference(overlay.Source, projectFilePath) ?? string.Empty,
                Text = overlay.Text,
                ColorHex = overlay.ColorHex,
                FontFamilyName = overlay.FontFamilyName,
                TextFontSize = overlay.TextFontSize,
                StrokeThickness = overlay.StrokeThickness,
                StrokeColorHex = overlay.StrokeColorHex,
                StartTime = FromTicks(overlay.StartTicks),
                EndTime = FromTicks(overlay.EndTicks),
                XPercent = overlay.XPercent,
                YPercent = overlay.YPercent,
                WidthPercent = overlay.WidthPercent,
                HeightPercent = overlay.HeightPercent,
                RotationDegrees = overlay.RotationDegrees,
                IsFlippedHorizontally = overlay.IsFlippedHorizontally,
                IsHidden = overlay.IsHidden,
                Opacity = overlay.Opacity,
                LayerIndex = overlay.LayerIndex
            });
        }

        SmoothSlowMotionExportCheckBox.IsChecked = document.SmoothSlowMotionOnExport;
        SelectExportFrameRateMode(document.ExportFrameRateMode);
        PreviewZoomSlider.Value = document.PreviewZoom;
        TimelineZoomSlider.Value = GetTimelineZoomSliderValueForZoom(document.TimelineZoom);
        VolumeSlider.Value = document.ViewerVolumePercent;
        LoopCheckBox.IsChecked = document.LoopEnabled;
        RangeModeComboBox.SelectedIndex = document.RangeModeIndex;

        _currentProjectFilePath = projectFilePath;
        LoadMainVideo(sourcePath, probed with { Duration = mainDuration > TimeSpan.Zero ? mainDuration : probed.Duration }, FromTicks(document.SourceVideoDurationTicks));
        UpdateSpeedLabel();
        RefreshTimingEffectsPresentation();

        if (await WaitForMediaReadyAsync(TimeSpan.FromSeconds(5)))
        {
            SeekTo(FromTicks(document.CurrentPositionTicks));
        }

        RenderOverlayPreview();
        UpdateControlState();
        MarkProjectStateAsSaved();
        SetStatus($"Proyecto abierto: {Path.GetFileName(projectFilePath)}", StatusTone.Success);
    }
}
