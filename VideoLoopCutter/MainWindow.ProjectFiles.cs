/*
 * Keeps a video editing session and its project file in step, and gates protected features on the
 * licence state. Saving builds a project document from the editor's fields, stores each media path
 * both as an absolute path and relative to the project file, and serializes the document as JSON.
 * The same serialization is used as a fingerprint: it is compared with the one taken at the last
 * save to detect unsaved changes. Replacing the main video, opening another project or deleting
 * the main video first offers to save, then asks for confirmation, and a confirmed deletion resets
 * to an empty session. The export frame rate is read from a combo box tag and turned into a
 * clamped frames-per-second value.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Refreshes the licence button and, when showStatus is true, the status bar. With showStatus
    /// false only the button's text, style and tooltip change.
    /// </summary>
    private void UpdateLicenseUiState(bool showStatus)
    {
        // The button can be null when this runs before the window's controls exist, so the button
        // part is skipped in that case.
        if (LicenseButton is not null)
        {
            LicenseButton.Content = _licenseState.Usable
                ? "Licencia"
                : "Activar licencia";
            LicenseButton.Style = (Style)FindResource(_licenseState.Usable
                ? "GhostButtonStyle"
                : "PrimaryActionButtonStyle");
            LicenseButton.ToolTip = _licenseState.Usable
                ? "Gestionar la licencia actual."
                : "Abrir la ventana para activar una licencia.";
        }

        if (!showStatus)
        {
            return;
        }

        if (_licenseState.Usable)
        {
            // The flags are checked in a fixed order: Offline, then IsTrial, then IsPromotion. A
            // state that is both offline and trial is therefore shown as offline.
            var statusLabel = _licenseState.Offline
                ? "Licencia offline"
                : _licenseState.IsTrial
                    ? "Licencia en prueba"
                    : _licenseState.IsPromotion
                        ? "Promocion activa"
                        : "Licencia activa";
            var statusMessage = _licenseState.Offline
                ? "La licencia esta activa en modo offline."
                : _licenseState.IsTrial
                    ? "La licencia de prueba esta activa."
                    : _licenseState.IsPromotion
                        ? "Promocion activa."
                        : "La licencia esta activa.";
            SetStatus(statusLabel);
            SetStatusToolTip(statusMessage);
        }
        else
        {
            SetStatus("Licencia requerida");
            SetStatusToolTip("La exportacion requiere una licencia activa.");
        }
    }

    private bool IsLicenseUnlockedForProtectedFeatures()
    {
        return _licenseState.Usable;
    }

    /// <summary>
    /// Returns true straight away, with no status change, when the licence is usable. Otherwise it
    /// sets an error status, optionally shows a dialog and returns false, and the caller must stop
    /// the feature on false. With requireVideo, a usable licence also needs a loaded video.
    /// </summary>
    private bool EnsureLicenseForFeature(string featureName, bool showDialog = true, bool requireVideo = false)
    {
        if (IsLicenseUnlockedForProtectedFeatures())
        {
            return !requireVideo || EnsureVideoReady();
        }

        // A blank feature name gives the generic message. For example, "Exportar" adds a line
        // naming the blocked function.
        var message = string.IsNullOrWhiteSpace(featureName)
            ? "Esta funcion requiere una licencia activa."
            : $"Esta funcion requiere una licencia activa.\n\nFuncion bloqueada: {featureName}.";
        SetStatus("Activa una licencia para usar esta funcion.", StatusTone.Error);

        if (showDialog)
        {
            MessageBox.Show(this, message, "Licencia requerida", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        return false;
    }

    private async Task ShowLicenseWindowAsync()
    {
        // The licence window reports changes through its event while it is open, so the button and
        // controls update live during the modal dialog.
        var window = new LicenseWindow(_licenseClient)
        {
            Owner = this
        };
        window.LicenseStateChanged += (_, state) =>
        {
            _licenseState = state.Clone();
            UpdateLicenseUiState(true);
            UpdateControlState();
        };

        window.ShowDialog();
        // After the dialog closes, the state is re-read from the client. This keeps _licenseState
        // current even when the window raised no event.
        _licenseState = _licenseClient.CurrentState.Clone();
        UpdateLicenseUiState(true);
        UpdateControlState();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Async void is needed here because WPF click handlers must return void.
    /// </summary>
    private async void LicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await ShowLicenseWindowAsync();
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        var helpWindow = new HelpWindow
        {
            Owner = this
        };

        helpWindow.ShowDialog();
    }

    /// <summary>
    /// Stores an asset path in two forms so that a project can be reopened after the project folder
    /// is moved. For example, project C:\P\a.vlproj and asset C:\P\media\v.mp4 give the relative
    /// path media\v.mp4 plus the full path. A blank asset path yields no reference at all.
    /// </summary>
    private static ProjectPathReference? CreateProjectPathReference(string? assetPath, string projectFilePath)
    {
        if (string.IsNullOrWhiteSpace(assetPath))
        {
            return null;
        }

        var normalizedAbsolutePath = Path.GetFullPath(assetPath);
        // Path.GetDirectoryName returns null for a root path, so the current directory is used as
        // the base instead.
        var projectDirectory = Path.GetDirectoryName(projectFilePath) ?? Environment.CurrentDirectory;
        string? relativePath = null;

        try
        {
            // When the asset is on another drive, Path.GetRelativePath returns the absolute path
            // itself. If it throws, relativePath stays null and only AbsolutePath is stored.
            relativePath = Path.GetRelativePath(projectDirectory, normalizedAbsolutePath);
        }
        catch
        {
        }

        return new ProjectPathReference
        {
            AbsolutePath = normalizedAbsolutePath,
            RelativePath = string.IsNullOrWhiteSpace(relativePath) ? null : relativePath
        };
    }

    /// <summary>
    /// Resolves a stored reference against the project file's current folder. The relative form is
    /// tried first and is only accepted if that file exists, so media moved together with the
    /// project is found in its new place.
    /// </summary>
    private static string? ResolveProjectPathReference(ProjectPathReference? pathReference, string projectFilePath)
    {
        if (pathReference is null)
        {
            return null;
        }

        var projectDirectory = Path.GetDirectoryName(projectFilePath) ?? Environment.CurrentDirectory;

        if (!string.IsNullOrWhiteSpace(pathReference.RelativePath))
        {
            var relativeCandidate = Path.GetFullPath(Path.Combine(projectDirectory, pathReference.RelativePath));
            if (File.Exists(relativeCandidate))
            {
                return relativeCandidate;
            }
        }

        // Falls back to the stored absolute path, normalized with Path.GetFullPath.
        if (!string.IsNullOrWhiteSpace(pathReference.AbsolutePath))
        {
            return Path.GetFullPath(pathReference.AbsolutePath);
        }

        return null;
    }

    /// <summary>
    /// Zero and negative tick counts both map to TimeSpan.Zero. For example, -5 gives 00:00:00, so
    /// stored times are never negative after loading.
    /// </summary>
    private static TimeSpan FromTicks(long ticks)
    {
        return ticks > 0
            ? TimeSpan.FromTicks(ticks)
            : TimeSpan.Zero;
    }

    private static TimeSpan? FromNullableTicks(long? ticks)
    {
        return ticks.HasValue
            ? FromTicks(ticks.Value)
            : null;
    }

    /// <summary>
    /// Polls _isMediaOpened every 50 ms until the timeout; a 2-second timeout gives about 40
    /// checks. The flag is set elsewhere while this awaits, and it is read once more after the
    /// deadline so a late open still counts.
    /// </summary>
    private async Task<bool> WaitForMediaReadyAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (_isMediaOpened)
            {
                return true;
            }

            await Task.Delay(50);
        }

        return _isMediaOpened;
    }

    /// <summary>
    /// Falls back to "min30" when the combo box is missing, nothing is selected, or the selected
    /// item's Tag is not a non-blank string.
    /// </summary>
    private string GetSelectedExportFrameRateMode()
    {
        if (ExportFrameRateComboBox?.SelectedItem is ComboBoxItem comboBoxItem &&
            comboBoxItem.Tag is string mode &&
            !string.IsNullOrWhiteSpace(mode))
        {
            return mode;
        }

        return "min30";
    }

    /// <summary>
    /// Matching is case-insensitive, so "MIN30" selects the "min30" item. A blank mode is treated
    /// as "min30", and an unknown tag selects the first item.
    /// </summary>
    private void SelectExportFrameRateMode(string mode)
    {
        var normalized = string.IsNullOrWhiteSpace(mode) ? "min30" : mode;
        if (ExportFrameRateComboBox is null)
        {
            return;
        }

        foreach (var item in ExportFrameRateComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string tag && string.Equals(tag, normalized, StringComparison.OrdinalIgnoreCase))
            {
                ExportFrameRateComboBox.SelectedItem = item;
                return;
            }
        }

        ExportFrameRateComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// A zero or negative source fps falls back to DefaultFps. Every result is clamped to the range
    /// 1 to 120.
    /// </summary>
    private double GetSelectedExportFrameRate()
    {
        var sourceFps = _metadata.FramesPerSecond > 0 ? _metadata.FramesPerSecond : DefaultFps;
        var mode = GetSelectedExportFrameRateMode();

        if (string.Equals(mode, "source", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Clamp(sourceFps, 1.0, 120.0);
        }

        // "min30" raises slow sources to 30 and keeps faster ones. For example, 24 fps gives 30
        // and 60 fps gives 60.
        if (string.Equals(mode, "min30", StringComparison.OrdinalIgnoreCase))
        {
            return Math.Clamp(Math.Max(30.0, sourceFps), 1.0, 120.0);
        }

        // Any other tag is parsed as a number with invariant culture. "25" gives 25 and "240" is
        // clamped to 120, while text that does not parse falls back to the min30 rule.
        return double.TryParse(mode, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, 1.0, 120.0)
            : Math.Clamp(Math.Max(30.0, sourceFps), 1.0, 120.0);
    }

    /// <summary>
    /// Snapshots the whole session into a serializable document, with times stored as ticks. Every
    /// media path is made relative to projectFilePath, so the same session gives different
    /// documents for different target paths.
    /// </summary>
    private EditorProjectDocument BuildProjectDocument(string projectFilePath)
    {
        return new EditorProjectDocument
        {
            SourceVideo = CreateProjectPathReference(_sourceFilePath, projectFilePath),
            MainVideoStartTicks = _mainVideoStart.Ticks,
            MainVideoSourceOffsetTicks = _mainVideoSourceOffset.Ticks,
            MainVideoDurationTicks = _metadata.Duration.Ticks,
            MainVideoHidden = _mainVideoIsHidden,
            MainVideoOpacity = _mainVideoOpacity,
            MainVideoLayerIndex = _mainVideoLayerIndex,
            SourceVideoDurationTicks = _sourceVideoDuration.Ticks,
            CurrentPositionTicks = CurrentPosition().Ticks,
            MarkATicks = _markA?.Ticks,
            MarkBTicks = _markB?.Ticks,
            SourceAudioVolume = _sourceAudioVolume,
            SourceAudioBalance = _sourceAudioBalance,
            SourceAudioMuted = _sourceAudioMuted,
            SpeedRatio = _speedRatio,
            SmoothSlowMotionOnExport = SmoothSlowMotionExportCheckBox?.IsChecked == true,
            ExportFrameRateMode = GetSelectedExportFrameRateMode(),
            PreviewZoom = _previewZoom,
            TimelineZoom = _timelineZoom,
            ViewerVolumePercent = VolumeSlider?.Value ?? 70,
            LoopEnabled = LoopCheckBox?.IsChecked == true,
            RangeModeIndex = _useMarkedPlaybackRange ? 1 : 0,
            VideoTimingEffects = _mainVideoEffects
                .Select(effect => new ProjectVideoTimingEffectDocument
                {
                    Kind = effect.Kind,
                    DisplayName = effect.DisplayName,
                    SourceStartTicks = effect.SourceStart.Ticks,
                    SourceEndTicks = effect.SourceEnd.Ticks,
                    SpeedRatio = effect.SpeedRatio,
                    HoldDurationTicks = effect.HoldDuration.Ticks
                })
                .ToList(),
            AudioTracks = _audioTracks.Select(track => new ProjectAudioTrackDocument
            {
                File = CreateProjectPathReference(track.FilePath, projectFilePath),
                DisplayName = track.DisplayName,
                StartTicks = track.StartTime.Ticks,
                SourceOffsetTicks = track.SourceOffset.Ticks,
                SourceDurationTicks = track.SourceDuration.Ticks,
                DurationTicks = track.Duration.Ticks,
                FadeOutStartTicks = track.FadeOutStart?.Ticks,
                Volume = track.Volume,
                Balance = track.Balance,
                IsMicrophone = track.IsMicrophone
            }).ToList(),
            VideoTracks = _videoTracks.Select(track => new ProjectVideoTrackDocument
            {
                File = CreateProjectPathReference(track.FilePath, projectFilePath),
                DisplayName = track.DisplayName,
                StartTicks = track.StartTime.Ticks,
                SourceOffsetTicks = track.SourceOffset.Ticks,
                SourceDurationTicks = track.SourceDuration.Ticks,
                DurationTicks = track.Duration.Ticks,
                SourceWidth = track.SourceWidth,
                SourceHeight = track.SourceHeight,
                HasAudio = track.HasAudio,
                IsHidden = track.IsHidden,
                Opacity = track.Opacity,
                Volume = track.Volume,
                Balance = track.Balance,
                IsMuted = track.IsMuted,
                LayerIndex = track.LayerIndex
            }).ToList(),
            Overlays = _overlayItems.Select(item => new ProjectOverlayDocument
            {
                Kind = item.Kind,
                DisplayName = item.DisplayName,
                Source = CreateProjectPathReference(item.SourcePath, projectFilePath),
                Text = item.Text,
                ColorHex = item.ColorHex,
                FontFamilyName = item.FontFamilyName,
                TextFontSize = item.TextFontSize,
                StrokeThickness = item.StrokeThickness,
                StrokeColorHex = item.StrokeColorHex,
                StartTicks = item.StartTime.Ticks,
                EndTicks = item.EndTime.Ticks,
                XPercent = item.XPercent,
                YPercent = item.YPercent,
                WidthPercent = item.WidthPercent,
                HeightPercent = item.HeightPercent,
                RotationDegrees = item.RotationDegrees,
                IsFlippedHorizontally = item.IsFlippedHorizontally,
                IsHidden = item.IsHidden,
                Opacity = item.Opacity,
                LayerIndex = item.LayerIndex
            }).ToList()
        };
    }

    /// <summary>
    /// The fingerprint is the project JSON itself. It therefore includes view state such as the
    /// playhead position, the zooms and the viewer volume, so changing any of these also counts as
    /// a change.
    /// </summary>
    private string ComputeProjectStateFingerprint()
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath))
        {
            // With no main video the fingerprint is the constant "EMPTY", the same value
            // ResetEditorToEmptyProject stores as the saved fingerprint.
            return "EMPTY";
        }

        var projectPath = _currentProjectFilePath;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            // An unsaved session still needs a project path to build relative paths, so a fixed
            // placeholder in the current directory keeps successive fingerprints comparable.
            projectPath = Path.Combine(Environment.CurrentDirectory, "__current_state__.vlproj");
        }

        return JsonSerializer.Serialize(BuildProjectDocument(projectPath), ProjectJsonOptions);
    }

    private void MarkProjectStateAsSaved()
    {
        _lastSavedProjectFingerprint = ComputeProjectStateFingerprint();
    }

    private bool HasUnsavedProjectChanges()
    {
        // A loaded video that was never saved to a project file always counts as unsaved, whatever
        // the fingerprint says.
        if (!string.IsNullOrWhiteSpace(_sourceFilePath) && string.IsNullOrWhiteSpace(_currentProjectFilePath))
        {
            return true;
        }

        return !string.Equals(_lastSavedProjectFingerprint, ComputeProjectStateFingerprint(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true when the caller may go on with the destructive change, and false when the user
    /// cancels, closes the save dialog or the save fails. If there are no unsaved changes it
    /// returns true without asking.
    /// </summary>
    private async Task<bool> PromptSaveBeforeDestructiveMainVideoChangeAsync(string actionDescription)
    {
        if (!HasUnsavedProjectChanges())
        {
            return true;
        }

        var answer = MessageBox.Show(
            this,
            $"Hay cambios sin guardar y vas a {actionDescription}.\n\n" +
            "Sí = Guardar antes de continuar\n" +
            "No = Continuar sin guardar\n" +
            "Cancelar = No hacer nada",
            "Cambios sin guardar",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (answer == MessageBoxResult.Cancel)
        {
            return false;
        }

        if (answer == MessageBoxResult.No)
        {
            return true;
        }

        // Choosing Yes with no current project file opens a save dialog. The suggested name comes
        // from the video file, so clip.mp4 suggests clip.vlproj.
        var projectPath = _currentProjectFilePath;
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            var defaultName = !string.IsNullOrWhiteSpace(_sourceFilePath)
                ? $"{Path.GetFileNameWithoutExtension(_sourceFilePath)}.vlproj"
                : "proyecto.vlproj";

            var dialog = new SaveFileDialog
            {
                Title = "Guardar proyecto antes de continuar",
                Filter = ProjectFileFilter,
                FileName = defaultName
            };

            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }

            projectPath = dialog.FileName;
        }

        // Save errors are caught and shown here instead of being passed on, so a failed save stops
        // the action instead of letting it discard work.
        try
        {
            await SaveProjectAsync(projectPath);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo guardar antes de continuar.", StatusTone.Error);
            MessageBox.Show(this, ex.Message, "Error al guardar proyecto", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Asks twice, in order: first whether to save, then whether to replace the video. With no main
    /// video loaded, it allows the replacement without asking.
    /// </summary>
    private async Task<bool> ConfirmReplaceMainVideoAsync(string newVideoPath)
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath))
        {
            return true;
        }

        if (!await PromptSaveBeforeDestructiveMainVideoChangeAsync("sustituir el video principal actual"))
        {
            return false;
        }

        string currentName = Path.GetFileName(_sourceFilePath);
        string newName = Path.GetFileName(newVideoPath);

        var message =
            $"Ya hay un video principal cargado:\n\n" +
            $"Actual: {currentName}\n" +
            $"Nuevo: {newName}\n\n" +
            $"Si continúas, se limpiará el estado asociado al video principal anterior y se cargará el nuevo video.\n\n" +
            "¿Deseas sustituirlo?";

        var result = MessageBox.Show(
            this,
            message,
            "Sustituir video principal",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// A session with no main video, tracks or overlays counts as empty and is replaced without any
    /// prompt. Timing effects are not part of this check.
    /// </summary>
    private async Task<bool> ConfirmReplaceCurrentSessionWithProjectAsync(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath) &&
            _audioTracks.Count == 0 &&
            _videoTracks.Count == 0 &&
            _overlayItems.Count == 0)
        {
            return true;
        }

        if (!await PromptSaveBeforeDestructiveMainVideoChangeAsync("reemplazar la sesion actual por otro proyecto"))
        {
            return false;
        }

        var message =
            "Se va a reemplazar la sesión actual por el proyecto:\n\n" +
            Path.GetFileName(projectPath) +
            "\n\n¿Deseas continuar?";

        var result = MessageBox.Show(
            this,
            message,
            "Abrir proyecto",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Each preview element is stopped and its source released before it leaves the canvas. The
    /// dictionary is cleared only after the loop, because it cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private void ClearVideoLayerPreviewState()
    {
        foreach (var element in _videoLayerPreviewElements.Values)
        {
            element.Stop();
            element.Source = null;
            VideoLayerPreviewCanvas.Children.Remove(element);
        }

        _videoLayerPreviewElements.Clear();

        if (_mainVideoPreviewCloneElement is not null)
        {
            _mainVideoPreviewCloneElement.Stop();
            _mainVideoPreviewCloneElement.Source = null;
            VideoLayerPreviewCanvas.Children.Remove(_mainVideoPreviewCloneElement);
            _mainVideoPreviewCloneElement = null;
        }
    }

    /// <summary>
    /// Returns the editor to the state of a new, empty session.
    /// </summary>
    private void ResetEditorToEmptyProject(string statusMessage)
    {
        // Playback and export are stopped, with the export cancel called with wait: true, before
        // any collections or fields below are cleared.
        StopPreviewAudio();
        CleanupPreviewExtractedAudioCache();
        StopProjectTailPlayback();
        StopFreezeFramePlayback();
        CancelActiveExport(wait: true);

        _videoTracks.Clear();
        _audioTracks.Clear();
        _overlayItems.Clear();
        _mainVideoEffects.Clear();
        // The undo history is cleared too, so undo cannot bring back objects from the discarded
        // session.
        _undoSnapshots.Clear();

        VideoTracksListBox.SelectedItem = null;
        AudioTracksListBox.SelectedItem = null;
        OverlayItemsListBox.SelectedItem = null;
        TimingEffectsListBox.SelectedItem = null;
        ClearMainVideoTrackSelection();
        ClearVideoLayerPreviewState();

        _sourceFilePath = null;
        _currentProjectFilePath = null;
        _metadata = VideoMetadata.Empty;
        _mainVideoHasAudioProbe = null;
        // The frame step falls back to the default rate, because there is no metadata to derive it
        // from.
        _frameDuration = TimeSpan.FromSeconds(1.0 / DefaultFps);
        _markA = null;
        _markB = null;
        _slowMotionMarkA = null;
        _slowMotionMarkB = null;
        _fastMotionMarkA = null;
        _fastMotionMarkB = null;
        _armedFreezeEffectId = null;
        _pendingSeekTarget = null;
        _isMediaOpened = false;
        _isPlaying = false;
        _isProjectTailPlaybackActive = false;
        _isMainVideoTrackSelected = false;
        _speedRatio = 1.0;
        _isEditingCurrentTime = false;
        _projectPositionOverride = null;

        _sourceAudioVolume = 1.0f;
        _sourceAudioBalance = 0f;
        _sourceAudioMuted = false;
        _mainVideoStart = TimeSpan.Zero;
        _mainVideoSourceOffset = TimeSpan.Zero;
        _mainVideoIsHidden = false;
        _mainVideoOpacity = 1.0;
        _mainVideoLayerIndex = 0;
        _sourceVideoDuration = TimeSpan.Zero;

        _activeVideoSegment = null;
        _activeAudioVideoSegment = null;
        _pendingActiveVideoSegment = null;
        _isPreviewSourceChanging = false;
        _resumePlaybackAfterSourceChange = false;
        _loadingProjectSource = false;
        _lastObservedMainVideoPlayerPosition = null;
        // "EMPTY" matches what ComputeProjectStateFingerprint returns with no main video. Together
        // with the null _sourceFilePath, this makes HasUnsavedProjectChanges return false right
        // after a reset.
        _lastSavedProjectFingerprint = "EMPTY";

        Player.Stop();
        Player.Source = null;
        // The speed ratio is applied to the player only after _speedRatio has been reset to 1.0.
        Player.SpeedRatio = _speedRatio;

        SourceTextBlock.Text = "Sin video";
        SourceTextBlock.ToolTip = "Sin video";
        FpsTextBlock.Text = $"{DefaultFps:0} FPS estimados";

        PositionSlider.Maximum = 1;
        PositionSlider.Value = 0;
        ViewerPositionSlider.Maximum = 1;
        ViewerPositionSlider.Value = 0;

        PreviewZoomSlider.Value = 1.0;
        _previewZoom = 1.0;

        SmoothSlowMotionExportCheckBox.IsChecked = false;
        SelectExportFrameRateMode("min30");

        // The UI refresh calls come last, so they read the reset fields and not the old session.
        UpdateWindowTitle();
        UpdateSpeedLabel();
        UpdatePlayPauseButton();
        UpdateRangeModeButtons();
        UpdateMarkerLabels();
        RefreshTimingEffectsPresentation();
        UpdateTimelineText(TimeSpan.Zero);
        UpdatePreviewStageSize();
        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        RenderOverlayPreview();
        UpdateVideoSurfaceState(TimeSpan.Zero);
        PopulateVideoAudioEditorFields(null);
        SyncOriginalAudioMuteControls();
        ApplyOriginalVideoAudioPreviewSettings();
        UpdateControlState();
        SetStatus(statusMessage, StatusTone.Success);
    }

    /// <summary>
    /// Returns true when there is no main video or it was deleted, and false if the user stops at
    /// either prompt. The whole editor is reset instead of removing only the clip.
    /// </summary>
    private async Task<bool> DeleteMainVideoTrackAsync()
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath))
        {
            return true;
        }

        if (!await PromptSaveBeforeDestructiveMainVideoChangeAsync("eliminar el video principal actual"))
        {
            return false;
        }

        var result = MessageBox.Show(
            this,
            "Vas a eliminar el video principal del proyecto.\n\n" +
            "Esto puede afectar a recortes, marcas A/B, overlays, pistas, efectos temporales y estado de reproducción.\n\n" +
            "Por seguridad, el proyecto quedará vacío para evitar referencias rotas.\n\n" +
            "¿Deseas continuar?",
            "Eliminar video principal",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return false;
        }

        ResetEditorToEmptyProject("Video principal eliminado. El proyecto ha quedado vacío.");
        return true;
    }

    /// <summary>
    /// Without a main video, it only sets a status: nothing is written and the saved fingerprint is
    /// left as it is.
    /// </summary>
    private async Task SaveProjectAsync(string projectFilePath)
    {
        if (string.IsNullOrWhiteSpace(_sourceFilePath))
        {
            SetStatus("Abre un video antes de guardar un proyecto.");
            return;
        }

        var document = BuildProjectDocument(projectFilePath);

        var json = JsonSerializer.Serialize(document, ProjectJsonOptions);
        // If the write throws, the project path and saved fingerprint stay unchanged and the
        // exception goes to the caller.
        await File.WriteAllTextAsync(projectFilePath, json, Encoding.UTF8);

        // The path is set before the fingerprint is taken. The stored fingerprint then uses the
        // same relative paths as later comparisons, which also read _currentProjectFilePath.
        _currentProjectFilePath = projectFilePath;
        MarkProjectStateAsSaved();
        UpdateWindowTitle();
        SetStatus($"Proyecto guardado en {projectFilePath}", StatusTone.Success);
    }
}
