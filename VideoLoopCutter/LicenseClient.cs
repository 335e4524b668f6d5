/*
 * Sends licence activation, check and deactivation requests as JSON POSTs, turns each reply into a
 * LicenseState held in CurrentState, saves that state through SecureStorageService and appends a
 * masked log line after every operation. Each public operation builds a payload from the device
 * id, a hashed machine fingerprint and app details, posts it, then runs the reply through
 * NormalizeResponse and MergeWithCurrent. Connection errors, HttpClient timeouts and, for checks
 * only, 5xx replies go to ApplyOfflineFailure instead, which can keep the licence usable through a
 * verified offline entitlement or a grace window. Until InitializeAsync loads the stored state,
 * CurrentState is only a fresh default, which CheckAsync and DeactivateAsync read for the key,
 * device id and activation id. Reply fields are matched case-insensitively at the JSON root and
 * one level down in data, result or license objects.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoLoopCutter;

public sealed class LicenseClient
{
    public const string AppName = "Fentetro Video";
    public const string InternalProjectName = "VideoLoopCutter";
    public const string LicenseManagerBaseUrl = "https://licenses.fentetro.example/api/v1";
    public const string ProductSlug = "fentetro-video";
    public const string ActivateEndpoint = "/licenses/activate";
    public const string CheckEndpoint = "/licenses/check";
    public const string DeactivateEndpoint = "/licenses/deactivate";
    /// <summary>
    /// Names an environment variable that, when set, replaces LicenseManagerBaseUrl as the server
    /// address, so the client can be pointed at a licence server on this machine.
    /// </summary>
    public const string LicenseManagerUrlVariable = "FENTETRO_LICENSE_MANAGER_URL";
    /// <summary>
    /// Fallbacks used only when neither the server reply nor the previously stored state gives a
    /// grace or check-interval length.
    /// </summary>
    private const int DefaultOfflineGraceDays = 7;
    private const int DefaultCheckIntervalDays = 7;

    /// <summary>
    /// One static client is shared by every instance, so its 20 second timeout applies to all three
    /// endpoints; a timeout surfaces as TaskCanceledException, which the operations tell apart from
    /// caller cancellation.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private readonly string _appVersion;
    /// <summary>
    /// Holds the encrypted state, the device id and the daily log files, and protects and
    /// unprotects the licence key string stored inside the state.
    /// </summary>
    private readonly SecureStorageService _storage = new("Fentetro", AppName);

    public LicenseClient()
    {
        // Must be set before CreateDefaultState runs, because the default state embeds the app
        // version.
        _appVersion = ResolveAppVersion();
        CurrentState = CreateDefaultState();
    }

    public LicenseState CurrentState { get; private set; }

    /// <summary>
    /// Loads the stored state, falling back to a default, and contacts the server only when a key
    /// is stored and the check interval has elapsed; otherwise the stored state is returned with no
    /// network call.
    /// </summary>
    public async Task<LicenseState> InitializeAsync(CancellationToken cancellationToken = default)
    {
        CurrentState = await _storage.LoadLicenseStateAsync(CreateDefaultState(), cancellationToken);

        if (!CurrentState.HasStoredLicenseKey)
        {
            return CurrentState;
        }

        if (!ShouldCheckNow(CurrentState, DateTimeOffset.UtcNow))
        {
            return CurrentState;
        }

        return await CheckAsync(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Applies the same due test as InitializeAsync but to the in-memory state, without reloading
    /// storage, so it can be called repeatedly and stays offline until a check is due.
    /// </summary>
    public async Task<LicenseState> RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        if (!CurrentState.HasStoredLicenseKey || !ShouldCheckNow(CurrentState, DateTimeOffset.UtcNow))
        {
            return CurrentState;
        }

        return await CheckAsync(cancellationToken: cancellationToken);
    }

    public async Task<LicenseState> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        // Trimming happens before the emptiness test, so a whitespace-only key counts as empty; in
        // that case the current state is replaced by a fresh default and saved over whatever was
        // stored.
        licenseKey = licenseKey.Trim();
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            CurrentState = CreateDefaultState("Introduce una licencia valida.");
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync("activate", ActivateEndpoint, null, CurrentState.Status, CurrentState.Message, null, string.Empty, cancellationToken);
            return CurrentState;
        }

        // Activation sends no activation_id and turns off offline grace, so a connection error,
        // timeout or 5xx reply never falls back to an entitlement or grace window.
        var payload = await BuildPayloadAsync(licenseKey, includeActivationId: false, cancellationToken);
        return await SendAndNormalizeAsync("activate", ActivateEndpoint, payload, licenseKey, allowOfflineGrace: false, cancellationToken);
    }

    public async Task<LicenseState> CheckAsync(string? licenseKeyOverride = null, CancellationToken cancellationToken = default)
    {
        // A non-blank override is trimmed and used as is; otherwise the stored protected key is
        // unprotected from the current state.
        var licenseKey = string.IsNullOrWhiteSpace(licenseKeyOverride)
            ? _storage.UnprotectString(CurrentState.ProtectedLicenseKey)
            : licenseKeyOverride.Trim();

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            CurrentState = CreateDefaultState("No hay una licencia guardada para comprobar.");
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync("check", CheckEndpoint, null, CurrentState.Status, CurrentState.Message, null, string.Empty, cancellationToken);
            return CurrentState;
        }

        // Checks send the stored activation_id when there is one and allow offline grace, so
        // network trouble can leave a previously usable licence usable.
        var payload = await BuildPayloadAsync(licenseKey, includeActivationId: true, cancellationToken);
        return await SendAndNormalizeAsync("check", CheckEndpoint, payload, licenseKey, allowOfflineGrace: true, cancellationToken);
    }

    public async Task<LicenseState> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        // Deactivation always uses the stored key; there is no override parameter as in
        // CheckAsync.
        var licenseKey = _storage.UnprotectString(CurrentState.ProtectedLicenseKey);
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            CurrentState = CreateDefaultState("No hay una activacion local que desactivar.");
            // Even with no key, stored state is cleared rather than saved, so the default state is
            // not written back to storage.
            await _storage.ClearLicenseStateAsync(cancellationToken);
            await LogLicenseEventAsync("deactivate", DeactivateEndpoint, null, CurrentState.Status, CurrentState.Message, null, string.Empty, cancellationToken);
            return CurrentState;
        }

        var payload = await BuildPayloadAsync(licenseKey, includeActivationId: true, cancellationToken);
        var maskedLicenseKey = MaskLicenseKey(licenseKey);
        try
        {
            var response = await PostJsonAsync(DeactivateEndpoint, payload, cancellationToken);
            // The deactivation text is passed as the fallback message, so it becomes the message
            // whenever the reply body is empty or the JSON gives no more specific text.
            var normalized = NormalizeResponse("deactivate", response.StatusCode, response.Body, licenseKey, "Licencia desactivada en este equipo.");

            // Deactivation counts as done on any 2xx status, or when the normalized status is
            // deactivated or revoked, or the message contains the substring "desactiv".
            if (response.IsSuccess || IsDeactivationSuccess(normalized))
            {
                CurrentState = CreateDefaultState("Licencia desactivada en este equipo.");
                // NormalizeResponse already copies CurrentState.DeviceId, so the chain reaches
                // storage to create or read a device id only when both are empty.
                CurrentState.DeviceId = normalized.DeviceId ?? CurrentState.DeviceId ?? await _storage.GetOrCreateDeviceIdAsync(cancellationToken);
                // The deactivated state is not saved; storage is cleared and the new default
                // exists only in memory.
                await _storage.ClearLicenseStateAsync(cancellationToken);
                await LogLicenseEventAsync("deactivate", DeactivateEndpoint, (int)response.StatusCode, "deactivated", CurrentState.Message, maskedLicenseKey, response.Body, cancellationToken);
                return CurrentState;
            }

            // When the server rejects the deactivation, the parsed reply becomes the saved state
            // and the licence key stays stored.
            CurrentState = MergeWithCurrent(normalized);
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync("deactivate", DeactivateEndpoint, (int)response.StatusCode, CurrentState.Status, CurrentState.Message, maskedLicenseKey, response.Body, cancellationToken);
            return CurrentState;
        }
        catch (HttpRequestException ex)
        {
            // Network failures here always go through ApplyOfflineFailure, so a licence usable
            // through an entitlement or grace window stays usable and stored after a failed
            // deactivation.
            CurrentState = ApplyOfflineFailure(ex.Message, "No se pudo desactivar la licencia por un error de conexion.");
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync("deactivate", DeactivateEndpoint, null, CurrentState.Status, CurrentState.Message, maskedLicenseKey, ex.Message, cancellationToken);
            return CurrentState;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The when filter lets caller cancellation propagate as an exception; only the
            // HttpClient timeout lands here.
            CurrentState = ApplyOfflineFailure("Tiempo de espera agotado.", "No se pudo desactivar la licencia por timeout.");
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync("deactivate", DeactivateEndpoint, null, CurrentState.Status, CurrentState.Message, maskedLicenseKey, "timeout", cancellationToken);
            return CurrentState;
        }
    }

    private async Task<Dictionary<string, object?>> BuildPayloadAsync(string licenseKey, bool includeActivationId, CancellationToken cancellationToken)
    {
        // A device id created by storage here is used for this payload but not written into
        // CurrentState by this method.
        var deviceId = CurrentState.DeviceId;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            deviceId = await _storage.GetOrCreateDeviceIdAsync(cancellationToken);
        }

        // The server receives the same fingerprint that ApplyOfflineFailure later recomputes to
        // verify an offline entitlement for this machine.
        var machineFingerprint = BuildMachineFingerprint(deviceId);

        var payload = new Dictionary<string, object?>
        {
            ["license_key"] = licenseKey,
            ["product_slug"] = ProductSlug,
            ["app_name"] = AppName,
            ["app_version"] = _appVersion,
            ["device_id"] = deviceId,
            ["machine_fingerprint"] = machineFingerprint,
            ["device_name"] = Environment.MachineName,
            ["os"] = Environment.OSVersion.Platform.ToString(),
            ["os_version"] = Environment.OSVersion.VersionString
        };

        // The activation id is added only when requested and present, so checks before any
        // recorded activation omit the field entirely.
        if (includeActivationId && !string.IsNullOrWhiteSpace(CurrentState.ActivationId))
        {
            payload["activation_id"] = CurrentState.ActivationId;
        }

        return payload;
    }

    private async Task<LicenseState> SendAndNormalizeAsync(
        string actionName,
        string relativePath,
        Dictionary<string, object?> payload,
        string licenseKey,
        bool allowOfflineGrace,
        CancellationToken cancellationToken)
    {
        // Only the masked form of the key reaches the log; the full key goes to the payload and,
        // protected, into the state.
        var maskedLicenseKey = MaskLicenseKey(licenseKey);
        try
        {
            var response = await PostJsonAsync(relativePath, payload, cancellationToken);

            // Only checks treat a 5xx reply as offline; 4xx replies, and 5xx replies during
            // activation, go on to NormalizeResponse and are stored as the server's verdict.
            if (allowOfflineGrace && !response.IsSuccess && (int)response.StatusCode >= 500)
            {
                CurrentState = ApplyOfflineFailure($"HTTP {(int)response.StatusCode}", "Sin conexion estable con el servidor de licencias.");
                await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
                await LogLicenseEventAsync(actionName, relativePath, (int)response.StatusCode, CurrentState.Status, CurrentState.Message, maskedLicenseKey, response.Body, cancellationToken);
                return CurrentState;
            }

            var normalized = NormalizeResponse(actionName, response.StatusCode, response.Body, licenseKey, GetFallbackSuccessMessage(actionName));
            // MergeWithCurrent stamps product, app and endpoint details onto the parsed state
            // before it replaces CurrentState and is saved.
            CurrentState = MergeWithCurrent(normalized);
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync(actionName, relativePath, (int)response.StatusCode, CurrentState.Status, CurrentState.Message, maskedLicenseKey, response.Body, cancellationToken);
            return CurrentState;
        }
        catch (HttpRequestException ex)
        {
            // Checks degrade through ApplyOfflineFailure, while activation gets a blocked error
            // state that still stores the entered key.
            CurrentState = allowOfflineGrace
                ? ApplyOfflineFailure(ex.Message, "Sin conexion con el servidor de licencias.")
                : BuildBlockedState("No se pudo conectar con el servidor de licencias: " + ex.Message, licenseKey);
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync(actionName, relativePath, null, CurrentState.Status, CurrentState.Message, maskedLicenseKey, ex.Message, cancellationToken);
            return CurrentState;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            CurrentState = allowOfflineGrace
                ? ApplyOfflineFailure("Tiempo de espera agotado.", "No se pudo comprobar la licencia a tiempo.")
                : BuildBlockedState("La comprobacion de licencia supero el tiempo de espera.", licenseKey);
            await _storage.SaveLicenseStateAsync(CurrentState, cancellationToken);
            await LogLicenseEventAsync(actionName, relativePath, null, CurrentState.Status, CurrentState.Message, maskedLicenseKey, "timeout", cancellationToken);
            return CurrentState;
        }
    }

    /// <summary>
    /// A non-success status does not throw: the body is read for any status and returned with it,
    /// so only transport errors, timeouts and cancellation leave as exceptions.
    /// </summary>
    private async Task<(bool IsSuccess, HttpStatusCode StatusCode, string Body)> PostJsonAsync(string relativePath, Dictionary<string, object?> payload, CancellationToken cancellationToken)
    {
        var url = EffectiveBaseUrl + relativePath;
        var json = JsonSerializer.Serialize(payload);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await HttpClient.PostAsync(url, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return (response.IsSuccessStatusCode, response.StatusCode, body);
    }

    /// <summary>
    /// Builds a state from a reply: it starts from a default carrying the fallback message, the
    /// protected key and the current device id, and returns that default unchanged when the body is
    /// empty.
    /// </summary>
    private LicenseState NormalizeResponse(string actionName, HttpStatusCode statusCode, string body, string fullLicenseKey, string fallbackMessage)
    {
        var normalized = CreateDefaultState(fallbackMessage);
        normalized.DeviceId = CurrentState.DeviceId;
        normalized.ProtectedLicenseKey = _storage.ProtectString(fullLicenseKey);
        normalized.MaskedLicenseKey = MaskLicenseKey(fullLicenseKey);

        if (string.IsNullOrWhiteSpace(body))
        {
            return normalized;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var status = FindString(root, "status")?.Trim();
            var reason = FindString(root, "reason")?.Trim();
            var validationErrors = BuildValidationErrorSummary(root);

            // A missing or non-boolean valid field counts as false; with no status field the
            // status becomes "active" or "invalid" from that flag, so a body of just
            // {"data":{"valid":true}} gives status "active" and a usable licence.
            normalized.Valid = FindBoolean(root, "valid") ?? false;
            normalized.Status = string.IsNullOrWhiteSpace(status)
                ? (normalized.Valid ? "active" : "invalid")
                : status;
            // The first of message, detail or error found, each searched through all scopes, is
            // passed on as the server's own text.
            var serverMessage = FindString(root, "message") ?? FindString(root, "detail") ?? FindString(root, "error");
            normalized.Message = ResolveUserMessage(
                actionName,
                statusCode,
                normalized.Status,
                normalized.Valid,
                serverMessage,
                reason,
                validationErrors,
                fallbackMessage);
            // An explicit is_trial or trial flag wins; only when both are absent does a status of
            // "trial" mark the licence as a trial.
            normalized.IsTrial = FindBoolean(root, "is_trial")
                ?? FindBoolean(root, "trial")
                ?? string.Equals(normalized.Status, "trial", StringComparison.OrdinalIgnoreCase);
            normalized.LicenseType = FindString(root, "license_type") ?? FindString(root, "licenseType") ?? FindString(root, "type");
            normalized.TemplateType = FindString(root, "template_type") ?? FindString(root, "templateType");
            // Promotion is flagged if any of status, licence type or template type equals
            // promo_full, ignoring case.
            normalized.IsPromotion = IsPromoFull(normalized.Status) || IsPromoFull(normalized.LicenseType) || IsPromoFull(normalized.TemplateType);
            // Activation id, offline entitlement fields, server time and the grace and interval
            // lengths fall back to the current state when missing, while expiry, licence type and
            // max activations do not carry over.
            normalized.ActivationId = FindString(root, "activation_id") ?? FindString(root, "activationId") ?? CurrentState.ActivationId;
            normalized.ExpiresAt = FindDate(root, "expires_at") ?? FindDate(root, "expiresAt");
            var entitlement = FindString(root, "offline_entitlement");
            normalized.OfflineEntitlement = string.IsNullOrWhiteSpace(entitlement)
                ? CurrentState.OfflineEntitlement
                : entitlement;
            normalized.OfflineEntitlementPaidUntil = FindDate(root, "offline_entitlement_paid_until") ?? CurrentState.OfflineEntitlementPaidUntil;
            normalized.OfflinePolicy = FindString(root, "offline_policy") ?? CurrentState.OfflinePolicy;
            normalized.OfflinePublicKeyId = FindString(root, "offline_public_key_id", "kid") ?? CurrentState.OfflinePublicKeyId;
            normalized.LastServerTimeUtc = FindDate(root, "server_time") ?? CurrentState.LastServerTimeUtc;
            // The last effective time follows the server clock when one is sent;
            // ApplyOfflineFailure hands it to the entitlement verifier as its time reference.
            normalized.LastEffectiveUtc = normalized.LastServerTimeUtc ?? CurrentState.LastEffectiveUtc;
            normalized.MaxActivations = FindInteger(root, "max_activations") ?? FindInteger(root, "maxActivations");
            normalized.OfflineGraceDays = FindInteger(root, "offline_grace_days") ?? FindInteger(root, "offlineGraceDays") ?? CurrentState.OfflineGraceDays ?? DefaultOfflineGraceDays;
            normalized.CheckIntervalDays = FindInteger(root, "check_interval_days") ?? FindInteger(root, "checkIntervalDays") ?? CurrentState.CheckIntervalDays ?? DefaultCheckIntervalDays;
            normalized.LastCheckAt = DateTimeOffset.UtcNow;
            // Grace runs from this check: with offline_grace_days 3, OfflineGraceUntil is exactly
            // three days after LastCheckAt.
            normalized.OfflineGraceUntil = normalized.LastCheckAt.Value.AddDays(normalized.OfflineGraceDays ?? DefaultOfflineGraceDays);
            normalized.Usable = DetermineUsable(normalized.Valid, normalized.Status);
            normalized.Offline = false;
            return normalized;
        }
        catch (JsonException)
        {
            // Malformed JSON keeps the default fields and only derives a message, with status
            // treated as "error" and valid as false; a 422 reply then gives the invalid-data text
            // and a 400 reply the action's rejection text.
            normalized.Message = ResolveUserMessage(actionName, statusCode, "error", false, null, null, null, fallbackMessage);
            return normalized;
        }
    }

    /// <summary>
    /// Fills a missing device id from the current state and overwrites the product, app name, app
    /// version and server address with this client's constants.
    /// </summary>
    private LicenseState MergeWithCurrent(LicenseState updated)
    {
        updated.DeviceId ??= CurrentState.DeviceId;
        updated.ProductSlug = ProductSlug;
        updated.AppName = AppName;
        updated.AppVersion = _appVersion;
        updated.LicenseManagerBaseUrl = EffectiveBaseUrl;
        return updated;
    }

    /// <summary>
    /// Works on a clone so CurrentState only changes when the caller assigns the result; the order
    /// is entitlement first, then grace window, then a blocked offline state.
    /// </summary>
    private LicenseState ApplyOfflineFailure(string details, string fallbackMessage)
    {
        var state = CurrentState.Clone();
        var now = DateTimeOffset.UtcNow;

        if (!string.IsNullOrWhiteSpace(state.OfflineEntitlement))
        {
            // The fingerprint is recomputed from the current machine name and OS version, so an
            // entitlement issued under different machine details does not match.
            var expectedMachineFingerprint = BuildMachineFingerprint(state.DeviceId ?? string.Empty);
            var offline = OfflineEntitlementVerifier.Verify(
                state.OfflineEntitlement!,
                expectedMachineFingerprint,
                state.LastEffectiveUtc ?? state.LastServerTimeUtc);

            if (offline.Valid)
            {
                state.Valid = true;
                state.Usable = true;
                state.Offline = true;
                state.Status = "active";
                state.ExpiresAt = offline.PaidUntil ?? state.ExpiresAt;
                state.OfflineEntitlementPaidUntil = offline.PaidUntil ?? state.OfflineEntitlementPaidUntil;
                state.LastEffectiveUtc = offline.EffectiveNow ?? state.LastEffectiveUtc;
                state.Message = $"Continuidad offline activa hasta {state.ExpiresAt?.LocalDateTime:g}.";
                return state;
            }

            state.Message = offline.Message;
        }

        // With no stored grace end, one is derived from the last check: a check followed by no
        // grace days in the state gives the seven-day default.
        var graceUntil = state.OfflineGraceUntil;
        if (graceUntil is null && state.LastCheckAt is not null)
        {
            graceUntil = state.LastCheckAt.Value.AddDays(state.OfflineGraceDays ?? DefaultOfflineGraceDays);
        }

        // Grace only extends a licence that was already usable; an unusable state goes straight to
        // the blocked branch even inside the window.
        if (state.Usable && graceUntil is not null && graceUntil >= now)
        {
            state.Offline = true;
            state.Message = $"Periodo de gracia offline hasta {graceUntil.Value.LocalDateTime:g}.";
            state.OfflineGraceUntil = graceUntil;
            return state;
        }

        // The message joins the fallback text and the detail, for example a check hitting a 503
        // yields the unstable-connection text followed by "HTTP 503".
        state.Usable = false;
        state.Valid = false;
        state.Offline = true;
        state.Status = "offline";
        state.Message = (fallbackMessage + " " + details).Trim();
        state.OfflineGraceUntil = graceUntil;
        return state;
    }

    /// <summary>
    /// Keeps the protected key and device id, so a later CheckAsync without an override still has a
    /// key to send.
    /// </summary>
    private LicenseState BuildBlockedState(string message, string fullLicenseKey)
    {
        var state = CreateDefaultState(message);
        state.DeviceId = CurrentState.DeviceId;
        state.ProtectedLicenseKey = _storage.ProtectString(fullLicenseKey);
        state.MaskedLicenseKey = MaskLicenseKey(fullLicenseKey);
        state.Status = "error";
        return state;
    }

    private static string EffectiveBaseUrl =>
        Environment.GetEnvironmentVariable(LicenseManagerUrlVariable) is { Length: > 0 } url ? url.TrimEnd('/') : LicenseManagerBaseUrl;

    private LicenseState CreateDefaultState(string message = "Licencia requerida.")
    {
        return LicenseState.CreateDefault(AppName, _appVersion, ProductSlug, LicenseManagerBaseUrl, message);
    }

    private static bool IsDeactivationSuccess(LicenseState state)
    {
        return string.Equals(state.Status, "deactivated", StringComparison.OrdinalIgnoreCase)
            || string.Equals(state.Status, "revoked", StringComparison.OrdinalIgnoreCase)
            || state.Message.Contains("desactiv", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A valid licence is usable unless its status is expired, revoked, blocked, invalid or
    /// deactivated; an invalid one is usable only with status active, valid, activated or
    /// promo_full, so valid false with status "active" still counts as usable.
    /// </summary>
    private static bool DetermineUsable(bool valid, string? status)
    {
        if (valid)
        {
            return !(status?.Equals("expired", StringComparison.OrdinalIgnoreCase) == true
                || status?.Equals("revoked", StringComparison.OrdinalIgnoreCase) == true
                || status?.Equals("blocked", StringComparison.OrdinalIgnoreCase) == true
                || status?.Equals("invalid", StringComparison.OrdinalIgnoreCase) == true
                || status?.Equals("deactivated", StringComparison.OrdinalIgnoreCase) == true);
        }

        return status?.Equals("active", StringComparison.OrdinalIgnoreCase) == true
            || status?.Equals("valid", StringComparison.OrdinalIgnoreCase) == true
            || status?.Equals("activated", StringComparison.OrdinalIgnoreCase) == true
            || status?.Equals("promo_full", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsPromoFull(string? value)
    {
        return string.Equals(value, "promo_full", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The interval is at least one day, so a stored interval of 0 still waits a day; a state that
    /// was never checked is always due.
    /// </summary>
    private static bool ShouldCheckNow(LicenseState state, DateTimeOffset now)
    {
        if (!state.HasStoredLicenseKey)
        {
            return false;
        }

        if (state.LastCheckAt is null)
        {
            return true;
        }

        return state.LastCheckAt.Value.AddDays(Math.Max(1, state.CheckIntervalDays ?? DefaultCheckIntervalDays)) <= now;
    }

    /// <summary>
    /// The assembly version is used when present, otherwise a fixed fallback string.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var version = typeof(LicenseClient).Assembly.GetName().Version?.ToString();
        return string.IsNullOrWhiteSpace(version) ? "1.0.0" : version;
    }

    /// <summary>
    /// Keys of eight characters or fewer are returned unmasked; longer ones keep the first and last
    /// four, so "ABCDEFGHIJKLMNOP" becomes "ABCD-****-****-MNOP".
    /// </summary>
    private static string MaskLicenseKey(string value)
    {
        var normalized = value.Trim();
        if (normalized.Length <= 8)
        {
            return normalized;
        }

        return normalized[..4] + "-****-****-" + normalized[^4..];
    }

    /// <summary>
    /// Produces a 64-character lowercase hex SHA-256 of the device id, machine name, OS version
    /// string and project name, so a change to any of these changes the fingerprint.
    /// </summary>
    private static string BuildMachineFingerprint(string deviceId)
    {
        var raw = $"{deviceId}|{Environment.MachineName}|{Environment.OSVersion.VersionString}|{InternalProjectName}";
        var bytes = Encoding.UTF8.GetBytes(raw);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private string GetLogFileName()
    {
        // One log file per UTC day, named from the date at the time of writing.
        return $"license-{DateTime.UtcNow:yyyyMMdd}.log";
    }

    private async Task LogLicenseEventAsync(
        string actionName,
        string relativePath,
        int? httpStatusCode,
        string? normalizedStatus,
        string? message,
        string? maskedLicenseKey,
        string? rawDetails,
        CancellationToken cancellationToken)
    {
        // Line breaks are flattened so each event stays on one log line, and details longer than
        // 350 characters are cut to 350 plus "...".
        var sanitizedDetails = string.IsNullOrWhiteSpace(rawDetails)
            ? string.Empty
            : rawDetails.Replace(Environment.NewLine, " ").Replace('\r', ' ').Replace('\n', ' ').Trim();

        if (sanitizedDetails.Length > 350)
        {
            sanitizedDetails = sanitizedDetails[..350] + "...";
        }

        // Fields are joined with " | "; the licence appears only in masked form or as "none".
        string[] parts =
        [
            $"utc={DateTimeOffset.UtcNow:O}",
            $"action={actionName}",
            "url=" + EffectiveBaseUrl + relativePath,
            $"product_slug={ProductSlug}",
            $"app_version={_appVersion}",
            "http=" + (httpStatusCode?.ToString() ?? "n/a"),
            "status=" + (normalizedStatus ?? "unknown"),
            "license=" + (maskedLicenseKey ?? "none"),
            "message=" + (message ?? string.Empty).Trim(),
            "details=" + sanitizedDetails
        ];

        var line = string.Join(" | ", parts);

        try
        {
            // The bare catch also swallows cancellation of the log write, so a licence operation
            // never fails because of logging.
            await _storage.AppendLogLineAsync(GetLogFileName(), line, cancellationToken);
        }
        catch
        {
            // No rompemos la operacion si el log no se puede escribir.
        }
    }

    /// <summary>
    /// Reads only a root-level errors array; entries with both field and message become "field:
    /// message", entries with only a message keep it, and others are skipped, so
    /// [{"field":"device_id","message":"required"},{"message":"x"}] gives "device_id: required; x".
    /// </summary>
    private static string? BuildValidationErrorSummary(JsonElement root)
    {
        if (!TryGetPropertyIgnoreCase(root, "errors", out var errorsElement) || errorsElement.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var items = new List<string>();
        foreach (var error in errorsElement.EnumerateArray())
        {
            var field = FindString(error, "field");
            var message = FindString(error, "message");
            if (!string.IsNullOrWhiteSpace(field) && !string.IsNullOrWhiteSpace(message))
            {
                items.Add(field + ": " + message);
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                items.Add(message);
            }
        }

        return items.Count == 0 ? null : string.Join("; ", items);
    }

    /// <summary>
    /// Used as the fallback message for activation and check; any other action name gets the
    /// generic text.
    /// </summary>
    private static string GetFallbackSuccessMessage(string actionName)
    {
        return actionName switch
        {
            "activate" => "Licencia activada correctamente.",
            "check" => "Licencia comprobada correctamente.",
            _ => "Operacion de licencia completada."
        };
    }

    /// <summary>
    /// Precedence is: a valid licence first, then validation errors, then a 422 status, then a 400
    /// status, then the status text; for example valid false, HTTP 403, status "expired" and no
    /// server message gives the expired text.
    /// </summary>
    private static string ResolveUserMessage(
        string actionName,
        HttpStatusCode statusCode,
        string? status,
        bool valid,
        string? serverMessage,
        string? reason,
        string? validationErrors,
        string fallbackMessage)
    {
        if (valid)
        {
            if (string.Equals(status, "promo_full", StringComparison.OrdinalIgnoreCase))
            {
                return "Promocion activa.";
            }

            if (string.Equals(status, "trial", StringComparison.OrdinalIgnoreCase))
            {
                return "Licencia de prueba activa.";
            }

            return actionName switch
            {
                "activate" => "Licencia activada correctamente.",
                "check" => "Licencia activa.",
                _ => fallbackMessage
            };
        }

        if (!string.IsNullOrWhiteSpace(validationErrors))
        {
            return (serverMessage ?? "Datos de licencia no validos.") + " (" + validationErrors + ")";
        }

        if (statusCode == HttpStatusCode.UnprocessableEntity)
        {
            return serverMessage ?? "Los datos enviados al servidor de licencias no son validos.";
        }

        if (statusCode == HttpStatusCode.BadRequest)
        {
            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                return serverMessage;
            }

            return actionName switch
            {
                "activate" => "El servidor rechazo la activacion. Revisa la licencia, el product_slug y el identificador del equipo.",
                "check" => "El servidor rechazo la comprobacion. Revisa la licencia guardada y el product_slug configurado.",
                "deactivate" => "El servidor rechazo la desactivacion de la licencia.",
                _ => serverMessage ?? fallbackMessage
            };
        }

        // The status is lowercased before matching; a null or unrecognised status returns the
        // server message, else the reason, else the fallback.
        return status?.ToLowerInvariant() switch
        {
            "invalid" => serverMessage ?? "La licencia no es valida para este producto.",
            "expired" => serverMessage ?? "La licencia ha caducado.",
            "revoked" => serverMessage ?? "La licencia ha sido revocada.",
            "deactivated" => serverMessage ?? "La licencia esta desactivada.",
            "blocked" => serverMessage ?? "La licencia esta bloqueada.",
            _ => !string.IsNullOrWhiteSpace(reason)
                ? serverMessage ?? reason
                : serverMessage ?? fallbackMessage
        };
    }

    /// <summary>
    /// Scopes are the outer loop, so a match on any name at the root beats a nested one; numbers
    /// come back as raw text and booleans as "True" or "False", while a match holding an object,
    /// array or null returns null at once without trying later names or scopes.
    /// </summary>
    private static string? FindString(JsonElement root, params string[] names)
    {
        foreach (var scope in EnumerateSearchScope(root))
        {
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(scope, name, out var value))
                {
                    return value.ValueKind switch
                    {
                        JsonValueKind.String => value.GetString(),
                        JsonValueKind.Number => value.GetRawText(),
                        JsonValueKind.True => bool.TrueString,
                        JsonValueKind.False => bool.FalseString,
                        _ => null
                    };
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike FindString, a match of the wrong kind does not stop the search; strings such as
    /// "true" are parsed by bool.TryParse, which ignores case.
    /// </summary>
    private static bool? FindBoolean(JsonElement root, params string[] names)
    {
        foreach (var scope in EnumerateSearchScope(root))
        {
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(scope, name, out var value))
                {
                    if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        return value.GetBoolean();
                    }

                    if (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed))
                    {
                        return parsed;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Fractional or out-of-range numbers fail TryGetInt32 and the search moves on to the next name
    /// or scope.
    /// </summary>
    private static int? FindInteger(JsonElement root, params string[] names)
    {
        foreach (var scope in EnumerateSearchScope(root))
        {
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(scope, name, out var value))
                {
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsedNumber))
                    {
                        return parsedNumber;
                    }

                    if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var parsedString))
                    {
                        return parsedString;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only string values are parsed, using the current culture; a date without an offset is read
    /// as local time.
    /// </summary>
    private static DateTimeOffset? FindDate(JsonElement root, params string[] names)
    {
        foreach (var scope in EnumerateSearchScope(root))
        {
            foreach (var name in names)
            {
                if (TryGetPropertyIgnoreCase(scope, name, out var value) &&
                    value.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(value.GetString(), out var parsed))
                {
                    return parsed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the root, then data, result and license in that order, only one level deep; a
    /// nested value that is not an object yields no matches in later lookups.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateSearchScope(JsonElement root)
    {
        yield return root;

        if (TryGetPropertyIgnoreCase(root, "data", out var dataElement))
        {
            yield return dataElement;
        }

        if (TryGetPropertyIgnoreCase(root, "result", out var resultElement))
        {
            yield return resultElement;
        }

        if (TryGetPropertyIgnoreCase(root, "license", out var licenseElement))
        {
            yield return licenseElement;
        }
    }

    /// <summary>
    /// A linear case-insensitive scan where the first matching property wins, so "Status" and
    /// "status" in one object resolve to whichever comes first; non-objects never match.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
