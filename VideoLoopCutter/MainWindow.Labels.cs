/*
 * The texts of the controls that BuildLayout places without one, and the choices of the combo
 * boxes whose handlers read a ComboBoxItem Tag (speed ratios, export frame rate) or an index
 * (range mode: 0 whole video, 1 A-B). Controls whose text follows state (play/pause, viewer mode,
 * detached preview, panels, licence) are set by their own updaters.
 * The sliders get the ranges their handlers read, in place of WPF's 0 to 10: volume 0 to 100 %,
 * the video's audio volume 0 to 200 %, balance -1 (left) to 1 (right), preview zoom 0.35 to 2.5
 * (as in the detached preview), timeline zoom 0 to 2 (GetTimelineZoomForSliderValue), text size
 * 6 (the resize floor) to 220 (the preview's cap) and text stroke 0 to 18 (the preview's cap).
 */
using System.Windows.Controls;

namespace VideoLoopCutter;

public partial class MainWindow
{
    private void ApplyControlLabels()
    {
        foreach (var (control, text) in new (ContentControl, string)[]
                 {
                     (CancelExportButton, "Cancelar"), (HelpButton, "Ayuda"), (OpenFileButton, "Abrir video"),
                     (SaveProjectButton, "Guardar proyecto"), (ExportButton, "Exportar"), (OpenProjectButton, "Abrir proyecto"),
                     (ViewerExitModeButton, "Salir del visor"), (ViewerVolumeButton, "Volumen"), (ViewerMenuShowButton, "Menu"),
                     (ViewerStopButton, "Detener"), (ViewerSeekBackButton, "-5 s"), (ViewerSeekForwardButton, "+5 s"),
                     (ViewerSlowerButton, "Mas lento"), (ViewerNormalSpeedButton, "1x"), (ViewerFasterButton, "Mas rapido"),
                     (ViewerSetAButton, "A"), (ViewerSetBButton, "B"), (ViewerClearMarksButton, "Borrar A-B"),
                     (ViewerRangeFullButton, "Completo"), (ViewerRangeAbButton, "Tramo A-B"), (ViewerLoopButton, "Bucle"),
                     (JumpToTimeButton, "Ir"), (SeekBackButton, "-5 s"), (StepBackButton, "< Fotograma"),
                     (StopButton, "Detener"), (StepForwardButton, "Fotograma >"), (SeekForwardButton, "+5 s"),
                     (SlowerButton, "Mas lento"), (NormalSpeedButton, "1x"), (FasterButton, "Mas rapido"),
                     (CaptureFrameButton, "Capturar fotograma"), (CutClipButton, "Cortar"), (CopyClipButton, "Copiar"),
                     (SplitClipButton, "Dividir"), (PasteClipButton, "Pegar"), (UndoLastChangeButton, "Deshacer"),
                     (SetAButton, "Marcar A"), (SetBButton, "Marcar B"), (ClearMarksButton, "Borrar A-B"),
                     (RangeFullButton, "Video completo"), (RangeAbButton, "Tramo A-B"), (LoopCheckBox, "Bucle"),
                     (MuteOriginalAudioCheckBox, "Silenciar audio original"), (CreationAudioTabButton, "Audio"),
                     (CreationVideoTabButton, "Video"), (CreationOverlayTabButton, "Overlays"), (CreationLayersTabButton, "Capas"),
                     (CreationEffectsTabButton, "Efectos"), (ImportAudioButton, "Anadir audio"), (StartMicButton, "Grabar microfono"),
                     (StartMicAndPlayButton, "Grabar y reproducir"), (StopMicButton, "Detener grabacion"),
                     (ImportVideoTrackButton, "Anadir pista de video"), (AddImageOverlayButton, "Imagen"), (AddTextOverlayButton, "Texto"),
                     (AddArrowOverlayButton, "Flecha"), (AddCircleOverlayButton, "Circulo"), (AddSquareOverlayButton, "Cuadrado"),
                     (AddTriangleOverlayButton, "Triangulo"), (CreationTextFillColorButton, "Color de relleno"),
                     (CreationTextStrokeColorButton, "Color de borde"), (SlowMotionSetAButton, "Lento A"), (SlowMotionSetBButton, "Lento B"),
                     (SlowMotionClearMarksButton, "Borrar lento A-B"), (SmoothSlowMotionExportCheckBox, "Camara lenta suave al exportar"),
                     (AddSlowMotionEffectButton, "Ralentizar tramo"), (FastMotionSetAButton, "Rapido A"), (FastMotionSetBButton, "Rapido B"),
                     (FastMotionClearMarksButton, "Borrar rapido A-B"), (AddFastMotionEffectButton, "Acelerar tramo"),
                     (AddFreezeFrameEffectButton, "Congelar fotograma"), (ApplyVideoAudioSettingsButton, "Aplicar audio"),
                     (ApplyAudioTrackChangesButton, "Aplicar cambios"), (DeleteAudioTrackButton, "Eliminar pista"),
                     (PickOverlayColorButton, "Color"), (ApplyOverlayChangesButton, "Aplicar cambios"), (DeleteOverlayButton, "Eliminar overlay")
                 })
        {
            control.Content = text;
        }

        foreach (var (slider, minimum, maximum) in new (Slider, double, double)[]
                 {
                     (VolumeSlider, 0, 100), (ViewerVolumeSlider, 0, 100), (VideoAudioVolumeSlider, 0, 200),
                     (VideoAudioBalanceSlider, -1, 1), (AudioBalanceSlider, -1, 1), (PreviewZoomSlider, 0.35, 2.5),
                     (TimelineZoomSlider, 0, 2), (CreationTextSizeSlider, 6, 220), (CreationTextStrokeSlider, 0, 18)
                 })
        {
            slider.Minimum = minimum;
            slider.Maximum = maximum;
        }

        AddComboChoices(RangeModeComboBox, ("Video completo", null), ("Tramo A-B", null));
        AddComboChoices(ExportFrameRateComboBox, ("Minimo 30 FPS", "min30"), ("FPS del video", "source"), ("24 FPS", "24"), ("25 FPS", "25"), ("30 FPS", "30"), ("60 FPS", "60"));
        AddComboChoices(SlowMotionRatioComboBox, ("0.75x", "0.75"), ("0.5x", "0.5"), ("0.25x", "0.25"));
        AddComboChoices(FastMotionRatioComboBox, ("1.5x", "1.5"), ("2x", "2"), ("4x", "4"));
        FreezeFrameDurationTextBox.Text = "2";
        // Shown only while an export runs.
        ExportProgressBar.Visibility = System.Windows.Visibility.Collapsed;
        CancelExportButton.Visibility = System.Windows.Visibility.Collapsed;
    }

    private static void AddComboChoices(ComboBox comboBox, params (string Text, string? Tag)[] choices)
    {
        foreach (var (text, tag) in choices)
        {
            comboBox.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        }

        comboBox.SelectedIndex = 0;
    }
}
