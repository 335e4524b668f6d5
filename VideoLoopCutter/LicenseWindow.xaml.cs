/*
 * Dialog that shows the license state held by a LicenseClient and runs activate, check and
 * deactivate against it. Each action handler validates input, marks one operation as running so
 * the action buttons lock and relabel, awaits the client, then repaints every field through
 * RefreshUiAsync and overwrites the message rows with a result text. RefreshUiAsync raises
 * LicenseStateChanged on every repaint, including the first one on Loaded, so the owner receives
 * the state even when nothing changed. The button rules read both the text box and the client's
 * current state, so they are recomputed after typing, after each operation and after each repaint.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoLoopCutter;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Opened through the shell by BuyLicenseButton_Click, so the system default handler for the
    /// address is used.
    /// </summary>
    private const string PurchaseLicenseUrl = "https://www.vendor.example";

    private readonly LicenseClient _licenseClient;
    /// <summary>
    /// Any value other than None makes UpdateButtonStates treat the window as busy and disable all
    /// three license actions.
    /// </summary>
    private LicenseWindowOperation _currentOperation = LicenseWindowOperation.None;

    public LicenseWindow(LicenseClient licenseClient)
    {
        InitializeComponent();
        _licenseClient = licenseClient;
        Loaded += LicenseWindow_Loaded;
    }

    /// <summary>
    /// Raised from RefreshUiAsync with the state that was just displayed, on the UI thread.
    /// </summary>
    public event EventHandler<LicenseState>? LicenseStateChanged;

    private async void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshUiAsync();
    }

    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // Only blank input is rejected here; the text is passed to ActivateAsync untrimmed.
        if (string.IsNullOrWhiteSpace(LicenseKeyTextBox.Text))
        {
            SetFeedbackMessage("Introduce una licencia valida.");
            MessageBox.Show(this, "Introduce una licencia valida.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateButtonStates();
            return;
        }

        SetOperationState(LicenseWindowOperation.Activate);
        try
        {
            var updated = await _licenseClient.ActivateAsync(LicenseKeyTextBox.Text);
            await RefreshUiAsync(updated);
            // Replaces both message rows that RefreshUiAsync just filled, so the Mensaje row shows
            // the result text rather than state.Message.
            SetFeedbackMessage(BuildCheckResultMessage(updated));
            if (updated.Usable)
            {
                // Cleared only after a usable result so a failed key stays editable; clearing
                // fires TextChanged while the operation is still marked busy, and the finally
                // block re-enables the buttons.
                LicenseKeyTextBox.Clear();
            }
        }
        finally
        {
            SetOperationState(LicenseWindowOperation.None);
        }
    }

    private async void CheckLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var keyToCheck = LicenseKeyTextBox.Text?.Trim();
        // Allowed with an empty box when a key is stored; then keyToCheck is empty or null and
        // that is what CheckAsync receives.
        if (string.IsNullOrWhiteSpace(keyToCheck) && !_licenseClient.CurrentState.HasStoredLicenseKey)
        {
            SetFeedbackMessage("No hay licencia guardada.");
            MessageBox.Show(this, "No hay una licencia guardada para comprobar.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateButtonStates();
            return;
        }

        SetOperationState(LicenseWindowOperation.Check);
        try
        {
            var updated = await _licenseClient.CheckAsync(keyToCheck);
            await RefreshUiAsync(updated);
            SetFeedbackMessage(BuildCheckResultMessage(updated));
        }
        finally
        {
            SetOperationState(LicenseWindowOperation.None);
        }
    }

    private async void DeactivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            this,
            "Se va a desactivar la licencia de este equipo. Despu\u00e9s tendr\u00e1s que volver a activarla para exportar.\n\n\u00bfDeseas continuar?",
            "Desactivar licencia",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // The confirmation comes before the stored-key test, so declining leaves the window
        // untouched.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        if (!_licenseClient.CurrentState.HasStoredLicenseKey)
        {
            SetFeedbackMessage("No hay una licencia activa que desactivar.");
            MessageBox.Show(this, "No hay una licencia activa que desactivar.", "Licencia", MessageBoxButton.OK, MessageBoxImage.Information);
            UpdateButtonStates();
            return;
        }

        SetOperationState(LicenseWindowOperation.Deactivate);
        try
        {
            var updated = await _licenseClient.DeactivateAsync();
            await RefreshUiAsync(updated);
            SetFeedbackMessage(BuildCheckResultMessage(updated));
        }
        finally
        {
            SetOperationState(LicenseWindowOperation.None);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult requires the window to have been opened with ShowDialog; WPF throws
        // otherwise.
        DialogResult = true;
        Close();
    }

    private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = PurchaseLicenseUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo abrir la web de compra o gestion de licencia." + Environment.NewLine + Environment.NewLine + ex.Message, "Licencia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private Task RefreshUiAsync(LicenseState? state = null)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters this method on the UI thread and unwraps the nested task so callers await
            // the actual repaint.
            return Dispatcher.InvokeAsync(() => RefreshUiAsync(state)).Task.Unwrap();
        }

        // With no argument, as on Loaded, the client's current state is shown.
        state ??= _licenseClient.CurrentState;
        LicenseStatusValueTextBlock.Text = BuildStatusText(state);
        LicenseKeyValueTextBlock.Text = string.IsNullOrWhiteSpace(state.MaskedLicenseKey)
            ? "No guardada"
            : state.MaskedLicenseKey;
        // "g" gives the short date and time pattern of the current culture, converted to local
        // time first.
        LicenseExpiryValueTextBlock.Text = state.ExpiresAt.HasValue ? state.ExpiresAt.Value.LocalDateTime.ToString("g") : "Sin fecha";
        LicenseProductValueTextBlock.Text = $"{state.AppName} - Video Loop Cutter";
        LicenseMessageValueTextBlock.Text = state.Message;
        LicenseFeedbackTextBlock.Text = BuildCheckResultMessage(state);
        UpdateButtonStates();
        LicenseStateChanged?.Invoke(this, state);
        return Task.CompletedTask;
    }

    private void LicenseKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateButtonStates();
    }

    private void SetOperationState(LicenseWindowOperation operation)
    {
        _currentOperation = operation;
        UpdateButtonStates();
    }

    private void UpdateButtonStates()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(UpdateButtonStates);
            return;
        }

        // The null-conditional tolerates a text box that is not yet created; a null box counts as
        // no input.
        var hasInput = !string.IsNullOrWhiteSpace(LicenseKeyTextBox?.Text);
        var hasStoredKey = _licenseClient.CurrentState.HasStoredLicenseKey;
        var busy = _currentOperation != LicenseWindowOperation.None;

        // Once the current state is usable, the idle label changes from activating to updating the
        // license.
        ActivateLicenseButton.Content = _currentOperation == LicenseWindowOperation.Activate
            ? "Activando..."
            : _licenseClient.CurrentState.Usable ? "Actualizar licencia" : "Activar licencia";
        CheckLicenseButton.Content = _currentOperation == LicenseWindowOperation.Check
            ? "Comprobando..."
            : "Comprobar licencia";
        DeactivateLicenseButton.Content = _currentOperation == LicenseWindowOperation.Deactivate
            ? "Desactivando..."
            : "Desactivar licencia";

        // Example: idle, empty box, stored key present gives Activate off, Check on, Deactivate
        // on; typing a key also turns Activate on.
        ActivateLicenseButton.IsEnabled = !busy && hasInput;
        CheckLicenseButton.IsEnabled = !busy && (hasStoredKey || hasInput);
        DeactivateLicenseButton.IsEnabled = !busy && hasStoredKey;
        BuyLicenseButton.IsEnabled = true;
        CloseLicenseWindowButton.IsEnabled = true;
    }

    /// <summary>
    /// Short label for the Estado row; usable states are ranked trial, then promotion, then plain
    /// license, each with an offline variant.
    /// </summary>
    private static string BuildStatusText(LicenseState state)
    {
        if (state.Usable)
        {
            if (state.IsTrial)
            {
                return state.Offline ? "Prueba activa (offline)" : "Prueba activa";
            }

            if (state.IsPromotion)
            {
                return state.Offline ? "Promocion activa (offline)" : "Promocion activa";
            }

            return state.Offline ? "Licencia activa (offline)" : "Licencia activa";
        }

        // Status is compared exactly as given here, unlike BuildCheckResultMessage, which
        // lowercases it first; an unlisted or null status becomes "Licencia requerida".
        return state.Status switch
        {
            "expired" => "Licencia caducada",
            "revoked" => "Licencia revocada",
            "deactivated" => "Licencia desactivada",
            "offline" => "Sin conexión",
            _ => "Licencia requerida"
        };
    }

    /// <summary>
    /// Writes the same text into the Mensaje row and the feedback line below the buttons.
    /// </summary>
    private void SetFeedbackMessage(string message)
    {
        LicenseMessageValueTextBlock.Text = message;
        LicenseFeedbackTextBlock.Text = message;
    }

    private static string BuildCheckResultMessage(LicenseState state)
    {
        if (state.Usable)
        {
            if (state.IsTrial)
            {
                return state.Offline
                    ? "Licencia de prueba activa en modo offline."
                    : "Licencia de prueba activa.";
            }

            if (state.IsPromotion)
            {
                return state.Offline
                    ? "Promocion activa en modo offline."
                    : "Promocion activa.";
            }

            // For a usable, offline plain license the client's own message is shown instead of a
            // fixed text.
            return state.Offline
                ? state.Message
                : "Licencia activa.";
        }

        // A null Status reaches the default arm; there a stored key yields state.Message or a
        // generic invalid text, and no stored key yields the no-license text.
        return state.Status?.ToLowerInvariant() switch
        {
            "expired" => "Licencia caducada.",
            "invalid" => "Licencia no valida.",
            "revoked" => "Licencia revocada.",
            "deactivated" => "Licencia desactivada.",
            "offline" => "Error de conexion al comprobar licencia.",
            _ => state.HasStoredLicenseKey
                ? string.IsNullOrWhiteSpace(state.Message) ? "Licencia no valida." : state.Message
                : "No hay licencia guardada."
        };
    }

    /// <summary>
    /// Tracks which action is awaiting the client so its button can show a progress label.
    /// </summary>
    private enum LicenseWindowOperation
    {
        None,
        Activate,
        Check,
        Deactivate
    }
}
