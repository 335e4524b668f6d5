/*
 * Drives the main window's presentation from its private state. UpdateControlState works out from
 * the loaded video, licence, running jobs, microphone recording and current selections whether
 * each control is enabled. It then hands off to UpdatePropertyPanelState, which in turn calls the
 * properties-column and adaptive-layout updates. Other helpers refresh mark labels and button
 * brushes, time readouts, the active creation tab and panel widths, all keyed to a few
 * window-width breakpoints. ParseFfmpegProgressTime turns one line of ffmpeg progress output into
 * an elapsed encode time.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NSec.Cryptography;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the two time keys of ffmpeg's key=value progress output and returns null for any other
    /// line or any value that does not parse. A line such as "out_time=N/A" also gives null, so
    /// callers must tolerate gaps between readings.
    /// </summary>
    private static TimeSpan? ParseFfmpegProgressTime(string line)
    {
        // The microsecond key is tested first. A line starting with "out_time_us=" can never match
        // the "out_time=" prefix below, because the character after "out_time" differs, so a
        // negative or unparsable value here ends as null.
        if (line.StartsWith("out_time_us=", StringComparison.Ordinal) &&
            long.TryParse(line["out_time_us=".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var micros) &&
            micros >= 0)
        {
            // A tick is 100 ns, so TicksPerMicrosecond is 10. For example, "out_time_us=1500000"
            // becomes 15,000,000 ticks, which is 1.5 seconds.
            return TimeSpan.FromTicks(micros * TimeSpan.TicksPerMicrosecond);
        }

        // The clock form, for example "out_time=00:00:01.500000", is parsed with the invariant
        // culture so the fractional separator is always a dot whatever the user's locale.
        if (line.StartsWith("out_time=", StringComparison.Ordinal) &&
            TimeSpan.TryParse(line["out_time=".Length..], CultureInfo.InvariantCulture, out var time))
        {
            return time;
        }

        return null;
    }

    /// <summary>
    /// Recomputes IsEnabled for every editing control from current state, so it must be called
    /// again after any change to a mark, selection, licence, job or recording flag. It ends by
    /// refreshing the properties panels.
    /// </summary>
    private void UpdateControlState()
    {
        // A source path counts as a loaded video even before the media element reports it opened,
        // so controls unlock as soon as a file is chosen.
        var hasVideo = _isMediaOpened || !string.IsNullOrWhiteSpace(_sourceFilePath);
        // Both an export and a frame capture make the window busy. Almost every control below is
        // disabled while either runs.
        var busy = _isExporting || _isCapturingFrame;
        var licenseUnlocked = IsLicenseUnlockedForProtectedFeatures();
        // Most playback and editing controls need this combined flag. A few, such as clearing
        // marks or editing a selected item, check only the licence and their own selection, so
        // they stay usable without a loaded video.
        var premiumReady = hasVideo && licenseUnlocked;

        LicenseButton.IsEnabled = !busy;
        HelpButton.IsEnabled = !busy;
        // Opening files or projects is also blocked while the microphone records, which is not
        // part of the busy flag.
        OpenFileButton.IsEnabled = !busy && !_isRecordingMicrophone;
        OpenProjectButton.IsEnabled = !busy && !_isRecordingMicrophone;
        SaveProjectButton.IsEnabled = premiumReady && !busy && !_isRecordingMicrophone;
        ExportButton.IsEnabled = premiumReady && !busy;
        // Frame capture additionally needs a resolved ffmpeg path. With a null path the button
        // stays disabled even when everything else is ready.
        CaptureFrameButton.IsEnabled = premiumReady && !busy && _ffmpegPath != null;
        PlayPauseButton.IsEnabled = premiumReady && !busy;
        StopButton.IsEnabled = premiumReady && !busy;
        StepBackButton.IsEnabled = premiumReady && !busy;
        StepForwardButton.IsEnabled = premiumReady && !busy;
        SeekBackButton.IsEnabled = premiumReady && !busy;
        SeekForwardButton.IsEnabled = premiumReady && !busy;
        SlowerButton.IsEnabled = premiumReady && !busy;
        NormalSpeedButton.IsEnabled = premiumReady && !busy;
        FasterButton.IsEnabled = premiumReady && !busy;
        SetAButton.IsEnabled = premiumReady && !busy;
        SetBButton.IsEnabled = premiumReady && !busy;
        // Clearing marks needs at least one mark but no loaded video. With neither A nor B set
        // there is nothing to clear, so the button stays off.
        ClearMarksButton.IsEnabled = licenseUnlocked && (_markA.HasValue || _markB.HasValue) && !busy;
        PositionSlider.IsEnabled = premiumReady && !busy;
        ViewerPositionSlider.IsEnabled = premiumReady && !busy;
        LoopCheckBox.IsEnabled = premiumReady && !busy;
        CurrentTimeTextBox.IsEnabled = premiumReady && !busy;
        JumpToTimeButton.IsEnabled = premiumReady && !busy;
        ImportAudioButton.IsEnabled = premiumReady && !busy;
        ImportVideoTrackButton.IsEnabled = premiumReady && !busy;
        StartMicButton.IsEnabled = premiumReady && !busy && !_isRecordingMicrophone;
        // Stopping the recording depends only on the recording flag, so it stays available even
        // while an export or capture is running.
        StopMicButton.IsEnabled = _isRecordingMicrophone;
        StartMicAndPlayButton.IsEnabled = premiumReady && !busy && !_isRecordingMicrophone;
        DeleteAudioTrackButton.IsEnabled = licenseUnlocked && AudioTracksListBox.SelectedItem != null && !busy;
        ApplyAudioTrackChangesButton.IsEnabled = licenseUnlocked && AudioTracksListBox.SelectedItem != null && !busy;
        var selectedVideoTrack = VideoTracksListBox.SelectedItem as VideoTrackItem;
        // An audio target exists when the main video track is flagged as selected or the
        // video-track list has a VideoTrackItem selected.
        var selectedVideoAudioTarget = _isMainVideoTrackSelected || selectedVideoTrack != null;
        // The main track's audio comes from MainVideoHasAudio, and a list track's from its
        // HasAudio property. With neither selected the result is false, which keeps the apply
        // button disabled.
        var selectedVideoHasAudio = _isMainVideoTrackSelected ? MainVideoHasAudio() : selectedVideoTrack?.HasAudio ?? false;
        ApplyVideoAudioSettingsButton.IsEnabled = licenseUnlocked && selectedVideoAudioTarget && premiumReady && selectedVideoHasAudio && !busy;
        AddImageOverlayButton.IsEnabled = premiumReady && !busy;
        AddTextOverlayButton.IsEnabled = premiumReady && !busy;
        AddArrowOverlayButton.IsEnabled = premiumReady && !busy;
        AddCircleOverlayButton.IsEnabled = premiumReady && !busy;
        AddSquareOverlayButton.IsEnabled = premiumReady && !busy;
        AddTriangleOverlayButton.IsEnabled = premiumReady && !busy;
        SlowMotionSetAButton.IsEnabled = premiumReady && !busy;
        SlowMotionSetBButton.IsEnabled = premiumReady && !busy;
        SlowMotionClearMarksButton.IsEnabled = licenseUnlocked && (_slowMotionMarkA.HasValue || _slowMotionMarkB.HasValue) && !busy;
        // Adding a slow-motion effect also requires a complete slow-motion range, not just the
        // set-A or set-B buttons' readiness. The fast-motion effect below follows the same rule.
        AddSlowMotionEffectButton.IsEnabled = premiumReady && !busy && HasSlowMotionRangeSelection();
        FastMotionSetAButton.IsEnabled = premiumReady && !busy;
        FastMotionSetBButton.IsEnabled = premiumReady && !busy;
        FastMotionClearMarksButton.IsEnabled = licenseUnlocked && (_fastMotionMarkA.HasValue || _fastMotionMarkB.HasValue) && !busy;
        AddFastMotionEffectButton.IsEnabled = premiumReady && !busy && HasFastMotionRangeSelection();
        AddFreezeFrameEffectButton.IsEnabled = premiumReady && !busy;
        TimingEffectsListBox.IsEnabled = licenseUnlocked && !busy;
        ApplyOverlayChangesButton.IsEnabled = licenseUnlocked && OverlayItemsListBox.SelectedItem != null && !busy;
        DeleteOverlayButton.IsEnabled = licenseUnlocked && OverlayItemsListBox.SelectedItem != null && !busy;
        PickOverlayColorButton.IsEnabled = licenseUnlocked && OverlayItemsListBox.SelectedItem != null && !busy;
        MuteOriginalAudioCheckBox.IsEnabled = premiumReady && !busy;
        RangeModeComboBox.IsEnabled = premiumReady && !busy;
        RangeFullButton.IsEnabled = premiumReady && !busy;
        // The A-B range buttons need a complete A-B selection as judged by HasRangeSelection,
        // while the full-range buttons need only a ready video.
        RangeAbButton.IsEnabled = premiumReady && !busy && HasRangeSelection();
        ViewerRangeFullButton.IsEnabled = premiumReady && !busy;
        ViewerRangeAbButton.IsEnabled = premiumReady && !busy && HasRangeSelection();
        // These viewer controls stay enabled whenever viewer mode is on, even if the video or
        // licence is lost, so the user can always get out of viewer mode or fullscreen.
        ToggleViewerModeButton.IsEnabled = premiumReady || _viewerModeEnabled;
        ViewerSeekBackButton.IsEnabled = premiumReady && !busy;
        ViewerPlayPauseButton.IsEnabled = premiumReady && !busy;
        ViewerStopButton.IsEnabled = premiumReady && !busy;
        ViewerSeekForwardButton.IsEnabled = premiumReady && !busy;
        ViewerSlowerButton.IsEnabled = premiumReady && !busy;
        ViewerNormalSpeedButton.IsEnabled = premiumReady && !busy;
        ViewerFasterButton.IsEnabled = premiumReady && !busy;
        ViewerSetAButton.IsEnabled = premiumReady && !busy;
        ViewerSetBButton.IsEnabled = premiumReady && !busy;
        ViewerClearMarksButton.IsEnabled = licenseUnlocked && (_markA.HasValue || _markB.HasValue) && !busy;
        ViewerLoopButton.IsEnabled = premiumReady && !busy;
        ViewerFullscreenButton.IsEnabled = premiumReady || _viewerModeEnabled;
        ViewerMenuToggleButton.IsEnabled = premiumReady || _viewerModeEnabled;
        ViewerMenuShowButton.IsEnabled = premiumReady || _viewerModeEnabled;
        // Cut, copy and split depend on the timeline selection helpers returning an item. Paste
        // instead needs a loaded video and a non-null clipboard item.
        CutClipButton.IsEnabled = licenseUnlocked && GetCuttableTimelineSelection() != null && !busy;
        CopyClipButton.IsEnabled = licenseUnlocked && GetCopyableTimelineSelection() != null && !busy;
        SplitClipButton.IsEnabled = licenseUnlocked && GetSelectedTimelineItem() != null && !busy;
        PasteClipButton.IsEnabled = premiumReady && _timelineClipboardItem != null && !busy;
        // Undo ignores licence and video state and only needs at least one stored snapshot and no
        // running job.
        UndoLastChangeButton.IsEnabled = _undoSnapshots.Count > 0 && !busy;
        // Panel visibility depends on the same list selections read above, so it is refreshed at
        // the end of every control-state pass.
        UpdatePropertyPanelState();
    }

    private void UpdatePlayPauseButton()
    {
        // The icon, tooltip and viewer caption all follow the same playing flag, so the main and
        // viewer play buttons always agree.
        PlayPauseIconTextBlock.Text = _isPlaying ? "⏸" : "⏵";
        PlayPauseButton.ToolTip = _isPlaying ? "Pausar" : "Reproducir";
        ViewerPlayPauseButton.Content = _isPlaying ? "Pause" : "Play";
    }

    private void UpdateSpeedLabel()
    {
        // Formats with two decimals and the invariant culture, so a ratio of 1.5 shows as "1.50x"
        // and never uses a locale comma.
        SpeedTextBlock.Text = _speedRatio.ToString("0.00", CultureInfo.InvariantCulture) + "x";
    }

    /// <summary>
    /// Refreshes the labels and button backgrounds for three independent mark pairs: loop A-B, slow
    /// motion and fast motion. It then updates the range mode buttons.
    /// </summary>
    private void UpdateMarkerLabels()
    {
        // Named elements are null until the XAML has been loaded. Each block is guarded on its
        // own, so one set of missing labels does not block the others.
        if (MarkATextBlock is not null && MarkBTextBlock is not null && SelectionTextBlock is not null)
        {
            MarkATextBlock.Text = _markA.HasValue ? FormatTime(_markA.Value) : "Sin marcar";
            MarkBTextBlock.Text = _markB.HasValue ? FormatTime(_markB.Value) : "Sin marcar";
            // When UseMarkedExportRange returns true, both marks are dereferenced with the
            // null-forgiving operator, so that method must only return true with A and B both set.
            // Otherwise the text shows the pending state if marked playback is requested, or the
            // whole video.
            SelectionTextBlock.Text = UseMarkedExportRange()
                ? $"{FormatTime(_markA!.Value)} - {FormatTime(_markB!.Value)}"
                : _useMarkedPlaybackRange
                    ? "A-B pendiente"
                    : "Video completo";

            // Brushes are parsed anew on every call. The same idle value is shared by all three
            // mark groups, and the clear buttons take a separate value whenever either mark of
            // their pair is set.
            var neutralBrush = ParseBrush("#223243");
            var activeGreen = ParseBrush("#1F8F54");
            var activeRed = ParseBrush("#B83A3A");
            SetAButton.Background = _markA.HasValue ? activeGreen : neutralBrush;
            SetBButton.Background = _markB.HasValue ? activeRed : neutralBrush;
            ClearMarksButton.Background = _markA.HasValue || _markB.HasValue ? ParseBrush("#42576F") : neutralBrush;
            // The viewer overlay's mark buttons mirror the main bar's brushes so both sets of
            // controls show the same mark state.
            ViewerSetAButton.Background = _markA.HasValue ? activeGreen : neutralBrush;
            ViewerSetBButton.Background = _markB.HasValue ? activeRed : neutralBrush;
            ViewerClearMarksButton.Background = _markA.HasValue || _markB.HasValue ? ParseBrush("#42576F") : neutralBrush;
        }

        if (SlowMotionMarkATextBlock is not null && SlowMotionMarkBTextBlock is not null && SlowMotionSelectionTextBlock is not null)
        {
            SlowMotionMarkATextBlock.Text = _slowMotionMarkA.HasValue ? FormatTime(_slowMotionMarkA.Value) : "Sin marcar";
            SlowMotionMarkBTextBlock.Text = _slowMotionMarkB.HasValue ? FormatTime(_slowMotionMarkB.Value) : "Sin marcar";
            // A full range is shown only when HasSlowMotionRangeSelection accepts the pair. A
            // single mark, or a pair that method rejects, shows the pending text instead.
            SlowMotionSelectionTextBlock.Text = HasSlowMotionRangeSelection()
                ? $"{FormatTime(_slowMotionMarkA!.Value)} - {FormatTime(_slowMotionMarkB!.Value)}"
                : _slowMotionMarkA.HasValue || _slowMotionMarkB.HasValue
                    ? "A-B lento pendiente"
                    : "Sin seleccionar";

            var slowMotionIdleBrush = ParseBrush("#223243");
            var slowMotionABrush = ParseBrush("#27476E");
            var slowMotionBBrush = ParseBrush("#6A4A1E");
            SlowMotionSetAButton.Background = _slowMotionMarkA.HasValue ? slowMotionABrush : slowMotionIdleBrush;
            SlowMotionSetBButton.Background = _slowMotionMarkB.HasValue ? slowMotionBBrush : slowMotionIdleBrush;
            SlowMotionClearMarksButton.Background = _slowMotionMarkA.HasValue || _slowMotionMarkB.HasValue
                ? ParseBrush("#42576F")
                : slowMotionIdleBrush;
        }

        if (FastMotionMarkATextBlock is not null && FastMotionMarkBTextBlock is not null && FastMotionSelectionTextBlock is not null)
        {
            FastMotionMarkATextBlock.Text = _fastMotionMarkA.HasValue ? FormatTime(_fastMotionMarkA.Value) : "Sin marcar";
            FastMotionMarkBTextBlock.Text = _fastMotionMarkB.HasValue ? FormatTime(_fastMotionMarkB.Value) : "Sin marcar";
            // Mirrors the slow-motion rule: both fast-motion marks must form a valid range before
            // their times are printed, and the marks are dereferenced only on that branch.
            FastMotionSelectionTextBlock.Text = HasFastMotionRangeSelection()
                ? $"{FormatTime(_fastMotionMarkA!.Value)} - {FormatTime(_fastMotionMarkB!.Value)}"
                : _fastMotionMarkA.HasValue || _fastMotionMarkB.HasValue
                    ? "A-B rapido pendiente"
                    : "Sin seleccionar";

            var fastMotionIdleBrush = ParseBrush("#223243");
            var fastMotionABrush = ParseBrush("#276E50");
            var fastMotionBBrush = ParseBrush("#7C6330");
            FastMotionSetAButton.Background = _fastMotionMarkA.HasValue ? fastMotionABrush : fastMotionIdleBrush;
            FastMotionSetBButton.Background = _fastMotionMarkB.HasValue ? fastMotionBBrush : fastMotionIdleBrush;
            FastMotionClearMarksButton.Background = _fastMotionMarkA.HasValue || _fastMotionMarkB.HasValue
                ? ParseBrush("#42576F")
                : fastMotionIdleBrush;
        }

        UpdateRangeModeButtons();
    }

    /// <summary>
    /// Writes the playhead position and project duration to the main and viewer readouts, then
    /// moves the timeline playheads.
    /// </summary>
    private void UpdateTimelineText(TimeSpan position)
    {
        // While the user is typing a time into the box, periodic position updates would overwrite
        // the entry, so the box is left alone until editing ends. The viewer readout is still
        // updated.
        if (!_isEditingCurrentTime)
        {
            CurrentTimeTextBox.Text = FormatTime(position);
        }

        // The duration shown comes from the project rather than the media position, so it can
        // differ from the source clip's length.
        var duration = GetProjectDuration();
        DurationTextBlock.Text = FormatTime(duration);
        ViewerCurrentTimeTextBlock.Text = FormatTime(position);
        ViewerDurationTextBlock.Text = FormatTime(duration);
        UpdateTimelinePlayheads(position);
    }

    private double GetCurrentWindowWidth()
    {
        // ActualWidth stays 0 until the window's first layout pass. In that case the requested
        // Width is used, raised to MinWidth if it is smaller.
        return ActualWidth > 0 ? ActualWidth : Math.Max(Width, MinWidth);
    }

    /// <summary>
    /// Steps the creation panel width by window width. For example, a 1400-pixel window falls under
    /// 1480 and gets 372, and anything from 1680 up gets 408.
    /// </summary>
    private double GetResponsiveCreationPanelWidth()
    {
        var currentWidth = GetCurrentWindowWidth();
        return currentWidth switch
        {
            < 1320 => 352,
            < 1480 => 372,
            < 1680 => 392,
            _ => 408
        };
    }

    private double GetResponsivePropertiesPanelWidth()
    {
        // Portrait workspace mode makes the panel 12 pixels narrower at the widest breakpoint. The
        // same offset applies to the fixed values in the narrower bands.
        var basePanelWidth = _portraitWorkspaceMode ? 236d : 248d;
        var currentWidth = GetCurrentWindowWidth();

        // The bands are the same as for the creation panel. For example, a 1500-pixel window in
        // landscape mode gives 232 and in portrait mode 220.
        if (currentWidth < 1320)
        {
            return _portraitWorkspaceMode ? 192 : 204;
        }

        if (currentWidth < 1480)
        {
            return _portraitWorkspaceMode ? 204 : 218;
        }

        if (currentWidth < 1680)
        {
            return _portraitWorkspaceMode ? 220 : 232;
        }

        return basePanelWidth;
    }

    /// <summary>
    /// The gap between panels uses the same breakpoints, so panel widths and spacing change
    /// together. For example, a 1700-pixel window gets 16.
    /// </summary>
    private double GetResponsivePanelGapWidth()
    {
        var currentWidth = GetCurrentWindowWidth();
        return currentWidth switch
        {
            < 1320 => 8,
            < 1480 => 10,
            < 1680 => 12,
            _ => 16
        };
    }

    /// <summary>
    /// Shows only the creation section matching the active tab and checks the matching tab button.
    /// A tab value that matches no section collapses all five.
    /// </summary>
    private void UpdateCreationTabState()
    {
        // All sections must exist before any is touched, so a partly loaded tree does not leave a
        // mixed set of visible sections.
        if (CreationAudioSection is null ||
            CreationVideoSection is null ||
            CreationOverlaySection is null ||
            CreationLayersSection is null ||
            CreationEffectsSection is null)
        {
            return;
        }

        CreationAudioSection.Visibility = _activeCreationTab == CreationPanelTab.Audio
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreationVideoSection.Visibility = _activeCreationTab == CreationPanelTab.Video
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreationOverlaySection.Visibility = _activeCreationTab == CreationPanelTab.Visual
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreationLayersSection.Visibility = _activeCreationTab == CreationPanelTab.Layers
            ? Visibility.Visible
            : Visibility.Collapsed;
        CreationEffectsSection.Visibility = _activeCreationTab == CreationPanelTab.Effects
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Tab buttons are guarded one by one, unlike the sections, so each available button still
        // gets its checked state.
        if (CreationAudioTabButton is not null)
        {
            CreationAudioTabButton.IsChecked = _activeCreationTab == CreationPanelTab.Audio;
        }

        if (CreationOverlayTabButton is not null)
        {
            CreationOverlayTabButton.IsChecked = _activeCreationTab == CreationPanelTab.Visual;
        }

        if (CreationVideoTabButton is not null)
        {
            CreationVideoTabButton.IsChecked = _activeCreationTab == CreationPanelTab.Video;
        }

        if (CreationLayersTabButton is not null)
        {
            CreationLayersTabButton.IsChecked = _activeCreationTab == CreationPanelTab.Layers;
        }

        if (CreationEffectsTabButton is not null)
        {
            CreationEffectsTabButton.IsChecked = _activeCreationTab == CreationPanelTab.Effects;
        }
    }

    /// <summary>
    /// Uses its own 1420-pixel breakpoint, separate from the panel-width bands, to pick tighter
    /// padding, a narrower status text and smaller info margins.
    /// </summary>
    private void UpdateResponsiveTopBarLayout()
    {
        if (TopBarBorder is null || TopBarLayoutGrid is null || TopBarActionsWrapPanel is null || TopBarSummaryWrapPanel is null ||
            TopBarInfoWrapPanel is null || TopBarStatusBorder is null || StatusTextBlock is null)
        {
            return;
        }

        var compactTopBar = GetCurrentWindowWidth() < 1420;
        TopBarBorder.Padding = compactTopBar ? new Thickness(10, 8, 10, 8) : new Thickness(12, 8, 12, 8);
        StatusTextBlock.MaxWidth = compactTopBar ? 110 : 130;
        // These margins, alignment and minimum width are reset on every call whatever the width,
        // so the top bar always returns to the same base layout.
        TopBarSummaryWrapPanel.Margin = new Thickness(0);
        TopBarInfoWrapPanel.Margin = compactTopBar ? new Thickness(12, 0, 12, 0) : new Thickness(18, 0, 18, 0);
        TopBarStatusBorder.Margin = new Thickness(12, 0, 0, 0);
        TopBarStatusBorder.MinWidth = 0;
        TopBarActionsWrapPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        TopBarActionsWrapPanel.Margin = new Thickness(0);
    }

    /// <summary>
    /// Applies tool-panel and viewer-mode visibility, then recomputes the top bar, the properties
    /// column and the adaptive layout, in that order.
    /// </summary>
    private void UpdateToolPanelState()
    {
        var normalPanelsVisible = !_viewerModeEnabled;
        // Viewer mode hides the creation panel even when tools are meant to be visible. The toggle
        // caption below still follows the tools flag, not the actual visibility.
        var creationVisible = normalPanelsVisible && _toolsVisible;
        CreationPanel.Visibility = creationVisible ? Visibility.Visible : Visibility.Collapsed;
        var panelGapWidth = GetResponsivePanelGapWidth();
        // The grid column and its gap are set to zero width when the panel is hidden, so the
        // collapsed panel takes no space.
        CreationPanelColumn.Width = creationVisible ? new GridLength(GetResponsiveCreationPanelWidth()) : new GridLength(0);
        CreationGapColumn.Width = creationVisible ? new GridLength(panelGapWidth) : new GridLength(0);
        ToggleToolsButton.Content = _toolsVisible ? "Ocultar ventana de capas" : "Mostrar ventana de capas";
        ToggleViewerModeButton.Content = _viewerModeEnabled ? "Salir visor" : "Visor";
        DetachPreviewButton.Content = _isPreviewDetached ? "Reacoplar ventana" : "Extraer ventana";
        DetachPreviewButton.IsEnabled = normalPanelsVisible;
        TopBarBorder.Visibility = _viewerModeEnabled ? Visibility.Collapsed : Visibility.Visible;
        PreviewHeaderBar.Visibility = _viewerModeEnabled ? Visibility.Collapsed : Visibility.Visible;
        // In viewer mode the menu overlay and the reveal bar are mutually exclusive, switched by
        // the menu flag. Outside viewer mode both are collapsed.
        ViewerModeOverlayBorder.Visibility = _viewerModeEnabled && _viewerMenuVisible ? Visibility.Visible : Visibility.Collapsed;
        ViewerMenuRevealBar.Visibility = _viewerModeEnabled && !_viewerMenuVisible ? Visibility.Visible : Visibility.Collapsed;
        ViewerMenuShowButton.Visibility = _viewerModeEnabled && !_viewerMenuVisible ? Visibility.Visible : Visibility.Collapsed;
        ViewerVolumePopupBorder.Visibility = _viewerModeEnabled && _viewerMenuVisible ? Visibility.Visible : Visibility.Collapsed;
        ViewerMenuToggleButton.Content = _viewerMenuVisible ? "Ocultar menu" : "Mostrar menu";
        ViewerFullscreenButton.Content = _viewerFullScreen ? "Salir pantalla completa" : "Pantalla completa";
        // The viewer volume button is collapsed on every call, while the volume popup follows the
        // viewer menu's visibility.
        ViewerVolumeButton.Visibility = Visibility.Collapsed;
        ViewerExitModeButton.Visibility = _viewerModeEnabled ? Visibility.Visible : Visibility.Collapsed;
        ViewerLoopButton.Background = LoopCheckBox.IsChecked == true ? ParseBrush("#1F7AE0") : ParseBrush("#223243");
        UpdateResponsiveTopBarLayout();

        UpdatePropertiesColumnState();
        UpdateAdaptiveLayout();
    }

    /// <summary>
    /// Chooses which properties panel to show from the overlay, audio and video-track list
    /// selections and the main-track flag.
    /// </summary>
    private void UpdatePropertyPanelState()
    {
        if (EmptyPropertiesPanel is null || VideoAudioPropertiesPanel is null || AudioPropertiesPanel is null || OverlayPropertiesPanel is null)
        {
            return;
        }

        var overlay = OverlayItemsListBox?.SelectedItem as OverlayItem;
        var audio = AudioTracksListBox?.SelectedItem as AudioTrackItem;
        var selectedVideoTrack = VideoTracksListBox?.SelectedItem as VideoTrackItem;
        // Because && binds tighter than ||, a selected video track always shows the video-audio
        // panel. The main track shows it only when no overlay, audio or video track item is
        // selected.
        var showVideoAudio = overlay is null && audio is null && selectedVideoTrack is null && _isMainVideoTrackSelected || selectedVideoTrack is not null;

        OverlayPropertiesPanel.Visibility = overlay is not null ? Visibility.Visible : Visibility.Collapsed;
        // An overlay selection takes precedence over an audio selection for the audio panel. The
        // empty panel appears only when no other panel is shown.
        AudioPropertiesPanel.Visibility = overlay is null && audio is not null ? Visibility.Visible : Visibility.Collapsed;
        VideoAudioPropertiesPanel.Visibility = showVideoAudio ? Visibility.Visible : Visibility.Collapsed;
        EmptyPropertiesPanel.Visibility = overlay is null && audio is null && !showVideoAudio ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayTextEditorPanel is not null)
        {
            // The text editor appears only for text overlays. Any other overlay kind, or no
            // overlay, collapses it.
            OverlayTextEditorPanel.Visibility = overlay?.Kind == OverlayKind.Text ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdatePropertiesColumnState();
        UpdateAdaptiveLayout();
    }

    /// <summary>
    /// Sizes the properties column from the breakpoint helpers. Unlike the tools toggle, the button
    /// caption here follows the panel's real visibility, including viewer mode.
    /// </summary>
    private void UpdatePropertiesColumnState()
    {
        if (EditorPanel is null || PropertiesPanelColumn is null || PropertiesGapColumn is null || TogglePropertiesButton is null)
        {
            return;
        }

        var normalPanelsVisible = !_viewerModeEnabled;
        var panelVisible = normalPanelsVisible && _propertiesVisible;
        EditorPanel.Visibility = panelVisible ? Visibility.Visible : Visibility.Collapsed;
        PropertiesPanelColumn.Width = panelVisible ? new GridLength(GetResponsivePropertiesPanelWidth()) : new GridLength(0);
        PropertiesGapColumn.Width = panelVisible ? new GridLength(GetResponsivePanelGapWidth()) : new GridLength(0);
        TogglePropertiesButton.Content = panelVisible ? "Ocultar ventana de propiedades" : "Mostrar ventana de propiedades";
    }

    private bool IsPortraitVideoLayout()
    {
        // A zero width means no video metadata is loaded, which counts as not portrait. A square
        // frame also returns false. For example, 1080×1920 is portrait and 1920×1080 is not.
        return _metadata.Width > 0 && _metadata.Height > _metadata.Width;
    }
}
