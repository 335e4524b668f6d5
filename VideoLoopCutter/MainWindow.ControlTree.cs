/*
 * Assembles the main window's entire control tree in code and connects its events. Every control
 * is a field created when the window is constructed. InitializeComponent first calls BuildLayout,
 * which nests those fields into grids, stack panels and borders and sets the window's Content
 * last; it then subscribes each control's events to handler methods of this class. Three helpers
 * do the nesting: StackOf wraps children in a new StackPanel, AddChildren appends children to any
 * panel in order, and At stamps a Grid row and column onto an element inline. A WPF element can
 * have only one parent, so no field may be added to the tree twice.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    /// <summary>
    /// These are field initializers, which run before any constructor body, so every control
    /// already exists when InitializeComponent lays it out and wires it. This row and
    /// TimelineRowDefinition become rows 1 and 3 of the root grid. A new RowDefinition defaults to
    /// a 1* height, so the two rows start by splitting the leftover height equally.
    /// </summary>
    internal RowDefinition WorkspaceRowDefinition = new();
    internal RowDefinition TimelineRowDefinition = new();
    internal Border TopBarBorder = new();
    internal Grid TopBarLayoutGrid = new();
    internal TextBlock ProjectTitleTextBlock = new();
    internal TextBlock SourceTextBlock = new();
    internal WrapPanel TopBarSummaryWrapPanel = new();
    internal TextBlock MarkATextBlock = new();
    internal TextBlock MarkBTextBlock = new();
    internal ComboBox RangeModeComboBox = new();
    internal TextBlock SelectionTextBlock = new();
    internal TextBlock FpsTextBlock = new();
    internal Border TopBarStatusBorder = new();
    internal System.Windows.Shapes.Ellipse StatusIndicatorEllipse = new();
    internal TextBlock StatusTextBlock = new();
    internal ProgressBar ExportProgressBar = new();
    internal Button CancelExportButton = new();
    /// <summary>
    /// A StackPanel despite its name. BuildLayout sets its Orientation to Horizontal because a
    /// StackPanel stacks vertically by default; TopBarInfoWrapPanel and SecondaryControlsWrapPanel
    /// get the same treatment.
    /// </summary>
    internal StackPanel TopBarActionsWrapPanel = new();
    internal Button HelpButton = new();
    internal Button OpenFileButton = new();
    internal Button SaveProjectButton = new();
    internal Button ExportButton = new();
    internal Button LicenseButton = new();
    /// <summary>
    /// The four side columns of the workspace grid are kept as fields so their Width can be changed
    /// after layout. A ColumnDefinition can belong to only one grid, so none of these may be added
    /// anywhere else.
    /// </summary>
    internal ColumnDefinition CreationPanelColumn = new();
    internal ColumnDefinition CreationGapColumn = new();
    internal ColumnDefinition PropertiesGapColumn = new();
    internal ColumnDefinition PropertiesPanelColumn = new();
    internal Grid CenterWorkspaceGrid = new();
    internal Border DetachedPreviewPlaceholderBorder = new();
    internal Border PreviewPanelBorder = new();
    internal Grid PreviewHeaderBar = new();
    internal StackPanel TopBarInfoWrapPanel = new();
    internal Button OpenProjectButton = new();
    internal Button ToggleViewerModeButton = new();
    internal Button DetachPreviewButton = new();
    internal Button ToggleToolsButton = new();
    internal Button TogglePropertiesButton = new();
    internal Slider PreviewZoomSlider = new();
    internal TextBlock PreviewZoomValueTextBlock = new();
    internal ScrollViewer PreviewScrollViewer = new();
    internal Grid PreviewHostGrid = new();
    internal Border PreviewStageBorder = new();
    /// <summary>
    /// Holds the player, both preview canvases and the placeholder in one shared cell; BuildLayout
    /// fixes their drawing order.
    /// </summary>
    internal Grid PreviewStage = new();
    internal MediaElement Player = new();
    internal Canvas VideoLayerPreviewCanvas = new();
    internal Canvas OverlayPreviewCanvas = new();
    internal Grid PreviewPlaceholderOverlay = new();
    internal TextBlock PreviewPlaceholderTextBlock = new();
    internal Border ViewerModeOverlayBorder = new();
    internal TextBlock ViewerCurrentTimeTextBlock = new();
    internal TextBlock ViewerDurationTextBlock = new();
    internal Button ViewerExitModeButton = new();
    internal Button ViewerVolumeButton = new();
    internal Button ViewerFullscreenButton = new();
    internal Button ViewerMenuToggleButton = new();
    internal Border ViewerVolumePopupBorder = new();
    internal Slider ViewerPositionSlider = new();
    internal Button ViewerPlayPauseButton = new();
    internal Button ViewerStopButton = new();
    internal Button ViewerSeekBackButton = new();
    internal Button ViewerSeekForwardButton = new();
    internal Button ViewerSlowerButton = new();
    internal Button ViewerNormalSpeedButton = new();
    internal Button ViewerFasterButton = new();
    internal Button ViewerSetAButton = new();
    internal Button ViewerSetBButton = new();
    internal Button ViewerClearMarksButton = new();
    internal Button ViewerRangeFullButton = new();
    internal Button ViewerRangeAbButton = new();
    internal Button ViewerLoopButton = new();
    internal Slider ViewerVolumeSlider = new();
    internal TextBlock ViewerVolumeValueTextBlock = new();
    internal Border ControlsPanelBorder = new();
    internal Slider PositionSlider = new();
    internal StackPanel SecondaryControlsWrapPanel = new();
    internal TextBox CurrentTimeTextBox = new();
    internal Button JumpToTimeButton = new();
    internal TextBlock DurationTextBlock = new();
    internal Button SeekBackButton = new();
    internal Button StepBackButton = new();
    internal Button PlayPauseButton = new();
    internal TextBlock PlayPauseIconTextBlock = new();
    internal Button StopButton = new();
    internal Button StepForwardButton = new();
    internal Button SeekForwardButton = new();
    internal Button SlowerButton = new();
    internal Button NormalSpeedButton = new();
    internal Button FasterButton = new();
    internal TextBlock SpeedTextBlock = new();
    internal Button CaptureFrameButton = new();
    internal Button CutClipButton = new();
    internal Button CopyClipButton = new();
    internal Button SplitClipButton = new();
    internal Button PasteClipButton = new();
    internal Button UndoLastChangeButton = new();
    internal Button SetAButton = new();
    internal Button SetBButton = new();
    internal Button ClearMarksButton = new();
    internal Button RangeFullButton = new();
    internal Button RangeAbButton = new();
    internal Slider VolumeSlider = new();
    internal TextBlock VolumeValueTextBlock = new();
    internal CheckBox LoopCheckBox = new();
    internal CheckBox MuteOriginalAudioCheckBox = new();
    internal Border ViewerMenuRevealBar = new();
    internal Button ViewerMenuShowButton = new();
    internal Border CreationPanel = new();
    internal ToggleButton CreationAudioTabButton = new();
    internal ToggleButton CreationVideoTabButton = new();
    internal ToggleButton CreationOverlayTabButton = new();
    internal ToggleButton CreationLayersTabButton = new();
    internal ToggleButton CreationEffectsTabButton = new();
    internal Border CreationAudioSection = new();
    internal Button ImportAudioButton = new();
    internal Button StartMicButton = new();
    internal Button StartMicAndPlayButton = new();
    internal Button StopMicButton = new();
    internal Border CreationVideoSection = new();
    internal Button ImportVideoTrackButton = new();
    internal Border CreationOverlaySection = new();
    internal TextBox NewTextOverlayTextBox = new();
    internal Button AddImageOverlayButton = new();
    internal Button AddTextOverlayButton = new();
    internal Button AddArrowOverlayButton = new();
    internal Button AddCircleOverlayButton = new();
    internal Button AddSquareOverlayButton = new();
    internal Button AddTriangleOverlayButton = new();
    internal Border CreationTextOptionsPanel = new();
    internal ComboBox CreationTextFontComboBox = new();
    internal Slider CreationTextSizeSlider = new();
    internal TextBlock CreationTextSizeValueTextBlock = new();
    internal Button CreationTextFillColorButton = new();
    internal Button CreationTextStrokeColorButton = new();
    internal Slider CreationTextStrokeSlider = new();
    internal TextBlock CreationTextStrokeValueTextBlock = new();
    internal Border CreationLayersSection = new();
    internal ListBox VideoTracksListBox = new();
    internal ListBox AudioTracksListBox = new();
    internal ListBox OverlayItemsListBox = new();
    internal Border CreationEffectsSection = new();
    internal ComboBox ExportFrameRateComboBox = new();
    internal Button SlowMotionSetAButton = new();
    internal Button SlowMotionSetBButton = new();
    internal Button SlowMotionClearMarksButton = new();
    internal TextBlock SlowMotionMarkATextBlock = new();
    internal TextBlock SlowMotionMarkBTextBlock = new();
    internal TextBlock SlowMotionSelectionTextBlock = new();
    internal ComboBox SlowMotionRatioComboBox = new();
    internal CheckBox SmoothSlowMotionExportCheckBox = new();
    internal Button AddSlowMotionEffectButton = new();
    internal Button FastMotionSetAButton = new();
    internal Button FastMotionSetBButton = new();
    internal Button FastMotionClearMarksButton = new();
    internal TextBlock FastMotionMarkATextBlock = new();
    internal TextBlock FastMotionMarkBTextBlock = new();
    internal TextBlock FastMotionSelectionTextBlock = new();
    internal ComboBox FastMotionRatioComboBox = new();
    internal Button AddFastMotionEffectButton = new();
    internal TextBox FreezeFrameDurationTextBox = new();
    internal Button AddFreezeFrameEffectButton = new();
    internal ListBox TimingEffectsListBox = new();
    internal Border EditorPanel = new();
    internal Border PlaybackToolsSection = new();
    internal Border EmptyPropertiesPanel = new();
    internal Border VideoAudioPropertiesPanel = new();
    internal TextBlock VideoAudioPanelTitleTextBlock = new();
    internal Expander VideoAudioExpander = new();
    internal TextBlock VideoAudioNoAudioTextBlock = new();
    internal Slider VideoAudioVolumeSlider = new();
    internal TextBlock VideoAudioVolumeValueTextBlock = new();
    internal CheckBox VideoAudioMuteCheckBox = new();
    internal Slider VideoAudioBalanceSlider = new();
    internal TextBlock VideoAudioBalanceValueTextBlock = new();
    internal TextBlock VideoAudioInfoTextBlock = new();
    internal Button ApplyVideoAudioSettingsButton = new();
    internal Border AudioPropertiesPanel = new();
    internal TextBox AudioStartTextBox = new();
    internal TextBox AudioFadeOutStartTextBox = new();
    internal TextBox AudioVolumeTextBox = new();
    internal Slider AudioBalanceSlider = new();
    internal TextBlock AudioBalanceValueTextBlock = new();
    internal Button ApplyAudioTrackChangesButton = new();
    internal Button DeleteAudioTrackButton = new();
    internal Border OverlayPropertiesPanel = new();
    internal TextBox OverlayStartTextBox = new();
    internal TextBox OverlayEndTextBox = new();
    internal TextBox OverlayXTextBox = new();
    internal TextBox OverlayYTextBox = new();
    internal TextBox OverlayWidthTextBox = new();
    internal TextBox OverlayHeightTextBox = new();
    internal TextBox OverlayRotationTextBox = new();
    internal TextBox OverlayColorTextBox = new();
    internal Button PickOverlayColorButton = new();
    internal Expander OverlayTextEditorPanel = new();
    internal TextBox OverlayTextValueTextBox = new();
    internal Button ApplyOverlayChangesButton = new();
    internal Button DeleteOverlayButton = new();
    /// <summary>
    /// Placed in the auto-height root row that lies between the workspace row and the timeline row.
    /// </summary>
    internal GridSplitter WorkspaceTimelineSplitter = new();
    internal Border TimelinePanelBorder = new();
    internal Grid TimelineTitleBar = new();
    internal Slider TimelineZoomSlider = new();
    internal TextBlock TimelineZoomValueTextBlock = new();
    internal Border TimelineHeaderBorder = new();
    internal ScrollViewer TimelineHeaderScrollViewer = new();
    internal StackPanel TimelineHeaderPanel = new();
    internal Border TimelineRowsBorder = new();
    internal ScrollViewer TimelineRowsScrollViewer = new();
    internal StackPanel TimelineRowsPanel = new();
    /// <summary>
    /// These stand-alone scroll bars sit beside the timeline rows area and are separate from
    /// TimelineRowsScrollViewer. Their ValueChanged events go to handlers of this class.
    /// </summary>
    internal ScrollBar TimelineVerticalScrollBar = new();
    internal ScrollBar TimelineHorizontalScrollBar = new();

    /// <summary>
    /// BuildLayout runs before any subscription, so the whole tree exists first. Some handlers are
    /// shared: ViewerExitModeButton reuses ToggleViewerModeButton_Click, ViewerMenuShowButton
    /// reuses ViewerMenuToggleButton_Click, and both text-tool sliders use
    /// TextToolSlider_PreviewMouseWheel. Checked and Unchecked on each check box go to a single
    /// _Changed handler. PreviewKeyDown and the sliders' PreviewMouseLeftButtonDown/Up are
    /// tunneling events. They reach these handlers before the focused control or the slider's own
    /// thumb and track handling can mark them handled.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
        ApplyControlLabels();

        PreviewKeyDown += MainWindow_PreviewKeyDown;

        RangeModeComboBox.SelectionChanged += RangeModeComboBox_SelectionChanged;
        CancelExportButton.Click += CancelExportButton_Click;
        HelpButton.Click += HelpButton_Click;
        OpenFileButton.Click += OpenFileButton_Click;
        SaveProjectButton.Click += SaveProjectButton_Click;
        ExportButton.Click += ExportButton_Click;
        LicenseButton.Click += LicenseButton_Click;

        OpenProjectButton.Click += OpenProjectButton_Click;
        ToggleViewerModeButton.Click += ToggleViewerModeButton_Click;
        DetachPreviewButton.Click += DetachPreviewButton_Click;
        ToggleToolsButton.Click += ToggleToolsButton_Click;
        TogglePropertiesButton.Click += TogglePropertiesButton_Click;
        PreviewZoomSlider.ValueChanged += PreviewZoomSlider_ValueChanged;
        PreviewScrollViewer.SizeChanged += PreviewScrollViewer_SizeChanged;

        Player.MediaOpened += Player_MediaOpened;
        Player.MediaEnded += Player_MediaEnded;
        Player.MediaFailed += Player_MediaFailed;
        OverlayPreviewCanvas.SizeChanged += OverlayPreviewCanvas_SizeChanged;
        OverlayPreviewCanvas.MouseLeftButtonDown += OverlayPreviewCanvas_MouseLeftButtonDown;
        PreviewPlaceholderOverlay.MouseLeftButtonDown += PreviewPlaceholderOverlay_MouseLeftButtonDown;

        ViewerExitModeButton.Click += ToggleViewerModeButton_Click;
        ViewerVolumeButton.Click += ViewerVolumeButton_Click;
        ViewerFullscreenButton.Click += ViewerFullscreenButton_Click;
        ViewerMenuToggleButton.Click += ViewerMenuToggleButton_Click;
        ViewerPositionSlider.PreviewMouseLeftButtonDown += ViewerPositionSlider_PreviewMouseLeftButtonDown;
        ViewerPositionSlider.PreviewMouseLeftButtonUp += ViewerPositionSlider_PreviewMouseLeftButtonUp;
        ViewerPositionSlider.ValueChanged += ViewerPositionSlider_ValueChanged;
        ViewerPlayPauseButton.Click += ViewerPlayPauseButton_Click;
        ViewerStopButton.Click += ViewerStopButton_Click;
        ViewerSeekBackButton.Click += ViewerSeekBackButton_Click;
        ViewerSeekForwardButton.Click += ViewerSeekForwardButton_Click;
        ViewerSlowerButton.Click += ViewerSlowerButton_Click;
        ViewerNormalSpeedButton.Click += ViewerNormalSpeedButton_Click;
        ViewerFasterButton.Click += ViewerFasterButton_Click;
        ViewerSetAButton.Click += ViewerSetAButton_Click;
        ViewerSetBButton.Click += ViewerSetBButton_Click;
        ViewerClearMarksButton.Click += ViewerClearMarksButton_Click;
        ViewerRangeFullButton.Click += ViewerRangeFullButton_Click;
        ViewerRangeAbButton.Click += ViewerRangeAbButton_Click;
        ViewerLoopButton.Click += ViewerLoopButton_Click;
        ViewerVolumeSlider.ValueChanged += ViewerVolumeSlider_ValueChanged;

        PositionSlider.PreviewMouseLeftButtonDown += PositionSlider_PreviewMouseLeftButtonDown;
        PositionSlider.PreviewMouseLeftButtonUp += PositionSlider_PreviewMouseLeftButtonUp;
        PositionSlider.ValueChanged += PositionSlider_ValueChanged;
        CurrentTimeTextBox.GotKeyboardFocus += CurrentTimeTextBox_GotKeyboardFocus;
        CurrentTimeTextBox.LostKeyboardFocus += CurrentTimeTextBox_LostKeyboardFocus;
        CurrentTimeTextBox.KeyDown += CurrentTimeTextBox_KeyDown;
        JumpToTimeButton.Click += JumpToTimeButton_Click;
        SeekBackButton.Click += SeekBackButton_Click;
        StepBackButton.Click += StepBackButton_Click;
        PlayPauseButton.Click += PlayPauseButton_Click;
        StopButton.Click += StopButton_Click;
        StepForwardButton.Click += StepForwardButton_Click;
        SeekForwardButton.Click += SeekForwardButton_Click;
        SlowerButton.Click += SlowerButton_Click;
        NormalSpeedButton.Click += NormalSpeedButton_Click;
        FasterButton.Click += FasterButton_Click;
        CaptureFrameButton.Click += CaptureFrameButton_Click;
        CutClipButton.Click += CutClipButton_Click;
        CopyClipButton.Click += CopyClipButton_Click;
        SplitClipButton.Click += SplitClipButton_Click;
        PasteClipButton.Click += PasteClipButton_Click;
        UndoLastChangeButton.Click += UndoLastChangeButton_Click;
        SetAButton.Click += SetAButton_Click;
        SetBButton.Click += SetBButton_Click;
        ClearMarksButton.Click += ClearMarksButton_Click;
        RangeFullButton.Click += RangeFullButton_Click;
        RangeAbButton.Click += RangeAbButton_Click;
        VolumeSlider.ValueChanged += VolumeSlider_ValueChanged;
        LoopCheckBox.Checked += LoopCheckBox_Changed;
        LoopCheckBox.Unchecked += LoopCheckBox_Changed;
        MuteOriginalAudioCheckBox.Checked += MuteOriginalAudioCheckBox_Changed;
        MuteOriginalAudioCheckBox.Unchecked += MuteOriginalAudioCheckBox_Changed;
        ViewerMenuShowButton.Click += ViewerMenuToggleButton_Click;

        CreationAudioTabButton.Click += CreationAudioTabButton_Click;
        CreationVideoTabButton.Click += CreationVideoTabButton_Click;
        CreationOverlayTabButton.Click += CreationOverlayTabButton_Click;
        CreationLayersTabButton.Click += CreationLayersTabButton_Click;
        CreationEffectsTabButton.Click += CreationEffectsTabButton_Click;
        ImportAudioButton.Click += ImportAudioButton_Click;
        StartMicButton.Click += StartMicButton_Click;
        StartMicAndPlayButton.Click += StartMicAndPlayButton_Click;
        StopMicButton.Click += StopMicButton_Click;
        ImportVideoTrackButton.Click += ImportVideoTrackButton_Click;
        AddImageOverlayButton.Click += AddImageOverlayButton_Click;
        AddTextOverlayButton.Click += AddTextOverlayButton_Click;
        AddArrowOverlayButton.Click += AddArrowOverlayButton_Click;
        AddCircleOverlayButton.Click += AddCircleOverlayButton_Click;
        AddSquareOverlayButton.Click += AddSquareOverlayButton_Click;
        AddTriangleOverlayButton.Click += AddTriangleOverlayButton_Click;
        CreationTextFontComboBox.SelectionChanged += CreationTextFontComboBox_SelectionChanged;
        CreationTextSizeSlider.PreviewMouseWheel += TextToolSlider_PreviewMouseWheel;
        CreationTextSizeSlider.ValueChanged += CreationTextSizeSlider_ValueChanged;
        CreationTextFillColorButton.Click += CreationTextFillColorButton_Click;
        CreationTextStrokeColorButton.Click += CreationTextStrokeColorButton_Click;
        CreationTextStrokeSlider.PreviewMouseWheel += TextToolSlider_PreviewMouseWheel;
        CreationTextStrokeSlider.ValueChanged += CreationTextStrokeSlider_ValueChanged;
        VideoTracksListBox.SelectionChanged += VideoTracksListBox_SelectionChanged;
        AudioTracksListBox.SelectionChanged += AudioTracksListBox_SelectionChanged;
        OverlayItemsListBox.SelectionChanged += OverlayItemsListBox_SelectionChanged;
        SlowMotionSetAButton.Click += SlowMotionSetAButton_Click;
        SlowMotionSetBButton.Click += SlowMotionSetBButton_Click;
        SlowMotionClearMarksButton.Click += SlowMotionClearMarksButton_Click;
        AddSlowMotionEffectButton.Click += AddSlowMotionEffectButton_Click;
        FastMotionSetAButton.Click += FastMotionSetAButton_Click;
        FastMotionSetBButton.Click += FastMotionSetBButton_Click;
        FastMotionClearMarksButton.Click += FastMotionClearMarksButton_Click;
        AddFastMotionEffectButton.Click += AddFastMotionEffectButton_Click;
        AddFreezeFrameEffectButton.Click += AddFreezeFrameEffectButton_Click;
        TimingEffectsListBox.SelectionChanged += TimingEffectsListBox_SelectionChanged;

        VideoAudioVolumeSlider.ValueChanged += VideoAudioVolumeSlider_ValueChanged;
        VideoAudioBalanceSlider.ValueChanged += VideoAudioBalanceSlider_ValueChanged;
        ApplyVideoAudioSettingsButton.Click += ApplyVideoAudioSettingsButton_Click;
        AudioBalanceSlider.ValueChanged += AudioBalanceSlider_ValueChanged;
        ApplyAudioTrackChangesButton.Click += ApplyAudioTrackChangesButton_Click;
        DeleteAudioTrackButton.Click += DeleteAudioTrackButton_Click;
        PickOverlayColorButton.Click += PickOverlayColorButton_Click;
        ApplyOverlayChangesButton.Click += ApplyOverlayChangesButton_Click;
        DeleteOverlayButton.Click += DeleteOverlayButton_Click;

        TimelinePanelBorder.SizeChanged += TimelinePanelBorder_SizeChanged;
        TimelineZoomSlider.ValueChanged += TimelineZoomSlider_ValueChanged;
        TimelineRowsScrollViewer.PreviewMouseWheel += TimelineRowsScrollViewer_PreviewMouseWheel;
        TimelineRowsScrollViewer.SizeChanged += TimelineRowsScrollViewer_SizeChanged;
        TimelineRowsScrollViewer.ScrollChanged += TimelineRowsScrollViewer_ScrollChanged;
        TimelineVerticalScrollBar.ValueChanged += TimelineVerticalScrollBar_ValueChanged;
        TimelineHorizontalScrollBar.ValueChanged += TimelineHorizontalScrollBar_ValueChanged;
    }

    /// <summary>
    /// Builds from the leaves upward: each section's inner panels are filled before the section is
    /// placed in its parent, and the root grid is assigned to Content last. Children placed in the
    /// same Grid cell overlap. The one added later draws on top and is hit-tested first.
    /// </summary>
    private void BuildLayout()
    {
        // Top bar
        TopBarLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 1 is the only star column, so the summary panel gets whatever width the title,
        // status and action columns leave. When those auto columns need more than the window has,
        // the summary is what shrinks.
        TopBarLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition());
        TopBarLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TopBarLayoutGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddChildren(TopBarSummaryWrapPanel, MarkATextBlock, MarkBTextBlock, RangeModeComboBox, SelectionTextBlock, FpsTextBlock);
        // Status light, status text, export progress bar and cancel button sit side by side in one
        // bordered row.
        TopBarStatusBorder.Child = StackOf(Orientation.Horizontal, StatusIndicatorEllipse, StatusTextBlock, ExportProgressBar, CancelExportButton);
        TopBarActionsWrapPanel.Orientation = Orientation.Horizontal;
        AddChildren(TopBarActionsWrapPanel, HelpButton, OpenFileButton, SaveProjectButton, ExportButton, LicenseButton);
        // Left to right: title and source stacked in column 0, summary in 1, status in 2, actions
        // in 3, all in row 0.
        AddChildren(TopBarLayoutGrid,
            At(StackOf(Orientation.Vertical, ProjectTitleTextBlock, SourceTextBlock), 0, 0),
            At(TopBarSummaryWrapPanel, 0, 1),
            At(TopBarStatusBorder, 0, 2),
            At(TopBarActionsWrapPanel, 0, 3));
        TopBarBorder.Child = TopBarLayoutGrid;

        // Preview
        PreviewPlaceholderOverlay.Children.Add(PreviewPlaceholderTextBlock);
        // No At calls here, so all four children default to row 0, column 0 and overlap. The order
        // sets the z-order: the placeholder draws over the overlay canvas, the overlay canvas over
        // the video layer canvas, and all of them over the player. Reordering changes which layer
        // receives mouse clicks first.
        AddChildren(PreviewStage, Player, VideoLayerPreviewCanvas, OverlayPreviewCanvas, PreviewPlaceholderOverlay);
        PreviewStageBorder.Child = PreviewStage;

        ViewerVolumePopupBorder.Child = StackOf(Orientation.Vertical, ViewerVolumeSlider, ViewerVolumeValueTextBlock);
        // The viewer overlay stacks four parts top to bottom: a row with the times and the mode
        // buttons, the volume popup border, the position slider, and a row of transport, speed,
        // mark, range and loop buttons.
        ViewerModeOverlayBorder.Child = StackOf(Orientation.Vertical,
            StackOf(Orientation.Horizontal, ViewerCurrentTimeTextBlock, ViewerDurationTextBlock, ViewerExitModeButton,
                ViewerVolumeButton, ViewerFullscreenButton, ViewerMenuToggleButton),
            ViewerVolumePopupBorder,
            ViewerPositionSlider,
            StackOf(Orientation.Horizontal, ViewerPlayPauseButton, ViewerStopButton, ViewerSeekBackButton,
                ViewerSeekForwardButton, ViewerSlowerButton, ViewerNormalSpeedButton, ViewerFasterButton,
                ViewerSetAButton, ViewerSetBButton, ViewerClearMarksButton, ViewerRangeFullButton,
                ViewerRangeAbButton, ViewerLoopButton));
        // Same cell again. The viewer-mode overlay is added after the stage border, so when it is
        // visible it draws over the video.
        AddChildren(PreviewHostGrid, PreviewStageBorder, ViewerModeOverlayBorder);
        // Hosting the grid in a ScrollViewer lets a preview larger than the visible area be
        // scrolled rather than clipped.
        PreviewScrollViewer.Content = PreviewHostGrid;

        TopBarInfoWrapPanel.Orientation = Orientation.Horizontal;
        AddChildren(TopBarInfoWrapPanel, OpenProjectButton, ToggleViewerModeButton, DetachPreviewButton,
            ToggleToolsButton, TogglePropertiesButton, PreviewZoomSlider, PreviewZoomValueTextBlock);
        PreviewHeaderBar.Children.Add(TopBarInfoWrapPanel);

        // Row 0 sizes to the header bar; row 1 is star-sized, so the scrollable preview takes all
        // remaining height.
        var previewPanelGrid = new Grid();
        previewPanelGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewPanelGrid.RowDefinitions.Add(new RowDefinition());
        AddChildren(previewPanelGrid, At(PreviewHeaderBar, 0, 0), At(PreviewScrollViewer, 1, 0));
        PreviewPanelBorder.Child = previewPanelGrid;

        // Playback controls
        PlayPauseButton.Content = PlayPauseIconTextBlock;
        SecondaryControlsWrapPanel.Orientation = Orientation.Horizontal;
        // The order here is the left-to-right order of the playback toolbar, since the panel was
        // made horizontal just above.
        AddChildren(SecondaryControlsWrapPanel, CurrentTimeTextBox, JumpToTimeButton, DurationTextBlock,
            SeekBackButton, StepBackButton, PlayPauseButton, StopButton, StepForwardButton, SeekForwardButton,
            SlowerButton, NormalSpeedButton, FasterButton, SpeedTextBlock, CaptureFrameButton, CutClipButton,
            CopyClipButton, SplitClipButton, PasteClipButton, UndoLastChangeButton, SetAButton, SetBButton,
            ClearMarksButton, RangeFullButton, RangeAbButton, VolumeSlider, VolumeValueTextBlock,
            LoopCheckBox, MuteOriginalAudioCheckBox);
        // The position slider gets a row of its own above the toolbar. Inside the vertical
        // StackPanel it stretches to the full width.
        ControlsPanelBorder.Child = StackOf(Orientation.Vertical, PositionSlider, SecondaryControlsWrapPanel);
        ViewerMenuRevealBar.Child = ViewerMenuShowButton;

        // Row 0 is star-sized and takes the leftover height for the preview; row 1 sizes to
        // whichever control bar is in it.
        CenterWorkspaceGrid.RowDefinitions.Add(new RowDefinition());
        CenterWorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Two pairs share cells. The detached-preview placeholder and the preview panel both fill
        // row 0, and the controls panel and the viewer menu reveal bar both fill row 1. Nothing
        // here hides either member of a pair, so what shows depends on their Visibility; with both
        // visible, the later-added one covers the other.
        AddChildren(CenterWorkspaceGrid,
            At(DetachedPreviewPlaceholderBorder, 0, 0),
            At(PreviewPanelBorder, 0, 0),
            At(ControlsPanelBorder, 1, 0),
            At(ViewerMenuRevealBar, 1, 0));

        // Creation panel
        CreationAudioSection.Child = StackOf(Orientation.Vertical, ImportAudioButton, StartMicButton, StartMicAndPlayButton, StopMicButton);
        // The video section holds a single import button, so it needs no stack panel.
        CreationVideoSection.Child = ImportVideoTrackButton;
        CreationTextOptionsPanel.Child = StackOf(Orientation.Vertical, CreationTextFontComboBox, CreationTextSizeSlider,
            CreationTextSizeValueTextBlock, CreationTextFillColorButton, CreationTextStrokeColorButton,
            CreationTextStrokeSlider, CreationTextStrokeValueTextBlock);
        // The text options panel is nested at the bottom of the overlay section instead of being a
        // section of its own.
        CreationOverlaySection.Child = StackOf(Orientation.Vertical, NewTextOverlayTextBox, AddImageOverlayButton,
            AddTextOverlayButton, AddArrowOverlayButton, AddCircleOverlayButton, AddSquareOverlayButton,
            AddTriangleOverlayButton, CreationTextOptionsPanel);
        CreationLayersSection.Child = StackOf(Orientation.Vertical, VideoTracksListBox, AudioTracksListBox, OverlayItemsListBox);
        // One vertical stack holds all effect controls in order: the export frame rate, the
        // slow-motion group, the fast-motion group, the freeze-frame inputs, and the list of added
        // timing effects.
        CreationEffectsSection.Child = StackOf(Orientation.Vertical, ExportFrameRateComboBox,
            SlowMotionSetAButton, SlowMotionSetBButton, SlowMotionClearMarksButton, SlowMotionMarkATextBlock,
            SlowMotionMarkBTextBlock, SlowMotionSelectionTextBlock, SlowMotionRatioComboBox,
            SmoothSlowMotionExportCheckBox, AddSlowMotionEffectButton,
            FastMotionSetAButton, FastMotionSetBButton, FastMotionClearMarksButton, FastMotionMarkATextBlock,
            FastMotionMarkBTextBlock, FastMotionSelectionTextBlock, FastMotionRatioComboBox,
            AddFastMotionEffectButton, FreezeFrameDurationTextBox, AddFreezeFrameEffectButton,
            TimingEffectsListBox);
        // The tab buttons form a horizontal row on top. Nothing in this layout hides a section, so
        // all five sections sit stacked beneath the tabs unless their Visibility is changed.
        CreationPanel.Child = StackOf(Orientation.Vertical,
            StackOf(Orientation.Horizontal, CreationAudioTabButton, CreationVideoTabButton, CreationOverlayTabButton,
                CreationLayersTabButton, CreationEffectsTabButton),
            CreationAudioSection, CreationVideoSection, CreationOverlaySection, CreationLayersSection,
            CreationEffectsSection);

        // Properties panel
        VideoAudioExpander.Content = StackOf(Orientation.Vertical, VideoAudioNoAudioTextBlock, VideoAudioVolumeSlider,
            VideoAudioVolumeValueTextBlock, VideoAudioMuteCheckBox, VideoAudioBalanceSlider,
            VideoAudioBalanceValueTextBlock, VideoAudioInfoTextBlock, ApplyVideoAudioSettingsButton);
        VideoAudioPropertiesPanel.Child = StackOf(Orientation.Vertical, VideoAudioPanelTitleTextBlock, VideoAudioExpander);
        AudioPropertiesPanel.Child = StackOf(Orientation.Vertical, AudioStartTextBox, AudioFadeOutStartTextBox,
            AudioVolumeTextBox, AudioBalanceSlider, AudioBalanceValueTextBlock, ApplyAudioTrackChangesButton,
            DeleteAudioTrackButton);
        // The overlay's text box lives inside an Expander, so it can be collapsed within the
        // overlay properties.
        OverlayTextEditorPanel.Content = OverlayTextValueTextBox;
        OverlayPropertiesPanel.Child = StackOf(Orientation.Vertical, OverlayStartTextBox, OverlayEndTextBox,
            OverlayXTextBox, OverlayYTextBox, OverlayWidthTextBox, OverlayHeightTextBox, OverlayRotationTextBox,
            OverlayColorTextBox, PickOverlayColorButton, OverlayTextEditorPanel, ApplyOverlayChangesButton,
            DeleteOverlayButton);
        // The playback tools section gets no child here. It and the four property panels are
        // stacked vertically in this fixed order.
        EditorPanel.Child = StackOf(Orientation.Vertical, PlaybackToolsSection, EmptyPropertiesPanel,
            VideoAudioPropertiesPanel, AudioPropertiesPanel, OverlayPropertiesPanel);

        // Workspace
        var workspaceGrid = new Grid();
        // Columns are added in index order: CreationPanelColumn is 0, CreationGapColumn 1, the new
        // star column 2, PropertiesGapColumn 3 and PropertiesPanelColumn 4. The At calls below
        // depend on these indices.
        workspaceGrid.ColumnDefinitions.Add(CreationPanelColumn);
        workspaceGrid.ColumnDefinitions.Add(CreationGapColumn);
        workspaceGrid.ColumnDefinitions.Add(new ColumnDefinition());
        workspaceGrid.ColumnDefinitions.Add(PropertiesGapColumn);
        workspaceGrid.ColumnDefinitions.Add(PropertiesPanelColumn);
        // Columns 1 and 3 get no child; only their widths put space between the side panels and
        // the center.
        AddChildren(workspaceGrid,
            At(CreationPanel, 0, 0),
            At(CenterWorkspaceGrid, 0, 2),
            At(EditorPanel, 0, 4));

        // Timeline
        TimelineTitleBar.Children.Add(StackOf(Orientation.Horizontal, TimelineZoomSlider, TimelineZoomValueTextBlock));
        // The header and the rows use separate ScrollViewers, and this layout does not link their
        // scroll offsets.
        TimelineHeaderScrollViewer.Content = TimelineHeaderPanel;
        TimelineHeaderBorder.Child = TimelineHeaderScrollViewer;
        TimelineRowsScrollViewer.Content = TimelineRowsPanel;
        TimelineRowsBorder.Child = TimelineRowsScrollViewer;
        TimelineVerticalScrollBar.Orientation = Orientation.Vertical;
        TimelineHorizontalScrollBar.Orientation = Orientation.Horizontal;

        // Rows top to bottom are title bar, header, the star-sized rows area and the horizontal
        // scroll bar. Column 0 is star-sized and column 1 sizes to the vertical scroll bar.
        var timelineGrid = new Grid();
        timelineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        timelineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        timelineGrid.RowDefinitions.Add(new RowDefinition());
        timelineGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        timelineGrid.ColumnDefinitions.Add(new ColumnDefinition());
        timelineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The vertical scroll bar sits beside the rows area only, and the horizontal one sits
        // under column 0 only. That leaves the title, header and bottom-right cells of column 1
        // empty.
        AddChildren(timelineGrid,
            At(TimelineTitleBar, 0, 0),
            At(TimelineHeaderBorder, 1, 0),
            At(TimelineRowsBorder, 2, 0),
            At(TimelineVerticalScrollBar, 2, 1),
            At(TimelineHorizontalScrollBar, 3, 0));
        TimelinePanelBorder.Child = timelineGrid;

        // Root
        var rootGrid = new Grid();
        // Rows 0 and 2 size to the top bar and the splitter; rows 1 and 3 are the star rows held
        // in fields.
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(WorkspaceRowDefinition);
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(TimelineRowDefinition);
        AddChildren(rootGrid,
            At(TopBarBorder, 0, 0),
            At(workspaceGrid, 1, 0),
            At(WorkspaceTimelineSplitter, 2, 0),
            At(TimelinePanelBorder, 3, 0));
        // Assigning Content replaces anything the window held before with the finished root grid.
        Content = rootGrid;
    }

    /// <summary>
    /// Returns a new StackPanel with the given orientation and the children added in argument
    /// order; BuildLayout nests these calls to build sub-layouts inline.
    /// </summary>
    private static StackPanel StackOf(Orientation orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation };
        AddChildren(panel, children);
        return panel;
    }

    /// <summary>
    /// Appends children in argument order. That order decides both the stacking order in a
    /// StackPanel and the z-order of children sharing a Grid cell.
    /// </summary>
    private static void AddChildren(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
        {
            // WPF throws if the child already has a parent. Passing the same control twice, or a
            // control already placed elsewhere, therefore fails at startup.
            panel.Children.Add(child);
        }
    }

    /// <summary>
    /// Sets the attached Grid.Row and Grid.Column on the element and returns the same instance, so
    /// a placement can be written inline inside AddChildren. The values only take effect when the
    /// parent is a Grid. An element never passed to At stays at the default row 0, column 0.
    /// </summary>
    private static UIElement At(UIElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }
}
