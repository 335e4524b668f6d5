/*
 * Adds slow-motion, fast-motion and freeze-frame effects to the main video, imports extra audio
 * and video tracks, and records microphone commentary onto the timeline. Timing effects are stored
 * in source-video time. Each add handler follows the same order: convert the project marks to
 * source positions, validate the effect, reject conflicts, split speed ranges at freeze points,
 * push an undo snapshot, mutate `_mainVideoEffects`, and shift later timeline items by the time
 * gained or lost. Microphone recording is spread across several methods that share state fields.
 * Start sets them, the NAudio callbacks write and finalize, and `CleanupMicrophoneRecording`
 * resets them.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Builds a label from the effect's parameters alone, with no project range. Numbers use the
    /// invariant culture, so a ratio of 0.5 always prints as "0.50x" and a 2.5 s hold as "2.5 s",
    /// whatever the OS locale.
    /// </summary>
    private static string CreateTimingEffectDisplayName(
        VideoTimingEffectKind kind,
        TimeSpan sourceStart,
        TimeSpan sourceEnd,
        double speedRatio,
        TimeSpan holdDuration)
    {
        return kind switch
        {
            VideoTimingEffectKind.SlowMotion =>
                $"Ralentizar {speedRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x",
            VideoTimingEffectKind.FastMotion =>
                $"Acelerar {speedRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x",
            VideoTimingEffectKind.FreezeFrame =>
                $"Congelar {holdDuration.TotalSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} s",
            _ => "Efecto temporal"
        };
    }

    /// <summary>
    /// Prefers a label that includes the effect's current project-time range. If
    /// `TryGetProjectTimingRangeForEffect` fails, the `when` guard fails, no case matches, and the
    /// label already stored in `DisplayName` is kept unchanged.
    /// </summary>
    private string BuildTimingEffectDisplayName(VideoTimingEffect effect)
    {
        switch (effect.Kind)
        {
            case VideoTimingEffectKind.SlowMotion
                when TryGetProjectTimingRangeForEffect(effect, out var projectStart, out var projectEnd):
                return $"Ralentizar {effect.SpeedRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x | {FormatTime(projectStart)} - {FormatTime(projectEnd)}";
            case VideoTimingEffectKind.FastMotion
                when TryGetProjectTimingRangeForEffect(effect, out var fastStart, out var fastEnd):
                return $"Acelerar {effect.SpeedRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x | {FormatTime(fastStart)} - {FormatTime(fastEnd)}";
            // A freeze is a single point, so only the project start is shown and the end is
            // discarded.
            case VideoTimingEffectKind.FreezeFrame
                when TryGetProjectTimingRangeForEffect(effect, out var pointProjectStart, out _):
                return $"Congelar {effect.HoldDuration.TotalSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} s | {FormatTime(pointProjectStart)}";
        }

        return effect.DisplayName;
    }

    /// <summary>
    /// Recomputes every label because project positions move whenever any effect is added or
    /// removed. Call it after `_mainVideoEffects` changes.
    /// </summary>
    private void RefreshTimingEffectsPresentation()
    {
        foreach (var effect in _mainVideoEffects)
        {
            effect.DisplayName = BuildTimingEffectDisplayName(effect);
        }

        // `Items.Refresh` makes the list re-read the updated `DisplayName` values. The null check
        // skips this while the list box does not exist.
        TimingEffectsListBox?.Items.Refresh();
    }

    /// <summary>
    /// Checks that an effect fits the main video's source span, which runs from
    /// `_mainVideoSourceOffset` to `GetMainVideoSourceEnd()`. A ratio of exactly 1 is rejected by
    /// both speed kinds. `allowTouchingBoundaries` only matters for freezes: with an offset of 2 s
    /// and a source end of 10 s, a freeze at 10 s passes only when touching is allowed.
    /// </summary>
    private bool IsTimingEffectValidForCurrentVideo(VideoTimingEffect effect, bool allowTouchingBoundaries)
    {
        // A video with no known duration accepts no effect at all.
        if (_metadata.Duration <= TimeSpan.Zero)
        {
            return false;
        }

        var sourceOffset = _mainVideoSourceOffset;
        var sourceEnd = GetMainVideoSourceEnd();
        if (effect.SourceStart < sourceOffset)
        {
            return false;
        }

        return effect.Kind switch
        {
            VideoTimingEffectKind.SlowMotion => effect.SourceEnd > effect.SourceStart && effect.SourceEnd <= sourceEnd && effect.SpeedRatio > 0d && effect.SpeedRatio < 1d,
            VideoTimingEffectKind.FastMotion => effect.SourceEnd > effect.SourceStart && effect.SourceEnd <= sourceEnd && effect.SpeedRatio > 1d,
            VideoTimingEffectKind.FreezeFrame => effect.HoldDuration > TimeSpan.Zero && (allowTouchingBoundaries ? effect.SourceStart <= sourceEnd : effect.SourceStart < sourceEnd),
            _ => false
        };
    }

    /// <summary>
    /// Returns the first existing effect, in list order, that clashes with a proposed range, or
    /// null if none does. Freezes never clash with speed effects, because a freeze inside a speed
    /// range is handled by splitting that range instead.
    /// </summary>
    private VideoTimingEffect? FindConflictingTimingEffect(
        TimeSpan sourceStart,
        TimeSpan sourceEnd,
        VideoTimingEffectKind kind)
    {
        foreach (var effect in _mainVideoEffects)
        {
            var effectStart = effect.SourceStart;
            var effectEnd = IsSpeedTimingEffect(effect) ? effect.SourceEnd : effect.SourceStart;

            // A new freeze conflicts only with another freeze at the same point, within a 1 ms
            // tolerance that absorbs rounding from position conversions.
            if (kind == VideoTimingEffectKind.FreezeFrame)
            {
                if (effect.Kind == VideoTimingEffectKind.FreezeFrame &&
                    (effect.SourceStart - sourceStart).Duration() < TimeSpan.FromMilliseconds(1))
                {
                    return effect;
                }

                continue;
            }

            if (effect.Kind == VideoTimingEffectKind.FreezeFrame)
            {
                continue;
            }

            // This is a half-open overlap test, so ranges that merely touch are allowed. For
            // example, with an existing 2–4 s and a new 4–6 s, 4 < 4 is false, so there is no
            // conflict.
            if (sourceStart < effectEnd && sourceEnd > effectStart)
            {
                return effect;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses a half-open range: a position equal to a speed effect's start is contained, but one
    /// equal to its end is not.
    /// </summary>
    private VideoTimingEffect? FindContainingSpeedEffect(TimeSpan sourcePosition)
    {
        return _mainVideoEffects.FirstOrDefault(effect =>
            IsSpeedTimingEffect(effect) &&
            effect.SourceStart <= sourcePosition &&
            sourcePosition < effect.SourceEnd);
    }

    /// <summary>
    /// Freeze points exactly on the range edges are excluded because they already sit on a boundary
    /// and need no split. Duplicates are dropped and the result is sorted, ready for
    /// `BuildSplitSpeedEffects`.
    /// </summary>
    private List<TimeSpan> GetFreezePointsWithinRange(TimeSpan sourceStart, TimeSpan sourceEnd)
    {
        return _mainVideoEffects
            .Where(effect => effect.Kind == VideoTimingEffectKind.FreezeFrame &&
                effect.SourceStart > sourceStart &&
                effect.SourceStart < sourceEnd)
            .Select(effect => effect.SourceStart)
            .Distinct()
            .OrderBy(point => point)
            .ToList();
    }

    /// <summary>
    /// Cuts one speed range into contiguous pieces at the split points, all with the same kind and
    /// ratio. Example: range 2–8 s with points [5, 3, 5, 9] normalizes to [3, 5] and yields 2–3,
    /// 3–5 and 5–8. With no usable points it yields the whole range. If `sourceEnd` is not after
    /// `sourceStart`, it yields nothing. The method is a lazy iterator, so callers materialize it
    /// before relying on the count.
    /// </summary>
    private static IEnumerable<VideoTimingEffect> BuildSplitSpeedEffects(
        VideoTimingEffectKind kind,
        TimeSpan sourceStart,
        TimeSpan sourceEnd,
        double ratio,
        IEnumerable<TimeSpan> splitPoints)
    {
        var normalizedPoints = splitPoints
            .Where(point => point > sourceStart && point < sourceEnd)
            .Distinct()
            .OrderBy(point => point)
            .ToList();
        var currentStart = sourceStart;

        foreach (var point in normalizedPoints)
        {
            if (point > currentStart)
            {
                yield return new VideoTimingEffect
                {
                    Kind = kind,
                    SourceStart = currentStart,
                    SourceEnd = point,
                    SpeedRatio = ratio
                };
            }

            currentStart = point;
        }

        // Emits the tail piece after the last split point, or the whole range when there were no
        // points.
        if (sourceEnd > currentStart)
        {
            yield return new VideoTimingEffect
            {
                Kind = kind,
                SourceStart = currentStart,
                SourceEnd = sourceEnd,
                SpeedRatio = ratio
            };
        }
    }

    /// <summary>
    /// Moves every timeline item, fade point and marker that sits at or after `threshold` by
    /// `delta`, which may be negative. Main-video effects are not touched because they are stored
    /// in source time.
    /// </summary>
    private void ShiftTimelineItemsAfter(TimeSpan threshold, TimeSpan delta)
    {
        if (delta == TimeSpan.Zero)
        {
            return;
        }

        // The `from` parameter is the threshold, and `delta` is captured from the outer method.
        // Example with threshold 10 s and delta 3 s: 9 stays 9, while 10 becomes 13 and 12 becomes
        // 15. With a negative delta, results are clamped at zero.
        TimeSpan Shift(TimeSpan value, TimeSpan from)
            => value < from ? value : value + delta < TimeSpan.Zero ? TimeSpan.Zero : value + delta;

        foreach (var item in _audioTracks)
        {
            item.StartTime = Shift(item.StartTime, threshold);
            // The fade-out point is shifted on its own. A track that starts before the threshold
            // but fades after it keeps its start, and its fade moves.
            if (item.FadeOutStart.HasValue)
            {
                item.FadeOutStart = Shift(item.FadeOutStart.Value, threshold);
            }
        }

        foreach (var item in _videoTracks)
        {
            item.StartTime = Shift(item.StartTime, threshold);
        }

        foreach (var item in _overlayItems)
        {
            // Start and end are shifted separately, so an overlay spanning the threshold keeps its
            // start while its end moves, stretching or shrinking it by `delta`.
            item.StartTime = Shift(item.StartTime, threshold);
            item.EndTime = Shift(item.EndTime, threshold);
        }

        if (_markA.HasValue)
        {
            _markA = Shift(_markA.Value, threshold);
        }

        if (_markB.HasValue)
        {
            _markB = Shift(_markB.Value, threshold);
        }

        if (_slowMotionMarkA.HasValue)
        {
            _slowMotionMarkA = Shift(_slowMotionMarkA.Value, threshold);
        }

        if (_slowMotionMarkB.HasValue)
        {
            _slowMotionMarkB = Shift(_slowMotionMarkB.Value, threshold);
        }

        if (_fastMotionMarkA.HasValue)
        {
            _fastMotionMarkA = Shift(_fastMotionMarkA.Value, threshold);
        }

        if (_fastMotionMarkB.HasValue)
        {
            _fastMotionMarkB = Shift(_fastMotionMarkB.Value, threshold);
        }
    }

    /// <summary>
    /// Adds a slow-motion effect over the slow-motion A–B marks, split around any freeze frames
    /// inside the range, and pushes later items back by the added time.
    /// </summary>
    private void AddSlowMotionEffectButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        if (!HasSlowMotionRangeSelection())
        {
            SetStatus("Marca primero un punto A y un punto B de ralentizacion.");
            return;
        }

        // The speed ratio comes from the selected combo item's `Tag` string, parsed with the
        // invariant culture so "0.5" reads the same under every locale.
        if (SlowMotionRatioComboBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
            item.Tag is not string tag ||
            !double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ratio))
        {
            SetStatus("No se pudo leer la velocidad de ralentizacion.");
            return;
        }

        // `HasSlowMotionRangeSelection` has just passed, which is what the null-forgiving reads
        // rely on.
        var projectStart = _slowMotionMarkA!.Value;
        var projectEnd = _slowMotionMarkB!.Value;
        if (projectStart < _mainVideoStart || projectEnd > GetMainVideoEnd())
        {
            SetStatus("La ralentizacion A-B debe quedar dentro del video principal.");
            return;
        }

        // The marks are in project time and the effect is stored in source time. The range must
        // therefore be converted before validation and conflict checks, which both work in source
        // positions.
        var sourceStart = GetMainVideoSourcePositionForProjectPosition(projectStart);
        var sourceEnd = GetMainVideoSourcePositionForProjectPosition(projectEnd);
        var effect = new VideoTimingEffect
        {
            Kind = VideoTimingEffectKind.SlowMotion,
            SourceStart = sourceStart,
            SourceEnd = sourceEnd,
            SpeedRatio = ratio
        };

        if (!IsTimingEffectValidForCurrentVideo(effect, allowTouchingBoundaries: false))
        {
            SetStatus("La ralentizacion debe quedar dentro del video principal.");
            return;
        }

        var conflictingEffect = FindConflictingTimingEffect(sourceStart, sourceEnd, VideoTimingEffectKind.SlowMotion);
        if (conflictingEffect != null)
        {
            SetStatus($"Ya existe un efecto temporal que se cruza con '{conflictingEffect.DisplayName}'.");
            return;
        }

        // A freeze inside the range becomes a boundary between pieces, so every freeze keeps
        // landing between speed segments. If the range is empty after conversion, no pieces come
        // out, and the count check below rejects it.
        var localSplitEffects = BuildSplitSpeedEffects(
            VideoTimingEffectKind.SlowMotion,
            sourceStart,
            sourceEnd,
            ratio,
            GetFreezePointsWithinRange(sourceStart, sourceEnd)).ToList();
        if (localSplitEffects.Count == 0)
        {
            SetStatus("La ralentizacion no tiene tramo util para aplicarse en esa seleccion.");
            return;
        }

        // The snapshot is taken only after every check passes and before any mutation, so undo
        // returns to the state without this effect and a rejected click leaves no undo entry.
        PushUndoSnapshot();
        foreach (var splitEffect in localSplitEffects)
        {
            _mainVideoEffects.Add(splitEffect);
        }

        // The total extra time is summed over all pieces. Only items at or after the old end of
        // the range are shifted, because content inside the range is the part being stretched.
        var totalExtra = localSplitEffects.Aggregate(TimeSpan.Zero, (total, splitEffect) => total + splitEffect.ExtraDuration);
        ShiftTimelineItemsAfter(projectEnd, totalExtra);
        // Labels are rebuilt before the range, markers and tracks are refreshed, because every
        // later step reads project positions that now include the new effect.
        RefreshTimingEffectsPresentation();
        UpdateProjectPositionRange();
        UpdateMarkerLabels();
        UpdateTimelineTracks();
        UpdateControlState();
        SeekTo(projectStart);
        SetStatus($"Ralentizacion {ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x anadida al tramo A-B lento.");
    }

    /// <summary>
    /// Mirrors the slow-motion handler, using the fast-motion marks and combo box. Validation
    /// requires a ratio above 1.
    /// </summary>
    private void AddFastMotionEffectButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        if (!HasFastMotionRangeSelection())
        {
            SetStatus("Marca primero un punto A y un punto B de aceleracion.");
            return;
        }

        if (FastMotionRatioComboBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
            item.Tag is not string tag ||
            !double.TryParse(tag, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ratio))
        {
            SetStatus("No se pudo leer la velocidad de aceleracion.");
            return;
        }

        var projectStart = _fastMotionMarkA!.Value;
        var projectEnd = _fastMotionMarkB!.Value;
        if (projectStart < _mainVideoStart || projectEnd > GetMainVideoEnd())
        {
            SetStatus("La aceleracion A-B debe quedar dentro del video principal.");
            return;
        }

        var sourceStart = GetMainVideoSourcePositionForProjectPosition(projectStart);
        var sourceEnd = GetMainVideoSourcePositionForProjectPosition(projectEnd);
        var effect = new VideoTimingEffect
        {
            Kind = VideoTimingEffectKind.FastMotion,
            SourceStart = sourceStart,
            SourceEnd = sourceEnd,
            SpeedRatio = ratio
        };

        if (!IsTimingEffectValidForCurrentVideo(effect, allowTouchingBoundaries: false))
        {
            SetStatus("La aceleracion debe quedar dentro del video principal.");
            return;
        }

        var conflictingEffect = FindConflictingTimingEffect(sourceStart, sourceEnd, VideoTimingEffectKind.FastMotion);
        if (conflictingEffect != null)
        {
            SetStatus($"Ya existe un efecto temporal que se cruza con '{conflictingEffect.DisplayName}'.");
            return;
        }

        var localSplitEffects = BuildSplitSpeedEffects(
            VideoTimingEffectKind.FastMotion,
            sourceStart,
            sourceEnd,
            ratio,
            GetFreezePointsWithinRange(sourceStart, sourceEnd)).ToList();
        if (localSplitEffects.Count == 0)
        {
            SetStatus("La aceleracion no tiene tramo util para aplicarse en esa seleccion.");
            return;
        }

        PushUndoSnapshot();
        foreach (var splitEffect in localSplitEffects)
        {
            _mainVideoEffects.Add(splitEffect);
        }

        // If the summed `ExtraDuration` is negative, later items move earlier. `Shift` keeps them
        // at or above zero.
        var totalExtra = localSplitEffects.Aggregate(TimeSpan.Zero, (total, splitEffect) => total + splitEffect.ExtraDuration);
        ShiftTimelineItemsAfter(projectEnd, totalExtra);
        RefreshTimingEffectsPresentation();
        UpdateProjectPositionRange();
        UpdateMarkerLabels();
        UpdateTimelineTracks();
        UpdateControlState();
        SeekTo(projectStart);
        SetStatus($"Aceleracion {ratio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}x anadida al tramo A-B rapido.");
    }

    /// <summary>
    /// Inserts a still frame of the chosen length at the playhead. If the playhead is inside an
    /// existing speed effect, that effect is split at the freeze point first.
    /// </summary>
    private void AddFreezeFrameEffectButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        // Commas are turned into dots so "1,5" and "1.5" both parse as 1.5 seconds under the
        // invariant culture. Zero and negative durations are rejected.
        if (!double.TryParse(
                FreezeFrameDurationTextBox.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var holdSeconds) || holdSeconds <= 0)
        {
            SetStatus("Indica una duracion valida para congelar el fotograma.");
            return;
        }

        var current = CurrentPosition();
        // The end is exclusive: a playhead exactly at the main video's end cannot be frozen.
        if (current < _mainVideoStart || current >= GetMainVideoEnd())
        {
            SetStatus("Coloca el cursor dentro del video principal para congelar un fotograma.");
            return;
        }

        var sourcePoint = GetMainVideoSourcePositionForProjectPosition(current);
        var effect = new VideoTimingEffect
        {
            Kind = VideoTimingEffectKind.FreezeFrame,
            SourceStart = sourcePoint,
            SourceEnd = sourcePoint,
            HoldDuration = TimeSpan.FromSeconds(holdSeconds)
        };

        if (!IsTimingEffectValidForCurrentVideo(effect, allowTouchingBoundaries: false))
        {
            SetStatus("Ese fotograma queda fuera del video principal.");
            return;
        }

        var conflictingEffect = FindConflictingTimingEffect(sourcePoint, sourcePoint, VideoTimingEffectKind.FreezeFrame);
        if (conflictingEffect != null)
        {
            SetStatus($"Ya existe un efecto temporal que se cruza con '{conflictingEffect.DisplayName}'.");
            return;
        }

        // The snapshot precedes both the split of the containing speed effect and the freeze
        // insertion, so a single undo reverts both.
        PushUndoSnapshot();
        var containingSpeedEffect = FindContainingSpeedEffect(sourcePoint);
        if (containingSpeedEffect != null)
        {
            // The speed effect is removed and re-added as pieces split at the freeze point. For
            // example, a slow section 2–8 s with a freeze at 5 s becomes 2–5 s and 5–8 s. If the
            // freeze sits exactly on the effect's start, the point is filtered out and a single
            // identical piece is re-added.
            _mainVideoEffects.Remove(containingSpeedEffect);
            foreach (var splitEffect in BuildSplitSpeedEffects(
                         containingSpeedEffect.Kind,
                         containingSpeedEffect.SourceStart,
                         containingSpeedEffect.SourceEnd,
                         containingSpeedEffect.SpeedRatio,
                         [sourcePoint]))
            {
                _mainVideoEffects.Add(splitEffect);
            }
        }

        _mainVideoEffects.Add(effect);
        // Everything at or after the playhead, including items exactly at it, moves later by the
        // hold duration.
        ShiftTimelineItemsAfter(current, effect.HoldDuration);
        RefreshTimingEffectsPresentation();
        UpdateProjectPositionRange();
        UpdateMarkerLabels();
        UpdateTimelineTracks();
        UpdateControlState();
        SeekTo(current);
        SetStatus($"Fotograma congelado durante {holdSeconds.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} s.");
    }

    /// <summary>
    /// Deletion is triggered from a control whose `Tag` carries the effect, which allows per-row
    /// delete buttons in the effects list.
    /// </summary>
    private void DeleteTimingEffectButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar efectos temporales", showDialog: true))
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: VideoTimingEffect effect })
        {
            return;
        }

        RemoveTimingEffect(effect, true);
    }

    /// <summary>
    /// Adds an audio file as a new track starting at the playhead and covering the whole file.
    /// </summary>
    private void ImportAudioButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Selecciona una pista de audio",
            Filter = "Audio|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg|Todos los archivos|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The reader is opened only to learn the file's length, and the `using` releases it
            // when the try block ends. A file NAudio cannot decode throws here and reaches the
            // warning dialog.
            using var reader = new AudioFileReader(dialog.FileName);
            var track = new AudioTrackItem
            {
                FilePath = dialog.FileName,
                DisplayName = Path.GetFileName(dialog.FileName),
                StartTime = CurrentPosition(),
                SourceOffset = TimeSpan.Zero,
                SourceDuration = reader.TotalTime,
                Duration = reader.TotalTime,
                Volume = 1f,
                Balance = 0f,
                IsMicrophone = false
            };

            _audioTracks.Add(track);
            AudioTracksListBox.SelectedItem = track;
            UpdateAdaptiveLayout();
            UpdateTimelineTracks();
            ScrollTimelineToBottom();
            RestartPreviewAudioIfNeeded();

            SetStatus($"Pista anadida desde {FormatTime(track.StartTime)}.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "No se pudo incorporar la pista de audio.\n\n" + ex.Message, "Error al anadir audio", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Error al anadir audio: " + ex.Message);
        }
    }

    /// <summary>
    /// `async void` is used because this is an event handler. Any failure after the await,
    /// including the zero-duration case thrown below, goes to the catch.
    /// </summary>
    private async void ImportVideoTrackButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Selecciona una pista de video",
            Filter = "Video|*.mp4;*.mov;*.mkv;*.avi;*.wmv;*.webm;*.m4v|Todos los archivos|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var metadata = await ReadVideoMetadataAsync(dialog.FileName);
            if (metadata.Duration <= TimeSpan.Zero)
            {
                // Throwing lets an unreadable duration share the error dialog and status path with
                // other import failures.
                throw new InvalidOperationException("No se pudo leer la duracion del video seleccionado.");
            }

            var track = new VideoTrackItem
            {
                FilePath = dialog.FileName,
                DisplayName = Path.GetFileName(dialog.FileName),
                StartTime = CurrentPosition(),
                SourceOffset = TimeSpan.Zero,
                SourceDuration = metadata.Duration,
                Duration = metadata.Duration,
                SourceWidth = metadata.Width > 0 ? metadata.Width : _metadata.Width,
                SourceHeight = metadata.Height > 0 ? metadata.Height : _metadata.Height,
                HasAudio = metadata.HasAudio,
                Opacity = 1d,
                Volume = 1f,
                Balance = 0f,
                IsMuted = false,
                LayerIndex = GetNextVisualLayerIndex()
            };

            _videoTracks.Add(track);
            VideoTracksListBox.SelectedItem = track;
            UpdateAdaptiveLayout();
            UpdateTimelineTracks();
            ScrollTimelineToBottom();
            RefreshPreviewForCurrentPosition();
            UpdateControlState();
            SetStatus($"Pista de video anadida desde {FormatTime(track.StartTime)}.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "No se pudo incorporar la pista de video.\n\n" + ex.Message, "Error al anadir video", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Error al anadir video: " + ex.Message);
        }
    }

    private void StartMicButton_Click(object sender, RoutedEventArgs e)
    {
        StartMicrophoneRecording(startPlaybackAfterStart: false);
    }

    private void StartMicAndPlayButton_Click(object sender, RoutedEventArgs e)
    {
        StartMicrophoneRecording(startPlaybackAfterStart: true);
    }

    /// <summary>
    /// Starts capturing the microphone to a temporary WAV and records the playhead as the anchor
    /// where the new track will be placed. The stopwatch, not the WAV length, later becomes the
    /// track duration.
    /// </summary>
    private void StartMicrophoneRecording(bool startPlaybackAfterStart)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        // Guards re-entry: only one capture is allowed, since every piece of capture state lives
        // in single shared fields.
        if (_isRecordingMicrophone)
        {
            SetStatus("La grabacion de micro ya esta activa.");
            return;
        }

        try
        {
            var tempDirectory = GetWritableAppTempFolder("Recordings");
            Directory.CreateDirectory(tempDirectory);
            // A timestamp down to milliseconds keeps successive recordings from overwriting one
            // another.
            _microphoneTempFile = Path.Combine(tempDirectory, $"mic_{DateTime.Now:yyyyMMdd_HHmmss_fff}.wav");
            _microphoneAnchorTime = CurrentPosition();
            _microphoneStopwatch = Stopwatch.StartNew();
            // `MicrophoneInput_RecordingStopped` keeps the recording only while this flag is true.
            _commitMicrophoneRecording = true;
            _startPlaybackWhenMicrophoneRecordingStarts = startPlaybackAfterStart;

            // `WaveFormat(44100, 1)` is NAudio's 16-bit PCM, mono, 44.1 kHz.
            _microphoneInput = new WaveInEvent
            {
                WaveFormat = new WaveFormat(44100, 1)
            };

            // The writer is created before handlers are attached and capture starts, so the first
            // `DataAvailable` always has a writer.
            _microphoneWriter = new WaveFileWriter(_microphoneTempFile, _microphoneInput.WaveFormat);
            _microphoneInput.DataAvailable += MicrophoneInput_DataAvailable;
            _microphoneInput.RecordingStopped += MicrophoneInput_RecordingStopped;
            _microphoneInput.StartRecording();

            _isRecordingMicrophone = true;
            UpdateControlState();

            // Playback starts only after capture is running, so the recorded audio lines up with
            // the anchor.
            if (startPlaybackAfterStart && !_isPlaying)
            {
                StartPlayback();
            }

            SetStatus(startPlaybackAfterStart
                ? $"Grabando micro y reproduciendo desde {FormatTime(_microphoneAnchorTime)}."
                : $"Grabando micro desde {FormatTime(_microphoneAnchorTime)}.");
        }
        catch (Exception ex)
        {
            // Cleanup also handles partially built state: it disposes whatever input or writer was
            // created before the failure and clears the recording flags.
            CleanupMicrophoneRecording();
            SetStatus("No se pudo iniciar la grabacion de micro.");
            System.Windows.MessageBox.Show(this, ex.Message, "Error de grabacion", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only asks NAudio to stop. The track is created later, in `MicrophoneInput_RecordingStopped`.
    /// </summary>
    private void StopMicButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isRecordingMicrophone)
        {
            return;
        }

        _microphoneInput?.StopRecording();
    }

    /// <summary>
    /// `WaveInEvent` raises this on its own capture thread. Flushing after each buffer lets
    /// `WaveFileWriter` update the WAV header as it goes.
    /// </summary>
    private void MicrophoneInput_DataAvailable(object? sender, WaveInEventArgs e)
    {
        _microphoneWriter?.Write(e.Buffer, 0, e.BytesRecorded);
        _microphoneWriter?.Flush();
    }

    private void MicrophoneInput_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        // `Dispatcher.Invoke` runs the finalization on the UI thread, which the list box, timeline
        // and status updates require.
        Dispatcher.Invoke(() =>
        {
            // The elapsed time and file path are read before `CleanupMicrophoneRecording`, which
            // clears the stopwatch. Recordings of 150 ms or less are dropped.
            var elapsed = _microphoneStopwatch?.Elapsed ?? TimeSpan.Zero;
            var tempFile = _microphoneTempFile;
            var keepRecording = _commitMicrophoneRecording && !string.IsNullOrWhiteSpace(tempFile) && elapsed > TimeSpan.FromMilliseconds(150);

            // Cleanup disposes the writer, which completes the WAV file before it is added as a
            // track.
            CleanupMicrophoneRecording();

            if (keepRecording && File.Exists(tempFile))
            {
                var track = new AudioTrackItem
                {
                    FilePath = tempFile!,
                    DisplayName = $"Comentario {DateTime.Now:HH:mm:ss}",
                    StartTime = _microphoneAnchorTime,
                    SourceOffset = TimeSpan.Zero,
                    SourceDuration = elapsed,
                    Duration = elapsed,
                    Volume = 1f,
                    Balance = 0f,
                    IsMicrophone = true
                };

                _audioTracks.Add(track);
                AudioTracksListBox.SelectedItem = track;
                UpdateAdaptiveLayout();
                UpdateTimelineTracks();
                ScrollTimelineToBottom();
                RestartPreviewAudioIfNeeded();
                SetStatus($"Comentario grabado desde {FormatTime(track.StartTime)}.");
            }
            else if (e.Exception != null)
            {
                System.Windows.MessageBox.Show(this, e.Exception.Message, "Error de grabacion", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
    }

    /// <summary>
    /// Shared teardown for both the start-failure path and the normal stop. Handlers are detached
    /// before disposal so no further callbacks reach the disposed writer.
    /// </summary>
    private void CleanupMicrophoneRecording()
    {
        _microphoneStopwatch?.Stop();
        _microphoneStopwatch = null;

        if (_microphoneInput != null)
        {
            _microphoneInput.DataAvailable -= MicrophoneInput_DataAvailable;
            _microphoneInput.RecordingStopped -= MicrophoneInput_RecordingStopped;
            _microphoneInput.Dispose();
            _microphoneInput = null;
        }

        _microphoneWriter?.Dispose();
        _microphoneWriter = null;
        _startPlaybackWhenMicrophoneRecordingStarts = false;
        _isRecordingMicrophone = false;
        UpdateControlState();
    }

    /// <summary>
    /// Removes the track selected in the list. The snapshot is taken before removal so undo brings
    /// it back.
    /// </summary>
    private void DeleteAudioTrackButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar pistas de audio", showDialog: true))
        {
            return;
        }

        if (AudioTracksListBox.SelectedItem is not AudioTrackItem track)
        {
            return;
        }

        PushUndoSnapshot();
        _audioTracks.Remove(track);
        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        RestartPreviewAudioIfNeeded();
        SetStatus("Pista de audio eliminada.");
    }

    /// <summary>
    /// Removes the track carried in the clicked row's `Tag`, which may differ from the current
    /// selection.
    /// </summary>
    private void DeleteAudioListItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar pistas de audio", showDialog: true))
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: AudioTrackItem track })
        {
            return;
        }

        // Clears the selection first when it points at the track being removed, so it never refers
        // to a track that is gone.
        if (ReferenceEquals(AudioTracksListBox.SelectedItem, track))
        {
            AudioTracksListBox.SelectedItem = null;
        }

        PushUndoSnapshot();
        _audioTracks.Remove(track);
        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        RestartPreviewAudioIfNeeded();
        UpdateControlState();
        SetStatus("Pista de audio eliminada.");
    }
}
