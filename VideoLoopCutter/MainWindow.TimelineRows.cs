/*
 * Rebuilds the layered timeline from the current project state and keeps its scroll bars and
 * scroll offsets in step with the rows. UpdateTimelineTracks clears the header and row panels and
 * the playhead and guide lists, then adds the ruler and one row per audio track, visual layer and
 * timing effect, followed by a spacer. Each row comes from BuildTimelineRow, which picks its label
 * buttons from the item of its first clip. After the rows are built, a deferred pass restores the
 * earlier offsets once layout has run. The _scrollTimelineToBottomPending flag lets
 * ScrollTimelineToBottom override that restored vertical offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace VideoLoopCutter;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies the rows viewer's horizontal extent, viewport and offset into the separate horizontal
    /// ScrollBar, and hides the bar when the content fits.
    /// </summary>
    private void UpdateTimelineHorizontalBar()
    {
        if (TimelineRowsScrollViewer == null || TimelineHorizontalScrollBar == null) return;

        // Forces a layout pass so that ScrollableWidth, ViewportWidth and HorizontalOffset reflect
        // rows that were just added or removed.
        TimelineRowsScrollViewer.UpdateLayout();
        // The flag is true only while the bar's properties are written below and is cleared at the
        // end, so code reading it sees true only during this sync.
        _syncingTimelineHorizontalBar = true;
        TimelineHorizontalScrollBar.Maximum = Math.Max(0, TimelineRowsScrollViewer.ScrollableWidth);
        TimelineHorizontalScrollBar.ViewportSize = Math.Max(0, TimelineRowsScrollViewer.ViewportWidth);
        // Maximum is assigned first, so the offset can be clamped to it; for example, an offset of
        // 500 with a scrollable width of 300 gives a value of 300.
        TimelineHorizontalScrollBar.Value = Math.Min(TimelineHorizontalScrollBar.Maximum, TimelineRowsScrollViewer.HorizontalOffset);
        TimelineHorizontalScrollBar.Visibility = TimelineRowsScrollViewer.ScrollableWidth > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        _syncingTimelineHorizontalBar = false;
    }

    /// <summary>
    /// Reads no scroll values; it only keeps the vertical bar collapsed, disabled and transparent.
    /// </summary>
    private void UpdateTimelineVerticalBar()
    {
        if (TimelineRowsScrollViewer == null || TimelineVerticalScrollBar == null) return;

        // The vertical scrollbar is kept for existing handlers, but it is
        // never shown or activated.
        TimelineVerticalScrollBar.Visibility = Visibility.Collapsed;
        TimelineVerticalScrollBar.IsEnabled = false;
        TimelineVerticalScrollBar.Opacity = 0;
    }

    /// <summary>
    /// Sets the pending flag before queuing, so a rebuild that runs meanwhile restores the bottom
    /// rather than the old vertical offset.
    /// </summary>
    private void ScrollTimelineToBottom()
    {
        if (TimelineRowsScrollViewer == null) return;

        _scrollTimelineToBottomPending = true;
        // ContextIdle is a lower priority than Background, so the restore pass queued by
        // UpdateTimelineTracks runs first and still sees the flag set.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            // The flag is cleared even on this early exit, so later rebuilds do not keep jumping
            // to the bottom.
            if (TimelineRowsScrollViewer == null)
            {
                _scrollTimelineToBottomPending = false;
                return;
            }

            // Layout runs first so that ScrollableHeight includes any rows added since the
            // request.
            TimelineRowsScrollViewer.UpdateLayout();
            TimelineRowsScrollViewer.ScrollToVerticalOffset(TimelineRowsScrollViewer.ScrollableHeight);
            UpdateTimelineVerticalBar();
            UpdateTimelinePlayheads(CurrentPosition());
            _scrollTimelineToBottomPending = false;
        });
    }

    private void UpdateTimelineTracks()
    {
        // Offsets are captured before the panels are cleared, because emptying the rows shrinks
        // the extent and can reset the viewer's offsets.
        var previousHorizontalOffset = TimelineRowsScrollViewer?.HorizontalOffset ?? 0;
        var previousVerticalOffset = TimelineRowsScrollViewer?.VerticalOffset ?? 0;
        // These refresh steps run before the panels are cleared and rebuilt from the current
        // project state.
        RefreshTimingEffectsPresentation();
        UpdateTimelineRowsViewportHeight();
        UpdateProjectPositionRange();
        TimelineHeaderPanel.Children.Clear();
        TimelineRowsPanel.Children.Clear();
        // The tracking lists are emptied together with the panels, so they no longer point at
        // canvases from the discarded rows; the Add helpers called for the new ruler and lanes
        // work on these same lists.
        _timelinePlayheadLines.Clear();
        _timelinePlayheadCanvases.Clear();
        _timelineGuideCanvases.Clear();
        _timelineSelectionStartLines.Clear();
        _timelineSelectionEndLines.Clear();

        // The ruler and every lane use one width, so a given time falls at the same x position in
        // every row.
        var pixelWidth = GetTimelinePixelWidth();
        TimelineHeaderPanel.Children.Add(BuildTimelineRuler(pixelWidth));

        // With no source duration, only the ruler and a placeholder are shown, and the deferred
        // scroll restoration is skipped.
        if (_metadata.Duration <= TimeSpan.Zero)
        {
            TimelineRowsPanel.Children.Add(BuildTimelineEmptyState(pixelWidth));
            return;
        }

        // Microphone and general audio tracks are numbered separately, and a number is added only
        // when its group has more than one track; for example, two mics and one audio track give
        // "MIC 1", "MIC 2" and "AUDIO".
        var microphoneTrackCount = _audioTracks.Count(track => track.IsMicrophone);
        var generalAudioTrackCount = _audioTracks.Count(track => !track.IsMicrophone);
        var microphoneTrackIndex = 0;
        var generalAudioTrackIndex = 0;

        foreach (var track in _audioTracks)
        {
            var fill = track.IsMicrophone ? ParseBrush("#28C19D") : ParseBrush("#35C2FF");
            var stroke = track.IsMicrophone ? ParseBrush("#8BF4D8") : ParseBrush("#B6EDFF");
            var groupLabel = track.IsMicrophone ? "MIC" : "AUDIO";
            var trackGroupIndex = track.IsMicrophone
                ? ++microphoneTrackIndex
                : ++generalAudioTrackIndex;
            var groupCount = track.IsMicrophone ? microphoneTrackCount : generalAudioTrackCount;
            var title = groupCount > 1 ? $"{groupLabel} {trackGroupIndex}" : groupLabel;
            // Microphone names are shortened to 24 characters and other audio names to 32.
            var subtitle = track.IsMicrophone
                ? $"{ShortenLabelSafe(track.DisplayName, 24)}  |  {FormatShortTime(track.StartTime)} - {FormatShortTime(track.EndTime)}"
                : $"{ShortenLabelSafe(track.DisplayName, 32)}  |  {FormatShortTime(track.StartTime)} - {FormatShortTime(track.EndTime)}";

            TimelineRowsPanel.Children.Add(BuildTimelineRow(title, subtitle, pixelWidth, new[]
            {
                new TimelineClipDescriptor(
                    track.StartTime,
                    track.EndTime,
                    fill,
                    stroke,
                    track,
                    title,
                    $"{groupLabel}  |  Vol {track.Volume:0.0}x  |  Bal {track.Balance:0.00}",
                    AudioTracksListBox.SelectedItem == track,
                    AllowResize: true)
            }));
        }

        // Visual rows follow the order returned here. The main video is matched by identity with
        // the token and every other layer by its type; an item matching none of the three cases
        // gets no row.
        var orderedVisualLayers = GetOrderedVisualLayerItems();
        var videoTrackCounter = 0;
        // Per-kind totals over all overlay items decide whether labels get a number, while
        // overlayKindIndex advances per row in layer order; for example, two items of one kind and
        // one of another give "label 1", "label 2" and an unnumbered label.
        var overlayKindCounts = _overlayItems
            .GroupBy(item => item.Kind)
            .ToDictionary(group => group.Key, group => group.Count());
        var overlayKindIndex = new Dictionary<OverlayKind, int>();

        for (var visualIndex = 0; visualIndex < orderedVisualLayers.Count; visualIndex++)
        {
            // The main video row uses the stored start, GetMainVideoEnd and the main video's
            // opacity and hidden state, and it is selected through _isMainVideoTrackSelected
            // rather than through a list box.
            if (orderedVisualLayers[visualIndex] == MainVideoTimelineSelectionToken)
            {
                var mainVideoLabel = "Video principal";
                TimelineRowsPanel.Children.Add(BuildTimelineRow(
                    mainVideoLabel,
                    $"{ShortenLabelSafe(System.IO.Path.GetFileName(_sourceFilePath ?? "sin-video"), 34)}  |  {FormatShortTime(_mainVideoStart)} - {FormatShortTime(GetMainVideoEnd())}  |  Op {_mainVideoOpacity * 100:0}%{(_mainVideoIsHidden ? "  |  Oculta" : string.Empty)}",
                    pixelWidth,
                    new[]
                    {
                        new TimelineClipDescriptor(
                            _mainVideoStart,
                            GetMainVideoEnd(),
                            ApplyTimelineLayerStateToBrush(ParseBrush("#2F6DFF"), _mainVideoOpacity, _mainVideoIsHidden),
                            ApplyTimelineLayerStateToBrush(ParseBrush("#83C8FF"), Math.Max(0.42, _mainVideoOpacity), _mainVideoIsHidden),
                            MainVideoTimelineSelectionToken,
                            "VIDEO",
                            FormatShortTime(_metadata.Duration),
                            _isMainVideoTrackSelected,
                            AllowResize: true)
                    }));
                continue;
            }

            if (orderedVisualLayers[visualIndex] is VideoTrackItem videoTrack)
            {
                // The counter advances only for video track rows and always adds a number, so a
                // single extra video is still labelled "VIDEO 1".
                videoTrackCounter++;
                var videoRowLabel = $"VIDEO {videoTrackCounter}";
                var videoSubtitle = $"{ShortenLabelSafe(videoTrack.DisplayName, 32)}  |  {FormatShortTime(videoTrack.StartTime)} - {FormatShortTime(videoTrack.EndTime)}  |  Op {videoTrack.Opacity * 100:0}%";
                if (videoTrack.IsHidden) videoSubtitle += "  |  Oculta";

                TimelineRowsPanel.Children.Add(BuildTimelineRow(videoRowLabel, videoSubtitle, pixelWidth, new[]
                {
                    new TimelineClipDescriptor(
                        videoTrack.StartTime,
                        videoTrack.EndTime,
                        ApplyTimelineLayerStateToBrush(ParseBrush("#4C7CFF"), videoTrack.Opacity, videoTrack.IsHidden),
                        ApplyTimelineLayerStateToBrush(ParseBrush("#A8C7FF"), Math.Max(0.42, videoTrack.Opacity), videoTrack.IsHidden),
                        videoTrack,
                        videoRowLabel,
                        $"VIDEO  |  {FormatShortTime(videoTrack.StartTime)} - {FormatShortTime(videoTrack.EndTime)}",
                        VideoTracksListBox.SelectedItem == videoTrack,
                        AllowResize: true)
                }));
                continue;
            }

            if (orderedVisualLayers[visualIndex] is OverlayItem item)
            {
                var itemFill = GetOverlayBrush(item.Kind);
                var itemStroke = GetOverlayStrokeBrush(item.Kind);
                // The per-kind index is incremented before the label is built, so numbering starts
                // at 1.
                overlayKindIndex[item.Kind] = overlayKindIndex.GetValueOrDefault(item.Kind) + 1;
                var kindLabel = OverlayKindLabel(item.Kind);
                var rowLabel = overlayKindCounts.TryGetValue(item.Kind, out var kindCount) && kindCount > 1
                    ? $"{kindLabel} {overlayKindIndex[item.Kind]}"
                    : kindLabel;
                var subtitle = $"{FormatShortTime(item.StartTime)} - {FormatShortTime(item.EndTime)}  |  Op {item.Opacity * 100:0}%";
                if (item.IsHidden) subtitle += "  |  Oculta";

                TimelineRowsPanel.Children.Add(BuildTimelineRow(rowLabel, subtitle, pixelWidth, new[]
                {
                    new TimelineClipDescriptor(
                        item.StartTime,
                        item.EndTime,
                        ApplyTimelineLayerStateToBrush(itemFill, item.Opacity, item.IsHidden),
                        ApplyTimelineLayerStateToBrush(itemStroke, Math.Max(0.42, item.Opacity), item.IsHidden),
                        item,
                        rowLabel,
                        $"{FormatShortTime(item.StartTime)} - {FormatShortTime(item.EndTime)}",
                        OverlayItemsListBox.SelectedItem == item,
                        AllowResize: true)
                }));
            }
        }

        // The totals count every main-video effect, including ones whose range cannot be mapped
        // below; with two slow effects of which one is skipped, the one shown is labelled "SLOW
        // 1".
        if (_mainVideoEffects.Count > 0)
        {
            var slowTimingCount = _mainVideoEffects.Count(effect => effect.Kind == VideoTimingEffectKind.SlowMotion);
            var fastTimingCount = _mainVideoEffects.Count(effect => effect.Kind == VideoTimingEffectKind.FastMotion);
            var pauseTimingCount = _mainVideoEffects.Count(effect => effect.Kind == VideoTimingEffectKind.FreezeFrame);
            var slowTimingIndex = 0;
            var fastTimingIndex = 0;
            var pauseTimingIndex = 0;

            foreach (var effect in GetOrderedMainVideoEffects())
            {
                // Effects without a project time range are left out of the timeline entirely.
                if (!TryGetProjectTimingRangeForEffect(effect, out var timingStart, out var timingEnd)) continue;
                var isPauseEffect = effect.Kind == VideoTimingEffectKind.FreezeFrame;
                var isFastEffect = effect.Kind == VideoTimingEffectKind.FastMotion;
                // Any kind other than FreezeFrame or FastMotion goes to the SLOW branch for its
                // label and colours.
                var rowLabel = isPauseEffect
                    ? (pauseTimingCount <= 1 ? "PAUSA" : $"PAUSA {++pauseTimingIndex}")
                    : isFastEffect
                        ? (fastTimingCount <= 1 ? "RAPIDO" : $"RAPIDO {++fastTimingIndex}")
                        : (slowTimingCount <= 1 ? "SLOW" : $"SLOW {++slowTimingIndex}");

                TimelineRowsPanel.Children.Add(BuildTimelineRow(
                    rowLabel,
                    BuildTimingEffectDisplayName(effect),
                    pixelWidth,
                    new[]
                    {
                        new TimelineClipDescriptor(
                            timingStart,
                            timingEnd,
                            isPauseEffect ? ParseBrush("#6C49C8") : isFastEffect ? ParseBrush("#2F9C6A") : ParseBrush("#C87A2F"),
                            isPauseEffect ? ParseBrush("#BEAEFF") : isFastEffect ? ParseBrush("#A8F2C5") : ParseBrush("#FFD49C"),
                            effect,
                            isPauseEffect ? "PAUSA" : isFastEffect ? "RAPIDO" : "SLOW",
                            BuildTimingEffectDisplayName(effect),
                            TimingEffectsListBox.SelectedItem == effect,
                            AllowResize: false)
                    }));
            }
        }

        // A fixed 20 px spacer leaves room below the last row, and because it is not hit-test
        // visible it does not catch clicks.
        TimelineRowsPanel.Children.Add(new Border
        {
            Height = 20,
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        });

        // This first sync runs against the layout right after the rebuild, before the deferred
        // pass settles the final offsets.
        UpdateTimelinePlayheads(CurrentPosition());
        UpdateTimelineSelectionGuides();
        TimelineRowsScrollViewer?.UpdateLayout();
        UpdateTimelineHorizontalBar();
        UpdateTimelineVerticalBar();
        if (TimelineHeaderScrollViewer != null && TimelineRowsScrollViewer != null)
        {
            // The header viewer follows the rows horizontally, so the ruler stays aligned with the
            // lanes.
            TimelineHeaderScrollViewer.ScrollToHorizontalOffset(TimelineRowsScrollViewer.HorizontalOffset);
        }

        // Runs after layout at Background priority, when the extents of the new rows are known.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (TimelineRowsScrollViewer == null) return;
            TimelineRowsScrollViewer.UpdateLayout();
            // Old offsets are clamped to the new range; for example, an earlier horizontal offset
            // of 800 against a scrollable width of 500 gives 500.
            var restoredHorizontalOffset = Math.Min(previousHorizontalOffset, TimelineRowsScrollViewer.ScrollableWidth);
            // A pending scroll-to-bottom request takes precedence over the saved vertical offset.
            var restoredVerticalOffset = _scrollTimelineToBottomPending
                ? TimelineRowsScrollViewer.ScrollableHeight
                : Math.Min(previousVerticalOffset, TimelineRowsScrollViewer.ScrollableHeight);
            TimelineRowsScrollViewer.ScrollToHorizontalOffset(restoredHorizontalOffset);
            TimelineRowsScrollViewer.ScrollToVerticalOffset(restoredVerticalOffset);
            TimelineHeaderScrollViewer?.ScrollToHorizontalOffset(restoredHorizontalOffset);
            // Playheads, guides and bars are refreshed again because the offsets may have changed
            // just above.
            UpdateTimelineRowsViewportHeight();
            UpdateTimelinePlayheads(CurrentPosition());
            UpdateTimelineSelectionGuides();
            UpdateTimelineHorizontalBar();
            UpdateTimelineVerticalBar();
        });
    }

    /// <summary>
    /// Uses the same two-column layout as the rows, with TimelineLabelWidth in the first column, so
    /// the ruler canvas lines up with the lanes below it.
    /// </summary>
    private UIElement BuildTimelineRuler(double timelineWidth)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimelineLabelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new Border
        {
            Background = ParseBrush("#141E30"),
            BorderBrush = ParseBrush("#22324A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(0, 0, 12, 0)
        };
        label.Child = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "TIMELINE", FontWeight = FontWeights.Bold, FontSize = 13 },
                new TextBlock { Text = GetProjectDuration() > TimeSpan.Zero ? "Duracion total  " + FormatShortTime(GetProjectDuration()) : "Carga un video", Foreground = ParseBrush("#AFC8DA"), FontSize = 11 }
            }
        };
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var rulerViewport = new Border
        {
            Background = ParseBrush("#0B1423"),
            BorderBrush = ParseBrush("#1C2D43"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(7, 5, 7, 4)
        };
        var canvas = new Canvas
        {
            Width = timelineWidth,
            Height = 34,
            Background = Brushes.Transparent
        };
        // The ruler canvas shares its mouse handler with the lanes.
        canvas.MouseLeftButtonDown += TimelineCanvas_MouseLeftButtonDown;
        // Children are added in paint order: guides, ticks, range decoration and selection guides,
        // with the playhead added last so it draws on top.
        DrawTimelineGuides(canvas, timelineWidth, canvas.Height, 0.28);
        DrawTimelineTicks(canvas, timelineWidth);
        AddRangeSelectionDecoration(canvas, timelineWidth, canvas.Height);
        AddTimelineSelectionGuides(canvas);
        AddTimelinePlayhead(canvas);
        rulerViewport.Child = canvas;
        Grid.SetColumn(rulerViewport, 1);
        grid.Children.Add(rulerViewport);
        return grid;
    }

    /// <summary>
    /// Placeholder row shown when there is no duration; its layout matches the regular rows.
    /// </summary>
    private UIElement BuildTimelineEmptyState(double timelineWidth)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 2)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimelineLabelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new Border
        {
            Background = ParseBrush("#141E30"),
            BorderBrush = ParseBrush("#22324A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock { Text = "Capas", FontWeight = FontWeights.Bold, FontSize = 13 }
        };
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var body = new Border
        {
            Background = ParseBrush("#0B1423"),
            BorderBrush = ParseBrush("#1C2D43"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 14, 12),
            Child = new TextBlock
            {
                Text = "La timeline por capas aparecera aqui al abrir un video y anadir audio, textos, imagenes o formas.",
                Foreground = ParseBrush("#B7CCDB"),
                Width = Math.Max(420, timelineWidth - 40),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            }
        };
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>
    /// The label is a star column for the text plus three Auto columns: volume for audio tracks,
    /// layer actions for the main video, overlays and video tracks, and delete for those kinds plus
    /// timing effects.
    /// </summary>
    private UIElement BuildTimelineRow(string title, string subtitle, double timelineWidth, IReadOnlyList<TimelineClipDescriptor> clips)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimelineLabelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new Border
        {
            Background = ParseBrush("#141E30"),
            BorderBrush = ParseBrush("#22324A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(0, 0, 12, 0)
        };
        var labelGrid = new Grid();
        // The star column takes the space the Auto button columns leave, so long titles are
        // trimmed with an ellipsis instead of pushing the buttons out.
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelContent = new StackPanel();
        labelContent.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        labelContent.Children.Add(new TextBlock
        {
            Text = subtitle,
            Foreground = ParseBrush("#AFC8DA"),
            FontSize = 11,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 152
        });
        labelGrid.Children.Add(labelContent);

        // Only the first clip's item decides which buttons appear; a row with no clips gets text
        // only.
        var firstClip = clips.Count > 0 ? clips[0] : null;
        if (firstClip?.Item is AudioTrackItem audioTrack)
        {
            var volumeButton = CreateTimelineAudioVolumeButton(audioTrack);
            Grid.SetColumn(volumeButton, 1);
            labelGrid.Children.Add(volumeButton);
        }

        if (firstClip != null && (firstClip.Item == MainVideoTimelineSelectionToken || firstClip.Item is OverlayItem or VideoTrackItem))
        {
            var layerActions = CreateTimelineLayerActionsPanel(firstClip.Item);
            Grid.SetColumn(layerActions, 2);
            labelGrid.Children.Add(layerActions);
        }

        if (firstClip != null && (firstClip.Item == MainVideoTimelineSelectionToken || firstClip.Item is AudioTrackItem or OverlayItem or VideoTrackItem or VideoTimingEffect))
        {
            var deleteButton = new Button
            {
                Content = "X",
                Foreground = ParseBrush("#FF8585"),
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0),
                Width = 24,
                Height = 24,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Tag = firstClip.Item,
                ToolTip = "Borrar capa"
            };
            deleteButton.Click += TimelineDeleteButton_Click;
            Grid.SetColumn(deleteButton, 3);
            labelGrid.Children.Add(deleteButton);
        }

        label.Child = labelGrid;
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        var laneViewport = new Border
        {
            Background = ParseBrush("#0B1423"),
            BorderBrush = ParseBrush("#1C2D43"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(7, 6, 7, 6)
        };
        // The lane height is TimelineLaneHeight for every row, whatever the item kind.
        var lane = new Canvas
        {
            Width = timelineWidth,
            Height = TimelineLaneHeight,
            Background = Brushes.Transparent
        };
        lane.MouseLeftButtonDown += TimelineCanvas_MouseLeftButtonDown;
        DrawTimelineGuides(lane, timelineWidth, lane.Height, 0.12);
        AddRangeSelectionDecoration(lane, timelineWidth, lane.Height);
        AddTimelineSelectionGuides(lane);

        // Clips are added after the guides and decoration and before the playhead, so clips cover
        // the guides and the playhead covers the clips.
        foreach (var clip in clips)
        {
            AddTimelineClip(lane, timelineWidth, clip);
        }

        AddTimelinePlayhead(lane);
        laneViewport.Child = lane;
        Grid.SetColumn(laneViewport, 1);
        grid.Children.Add(laneViewport);
        return grid;
    }

    /// <summary>
    /// Returns a copy of the brush at the given opacity, so the brush passed in is left unchanged;
    /// hidden layers always get 0.18.
    /// </summary>
    private static Brush ApplyTimelineLayerStateToBrush(Brush brush, double opacity, bool isHidden)
    {
        // Visible layers are clamped to between 0.18 and 1; for example, 0.05 becomes 0.18, 0.6
        // stays 0.6 and 1.5 becomes 1.
        var alpha = isHidden ? 0.18 : Math.Clamp(opacity, 0.18, 1);
        if (brush is SolidColorBrush solidBrush)
        {
            var clone = solidBrush.Clone();
            clone.Opacity = alpha;
            return clone;
        }

        // A brush that is not a SolidColorBrush is replaced by white at the same opacity; the
        // clone is needed because Brushes.White is frozen.
        var fallback = Brushes.White.Clone();
        fallback.Opacity = alpha;
        return fallback;
    }

    /// <summary>
    /// The buttons go in a fixed order: visibility, opacity, then the order buttons with -1 and +1.
    /// </summary>
    private UIElement CreateTimelineLayerActionsPanel(object item)
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };

        panel.Children.Add(CreateTimelineLayerVisibilityButton(item));
        panel.Children.Add(CreateTimelineLayerOpacityButton(item));
        panel.Children.Add(CreateTimelineLayerOrderButton(item, -1));
        panel.Children.Add(CreateTimelineLayerOrderButton(item, 1));
        return panel;
    }
}
