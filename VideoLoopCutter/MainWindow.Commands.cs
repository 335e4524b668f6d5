/*
 * Click, key and size handlers that InitializeComponent wires to the tool bar, the viewer menu,
 * the marks and the creation tabs. Each one does its job through the shared playback, mark and
 * panel methods, so the main tool bar and the viewer menu behave the same.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// The speeds that Slower and Faster step through.
    /// </summary>
    private static readonly double[] PlaybackSpeedSteps = [0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4];

    private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
    {
        // The _isPlaying flag picks the action, so this one handler serves as a toggle for the
        // tool bar button, the viewer button and the Space key.
        if (_isPlaying)
            PausePlayback("Reproduccion pausada.");
        else
            StartPlayback();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        // Stop seeks to GetPlaybackRangeStart rather than to zero, so it lands wherever the active
        // playback range begins.
        if (EnsureVideoReady())
            StopProjectPlaybackAt(GetPlaybackRangeStart(), "Reproduccion detenida.");
    }

    private void SeekBackButton_Click(object sender, RoutedEventArgs e) => SeekBy(-SeekStep);

    private void SeekForwardButton_Click(object sender, RoutedEventArgs e) => SeekBy(SeekStep);

    /// <summary>
    /// Frame steps pause first, so the frame stays on screen.
    /// </summary>
    private void StepBackButton_Click(object sender, RoutedEventArgs e) => StepFrame(-1);

    private void StepForwardButton_Click(object sender, RoutedEventArgs e) => StepFrame(1);

    private void SeekBy(TimeSpan delta)
    {
        // The target is CurrentPosition plus delta, passed through ClampTime; stepping 5 s back
        // from 00:02 asks for -3 s, and ClampTime brings that back into its bounds.
        if (EnsureVideoReady())
            SeekTo(ClampTime(CurrentPosition() + delta));
    }

    private void StepFrame(int direction)
    {
        if (!EnsureVideoReady())
            return;

        // Pause is called only when playing, so no extra pause status appears; the step is one
        // _frameDuration, so with a 40 ms frame two forward steps from 1.000 s reach 1.080 s.
        if (_isPlaying)
            PausePlayback("Reproduccion pausada.");
        SeekTo(ClampTime(CurrentPosition() + _frameDuration * direction));
    }

    private void SlowerButton_Click(object sender, RoutedEventArgs e)
    {
        // Picks the last step below the current speed, with 0.001 of slack for floating-point
        // error; from 1.25 that is 1, and at 0.25 nothing is lower, so the first step, 0.25, is
        // kept.
        SetPlaybackSpeed(PlaybackSpeedSteps.LastOrDefault(speed => speed < _speedRatio - 0.001, PlaybackSpeedSteps[0]));
    }

    private void FasterButton_Click(object sender, RoutedEventArgs e)
    {
        // Picks the first step above the current speed; from 1.25 that is 1.5, and at 4 nothing is
        // higher, so the speed stays at the last step, 4.
        SetPlaybackSpeed(PlaybackSpeedSteps.FirstOrDefault(speed => speed > _speedRatio + 0.001, PlaybackSpeedSteps[^1]));
    }

    private void NormalSpeedButton_Click(object sender, RoutedEventArgs e) => SetPlaybackSpeed(1);

    private void SetPlaybackSpeed(double speed)
    {
        // The new ratio is stored before anything else, so UpdateSpeedLabel below already shows
        // it.
        _speedRatio = speed;
        var position = CurrentPosition();
        // The player is changed only once media has opened, and it gets what
        // GetEffectivePlaybackSpeedForPosition returns for the current position, not the bare
        // step.
        if (_isMediaOpened)
            Player.SpeedRatio = GetEffectivePlaybackSpeedForPosition(position);
        // The tail and freeze clocks read the speed as they run, so they restart from here.
        if (_isProjectTailPlaybackActive)
            StartProjectTailPlayback(position);
        if (_isFreezeFramePlaybackActive)
        {
            _freezeFramePlaybackAnchor = position;
            // The anchor moves to the current position even when the stopwatch is null, since the
            // null-conditional call just skips the restart.
            _freezeFramePlaybackStopwatch?.Restart();
        }

        UpdateSpeedLabel();
        RestartPreviewAudioIfNeeded();
        // The invariant "0.##" format prints 0.25 as "0.25", 1.5 as "1.5" and 1 as "1", always
        // with a dot.
        SetStatus($"Velocidad {speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}x.");
    }

    private void JumpToTimeButton_Click(object sender, RoutedEventArgs e)
    {
        TrySeekFromTimeInput(true);
    }

    private void CurrentTimeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TrySeekFromTimeInput(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape discards the typed text by rewriting the box from the real position, then
            // drops focus, so the window shortcuts, which ignore focused text boxes, work again.
            UpdateTimelineText(CurrentPosition());
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void SetAButton_Click(object sender, RoutedEventArgs e) => SetMark(ref _markA, "A");

    private void SetBButton_Click(object sender, RoutedEventArgs e) => SetMark(ref _markB, "B");

    private void ClearMarksButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the loop pair also turns off marked playback, so playback no longer waits on an
        // A-B range.
        _markA = null;
        _markB = null;
        _useMarkedPlaybackRange = false;
        // The combo box is null-checked because this can run before the named element exists;
        // index 0 is what the reset selects.
        if (RangeModeComboBox is not null)
            RangeModeComboBox.SelectedIndex = 0;
        AfterMarksChanged("Marcas A-B borradas.");
    }

    private void SlowMotionSetAButton_Click(object sender, RoutedEventArgs e) => SetMark(ref _slowMotionMarkA, "A de ralentizacion");

    private void SlowMotionSetBButton_Click(object sender, RoutedEventArgs e) => SetMark(ref _slowMotionMarkB, "B de ralentizacion");

    private void SlowMotionClearMarksButton_Click(object sender, RoutedEventArgs e)
    {
        // Slow- and fast-motion clears leave the range mode alone; only the loop pair is tied to
        // it.
        _slowMotionMarkA = null;
        _slowMotionMarkB = null;
        AfterMarksChanged("Marcas de ralentizacion borradas.");
    }

    private void FastMotionSetAButton_Click(object sender, RoutedEventArgs e) => SetMark(ref _fastMotionMarkA, "A de aceleracion");

    private void FastMotionSetBButton_Click(object sender, RoutedEventArgs e) => SetMark(ref _fastMotionMarkB, "B de aceleracion");

    private void FastMotionClearMarksButton_Click(object sender, RoutedEventArgs e)
    {
        _fastMotionMarkA = null;
        _fastMotionMarkB = null;
        AfterMarksChanged("Marcas de aceleracion borradas.");
    }

    /// <summary>
    /// The mark field is passed by ref, so one method writes whichever of the six mark fields the
    /// caller names; the position is stored without comparing it to the other mark of its pair.
    /// </summary>
    private void SetMark(ref TimeSpan? mark, string label)
    {
        if (!EnsureVideoReady())
            return;

        mark = CurrentPosition();
        AfterMarksChanged($"Punto {label} en {FormatTime(mark.Value)}.");
    }

    /// <summary>
    /// Runs after any mark change: labels and range buttons first, then the timeline tracks, then
    /// enabling, since the clear and add-effect buttons depend on which marks are set.
    /// </summary>
    private void AfterMarksChanged(string status)
    {
        UpdateMarkerLabels();
        UpdateRangeModeButtons();
        UpdateTimelineTracks();
        UpdateControlState();
        SetStatus(status);
    }

    private void LoopCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Refreshing the tool panel repaints the viewer loop button from the check box state.
        UpdateToolPanelState();
        SetStatus(LoopCheckBox.IsChecked == true ? "Bucle activado." : "Bucle desactivado.");
    }

    /// <summary>
    /// Both sliders use 0–100; each follows the other, and the player and preview mix follow both.
    /// </summary>
    private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The sliders run 0–100 while Player.Volume takes 0–1, so 75 becomes 0.75, and values
        // outside that range are clamped.
        Player.Volume = Math.Clamp(e.NewValue / 100d, 0d, 1d);
        // Each slider writes the other only when they differ by more than 0.01, so the echo from
        // the second slider sets nothing and the two handlers do not loop; the null checks cover
        // ValueChanged firing before the XAML is fully loaded.
        if (ViewerVolumeSlider is not null && Math.Abs(ViewerVolumeSlider.Value - e.NewValue) > 0.01)
            ViewerVolumeSlider.Value = e.NewValue;
        if (ViewerVolumeValueTextBlock is not null)
            ViewerVolumeValueTextBlock.Text = $"{e.NewValue:0}%";
        ApplyOriginalVideoAudioPreviewSettings();
    }

    private void ViewerVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The viewer slider only forwards its value; the main slider's handler then sets the
        // player, the label and the preview mix.
        if (VolumeSlider is not null && Math.Abs(VolumeSlider.Value - e.NewValue) > 0.01)
            VolumeSlider.Value = e.NewValue;
    }

    private void ToggleToolsButton_Click(object sender, RoutedEventArgs e)
    {
        _toolsVisible = !_toolsVisible;
        // Flags are flipped first, and the refresh reads them to set visibility, column widths and
        // captions.
        UpdateToolPanelState();
    }

    private void TogglePropertiesButton_Click(object sender, RoutedEventArgs e)
    {
        _propertiesVisible = !_propertiesVisible;
        UpdatePropertyPanelState();
    }

    private void CreationAudioTabButton_Click(object sender, RoutedEventArgs e) => SelectCreationTab(CreationPanelTab.Audio);

    private void CreationVideoTabButton_Click(object sender, RoutedEventArgs e) => SelectCreationTab(CreationPanelTab.Video);

    private void CreationOverlayTabButton_Click(object sender, RoutedEventArgs e) => SelectCreationTab(CreationPanelTab.Visual);

    private void CreationLayersTabButton_Click(object sender, RoutedEventArgs e) => SelectCreationTab(CreationPanelTab.Layers);

    private void CreationEffectsTabButton_Click(object sender, RoutedEventArgs e) => SelectCreationTab(CreationPanelTab.Effects);

    private void SelectCreationTab(CreationPanelTab tab)
    {
        _activeCreationTab = tab;
        // The refresh collapses the other sections and unchecks the other tab buttons.
        UpdateCreationTabState();
    }

    private void DetachPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isPreviewDetached)
            AttachPreviewBackToMain();
        else
            DetachPreviewToWindow();
        // The refresh updates the button caption between detach and reattach.
        UpdateToolPanelState();
    }

    private void ToggleViewerModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewerModeEnabled)
        {
            ExitViewerMode();
            return;
        }

        // The detach button is disabled in viewer mode, so a detached preview is brought back
        // first, while that can still be done.
        if (_isPreviewDetached)
            AttachPreviewBackToMain();

        // Size and minimum sizes are saved before ApplyViewerWindowMinimums changes the minimums.
        _viewerPreviousWidth = Width;
        _viewerPreviousHeight = Height;
        _viewerPreviousMinWidth = MinWidth;
        _viewerPreviousMinHeight = MinHeight;
        _viewerModeEnabled = true;
        _viewerMenuVisible = true;
        ApplyViewerWindowMinimums();
        UpdateViewerModeState();
        // Background priority runs the adjustment after the pending layout and render work, so it
        // sees the panels already collapsed by UpdateViewerModeState.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(AdjustWindowForViewerMode));
        SetStatus("Modo visor activado.");
    }

    private void ViewerFullscreenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewerFullScreen)
        {
            ExitViewerFullScreen();
        }
        else
        {
            // The window state, style and resize mode are saved before being replaced, so leaving
            // full screen has values to return to.
            _viewerPreviousWindowState = WindowState;
            _viewerPreviousWindowStyle = WindowStyle;
            _viewerPreviousResizeMode = ResizeMode;
            // Border and resizing are removed before maximizing, so the maximized window is drawn
            // without a caption or frame.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            _viewerFullScreen = true;
        }

        UpdateViewerModeState();
    }

    private void ViewerMenuToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _viewerMenuVisible = !_viewerMenuVisible;
        UpdateViewerModeState();
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(AdjustWindowForViewerMode));
    }

    private void ViewerVolumeButton_Click(object sender, RoutedEventArgs e)
    {
        _viewerVolumeVisible = !_viewerVolumeVisible;
        // This shows the popup directly; the next UpdateToolPanelState sets it again from the
        // viewer menu flag instead.
        ViewerVolumePopupBorder.Visibility = _viewerVolumeVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ViewerLoopButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting IsChecked raises the check box's own change events, so the L key and the viewer
        // button take the same path as a click on the box.
        LoopCheckBox.IsChecked = LoopCheckBox.IsChecked != true;
    }

    /// <summary>
    /// Viewer menu buttons forward to the main tool bar handlers, so readiness checks and status
    /// text are identical in both places.
    /// </summary>
    private void ViewerPlayPauseButton_Click(object sender, RoutedEventArgs e) => PlayPauseButton_Click(sender, e);

    private void ViewerStopButton_Click(object sender, RoutedEventArgs e) => StopButton_Click(sender, e);

    private void ViewerSeekBackButton_Click(object sender, RoutedEventArgs e) => SeekBackButton_Click(sender, e);

    private void ViewerSeekForwardButton_Click(object sender, RoutedEventArgs e) => SeekForwardButton_Click(sender, e);

    private void ViewerSlowerButton_Click(object sender, RoutedEventArgs e) => SlowerButton_Click(sender, e);

    private void ViewerNormalSpeedButton_Click(object sender, RoutedEventArgs e) => NormalSpeedButton_Click(sender, e);

    private void ViewerFasterButton_Click(object sender, RoutedEventArgs e) => FasterButton_Click(sender, e);

    private void ViewerSetAButton_Click(object sender, RoutedEventArgs e) => SetAButton_Click(sender, e);

    private void ViewerSetBButton_Click(object sender, RoutedEventArgs e) => SetBButton_Click(sender, e);

    private void ViewerClearMarksButton_Click(object sender, RoutedEventArgs e) => ClearMarksButton_Click(sender, e);

    private void ViewerRangeFullButton_Click(object sender, RoutedEventArgs e) => RangeFullButton_Click(sender, e);

    private void ViewerRangeAbButton_Click(object sender, RoutedEventArgs e) => RangeAbButton_Click(sender, e);

    private void PreviewPlaceholderOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the empty preview opens a file through the same handler as the Open button.
        OpenFileButton_Click(sender, e);
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The panel widths come from window-width breakpoints, so each resize recomputes columns,
        // preview stage and overlay drawing.
        UpdateToolPanelState();
        UpdatePreviewStageSize();
        RenderOverlayPreview();
    }

    /// <summary>
    /// Shortcuts work anywhere but in text boxes: Space play/pause, Left/Right a frame, Shift with
    /// them five seconds, Home/End the range ends, A/B the marks, L the loop, Ctrl+S save, Ctrl+O
    /// open, Ctrl+Z undo, Delete the selected layer, F11 full screen and Escape leaves the viewer.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown tunnels, so it runs before the focused control; text boxes are skipped so
        // letters and arrows still type, and every shortcut is off during an export.
        if (Keyboard.FocusedElement is TextBox || _isExporting)
            return;

        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Switch arms are tried in order, so the Shift arms for Left and Right must stay above the
        // plain ones; an arrow with Shift seeks, without it steps a frame.
        Action? action = e.Key switch
        {
            Key.Space when PlayPauseButton.IsEnabled => () => PlayPauseButton_Click(sender, e),
            Key.Left when shift => () => SeekBy(-SeekStep),
            Key.Right when shift => () => SeekBy(SeekStep),
            Key.Left => () => StepFrame(-1),
            Key.Right => () => StepFrame(1),
            Key.Home => () => SeekBy(GetPlaybackRangeStart() - CurrentPosition()),
            Key.End => () => SeekBy(GetPlaybackRangeEnd() - CurrentPosition()),
            Key.S when control && SaveProjectButton.IsEnabled => () => SaveProjectButton_Click(sender, e),
            Key.O when control && OpenFileButton.IsEnabled => () => OpenFileButton_Click(sender, e),
            Key.Z when control => () => UndoLastChangeButton_Click(sender, e),
            Key.A when !control && SetAButton.IsEnabled => () => SetAButton_Click(sender, e),
            Key.B when !control && SetBButton.IsEnabled => () => SetBButton_Click(sender, e),
            Key.L when !control && LoopCheckBox.IsEnabled => () => ViewerLoopButton_Click(sender, e),
            Key.Delete when GetSelectedTimelineItem() is { } item => () => DeleteTimelineItemAsync(new FrameworkElement { Tag = item }),
            Key.F11 when _viewerModeEnabled => () => ViewerFullscreenButton_Click(sender, e),
            Key.Escape when _viewerModeEnabled => () => ExitViewerMode(),
            _ => null
        };

        // Keys that match no arm are left unhandled and reach the focused control as usual.
        if (action is null)
            return;

        action();
        // Marking the key handled stops it going further, so Space does not also click a focused
        // button.
        e.Handled = true;
    }
}
