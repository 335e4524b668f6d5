/*
 * Sets up the editor's main window and the state that the rest of the window's handlers share. The
 * constructor locates ffmpeg and ffprobe, binds the track, overlay and effect collections to their
 * list boxes, and starts a playback timer. It then gives the controls their starting values and
 * refreshes every panel so the empty editor shows a consistent state. When the window has loaded,
 * the license client is initialized asynchronously, and any failure falls back to a default state
 * marked as an error. The window title and project heading are built from the current project path
 * and source video path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using IOPath = System.IO.Path;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Seeds _frameDuration: 1 / 25 s gives a 40 ms frame step.
    /// </summary>
    private const double DefaultFps = 25d;
    /// <summary>
    /// Dialog filter made of label|pattern pairs, with the project extension listed first and plain
    /// JSON as the alternative.
    /// </summary>
    private const string ProjectFileFilter = "Proyecto Video Loop Cutter (*.vlproj)|*.vlproj|Archivo JSON (*.json)|*.json";
    private const string AppVendorFolderName = "Fentetro";
    private const string AppDataFolderName = "Fentetro Video";
    private const double TimelineLabelWidth = 220d;
    private const double TimelineLaneHeight = 36d;
    private const double OverlayPositionMinPercent = -100d;
    private const double OverlayPositionMaxPercent = 200d;
    private const double OverlaySizeMaxPercent = 200d;
    private MediaElement _mainVideoPreviewCloneElement;
    private const double TimelineAudioVolumeMax = 2d;

    /// <summary>
    /// Ticks every 50 ms, about 20 times a second. It is started in the constructor, so it runs
    /// from window creation onward, whether or not media is open.
    /// </summary>
    private readonly DispatcherTimer _playbackTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(50)
    };

    /// <summary>
    /// Observable collections let the list boxes bound in the constructor follow additions and
    /// removals without manual refreshes.
    /// </summary>
    private readonly ObservableCollection<VideoTrackItem> _videoTracks = new();
    private readonly ObservableCollection<AudioTrackItem> _audioTracks = new();
    private readonly ObservableCollection<OverlayItem> _overlayItems = new();
    private readonly ObservableCollection<VideoTimingEffect> _mainVideoEffects = new();
    /// <summary>
    /// Each tool path is resolved once in the constructor and stays read-only afterwards. Null
    /// means the tool was not found, and the startup status then warns that export and capture need
    /// ffmpeg.
    /// </summary>
    private readonly string? _ffmpegPath;
    private readonly string? _ffprobePath;
    private readonly List<IDisposable> _previewAudioReaders = new();
    /// <summary>
    /// Keys compare case-insensitively, so two paths differing only in letter case share one cache
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _previewExtractedAudioCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, MediaElement> _videoLayerPreviewElements = new();
    private readonly List<Line> _timelinePlayheadLines = new();
    private readonly List<Canvas> _timelinePlayheadCanvases = new();
    private readonly List<Canvas> _timelineGuideCanvases = new();
    private readonly List<Line> _timelineSelectionStartLines = new();
    private readonly List<Line> _timelineSelectionEndLines = new();
    /// <summary>
    /// A stack, so the most recently pushed snapshot is the first one restored.
    /// </summary>
    private readonly Stack<EditorUndoSnapshot> _undoSnapshots = new();
    private double _mainVideoOpacity = 1d;
    private WaveOutEvent? _previewAudioOutput;
    private WaveInEvent? _microphoneInput;
    private WaveFileWriter? _microphoneWriter;
    private Stopwatch? _microphoneStopwatch;
    private Stopwatch? _projectTailPlaybackStopwatch;
    private Stopwatch? _freezeFramePlaybackStopwatch;
    private string? _microphoneTempFile;
    private TimeSpan _microphoneAnchorTime;
    private TimeSpan _projectTailPlaybackAnchor;
    private TimeSpan _freezeFramePlaybackAnchor;
    private TimeSpan _freezeFramePlaybackEnd;
    private TimeSpan? _lastObservedMainVideoPlayerPosition;
    private Guid? _armedFreezeEffectId;
    private bool _commitMicrophoneRecording;
    private string? _sourceFilePath;
    private bool _mainVideoIsHidden;
    private int _mainVideoLayerIndex;
    private bool _isRestoringUndo;
    private string? _currentProjectFilePath;
    private bool? _mainVideoHasAudioProbe;
    private VideoMetadata _metadata = VideoMetadata.Empty;
    /// <summary>
    /// Starts at 40 ms, from DefaultFps.
    /// </summary>
    private TimeSpan _frameDuration = TimeSpan.FromSeconds(1d / DefaultFps);
    private TimeSpan? _markA;
    private TimeSpan? _markB;
    private TimeSpan? _slowMotionMarkA;
    private TimeSpan? _slowMotionMarkB;
    private TimeSpan? _fastMotionMarkA;
    private TimeSpan? _fastMotionMarkB;
    private TimeSpan? _pendingSeekTarget;
    private DateTime _pendingSeekSetAtUtc;
    private bool _isMediaOpened;
    private bool _isPlaying;
    private bool _isDraggingTimeline;
    private bool _ignoreSliderChange;
    private bool _syncingTimelineScroll;
    private bool _syncingTimelineHorizontalBar;
    private bool _syncingTimelineViewport;
    private bool _isExporting;
    private bool _isCapturingFrame;
    private bool _isEditingCurrentTime;
    private bool _toolsVisible = true;
    private bool _isProjectTailPlaybackActive;
    private bool _isFreezeFramePlaybackActive;
    private bool _isMainVideoTrackSelected;
    private bool _propertiesVisible;
    private bool _portraitWorkspaceMode;
    private bool _isRecordingMicrophone;
    private bool _startPlaybackWhenMicrophoneRecordingStarts;
    private CreationPanelTab _activeCreationTab = CreationPanelTab.Audio;
    private OverlayItem? _dragOverlayItem;
    private Point _dragOriginPoint;
    private double _dragOriginXPercent;
    private double _dragOriginYPercent;
    private double _dragOriginWidthPercent;
    private double _dragOriginHeightPercent;
    private double _dragOriginRotationDegrees;
    private double _dragOriginAngleDegrees;
    private double _dragOriginTextFontSize;
    private bool _dragOverlayResize;
    private bool _dragOverlayRotate;
    /// <summary>
    /// A ratio of 1 is normal playback speed.
    /// </summary>
    private double _speedRatio = 1d;
    private double _timelineZoom = 1d;
    /// <summary>
    /// MinValue marks that no drag refresh has happened yet.
    /// </summary>
    private DateTime _lastTimelineDragPreviewRefreshUtc = DateTime.MinValue;
    private DateTime _lastTimelineDragDetailRefreshUtc = DateTime.MinValue;
    private double _previewZoom = 1d;
    private bool _viewerModeEnabled;
    private bool _viewerMenuVisible = true;
    private bool _viewerVolumeVisible;
    private bool _viewerFullScreen;
    private bool _isPreviewDetached;
    private bool _detachedPreviewLayoutInitialized;
    private bool _detachedPreviewControlsVisible = true;
    private bool _isMainWindowClosing;
    private Window? _detachedPreviewWindow;
    private bool _scrollTimelineToBottomPending;
    private Guid? _activeTextOverlayEditorId;
    private object? _timelineClipboardItem;
    private object? _timelineDragItem;
    private TimelineDragMode _timelineDragMode = TimelineDragMode.None;
    private TimelineInteractionState _timelineInteractionState = TimelineInteractionState.Idle;
    private double _timelineDragStartX;
    private TimeSpan _timelineDragTimelineDuration;
    private bool _suppressTimelineSelectionRefresh;
    private TimeSpan _timelineOriginalStart;
    private TimeSpan _timelineOriginalEnd;
    private TimeSpan _timelineOriginalSourceOffset;
    private TimeSpan _timelineOriginalSourceDuration;
    private TimeSpan _timelineOriginalMainVideoRawDuration;
    private TimeSpan _timelineOriginalMainVideoSourceEnd;
    private TimeSpan? _timelineDragReferencePosition;
    private WindowState _viewerPreviousWindowState;
    private WindowStyle _viewerPreviousWindowStyle = WindowStyle.SingleBorderWindow;
    private ResizeMode _viewerPreviousResizeMode = ResizeMode.CanResize;
    private double _viewerPreviousWidth;
    private double _viewerPreviousHeight;
    private double _viewerPreviousMinWidth;
    private double _viewerPreviousMinHeight;
    private float _sourceAudioVolume = 1f;
    private float _sourceAudioBalance;
    private bool _sourceAudioMuted;
    private CancellationTokenSource? _exportCancellationTokenSource;
    private Process? _activeFfmpegProcess;
    private bool _syncingSourceAudioControls;
    private bool _syncingTextToolControls;
    private Guid? _pendingTextOverlayFocusId;
    private bool _useMarkedPlaybackRange;
    private TimeSpan _mainVideoStart = TimeSpan.Zero;
    private TimeSpan _mainVideoSourceOffset = TimeSpan.Zero;
    private TimeSpan? _projectPositionOverride;
    private TimeSpan _sourceVideoDuration = TimeSpan.Zero;
    private ActiveVideoSegment? _activeVideoSegment;
    private ActiveVideoSegment? _activeAudioVideoSegment;
    private ActiveVideoSegment? _pendingActiveVideoSegment;
    private bool _isPreviewSourceChanging;
    private bool _resumePlaybackAfterSourceChange;
    private bool _loadingProjectSource;
    private string? _lastSavedProjectFingerprint;
    private readonly LicenseClient _licenseClient = new();
    /// <summary>
    /// Placeholder license state used by the constructor's UpdateLicenseUiState(false) call until
    /// MainWindow_Loaded replaces it.
    /// </summary>
    private LicenseState _licenseState = LicenseState.CreateDefault("Fentetro Video", "1.0.0", "fentetro-video", "https://licenses.fentetro.example/api/v1", "Licencia requerida.");

    public MainWindow()
    {
        // Must run first, because it creates the named controls that every following statement
        // touches.
        InitializeComponent();
        SizeChanged += MainWindow_SizeChanged;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        // Resolved before SetStatus at the end of the constructor, so the startup message can
        // depend on whether ffmpeg was found.
        _ffmpegPath = ResolveToolPath("ffmpeg.exe");
        _ffprobePath = ResolveToolPath("ffprobe.exe");

        // Binding here means items added later appear in the lists automatically.
        VideoTracksListBox.ItemsSource = _videoTracks;
        AudioTracksListBox.ItemsSource = _audioTracks;
        OverlayItemsListBox.ItemsSource = _overlayItems;
        TimingEffectsListBox.ItemsSource = _mainVideoEffects;
        VideoTracksListBox.ItemTemplate = CreateListRowTemplate(DeleteVideoTrackListItemButton_Click);
        AudioTracksListBox.ItemTemplate = CreateListRowTemplate(DeleteAudioListItemButton_Click);
        OverlayItemsListBox.ItemTemplate = CreateListRowTemplate(DeleteOverlayListItemButton_Click);
        TimingEffectsListBox.ItemTemplate = CreateListRowTemplate(DeleteTimingEffectButton_Click);

        // The handler is attached before Start so that no tick fires without it.
        _playbackTimer.Tick += PlaybackTimer_Tick;
        _playbackTimer.Start();

        // Player volume uses a 0–1 scale while the sliders use 0–100, so 0.7 and 70 describe the
        // same starting level.
        Player.Volume = 0.7;
        VolumeSlider.Value = 70;
        ViewerVolumeSlider.Value = 70;
        AudioVolumeTextBox.Text = "1.0";
        AudioBalanceSlider.Value = 0;
        VideoAudioVolumeSlider.Value = 100;
        VideoAudioBalanceSlider.Value = 0;
        VideoAudioMuteCheckBox.IsChecked = false;
        OverlayColorTextBox.Text = "#FF4FC3F7";
        PopulateTextToolFonts();
        PreviewZoomValueTextBlock.Text = "100%";
        SeekBackButton.ToolTip = "Retroceder 5 segundos";
        StepBackButton.ToolTip = "Fotograma anterior";
        StopButton.ToolTip = "Detener";
        StepForwardButton.ToolTip = "Fotograma siguiente";
        SeekForwardButton.ToolTip = "Avanzar 5 segundos";

        // These refreshes run after the control values above are set, so labels, buttons and
        // layout reflect those defaults rather than designer values.
        UpdateSpeedLabel();
        UpdatePlayPauseButton();
        UpdateMarkerLabels();
        UpdateRangeModeButtons();
        UpdateCreationTabState();
        UpdateTimelineText(TimeSpan.Zero);
        UpdateToolPanelState();
        UpdatePropertyPanelState();
        UpdateAdaptiveLayout();
        UpdatePreviewStageSize();
        UpdateControlState();
        UpdateViewerModeState();
        UpdateWindowTitle();
        UpdateLicenseUiState(false);

        // The message depends only on ffmpeg being found. A missing ffprobe does not change it.
        SetStatus(_ffmpegPath is null
            ? "Listo para abrir un video. Para exportar y capturar necesitas ffmpeg."
            : "Listo para abrir un video.");
    }

    /// <summary>
    /// Runs as an async void event handler. Exceptions from initialization are caught here, because
    /// otherwise they would escape to the dispatcher.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _licenseState = await _licenseClient.InitializeAsync(default);
        }
        catch (Exception ex)
        {
            // Fallback state built from the running assembly's version, or "1.0.0" when the
            // assembly has none. The exception message is appended to the status text.
            _licenseState = LicenseState.CreateDefault(
                AppDataFolderName,
                typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "1.0.0",
                "fentetro-video",
                "https://licenses.fentetro.example/api/v1",
                "No se pudo inicializar la licencia: " + ex.Message);
            // Status is overwritten after creation so the UI update below sees the failure
            // explicitly, whatever default status CreateDefault assigned.
            _licenseState.Status = "error";
        }

        // Passes true here, after initialization has finished or failed, whereas the constructor
        // passed false for the placeholder state.
        UpdateLicenseUiState(true);
        UpdateControlState();
    }

    private void PopulateTextToolFonts()
    {
        // Leaves the font list untouched when the combo box does not exist.
        if (CreationTextFontComboBox is null)
        {
            return;
        }

        // Installed font family names, with blank names dropped, duplicates removed
        // case-insensitively, and the result sorted alphabetically.
        var fontNames = Fonts.SystemFontFamilies
            .Select(font => font.Source)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        CreationTextFontComboBox.ItemsSource = fontNames;
        // A default is picked only when nothing is selected and at least one font exists, so an
        // existing user choice is kept.
        if (CreationTextFontComboBox.SelectedIndex < 0 && fontNames.Count > 0)
        {
            // If "Segoe UI" is not in the list, the selection stays empty (index -1), and the
            // fallback below picks the first font instead.
            CreationTextFontComboBox.SelectedItem = "Segoe UI";
            if (CreationTextFontComboBox.SelectedIndex < 0)
            {
                CreationTextFontComboBox.SelectedIndex = 0;
            }
        }
    }

    private void UpdateWindowTitle()
    {
        // Only the file name with its extension is shown. For example, C:\clips\a.mp4 gives a.mp4.
        var sourceName = string.IsNullOrWhiteSpace(_sourceFilePath)
            ? "Sin video"
            : IOPath.GetFileName(_sourceFilePath);
        var projectName = string.IsNullOrWhiteSpace(_currentProjectFilePath)
            ? null
            : IOPath.GetFileNameWithoutExtension(_currentProjectFilePath);

        if (ProjectTitleTextBlock is not null)
        {
            // Chooses the project name first, then the source file name without its extension, and
            // finally "Sin proyecto" when neither path exists.
            ProjectTitleTextBlock.Text = string.IsNullOrWhiteSpace(projectName)
                ? string.IsNullOrWhiteSpace(_sourceFilePath) ? "Sin proyecto" : IOPath.GetFileNameWithoutExtension(_sourceFilePath)
                : projectName;
        }

        if (SourceTextBlock is not null)
        {
            // The text is cleared and the block collapsed, so the full source path is reachable
            // only through the tooltip.
            SourceTextBlock.Text = string.Empty;
            SourceTextBlock.ToolTip = _sourceFilePath ?? "Sin video";
            SourceTextBlock.Visibility = Visibility.Collapsed;
        }

        // With project demo.vlproj and source a.mp4 this gives "demo | a.mp4 - Video Loop Cutter".
        // With no project it gives "a.mp4 - Video Loop Cutter", and with neither it gives "Sin
        // video - Video Loop Cutter".
        Title = string.IsNullOrWhiteSpace(projectName)
            ? $"{sourceName} - Video Loop Cutter"
            : $"{projectName} | {sourceName} - Video Loop Cutter";
    }

}
