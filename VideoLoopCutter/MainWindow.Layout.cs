/*
 * Lays out the main window in one of three arrangements (viewer mode, preview moved into a
 * separate window, or docked preview above the timeline) and moves the preview and controls panels
 * between the main workspace grid and a window built in code. DetachPreviewToWindow and
 * AttachPreviewBackToMain set their flags first and then call UpdateAdaptiveLayout, which reads
 * `_viewerModeEnabled`, `_isPreviewDetached` and `_portraitWorkspaceMode` to choose row heights
 * and visibility. It also restores the window when viewer mode ends, keeps the position sliders
 * and the full or A-B playback range in step, and undoes changes. It keeps the timeline header,
 * rows and scroll bars aligned, using `_syncing*` flags to stop update loops.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Viewer mode is checked before the detached preview, so viewer mode wins when both flags are
    /// set; the docked layout applies only when neither is set. Each branch ends with
    /// UpdatePropertiesColumnState and a deferred viewport height update.
    /// </summary>
    private void UpdateAdaptiveLayout()
    {
        // Does nothing until every named element used below exists, so calls made before the XAML
        // tree is built leave the layout untouched.
        if (WorkspaceRowDefinition is null
            || TimelineRowDefinition is null
            || PreviewPanelBorder is null
            || ControlsPanelBorder is null
            || PreviewHostGrid is null
            || SecondaryControlsWrapPanel is null
            || CenterWorkspaceGrid is null
            || TimelinePanelBorder is null
            || TimelineRowsBorder is null)
        {
            return;
        }

        UpdateResponsiveTopBarLayout();

        if (PreviewHeaderBar is not null)
        {
            // The detached window builds its own toolbar, so the main preview header is hidden
            // while the preview lives there.
            PreviewHeaderBar.Visibility = _isPreviewDetached ? Visibility.Collapsed : Visibility.Visible;
        }

        // Viewer mode gives the whole workspace to the preview: the timeline row drops to zero
        // height and the controls panel is collapsed.
        if (_viewerModeEnabled)
        {
            WorkspaceRowDefinition.Height = new GridLength(1, GridUnitType.Star);
            WorkspaceRowDefinition.MinHeight = 360;
            TimelineRowDefinition.Height = new GridLength(0);
            TimelineRowDefinition.MinHeight = 0;
            DetachedPreviewPlaceholderBorder.Visibility = Visibility.Collapsed;
            if (WorkspaceTimelineSplitter is not null)
            {
                WorkspaceTimelineSplitter.Visibility = Visibility.Collapsed;
            }
            PreviewPanelBorder.MinHeight = 420;
            PreviewPanelBorder.Padding = new Thickness(0);
            PreviewPanelBorder.Width = double.NaN;
            PreviewPanelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            ControlsPanelBorder.Visibility = Visibility.Collapsed;
            // The reveal bar is visible only while the viewer menu is hidden, the reverse of the
            // menu's own state.
            ViewerMenuRevealBar.Visibility = _viewerMenuVisible
                ? Visibility.Collapsed
                : Visibility.Visible;
            PreviewHostGrid.HorizontalAlignment = HorizontalAlignment.Center;
            SecondaryControlsWrapPanel.HorizontalAlignment = HorizontalAlignment.Center;

            UpdatePropertiesColumnState();
            // Queued at Loaded priority so the viewport height is recomputed after layout has
            // applied the new row heights.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateTimelineRowsViewportHeight));
            return;
        }

        if (_isPreviewDetached)
        {
            // The 150-pixel and star split is applied only on the first layout after detaching.
            // Later calls keep any height the user set with the splitter, because
            // `_detachedPreviewLayoutInitialized` is reset only by detach and attach.
            if (!_detachedPreviewLayoutInitialized)
            {
                WorkspaceRowDefinition.Height = new GridLength(150, GridUnitType.Pixel);
                TimelineRowDefinition.Height = new GridLength(1, GridUnitType.Star);
                _detachedPreviewLayoutInitialized = true;
            }

            WorkspaceRowDefinition.MinHeight = 150;
            TimelineRowDefinition.MinHeight = 420;
            DetachedPreviewPlaceholderBorder.Visibility = Visibility.Visible;
            PreviewPanelBorder.MinHeight = 0;
            if (WorkspaceTimelineSplitter is not null)
            {
                WorkspaceTimelineSplitter.Visibility = Visibility.Visible;
            }
            UpdatePropertiesColumnState();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateTimelineRowsViewportHeight));
            return;
        }

        // Docked layout: the placeholder is hidden, the controls are shown under the preview, and
        // the preview gets padding back.
        DetachedPreviewPlaceholderBorder.Visibility = Visibility.Collapsed;
        ControlsPanelBorder.Visibility = Visibility.Visible;
        ViewerMenuRevealBar.Visibility = Visibility.Collapsed;
        PreviewPanelBorder.Padding = new Thickness(12);
        if (WorkspaceTimelineSplitter is not null)
        {
            WorkspaceTimelineSplitter.Visibility = Visibility.Visible;
        }

        // Portrait mode is possible only after media has opened; with no media the landscape sizes
        // below are used.
        _portraitWorkspaceMode = _isMediaOpened && IsPortraitVideoLayout();

        if (_portraitWorkspaceMode)
        {
            WorkspaceRowDefinition.Height = new GridLength(1, GridUnitType.Star);
            WorkspaceRowDefinition.MinHeight = 430;
            TimelineRowDefinition.Height = new GridLength(340, GridUnitType.Pixel);
            TimelineRowDefinition.MinHeight = 320;
            PreviewPanelBorder.MinHeight = 400;
            PreviewPanelBorder.Width = double.NaN;
            PreviewPanelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            ControlsPanelBorder.Width = double.NaN;
            ControlsPanelBorder.MaxWidth = double.PositiveInfinity;
            ControlsPanelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            PreviewHostGrid.HorizontalAlignment = HorizontalAlignment.Center;
            SecondaryControlsWrapPanel.HorizontalAlignment = HorizontalAlignment.Left;

            // In portrait mode the properties columns are forced to zero width when properties are
            // hidden; the landscape branch leaves this to UpdatePropertiesColumnState.
            if (!_propertiesVisible)
            {
                PropertiesPanelColumn.Width = new GridLength(0);
                PropertiesGapColumn.Width = new GridLength(0);
            }
        }
        else
        {
            WorkspaceRowDefinition.Height = new GridLength(1, GridUnitType.Star);
            WorkspaceRowDefinition.MinHeight = 380;
            TimelineRowDefinition.Height = new GridLength(320, GridUnitType.Pixel);
            TimelineRowDefinition.MinHeight = 300;
            PreviewPanelBorder.MinHeight = 280;
            PreviewPanelBorder.Width = double.NaN;
            PreviewPanelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            ControlsPanelBorder.Width = double.NaN;
            ControlsPanelBorder.MaxWidth = double.PositiveInfinity;
            ControlsPanelBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
            PreviewHostGrid.HorizontalAlignment = HorizontalAlignment.Center;
            SecondaryControlsWrapPanel.HorizontalAlignment = HorizontalAlignment.Left;
        }

        // These margins and minimum heights are shared by the portrait and landscape docked
        // layouts.
        ControlsPanelBorder.Margin = new Thickness(0, 6, 0, 0);
        ControlsPanelBorder.Padding = new Thickness(10, 8, 10, 8);
        TimelinePanelBorder.MinHeight = 250;
        TimelineRowsBorder.MinHeight = 210;
        TimelinePanelBorder.Padding = new Thickness(14, 12, 14, 14);
        UpdatePropertiesColumnState();
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateTimelineRowsViewportHeight));
    }

    /// <summary>
    /// Compact only when a duration is known and the project has no audio tracks and no overlays; a
    /// zero duration always gives false.
    /// </summary>
    private bool IsTimelineCompactMode()
    {
        return _metadata.Duration > TimeSpan.Zero
            && _audioTracks.Count == 0
            && _overlayItems.Count == 0;
    }

    /// <summary>
    /// Does nothing if the preview is already detached. The preview and controls are taken from
    /// their current parent first, because a WPF element can have only one parent, and then placed
    /// in a three-row grid: toolbar, preview (star) and controls (auto).
    /// </summary>
    private void DetachPreviewToWindow()
    {
        if (_isPreviewDetached || PreviewPanelBorder is null || ControlsPanelBorder is null)
        {
            return;
        }

        RemoveElementFromParent(PreviewPanelBorder);
        RemoveElementFromParent(ControlsPanelBorder);
        // Controls start visible, so the toggle button created below first reads as "hide tools".
        _detachedPreviewControlsVisible = true;

        _detachedPreviewHost = new Grid
        {
            Background = Brushes.Transparent
        };
        
        var toolbarRow = new RowDefinition { Height = GridLength.Auto };
        var previewRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        _detachedPreviewControlsRow = new RowDefinition { Height = GridLength.Auto };
        _detachedPreviewHost.RowDefinitions.Add(toolbarRow);
        _detachedPreviewHost.RowDefinitions.Add(previewRow);
        _detachedPreviewHost.RowDefinitions.Add(_detachedPreviewControlsRow);

        var toolbar = new Grid
        {
            Margin = new Thickness(12, 12, 12, 6),
            Background = ParseBrush("#111C26")
        };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(12, 10, 0, 10)
        };
        _detachedPreviewToggleToolsButton = new Button
        {
            Content = _detachedPreviewControlsVisible ? "Ocultar herramientas" : "Mostrar herramientas"
        };
        ApplyToolbarMenuButtonStyle(_detachedPreviewToggleToolsButton, isToggle: false);
        var reattachButton = new Button
        {
            Content = "Reacoplar preview"
        };
        ApplyToolbarMenuButtonStyle(reattachButton, isToggle: true);
        reattachButton.Margin = new Thickness(0);
        reattachButton.Click += (_, _) => AttachPreviewBackToMain();
        left.Children.Add(_detachedPreviewToggleToolsButton);
        left.Children.Add(reattachButton);
        Grid.SetColumn(left, 0);
        toolbar.Children.Add(left);

        var right = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 10, 14, 10)
        };
        right.Children.Add(new TextBlock
        {
            Text = "Zoom",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Foreground = ParseBrush("#D6E4EF")
        });
        // The slider starts at the current `_previewZoom` and covers the same 0.35 to 2.5 range
        // that the handler clamps to.
        var detachedZoomSlider = new Slider
        {
            Width = 150,
            Minimum = 0.35,
            Maximum = 2.5,
            Value = _previewZoom,
            TickFrequency = 0.25,
            IsSnapToTickEnabled = false
        };
        var detachedZoomValueText = new TextBlock
        {
            Text = $"{Math.Round(_previewZoom * 100)}%",
            Width = 52,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            FontWeight = FontWeights.SemiBold
        };
        detachedZoomSlider.ValueChanged += (_, _) =>
        {
            // Clamped again in the handler and shown as a rounded percent, so 1.234 displays as
            // "123%" and the minimum as "35%". The stage is resized on every change.
            _previewZoom = Math.Clamp(detachedZoomSlider.Value, 0.35, 2.5);
            var percent = Math.Round(_previewZoom * 100);
            detachedZoomValueText.Text = $"{percent}%";
            UpdatePreviewStageSize();
        };
        right.Children.Add(detachedZoomSlider);
        right.Children.Add(detachedZoomValueText);
        Grid.SetColumn(right, 2);
        toolbar.Children.Add(right);

        // The hover toolbar state starts in step with the controls, which are visible at this
        // point.
        _detachedPreviewToolbarHoverVisible = _detachedPreviewControlsVisible;
        _detachedPreviewToggleToolsButton.Click += DetachedPreviewToggleToolsButton_Click;
        // Mouse movement over the whole host drives the hover show and hide handlers for the
        // detached chrome.
        _detachedPreviewHost.MouseMove += DetachedPreviewHost_MouseMove;
        _detachedPreviewHost.MouseLeave += DetachedPreviewHost_MouseLeave;

        Grid.SetRow(toolbar, 0);
        Grid.SetRow(PreviewPanelBorder, 1);
        Grid.SetRow(ControlsPanelBorder, 2);

        _detachedPreviewHost.Children.Add(toolbar);
        _detachedPreviewHost.Children.Add(PreviewPanelBorder);
        _detachedPreviewHost.Children.Add(ControlsPanelBorder);

        // Hidden controls also get a zero-height row, so the preview row takes all the remaining
        // height.
        ControlsPanelBorder.Visibility = _detachedPreviewControlsVisible ? Visibility.Visible : Visibility.Collapsed;
        _detachedPreviewControlsRow.Height = _detachedPreviewControlsVisible ? GridLength.Auto : new GridLength(0);
        UpdateDetachedPreviewControlsState();

        // The window is owned by the main window, so it minimizes and closes with it and stays
        // above it. It is also kept off the taskbar and opens centered on the main window.
        _detachedPreviewWindow = new Window
        {
            Title = "Preview - Video Loop Cutter",
            Width = 900,
            Height = 900,
            MinWidth = 320,
            MinHeight = 220,
            Background = ParseBrush("#0B1218"),
            Foreground = ParseBrush("#F4F8FC"),
            Content = _detachedPreviewHost,
            Owner = this,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Closing this window by hand reattaches the preview through DetachedPreviewWindow_Closed.
        _detachedPreviewWindow.Closed += DetachedPreviewWindow_Closed;

        // The flags are set before UpdateAdaptiveLayout so it takes the detached branch, and the
        // layout flag is reset so the one-time 150-pixel split is applied.
        _detachedPreviewLayoutInitialized = false;
        _isPreviewDetached = true;
        UpdateToolPanelState();
        UpdateAdaptiveLayout();
        // The window is shown before it is brought forward and before the stage is sized, so the
        // sizing sees the new host.
        _detachedPreviewWindow.Show();
        BringDetachedPreviewToFront();
        UpdatePreviewStageSize();
    }

    /// <summary>
    /// Topmost is set and then cleared at once, which raises the window without pinning it above
    /// other apps. The same step runs again at ApplicationIdle after pending work finishes, and
    /// checks for null there because the preview may have been reattached in between.
    /// </summary>
    private void BringDetachedPreviewToFront()
    {
        if (_detachedPreviewWindow is null)
        {
            return;
        }

        _detachedPreviewWindow.Topmost = true;
        _detachedPreviewWindow.Activate();
        _detachedPreviewWindow.Focus();
        _detachedPreviewWindow.Topmost = false;
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (_detachedPreviewWindow is null)
            {
                return;
            }

            _detachedPreviewWindow.Topmost = true;
            _detachedPreviewWindow.Activate();
            _detachedPreviewWindow.Topmost = false;
        }));
    }

    /// <summary>
    /// While the main window is closing, reattaching would put the panels back into a window that
    /// is being torn down, so this returns early.
    /// </summary>
    private void DetachedPreviewWindow_Closed(object? sender, EventArgs e)
    {
        if (_isMainWindowClosing)
        {
            return;
        }

        _detachedPreviewWindow = null;
        AttachPreviewBackToMain();
    }

    /// <summary>
    /// Does nothing unless the preview is detached and the target grid and panels exist. The Closed
    /// handler is removed first, so a later close of that window cannot run this method a second
    /// time.
    /// </summary>
    private void AttachPreviewBackToMain()
    {
        if (!_isPreviewDetached || CenterWorkspaceGrid is null || PreviewPanelBorder is null || ControlsPanelBorder is null)
        {
            return;
        }

        if (_detachedPreviewWindow is not null)
        {
            _detachedPreviewWindow.Closed -= DetachedPreviewWindow_Closed;
        }

        // RemoveElementFromParent finds the detached host grid through the visual parent and takes
        // each panel out of it.
        RemoveElementFromParent(PreviewPanelBorder);
        RemoveElementFromParent(ControlsPanelBorder);

        // The preview goes back to row 0 and the controls to row 1 of the center workspace grid.
        Grid.SetRow(PreviewPanelBorder, 0);
        Grid.SetRow(ControlsPanelBorder, 1);
        CenterWorkspaceGrid.Children.Add(PreviewPanelBorder);
        CenterWorkspaceGrid.Children.Add(ControlsPanelBorder);

        // Flags are cleared before the layout refresh so UpdateAdaptiveLayout takes the docked or
        // viewer branch.
        _detachedPreviewLayoutInitialized = false;
        // The reattach buttons leave the detached window open, so it is closed here; its Closed
        // handler clears the reference first, since that window is already closed.
        _detachedPreviewWindow?.Close();
        _detachedPreviewWindow = null;
        _isPreviewDetached = false;
        UpdateToolPanelState();
        UpdateAdaptiveLayout();
        UpdatePreviewStageSize();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Set first so that DetachedPreviewWindow_Closed, if it is still subscribed, skips
        // reattaching during shutdown.
        _isMainWindowClosing = true;
        CancelActiveExport(killProcess: true);
        StopPreviewAudio();
        CleanupPreviewExtractedAudioCache();
        if (_detachedPreviewWindow is null)
        {
            return;
        }

        // The Closed handler is removed before Close so that closing the detached window does not
        // trigger a reattach.
        _detachedPreviewWindow.Closed -= DetachedPreviewWindow_Closed;
        _detachedPreviewWindow.Close();
        _detachedPreviewWindow = null;
    }

    /// <summary>
    /// Refreshes tool panels, buttons, labels, the timeline text at the current position and the
    /// stage size, in that order.
    /// </summary>
    private void UpdateViewerModeState()
    {
        UpdateToolPanelState();
        UpdatePlayPauseButton();
        UpdateSpeedLabel();
        UpdateControlState();
        UpdateTimelineText(CurrentPosition());
        UpdatePreviewStageSize();
    }

    private void ExitViewerMode()
    {
        _viewerModeEnabled = false;
        _viewerMenuVisible = true;
        _viewerVolumeVisible = false;

        // Full screen is left first, so the saved window style, resize mode and state are back
        // before the minimum sizes and size are restored.
        if (_viewerFullScreen)
        {
            ExitViewerFullScreen();
        }

        // A saved value of zero or less means nothing was recorded, so the fallbacks of 1260 by
        // 820 are used.
        MinWidth = _viewerPreviousMinWidth > 0 ? _viewerPreviousMinWidth : 1260;
        MinHeight = _viewerPreviousMinHeight > 0 ? _viewerPreviousMinHeight : 820;
        // The saved size is restored only when both values are positive and the window is in the
        // normal state; a maximized window keeps its size.
        if (_viewerPreviousWidth > 0 && _viewerPreviousHeight > 0 && WindowState == WindowState.Normal)
        {
            Width = _viewerPreviousWidth;
            Height = _viewerPreviousHeight;
        }

        UpdateViewerModeState();
        SetStatus("Modo visor desactivado.");
    }

    private void ExitViewerFullScreen()
    {
        // Restores the style, resize mode and state saved when full screen started.
        WindowStyle = _viewerPreviousWindowStyle;
        ResizeMode = _viewerPreviousResizeMode;
        WindowState = _viewerPreviousWindowState;
        _viewerFullScreen = false;

        // ExitViewerMode clears `_viewerModeEnabled` before calling here, so this part runs only
        // when full screen ends while viewer mode stays on. The resize is deferred to Background
        // priority so it runs after the window state change is applied.
        if (_viewerModeEnabled)
        {
            ApplyViewerWindowMinimums();
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(AdjustWindowForViewerMode));
        }
    }

    private void SetPlayerSliders(double seconds)
    {
        // `_ignoreSliderChange` is raised around the assignments so the slider change handlers can
        // ignore moves made by code. The value is floored at 0 and capped at each slider's own
        // Maximum: -2 becomes 0, and 90 with a maximum of 60 becomes 60.
        _ignoreSliderChange = true;
        var value = Math.Max(0, seconds);
        PositionSlider.Value = Math.Min(PositionSlider.Maximum, value);
        ViewerPositionSlider.Value = Math.Min(ViewerPositionSlider.Maximum, value);
        _ignoreSliderChange = false;
    }

    private void UpdateProjectPositionRange()
    {
        if (PositionSlider is null || ViewerPositionSlider is null)
        {
            return;
        }

        // The maximum is at least 1 second, so an empty or very short project still gives a usable
        // slider range; a 0.4 second project gets a maximum of 1.
        var max = Math.Max(GetProjectDuration().TotalSeconds, 1);
        PositionSlider.Maximum = max;
        ViewerPositionSlider.Maximum = max;
    }

    private void AdjustWindowForViewerMode()
    {
        // Sizing needs viewer mode, a normal window state and known video dimensions; otherwise
        // the window is left as it is.
        if (!_viewerModeEnabled || WindowState != WindowState.Normal || _metadata.Width <= 0 || _metadata.Height <= 0)
        {
            return;
        }

        var area = SystemParameters.WorkArea;
        const double horizontalChrome = 32;
        const double baseVerticalChrome = 52;
        // 132 is the height reserved for the visible viewer menu, and 14 the height when it is
        // hidden.
        var viewerMenuHeight = _viewerMenuVisible ? 132 : 14;
        var maxPreviewWidth = Math.Max(220, area.Width * 0.94 - horizontalChrome);
        var maxPreviewHeight = Math.Max(160, area.Height * 0.94 - baseVerticalChrome - viewerMenuHeight);
        // Worked example: a 1920x1040 work area and a 1920x1080 video with the menu visible give
        // 1772.8 by 793.6 available, so fitScale is min(0.923, 0.735) = 0.735.
        var fitScale = Math.Min(maxPreviewWidth / _metadata.Width, maxPreviewHeight / _metadata.Height);
        // With the menu visible the video is not enlarged past its own size. If the menu is
        // hidden, or the fit is below 0.82, the raw fitScale is used, which can be above 1 for a
        // small video.
        var scale = Math.Min(fitScale, 1d);
        if (!_viewerMenuVisible || scale < 0.82)
        {
            scale = fitScale;
        }
        // NaN, infinite or non-positive scales fall back to 1.
        scale = double.IsFinite(scale) && scale > 0 ? scale : 1d;

        var previewWidth = _metadata.Width * scale;
        var previewHeight = _metadata.Height * scale;
        var desiredWidth = previewWidth + horizontalChrome;
        var desiredHeight = previewHeight + baseVerticalChrome + viewerMenuHeight;

        // The window is clamped between its minimums and 94 percent of the work area, then
        // centered in that area.
        Width = Math.Clamp(desiredWidth, MinWidth, area.Width * 0.94);
        Height = Math.Clamp(desiredHeight, MinHeight, area.Height * 0.94);
        Left = area.Left + ((area.Width - Width) / 2);
        Top = area.Top + ((area.Height - Height) / 2);
    }

    private void ApplyViewerWindowMinimums()
    {
        if (!_viewerModeEnabled)
        {
            return;
        }

        // The minimums are smaller while the viewer menu is hidden, because less chrome has to
        // fit.
        MinWidth = _viewerMenuVisible ? 420 : 260;
        MinHeight = _viewerMenuVisible ? 260 : 170;
    }

    /// <summary>
    /// Detaches an element from whichever container holds it: a Panel loses the child, a Decorator
    /// such as Border has its Child cleared, and a ContentControl has its Content cleared. Any
    /// other parent type, or no parent, leaves the element as it is.
    /// </summary>
    private static void RemoveElementFromParent(UIElement element)
    {
        var parent = VisualTreeHelper.GetParent(element);
        if (parent is Panel panel)
        {
            panel.Children.Remove(element);
            return;
        }

        if (parent is Decorator decorator)
        {
            decorator.Child = null;
            return;
        }

        if (parent is ContentControl contentControl)
        {
            contentControl.Content = null;
        }
    }

    /// <summary>
    /// Export uses exactly the same full or A-B rule as playback.
    /// </summary>
    private bool UseMarkedExportRange()
    {
        return UseMarkedPlaybackRange();
    }

    private bool UseMarkedPlaybackRange()
    {
        // The A-B flag can stay set after the marks are cleared, in which case both playback and
        // export fall back to the whole project.
        return _useMarkedPlaybackRange && HasRangeSelection();
    }

    private TimeSpan GetPlaybackRangeStart()
    {
        // The null-forgiving access depends on HasRangeSelection returning true only when the
        // marks are set.
        return UseMarkedPlaybackRange() ? _markA!.Value : TimeSpan.Zero;
    }

    private TimeSpan GetPlaybackRangeEnd()
    {
        return UseMarkedPlaybackRange() ? _markB!.Value : GetProjectDuration();
    }

    private void UpdateRangeModeButtons()
    {
        if (RangeFullButton is null || RangeAbButton is null || RangeModeComboBox is null)
        {
            return;
        }

        // When A-B mode is on, the A-B button gets the primary fill and the full button the active
        // fill. When it is off, the full button is primary and the A-B button shows the active
        // fill only if a range exists.
        var markedRangeActive = _useMarkedPlaybackRange;
        var activeBrush = ParseBrush("#223243");
        var primaryBrush = ParseBrush("#1F7AE0");
        var inactiveBrush = ParseBrush("#182230");
        var inactiveBorderBrush = ParseBrush("#3A556D");
        var activeBorderBrush = ParseBrush("#7BC8FF");
        var hasRange = HasRangeSelection();

        RangeFullButton.Background = markedRangeActive ? activeBrush : primaryBrush;
        RangeFullButton.BorderBrush = markedRangeActive ? inactiveBorderBrush : activeBorderBrush;
        RangeAbButton.Background = markedRangeActive ? primaryBrush : (hasRange ? activeBrush : inactiveBrush);
        RangeAbButton.BorderBrush = markedRangeActive ? activeBorderBrush : inactiveBorderBrush;

        // The viewer-mode buttons copy the main buttons' brushes, so both sets always match.
        if (ViewerRangeFullButton is not null)
        {
            ViewerRangeFullButton.Background = RangeFullButton.Background;
            ViewerRangeFullButton.BorderBrush = RangeFullButton.BorderBrush;
        }

        if (ViewerRangeAbButton is not null)
        {
            ViewerRangeAbButton.Background = RangeAbButton.Background;
            ViewerRangeAbButton.BorderBrush = RangeAbButton.BorderBrush;
        }
    }

    private void RangeFullButton_Click(object sender, RoutedEventArgs e)
    {
        _useMarkedPlaybackRange = false;
        if (RangeModeComboBox is not null)
        {
            // Setting the combo box index also raises SelectionChanged, which derives the same
            // flag from index 0.
            RangeModeComboBox.SelectedIndex = 0;
        }

        UpdateMarkerLabels();
        UpdateRangeModeButtons();
        UpdateTimelineTracks();
        UpdateControlState();
        SetStatus("Reproduccion configurada para el video completo.");
    }

    private void RangeAbButton_Click(object sender, RoutedEventArgs e)
    {
        // A-B mode is refused without a range, so `_useMarkedPlaybackRange` is never turned on
        // here without marks.
        if (!HasRangeSelection())
        {
            SetStatus("Marca primero un punto A y un punto B para activar el tramo A-B.");
            return;
        }

        _useMarkedPlaybackRange = true;
        if (RangeModeComboBox is not null)
        {
            RangeModeComboBox.SelectedIndex = 1;
        }

        // When media is open and paused, the playhead jumps to A, so the next play starts inside
        // the range.
        if (_isMediaOpened && !_isPlaying && _markA.HasValue)
        {
            SeekTo(_markA.Value);
        }

        UpdateMarkerLabels();
        UpdateRangeModeButtons();
        UpdateTimelineTracks();
        UpdateControlState();
        SetStatus("Reproduccion configurada solo para el tramo A-B.");
    }

    private void RangeModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing combo box, or any index other than 1, means full-video playback.
        _useMarkedPlaybackRange = RangeModeComboBox?.SelectedIndex == 1;
        UpdateMarkerLabels();
        UpdateRangeModeButtons();
        // Before the window has loaded, only the flag, labels and buttons are updated; the
        // timeline tracks and control state are refreshed once the elements exist.
        if (!IsLoaded || TimelineHeaderPanel is null || TimelineRowsPanel is null || TimelineRowsScrollViewer is null)
        {
            return;
        }

        UpdateTimelineTracks();
        UpdateControlState();
    }

    private void UndoLastChangeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_undoSnapshots.Count == 0)
        {
            SetStatus("No hay cambios recientes para deshacer.");
            return;
        }

        // Snapshots form a stack, so each click undoes the most recent change first.
        var snapshot = _undoSnapshots.Pop();
        RestoreUndoSnapshot(snapshot);
        SetStatus("Ultimo cambio deshecho.");
    }

    private void TimelinePanelBorder_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTimelineRowsViewportHeight();
    }

    private void UpdateTimelineRowsViewportHeight()
    {
        // `_syncingTimelineViewport` stops a re-entrant call from the size changes that these
        // height resets cause.
        if (_syncingTimelineViewport || TimelineRowsBorder is null || TimelineRowsScrollViewer is null)
        {
            return;
        }

        _syncingTimelineViewport = true;
        // NaN restores automatic height, so the rows border and scroll viewer fill the space the
        // grid gives them.
        TimelineRowsBorder.Height = double.NaN;
        TimelineRowsScrollViewer.Height = double.NaN;
        _syncingTimelineViewport = false;
        UpdateTimelineVerticalBar();
    }

    private void TimelineRowsScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTimelineRowsViewportHeight();
        // Tracks are rebuilt only when the width changes by more than 1 pixel; height-only resizes
        // skip the costly rebuild.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1)
        {
            UpdateTimelineTracks();
        }
        // Forcing layout here lets the scroll bar updates read the scroll viewer's new extent and
        // viewport.
        TimelineRowsScrollViewer!.UpdateLayout();
        UpdateTimelineHorizontalBar();
        UpdateTimelineVerticalBar();
    }

    private void TimelineRowsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The header follows the rows' horizontal offset. The guard skips this while another
        // handler is already moving the scroll viewers.
        if (_syncingTimelineScroll || TimelineHeaderScrollViewer is null)
        {
            return;
        }

        _syncingTimelineScroll = true;
        TimelineHeaderScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
        _syncingTimelineScroll = false;
        UpdateTimelineHorizontalBar();
        UpdateTimelineVerticalBar();
    }

    private void TimelineRowsScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        // The raw wheel delta is used as pixels and clamped to the scrollable range. At offset 50
        // with delta +120, the result is clamped from -70 to 0. Marking the event handled stops
        // the default wheel scrolling.
        var max = viewer.ScrollableHeight;
        var next = Math.Clamp(viewer.VerticalOffset - e.Delta, 0, max);
        viewer.ScrollToVerticalOffset(next);
        UpdateTimelineVerticalBar();
        e.Handled = true;
    }

    private void TimelineHorizontalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skipped while `_syncingTimelineHorizontalBar` is set, so value changes made by code do
        // not scroll the timeline back.
        if (_syncingTimelineHorizontalBar || TimelineRowsScrollViewer is null || TimelineHeaderScrollViewer is null)
        {
            return;
        }

        // Both the rows and the header scroll to the bar's value. `_syncingTimelineScroll` is held
        // during the calls, and the ScrollChanged handler checks that flag.
        _syncingTimelineScroll = true;
        TimelineRowsScrollViewer.ScrollToHorizontalOffset(e.NewValue);
        TimelineHeaderScrollViewer.ScrollToHorizontalOffset(e.NewValue);
        _syncingTimelineScroll = false;
    }

    private void TimelineVerticalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
    }

}
