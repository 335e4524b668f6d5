/*
 * Keeps the timeline selection exclusive across the main video, the video clips, the audio tracks,
 * the overlays and the timing effects, and loads one shared audio inspector for the main video or
 * a video clip and a separate one for audio tracks. Edited volume, balance and mute values are
 * stored only when an Apply button is pressed. Preview sound is rebuilt as an NAudio graph by
 * StartPreviewAudio, which always calls StopPreviewAudio first. The graph reads the video segment
 * under the playhead (through an FFmpeg-extracted WAV if direct decoding throws) and every audio
 * track in range, mixes them, and plays them through a WaveOutEvent, while the WPF player is held
 * silent. Every reader goes into _previewAudioReaders, and StopPreviewAudio disposes that list.
 * Extracted WAV files are cached by full source path until CleanupPreviewExtractedAudioCache
 * deletes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VideoLoopCutter;

public partial class MainWindow
{
    /// <summary>
    /// Deletes the clip whose row button was clicked. The button's Tag must carry a VideoTrackItem,
    /// and the license check runs before anything else.
    /// </summary>
    private void DeleteVideoTrackListItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar pistas de video", true))
        {
            return;
        }

        if (sender is not FrameworkElement element || element.Tag is not VideoTrackItem item)
        {
            return;
        }

        // If the deleted clip is the selected one, the selection is cleared before removal, so
        // VideoTracksListBox_SelectionChanged runs its null-selection branch while the item still
        // exists.
        if (ReferenceEquals(VideoTracksListBox.SelectedItem, item))
        {
            VideoTracksListBox.SelectedItem = null;
        }

        // PushUndoSnapshot runs before the collection changes; the refresh calls follow the
        // removal so they see the shorter list.
        PushUndoSnapshot();
        _videoTracks.Remove(item);
        UpdateAdaptiveLayout();
        UpdateTimelineTracks();
        RefreshPreviewForCurrentPosition();
        UpdateControlState();
        SetStatus("Pista de video eliminada.");
    }

    /// <summary>
    /// Selecting an audio track deselects the main video flag and the other three lists, so only
    /// one timeline item is ever edited. While _suppressTimelineSelectionRefresh is set, only the
    /// control state is updated and the inspector and timeline are left alone.
    /// </summary>
    private void AudioTracksListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTimelineSelectionRefresh)
        {
            UpdateControlState();
            return;
        }

        UpdateControlState();

        // On deselection only the timeline is redrawn; the audio fields keep their last values
        // until another track is selected.
        if (AudioTracksListBox.SelectedItem is not AudioTrackItem selected)
        {
            UpdateTimelineTracks();
            return;
        }

        ClearMainVideoTrackSelection();

        // Clearing the other lists raises their own SelectionChanged events; their null-selection
        // branches only refresh panels and the timeline, so this selection is not undone.
        if (VideoTracksListBox.SelectedItem is not null)
        {
            VideoTracksListBox.SelectedItem = null;
        }

        if (OverlayItemsListBox.SelectedItem is not null)
        {
            OverlayItemsListBox.SelectedItem = null;
        }

        if (TimingEffectsListBox.SelectedItem is not null)
        {
            TimingEffectsListBox.SelectedItem = null;
        }

        PopulateAudioEditorFields(selected);
        UpdatePropertyPanelState();
        UpdateTimelineTracks();
    }

    /// <summary>
    /// Mirror of the audio-list handler for video clips; on deselection it also refreshes the
    /// property panel, since the video inspector depends on what is selected.
    /// </summary>
    private void VideoTracksListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressTimelineSelectionRefresh)
        {
            UpdateControlState();
            return;
        }

        UpdateControlState();

        if (VideoTracksListBox.SelectedItem is not VideoTrackItem selected)
        {
            UpdatePropertyPanelState();
            UpdateTimelineTracks();
            return;
        }

        ClearMainVideoTrackSelection();

        if (AudioTracksListBox.SelectedItem is not null)
        {
            AudioTracksListBox.SelectedItem = null;
        }

        if (OverlayItemsListBox.SelectedItem is not null)
        {
            OverlayItemsListBox.SelectedItem = null;
        }

        if (TimingEffectsListBox.SelectedItem is not null)
        {
            TimingEffectsListBox.SelectedItem = null;
        }

        PopulateVideoAudioEditorFields(selected);
        UpdatePropertyPanelState();
        UpdateTimelineTracks();
    }

    /// <summary>
    /// Marks the main video as the edited item. The flag is set before the lists are cleared, and
    /// none of the list handlers' null-selection branches reset it, so it survives the events those
    /// clears raise.
    /// </summary>
    private void SelectMainVideoTimelineTrack()
    {
        _isMainVideoTrackSelected = true;

        if (OverlayItemsListBox.SelectedItem is not null)
        {
            OverlayItemsListBox.SelectedItem = null;
        }

        if (AudioTracksListBox.SelectedItem is not null)
        {
            AudioTracksListBox.SelectedItem = null;
        }

        if (VideoTracksListBox.SelectedItem is not null)
        {
            VideoTracksListBox.SelectedItem = null;
        }

        if (TimingEffectsListBox.SelectedItem is not null)
        {
            TimingEffectsListBox.SelectedItem = null;
        }

        // Called without an argument, which makes the shared inspector load the main video's audio
        // settings.
        PopulateVideoAudioEditorFields();
        UpdatePropertyPanelState();
        UpdateTimelineTracks();
        UpdateControlState();
    }

    private void ClearMainVideoTrackSelection()
    {
        _isMainVideoTrackSelected = false;
    }

    /// <summary>
    /// Fills the shared video-audio inspector. A null selectedTrack means the main video, read from
    /// the _sourceAudio* fields; otherwise the clip's own values are used. It returns early while
    /// any of the three core controls is still null.
    /// </summary>
    private void PopulateVideoAudioEditorFields(VideoTrackItem? selectedTrack = null)
    {
        if (VideoAudioVolumeSlider is null || VideoAudioBalanceSlider is null || VideoAudioMuteCheckBox is null)
        {
            return;
        }

        var editingMainVideo = selectedTrack is null;
        var trackName = selectedTrack?.DisplayName ?? "clip";
        // For a clip, a null or false HasAudio is treated as no audio; for the main video,
        // MainVideoHasAudio decides.
        var hasAudio = editingMainVideo ? MainVideoHasAudio() : selectedTrack?.HasAudio == true;
        var volume = editingMainVideo ? _sourceAudioVolume : selectedTrack?.Volume ?? 1f;
        var balance = editingMainVideo ? _sourceAudioBalance : selectedTrack?.Balance ?? 0f;
        var muted = editingMainVideo ? _sourceAudioMuted : selectedTrack?.IsMuted == true;

        // The flag is raised only around these programmatic writes, so code that reads it can tell
        // them from user edits. The nested SyncOriginalAudioMuteControls lowers it itself.
        _syncingSourceAudioControls = true;
        // Gains are stored as factors and shown as percent: 1.0 gives a slider value of 100, 1.5
        // gives 150, and anything above 2.0 is clamped to 200.
        VideoAudioVolumeSlider.Value = Math.Clamp(volume * 100f, 0d, 200d);
        UpdateVideoAudioVolumeLabel(volume);
        VideoAudioMuteCheckBox.IsChecked = muted;
        VideoAudioBalanceSlider.Value = balance;
        UpdateVideoAudioBalanceLabel(balance);
        if (editingMainVideo)
        {
            SyncOriginalAudioMuteControls();
        }
        _syncingSourceAudioControls = false;

        if (VideoAudioPanelTitleTextBlock is not null)
        {
            VideoAudioPanelTitleTextBlock.Text = editingMainVideo
                ? "Inspector del video principal"
                : "Inspector del video: " + trackName;
        }

        if (VideoAudioExpander is not null)
        {
            VideoAudioExpander.Header = editingMainVideo ? "Audio original" : "Audio del clip";
        }

        if (VideoAudioMuteCheckBox is not null)
        {
            VideoAudioMuteCheckBox.Content = editingMainVideo ? "Mutear audio original" : "Mutear audio del clip";
        }

        if (VideoAudioInfoTextBlock is not null)
        {
            VideoAudioInfoTextBlock.Text = editingMainVideo
                ? "Estos ajustes afectan al audio original del video en preview y exportacion."
                : "Estos ajustes afectan al audio del clip de video seleccionado.";
        }

        if (VideoAudioNoAudioTextBlock is not null)
        {
            VideoAudioNoAudioTextBlock.Text = editingMainVideo
                ? "Este video no trae audio integrado."
                : "Este clip de video no trae audio integrado.";
            // The "no audio" notice appears only when the source lacks audio, and in that case the
            // three editors below are also disabled.
            VideoAudioNoAudioTextBlock.Visibility = hasAudio ? Visibility.Collapsed : Visibility.Visible;
        }

        VideoAudioVolumeSlider.IsEnabled = hasAudio;
        VideoAudioMuteCheckBox.IsEnabled = hasAudio;
        VideoAudioBalanceSlider.IsEnabled = hasAudio;
    }

    /// <summary>
    /// The slider handlers only refresh the value labels; nothing is stored until
    /// ApplyVideoAudioSettingsButton_Click runs.
    /// </summary>
    private void VideoAudioVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateVideoAudioVolumeLabel((float)(e.NewValue / 100d));
    }

    private void VideoAudioBalanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateVideoAudioBalanceLabel((float)e.NewValue);
    }

    private void UpdateVideoAudioVolumeLabel(float volume)
    {
        if (VideoAudioVolumeValueTextBlock is null)
        {
            return;
        }

        // Example: a gain of 1.25 is shown as "125%".
        VideoAudioVolumeValueTextBlock.Text = $"{Math.Round(volume * 100f):0}%";
    }

    private void UpdateVideoAudioBalanceLabel(float balance)
    {
        if (VideoAudioBalanceValueTextBlock is null)
        {
            return;
        }

        // Values within 0.01 of zero read as centred. For example, -0.35 shows "L 0.35" and 0.005
        // shows "Centro". Invariant culture keeps the decimal point regardless of system locale.
        if (Math.Abs(balance) < 0.01f)
        {
            VideoAudioBalanceValueTextBlock.Text = "Centro";
            return;
        }

        var prefix = balance < 0f ? "L" : "R";
        VideoAudioBalanceValueTextBlock.Text = prefix + " " + Math.Abs(balance).ToString("0.00", CultureInfo.InvariantCulture);
    }

    private void SyncOriginalAudioMuteControls()
    {
        if (VideoAudioMuteCheckBox is null)
        {
            return;
        }

        _syncingSourceAudioControls = true;
        VideoAudioMuteCheckBox.IsChecked = _sourceAudioMuted;
        _syncingSourceAudioControls = false;
    }

    /// <summary>
    /// Prefers the video segment at the current position, then the last known _activeVideoSegment,
    /// and only then the main video's stored settings.
    /// </summary>
    private (float Volume, float Balance, bool Muted, bool HasAudio) GetActivePreviewAudioSettings()
    {
        var segment = GetActiveVideoSegmentAt(CurrentPosition()) ?? _activeVideoSegment;
        if (segment is not null)
        {
            return (segment.AudioVolume, segment.AudioBalance, segment.AudioMuted, segment.HasAudio);
        }

        return (_sourceAudioVolume, _sourceAudioBalance, _sourceAudioMuted, MainVideoHasAudio());
    }

    private double GetPreviewMonitorVolume()
    {
        // Maps the 0–100 monitor slider to a 0–1 factor. A missing slider counts as 70 (0.7), and
        // values above 100 are capped at 1.
        return Math.Clamp((VolumeSlider?.Value ?? 70d) / 100d, 0d, 1d);
    }

    private bool IsPreviewMonitorMuted()
    {
        return MuteOriginalAudioCheckBox?.IsChecked == true;
    }

    /// <summary>
    /// Example: slider at 50 and the mute box unchecked gives 0.5, while a checked box gives 0
    /// whatever the slider says.
    /// </summary>
    private float GetPreviewMonitorOutputGain()
    {
        return IsPreviewMonitorMuted() ? 0f : (float)GetPreviewMonitorVolume();
    }

    /// <summary>
    /// Always silences the WPF player regardless of the audio settings, so the only audible sound
    /// is the NAudio mixer built in StartPreviewAudio and the two never play over each other.
    /// </summary>
    private void ApplyOriginalVideoAudioPreviewSettings()
    {
        if (Player is null)
        {
            return;
        }

        Player.Volume = 0d;
        Player.IsMuted = true;
    }

    private void PopulateAudioEditorFields(AudioTrackItem selected)
    {
        AudioStartTextBox.Text = FormatTime(selected.StartTime);
        AudioVolumeTextBox.Text = selected.Volume.ToString("0.00", CultureInfo.InvariantCulture);
        AudioBalanceSlider.Value = selected.Balance;
        UpdateAudioBalanceLabel(selected.Balance);
        // A track with no fade-out shows an empty box, which ApplyAudioTrackChangesButton_Click
        // reads back as no fade.
        AudioFadeOutStartTextBox.Text = selected.FadeOutStart.HasValue ? FormatTime(selected.FadeOutStart.Value) : string.Empty;
    }

    private void AudioBalanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateAudioBalanceLabel((float)e.NewValue);
    }

    private void UpdateAudioBalanceLabel(float balance)
    {
        if (AudioBalanceValueTextBlock is null)
        {
            return;
        }

        if (Math.Abs(balance) < 0.01f)
        {
            AudioBalanceValueTextBlock.Text = "Centro";
            return;
        }

        var prefix = balance < 0f ? "L" : "R";
        AudioBalanceValueTextBlock.Text = prefix + " " + Math.Abs(balance).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts the inspector to stored values: slider 0–200 becomes a gain of 0–2, and balance is
    /// clamped to -1..1. A selected video clip receives them; otherwise they go to the main video
    /// fields.
    /// </summary>
    private void ApplyVideoAudioSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar audio del video", true))
        {
            return;
        }

        var volume = (float)Math.Clamp(VideoAudioVolumeSlider.Value / 100d, 0d, 2d);
        var balance = (float)Math.Clamp(VideoAudioBalanceSlider.Value, -1d, 1d);
        var muted = VideoAudioMuteCheckBox.IsChecked == true;

        if (VideoTracksListBox.SelectedItem is VideoTrackItem selectedVideoTrack)
        {
            selectedVideoTrack.Volume = volume;
            selectedVideoTrack.Balance = balance;
            selectedVideoTrack.IsMuted = muted;
            PopulateVideoAudioEditorFields(selectedVideoTrack);
            ApplyOriginalVideoAudioPreviewSettings();
            // The preview graph copies gain and balance when it is built, so a rebuild during
            // playback is needed for the new values to be heard.
            RestartPreviewAudioIfNeeded();
            UpdateTimelineTracks();
            UpdateControlState();
            SetStatus("Audio de la pista de video '" + selectedVideoTrack.DisplayName + "' actualizado.");
            return;
        }

        _sourceAudioVolume = volume;
        _sourceAudioBalance = balance;
        _sourceAudioMuted = muted;
        PopulateVideoAudioEditorFields();
        ApplyOriginalVideoAudioPreviewSettings();
        RestartPreviewAudioIfNeeded();
        UpdateTimelineTracks();
        UpdateControlState();
        SetStatus("Audio del video principal actualizado.");
    }

    /// <summary>
    /// Validates start time, volume and fade-out in that order. The first failure sets a status and
    /// returns before anything is written, so the track is left unchanged.
    /// </summary>
    private void ApplyAudioTrackChangesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicenseForFeature("editar pistas de audio", true))
        {
            return;
        }

        if (AudioTracksListBox.SelectedItem is not AudioTrackItem selected)
        {
            return;
        }

        if (!TryParseTime(AudioStartTextBox.Text, out var startTime))
        {
            SetStatus("Inicio de pista invalido.");
            return;
        }

        // Commas are accepted as decimal separators: "1,5" parses as 1.5, and the value is later
        // clamped so "3" is stored as 2.
        if (!float.TryParse(AudioVolumeTextBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var volume))
        {
            SetStatus("Volumen de pista invalido.");
            return;
        }

        TimeSpan? fadeOutStart = null;
        if (!string.IsNullOrWhiteSpace(AudioFadeOutStartTextBox.Text))
        {
            if (!TryParseTime(AudioFadeOutStartTextBox.Text, out var parsedFadeOutStart))
            {
                SetStatus("Fade out invalido.");
                return;
            }

            fadeOutStart = parsedFadeOutStart;
        }

        selected.StartTime = startTime;
        selected.Volume = Math.Clamp(volume, 0f, 2f);
        selected.Balance = (float)Math.Clamp(AudioBalanceSlider.Value, -1d, 1d);
        selected.FadeOutStart = NormalizeTrackFadeOutStart(selected, fadeOutStart);
        // The item's properties changed in place, so the list is refreshed to redraw its rows.
        AudioTracksListBox.Items.Refresh();
        UpdateTimelineTracks();
        RestartPreviewAudioIfNeeded();
        SetStatus("Cambios de pista aplicados.");
    }

    /// <summary>
    /// The monitor mute is copied into the master gain when the graph is built, so toggling it
    /// restarts preview audio while playing.
    /// </summary>
    private void MuteOriginalAudioCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        ApplyOriginalVideoAudioPreviewSettings();
        RestartPreviewAudioIfNeeded();
    }

    private void StartPreviewAudio()
    {
        StartPreviewAudio(CurrentPosition());
    }

    /// <summary>
    /// Rebuilds the whole preview graph for the given timeline position. The video segment and each
    /// track become one mixer input, failures collect as warnings, and the mix starts only if at
    /// least one input was created.
    /// </summary>
    private void StartPreviewAudio(TimeSpan playbackPosition)
    {
        StopPreviewAudio();

        var rangeEnd = GetPlaybackRangeEnd();
        var sampleProviders = new List<ISampleProvider>();
        var warnings = new List<string>();

        var activeVideoSegment = GetActiveAudioVideoSegmentAt(playbackPosition);
        _activeAudioVideoSegment = activeVideoSegment;
        if (activeVideoSegment is not null)
        {
            MediaFoundationReader? reader = null;
            try
            {
                reader = new MediaFoundationReader(activeVideoSegment.FilePath);
                // Readers are registered as soon as they open, so StopPreviewAudio disposes them
                // even when no input is built from them, as when remaining is not positive.
                _previewAudioReaders.Add(reader);

                // Maps the playhead into the source file. Example: a segment placed at 10 s with
                // SourceOffset 3 s and playhead 12 s reads from 5 s in the file. Negative results
                // clamp to zero.
                var sourceOffset = activeVideoSegment.SourceOffset + (playbackPosition - activeVideoSegment.StartTime);
                if (sourceOffset < TimeSpan.Zero)
                {
                    sourceOffset = TimeSpan.Zero;
                }

                var segmentEndTime = activeVideoSegment.StartTime + activeVideoSegment.Duration;
                // Plays to the earlier of the segment end and the playback range end. A segment of
                // 8 s starting at 10 s ends at 18 s; with the range ending at 15 s and the
                // playhead at 12 s, 3 s remain.
                var remaining = TimeSpan.FromTicks(Math.Min(segmentEndTime.Ticks, rangeEnd.Ticks)) - playbackPosition;
                if (remaining > TimeSpan.Zero)
                {
                    reader.CurrentTime = sourceOffset;
                    var trimmed = new OffsetSampleProvider(reader.ToSampleProvider())
                    {
                        Take = remaining
                    };

                    // Chain order is format matching, then gain, then balance; the mixer accepts
                    // only inputs already in PreviewMixerWaveFormat.
                    ISampleProvider normalized = NormalizePreviewSampleProvider(trimmed);
                    normalized = new VolumeSampleProvider(normalized)
                    {
                        Volume = activeVideoSegment.AudioVolume
                    };
                    normalized = new StereoBalanceSampleProvider(normalized, Math.Clamp(activeVideoSegment.AudioBalance, -1f, 1f));
                    sampleProviders.Add(normalized);
                    // Clearing the local after success keeps the catch block from disposing a
                    // reader the mixer now uses.
                    reader = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from direct decoding falls back to FFmpeg extraction. The warning
                // prefers the fallback's error and uses the original message only when the
                // fallback gave none.
                reader?.Dispose();
                if (TryCreateEmbeddedAudioFallbackProvider(
                    activeVideoSegment,
                    playbackPosition,
                    rangeEnd,
                    out var fallbackProvider,
                    out var fallbackError))
                {
                    sampleProviders.Add(fallbackProvider!);
                    SetStatus("Audio de video cargado con compatibilidad FFmpeg: " + Path.GetFileName(activeVideoSegment.FilePath));
                }
                else
                {
                    warnings.Add("Audio de video '" + Path.GetFileName(activeVideoSegment.FilePath) + "': " + (fallbackError ?? ex.Message));
                }
            }
        }

        // Tracks are added in start order. A track is skipped if its file is missing, or if the
        // playhead or its start is at or past effectiveEnd, the earlier of the track end and the
        // range end.
        foreach (var track in _audioTracks.OrderBy(x => x.StartTime))
        {
            var effectiveEnd = TimeSpan.FromTicks(Math.Min(track.EndTime.Ticks, rangeEnd.Ticks));
            if (!File.Exists(track.FilePath) || playbackPosition >= effectiveEnd || track.StartTime >= effectiveEnd)
            {
                continue;
            }

            AudioFileReader? reader = null;
            try
            {
                reader = new AudioFileReader(track.FilePath);
                _previewAudioReaders.Add(reader);

                var sourceOffset = track.SourceOffset;
                var remaining = effectiveEnd - track.StartTime;
                var delay = TimeSpan.Zero;

                // Example: a track starting at 4 s with SourceOffset 1 s and an effective end of
                // 14 s. With the playhead at 6 s it skips 3 s into the file and plays 8 s. With
                // the playhead at 1 s it waits 3 s and then plays 10 s. With the playhead exactly
                // at 4 s neither branch runs, so it starts at SourceOffset with no delay and
                // plays 10 s.
                if (playbackPosition > track.StartTime)
                {
                    var inside = playbackPosition - track.StartTime;
                    sourceOffset += inside;
                    remaining = effectiveEnd - playbackPosition;
                }
                else if (playbackPosition < track.StartTime)
                {
                    delay = track.StartTime - playbackPosition;
                }

                ISampleProvider provider = new OffsetSampleProvider(reader)
                {
                    SkipOver = sourceOffset,
                    Take = remaining
                };

                var localFadeOutStart = GetPreviewFadeOutStart(track, playbackPosition, remaining);
                // The envelope wraps the trimmed audio before any delay is added, so its
                // duration and fade-out point are measured over the audible part only, not
                // the leading silence.
                provider = new AudioEnvelopeSampleProvider(
                    provider,
                    duration: remaining,
                    fadeOutStart: localFadeOutStart);

                if (delay > TimeSpan.Zero)
                {
                    provider = new OffsetSampleProvider(provider)
                    {
                        DelayBy = delay
                    };
                }

                // Format matching comes after the delay and envelope, so gain and balance act on
                // mixer-format samples as in the video path.
                provider = NormalizePreviewSampleProvider(provider);
                provider = new VolumeSampleProvider(provider)
                {
                    Volume = track.Volume
                };
                provider = new StereoBalanceSampleProvider(provider, Math.Clamp(track.Balance, -1f, 1f));

                sampleProviders.Add(provider);
                reader = null;
            }
            catch (Exception ex)
            {
                reader?.Dispose();
                warnings.Add(track.DisplayName + ": " + ex.Message);
            }
        }

        // With no inputs no output device is created. Preview stays silent (StopPreviewAudio
        // already ran), and a status appears only if there were failures.
        if (sampleProviders.Count == 0)
        {
            if (warnings.Count > 0)
            {
                SetStatus("No se pudieron cargar las pistas de audio: " + string.Join(" | ", warnings));
            }

            return;
        }

        try
        {
            // ReadFully makes the mixer keep returning silence after its inputs end instead of
            // ending the stream, so the output device does not stop on its own.
            var mixer = new MixingSampleProvider(PreviewMixerWaveFormat)
            {
                ReadFully = true
            };

            foreach (var provider in sampleProviders)
            {
                mixer.AddMixerInput(provider);
            }

            // The monitor gain is applied once on the master mix and read only here, which is why
            // mute and volume changes need a rebuild.
            ISampleProvider output = new VolumeSampleProvider(mixer)
            {
                Volume = GetPreviewMonitorOutputGain()
            };

            _previewAudioOutput = new WaveOutEvent();
            _previewAudioOutput.Init(output);
            _previewAudioOutput.Play();

            if (warnings.Count > 0)
            {
                SetStatus("Algunas pistas no se cargaron en preview: " + string.Join(" | ", warnings));
            }
        }
        catch (Exception ex)
        {
            // Any failure while starting the device tears down the partly built output and every
            // registered reader.
            StopPreviewAudio();
            SetStatus("No se pudo iniciar el audio de preview: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds the video segment's input from an FFmpeg-extracted WAV and reports failure through
    /// the return value and error text instead of throwing. Unlike the direct path, a non-positive
    /// remaining time counts as failure here.
    /// </summary>
    private bool TryCreateEmbeddedAudioFallbackProvider(
        ActiveVideoSegment segment,
        TimeSpan playbackPosition,
        TimeSpan playbackRangeEnd,
        out ISampleProvider? provider,
        out string? error)
    {
        provider = null;
        error = null;

        try
        {
            var extractedAudioPath = EnsurePreviewExtractedAudio(segment.FilePath);
            if (string.IsNullOrWhiteSpace(extractedAudioPath) || !File.Exists(extractedAudioPath))
            {
                error = "no se pudo preparar el audio con FFmpeg";
                return false;
            }

            var sourceOffset = segment.SourceOffset + (playbackPosition - segment.StartTime);
            if (sourceOffset < TimeSpan.Zero)
            {
                sourceOffset = TimeSpan.Zero;
            }

            var segmentEndTime = segment.StartTime + segment.Duration;
            var remaining = TimeSpan.FromTicks(Math.Min(segmentEndTime.Ticks, playbackRangeEnd.Ticks)) - playbackPosition;
            if (remaining <= TimeSpan.Zero)
            {
                error = "duracion de audio no valida";
                return false;
            }

            var reader = new AudioFileReader(extractedAudioPath);
            _previewAudioReaders.Add(reader);

            // The offset math matches the direct path, but the fresh WAV reader is positioned with
            // SkipOver instead of setting CurrentTime.
            ISampleProvider fallbackProvider = new OffsetSampleProvider(reader)
            {
                SkipOver = sourceOffset,
                Take = remaining
            };

            fallbackProvider = NormalizePreviewSampleProvider(fallbackProvider);
            provider = new VolumeSampleProvider(fallbackProvider)
            {
                Volume = segment.AudioVolume
            };
            provider = new StereoBalanceSampleProvider(provider, Math.Clamp(segment.AudioBalance, -1f, 1f));
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns a stereo 44.1 kHz 16-bit PCM WAV of the file's first audio stream. A cached result
    /// is reused only while its file still exists; otherwise a new uniquely named file is produced.
    /// Throws if no FFmpeg path is set, if the process fails or times out, or if it produces no
    /// output.
    /// </summary>
    private string EnsurePreviewExtractedAudio(string sourceFilePath)
    {
        if (string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            throw new InvalidOperationException("FFmpeg no esta disponible.");
        }

        var fullPath = Path.GetFullPath(sourceFilePath);
        if (_previewExtractedAudioCache.TryGetValue(fullPath, out var cachedPath) && File.Exists(cachedPath))
        {
            return cachedPath;
        }

        var outputPath = Path.Combine(GetWritableAppTempFolder("PreviewAudio"), "embedded_" + Guid.NewGuid().ToString("N") + ".wav");
        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            Arguments =
                "-y -hide_banner -loglevel error " +
                "-i " + QuoteArgument(sourceFilePath) + " " +
                "-map 0:a:0 -vn -ac 2 -ar 44100 -c:a pcm_s16le " +
                QuoteArgument(outputPath),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("No se pudo iniciar FFmpeg.");

        // Waits at most 120000 ms (two minutes). On timeout the process tree is killed and the
        // partial output deleted before throwing.
        if (!process.WaitForExit(120000))
        {
            try { process.Kill(true); } catch { }
            DeleteFileIfExists(outputPath);
            throw new TimeoutException("FFmpeg tardo demasiado preparando el audio de preview.");
        }

        // Success needs exit code 0 and an existing, non-empty output file. Otherwise the output
        // is removed and the trimmed stderr, or a generic message, becomes the exception text.
        var stdErr = process.StandardError.ReadToEnd();
        if (process.ExitCode != 0 || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
        {
            DeleteFileIfExists(outputPath);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stdErr) ? "FFmpeg no pudo extraer audio." : stdErr.Trim());
        }

        // Cache entries outlive StopPreviewAudio and are removed only by
        // CleanupPreviewExtractedAudioCache.
        _previewExtractedAudioCache[fullPath] = outputPath;
        return outputPath;
    }

    /// <summary>
    /// Deletes every cached WAV and empties the map. Delete failures are swallowed, so entries are
    /// dropped even if a file stays on disk.
    /// </summary>
    private void CleanupPreviewExtractedAudioCache()
    {
        foreach (var path in _previewExtractedAudioCache.Values)
        {
            DeleteFileIfExists(path);
        }

        _previewExtractedAudioCache.Clear();
    }

    /// <summary>
    /// Best-effort delete: blank paths are ignored and every exception is swallowed.
    /// </summary>
    private static void DeleteFileIfExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps preview audio matched to playback: a seek while playing rebuilds the graph at the new
    /// position, and any call while stopped tears it down.
    /// </summary>
    private void SyncPreviewAudioForPlayback(TimeSpan playbackPosition)
    {
        if (!_isPlaying)
        {
            StopPreviewAudio();
            return;
        }

        StartPreviewAudio(playbackPosition);
    }

    /// <summary>
    /// The output device is stopped and disposed before the readers it pulls from. Calling this
    /// again with nothing running only resets the fields.
    /// </summary>
    private void StopPreviewAudio()
    {
        _previewAudioOutput?.Stop();
        _previewAudioOutput?.Dispose();
        _previewAudioOutput = null;
        _activeAudioVideoSegment = null;

        foreach (var reader in _previewAudioReaders)
        {
            reader.Dispose();
        }

        _previewAudioReaders.Clear();
    }

    /// <summary>
    /// Rebuilds at the current position, and only while playing; when paused, the next start picks
    /// up the new settings anyway.
    /// </summary>
    private void RestartPreviewAudioIfNeeded()
    {
        if (!_isPlaying)
        {
            return;
        }

        StartPreviewAudio();
    }

    /// <summary>
    /// Converts one source to the mixer's format: mono and stereo are converted to the mixer's
    /// channel count, and any other count throws NotSupportedException, which StartPreviewAudio
    /// turns into a warning or the FFmpeg fallback. The sample rate is matched afterwards, so a
    /// mono 48 kHz source for a stereo mixer at another rate is first made stereo and then
    /// resampled.
    /// </summary>
    private static ISampleProvider NormalizePreviewSampleProvider(ISampleProvider provider)
    {
        if (provider.WaveFormat.Channels == 1 && PreviewMixerWaveFormat.Channels == 2)
        {
            provider = new MonoToStereoSampleProvider(provider);
        }
        else if (provider.WaveFormat.Channels == 2 && PreviewMixerWaveFormat.Channels == 1)
        {
            provider = new StereoToMonoSampleProvider(provider);
        }
        else if (provider.WaveFormat.Channels != PreviewMixerWaveFormat.Channels)
        {
            throw new NotSupportedException($"Canales no compatibles: {provider.WaveFormat.Channels}");
        }

        if (provider.WaveFormat.SampleRate != PreviewMixerWaveFormat.SampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, PreviewMixerWaveFormat.SampleRate);
        }

        return provider;
    }

    /// <summary>
    /// Adds an image overlay after the video is ready and a file was picked; a cancelled dialog
    /// adds nothing. It starts at 22% by 22% of the frame.
    /// </summary>
    private void AddImageOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Selecciona una imagen",
            Filter = "Imagenes|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Todos los archivos|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var overlay = CreateDefaultOverlay(OverlayKind.Image);
        overlay.SourcePath = dialog.FileName;
        overlay.DisplayName = Path.GetFileName(dialog.FileName);
        overlay.WidthPercent = 22;
        overlay.HeightPercent = 22;

        _overlayItems.Add(overlay);
        // The new overlay is selected before OnOverlayCollectionChanged runs, so that call already
        // sees it as the current selection.
        OverlayItemsListBox.SelectedItem = overlay;
        OnOverlayCollectionChanged("Imagen añadida.");
    }

    private void AddTextOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureVideoReady())
        {
            return;
        }

        var defaultText = "Texto";

        var overlay = CreateDefaultOverlay(OverlayKind.Text);
        // Text overlays are numbered by how many already exist: with two present, the new one is
        // "Texto 3".
        overlay.DisplayName = $"Texto {_overlayItems.Count(x => x.Kind == OverlayKind.Text) + 1}";
        overlay.Text = defaultText;
        overlay.WidthPercent = 28;
        overlay.HeightPercent = 12;

        _overlayItems.Add(overlay);
        // The pending focus id is set before the item is selected, so it is already in place when
        // selection-change code runs.
        _pendingTextOverlayFocusId = overlay.Id;
        OverlayItemsListBox.SelectedItem = overlay;
        OverlayTextValueTextBox.Text = defaultText;
        OnOverlayCollectionChanged("Texto añadido. Escribe directamente sobre el preview.");
    }

    /// <summary>
    /// The four shape buttons differ only in the kind and the name passed to AddShapeOverlay.
    /// </summary>
    private void AddArrowOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        AddShapeOverlay(OverlayKind.Arrow, "Flecha");
    }

    private void AddCircleOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        AddShapeOverlay(OverlayKind.Circle, "Circulo");
    }

    private void AddSquareOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        AddShapeOverlay(OverlayKind.Square, "Cuadrado");
    }

    private void AddTriangleOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        AddShapeOverlay(OverlayKind.Triangle, "Triangulo");
    }
}
