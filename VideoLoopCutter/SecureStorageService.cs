/*
 * Keeps the license state and a per-install device id as files in a vendor/app folder under the
 * user's local application data. Loading starts from the caller's defaults and attaches the device
 * id. It then overlays the stored JSON and marks the state invalid when the protected metadata
 * hash no longer matches the fields it covers. Saving writes the same fields and recomputes that
 * hash. The offline token and the metadata hash are encrypted with Windows DPAPI in the
 * current-user scope; when decryption fails, UnprotectString returns null. Construction copies
 * files from an older folder when the new files are missing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VideoLoopCutter;

public sealed class SecureStorageService
{
    private const string LicenseStateFileName = "license-state.json";
    private const string DeviceIdFileName = "device-id.txt";

    /// <summary>
    /// Shape of the JSON on disk. It mirrors LicenseState but holds the offline token only in its
    /// DPAPI-protected base64 form.
    /// </summary>
    private sealed class StoredLicenseState
    {
        public string? Status { get; set; }
        public string? Message { get; set; }
        public string? LicenseType { get; set; }
        public string? TemplateType { get; set; }
        public string? ActivationId { get; set; }
        /// <summary>
        /// Copied through as-is; this class neither protects nor unprotects it.
        /// </summary>
        public string? ProtectedLicenseKey { get; set; }
        public string? MaskedLicenseKey { get; set; }
        public bool Valid { get; set; }
        public bool Usable { get; set; }
        public bool IsTrial { get; set; }
        public bool IsPromotion { get; set; }
        public bool Offline { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? LastCheckAt { get; set; }
        public DateTimeOffset? OfflineGraceUntil { get; set; }
        public string? ProtectedOfflineEntitlement { get; set; }
        public DateTimeOffset? OfflineEntitlementPaidUntil { get; set; }
        public string? OfflinePolicy { get; set; }
        public string? OfflinePublicKeyId { get; set; }
        public DateTimeOffset? LastServerTimeUtc { get; set; }
        public DateTimeOffset? LastEffectiveUtc { get; set; }

        // Motor de licencia completa (v2.20.9)
        public int? OfflineGraceDays { get; set; }
        public int? CheckIntervalDays { get; set; }
        public int? MaxActivations { get; set; }
        /// <summary>
        /// DPAPI-protected SHA-256 hex produced by BuildMetadataFingerprint. When this is empty,
        /// ValidateProtectedMetadata accepts the file without checking.
        /// </summary>
        public string? ProtectedMetadata { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _storageFolder;
    private readonly string _licenseStateFilePath;
    private readonly string _deviceIdFilePath;

    /// <summary>
    /// Only path setup and migration run here. Otherwise, each read or write method creates the
    /// folder it needs.
    /// </summary>
    public SecureStorageService(string vendorFolder, string appFolder)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _storageFolder = Path.Combine(localAppData, vendorFolder, appFolder);
        _licenseStateFilePath = Path.Combine(_storageFolder, LicenseStateFileName);
        _deviceIdFilePath = Path.Combine(_storageFolder, DeviceIdFileName);
        MigrateLegacyStorageIfNeeded(localAppData, vendorFolder, appFolder);
    }

    public string StorageFolder => _storageFolder;

    public string LogsFolder => Path.Combine(_storageFolder, "Logs");

    public async Task<LicenseState> LoadLicenseStateAsync(LicenseState defaults, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_storageFolder);
        // The device id is attached before the file is read, so it is present on every return
        // path, including the missing-file and exception paths.
        var state = defaults.Clone();
        state.DeviceId = await GetOrCreateDeviceIdAsync(cancellationToken);

        if (!File.Exists(_licenseStateFilePath))
        {
            return state;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_licenseStateFilePath, cancellationToken);
            var stored = JsonSerializer.Deserialize<StoredLicenseState>(json, JsonOptions);
            if (stored is null)
            {
                return state;
            }

            // A blank stored status or message keeps the default text. Most other fields overwrite
            // the defaults even when the stored value is null.
            state.Status = string.IsNullOrWhiteSpace(stored.Status) ? state.Status : stored.Status;
            state.Message = string.IsNullOrWhiteSpace(stored.Message) ? state.Message : stored.Message;
            state.LicenseType = stored.LicenseType;
            state.TemplateType = stored.TemplateType;
            state.ActivationId = stored.ActivationId;
            state.ProtectedLicenseKey = stored.ProtectedLicenseKey;
            state.MaskedLicenseKey = stored.MaskedLicenseKey;
            state.Valid = stored.Valid;
            state.Usable = stored.Usable;
            state.IsTrial = stored.IsTrial;
            state.IsPromotion = stored.IsPromotion;
            state.Offline = stored.Offline;
            state.ExpiresAt = stored.ExpiresAt;
            state.LastCheckAt = stored.LastCheckAt;
            state.OfflineGraceUntil = stored.OfflineGraceUntil;
            state.OfflineEntitlement = UnprotectString(stored.ProtectedOfflineEntitlement);
            state.OfflineEntitlementPaidUntil = stored.OfflineEntitlementPaidUntil;
            state.OfflinePolicy = stored.OfflinePolicy;
            state.OfflinePublicKeyId = stored.OfflinePublicKeyId;
            state.LastServerTimeUtc = stored.LastServerTimeUtc;
            state.LastEffectiveUtc = stored.LastEffectiveUtc;

            // Motor de licencia completa (v2.20.9) — conservar valores guardados o por defecto
            state.OfflineGraceDays = stored.OfflineGraceDays ?? state.OfflineGraceDays;
            state.CheckIntervalDays = stored.CheckIntervalDays ?? state.CheckIntervalDays;
            state.MaxActivations = stored.MaxActivations;

            // The hash is rebuilt from the loaded values and this device id. Hand-editing a
            // covered field, or a hash that cannot be decrypted, makes the check fail. In that
            // case the state is marked unusable and invalid, but the other loaded fields are kept.
            if (!ValidateProtectedMetadata(stored, state.DeviceId))
            {
                state.Usable = false;
                state.Valid = false;
                state.Offline = false;
                state.Status = "invalid";
                state.Message = "El estado local de licencia no es valido. Comprueba la licencia de nuevo.";
            }

            return state;
        }
        catch
        {
            // Unreadable or malformed JSON yields the defaults plus the device id.
            return state;
        }
    }

    public async Task SaveLicenseStateAsync(LicenseState state, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_storageFolder);

        // A null offline token is stored as an empty string, which Load turns back into null.
        var stored = new StoredLicenseState
        {
            Status = state.Status,
            Message = state.Message,
            LicenseType = state.LicenseType,
            TemplateType = state.TemplateType,
            ActivationId = state.ActivationId,
            ProtectedLicenseKey = state.ProtectedLicenseKey,
            MaskedLicenseKey = state.MaskedLicenseKey,
            Valid = state.Valid,
            Usable = state.Usable,
            IsTrial = state.IsTrial,
            IsPromotion = state.IsPromotion,
            Offline = state.Offline,
            ExpiresAt = state.ExpiresAt,
            LastCheckAt = state.LastCheckAt,
            OfflineGraceUntil = state.OfflineGraceUntil,
            ProtectedOfflineEntitlement = ProtectString(state.OfflineEntitlement ?? string.Empty),
            OfflineEntitlementPaidUntil = state.OfflineEntitlementPaidUntil,
            OfflinePolicy = state.OfflinePolicy,
            OfflinePublicKeyId = state.OfflinePublicKeyId,
            LastServerTimeUtc = state.LastServerTimeUtc,
            LastEffectiveUtc = state.LastEffectiveUtc,

            // Motor de licencia completa (v2.20.9)
            OfflineGraceDays = state.OfflineGraceDays,
            CheckIntervalDays = state.CheckIntervalDays,
            MaxActivations = state.MaxActivations
        };

        // Only the fields listed in BuildMetadataFingerprint are covered. Changing that list makes
        // existing files fail validation on load until they are saved again.
        stored.ProtectedMetadata = ProtectString(BuildMetadataFingerprint(stored, state.DeviceId));

        var json = JsonSerializer.Serialize(stored, JsonOptions);
        // Rewrites the whole file on each save.
        await File.WriteAllTextAsync(_licenseStateFilePath, json, Encoding.UTF8, cancellationToken);
    }

    public async Task ClearLicenseStateAsync(CancellationToken cancellationToken = default)
    {
        // The yield keeps the method asynchronous; the existence check and delete then run
        // synchronously. The device id file is left in place.
        await Task.Yield();
        if (File.Exists(_licenseStateFilePath))
        {
            File.Delete(_licenseStateFilePath);
        }
    }

    public async Task AppendLogLineAsync(string fileName, string line, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(LogsFolder);
        // Blank names fall back to license.log. Any other name is combined with the logs folder as
        // given.
        var safeFileName = string.IsNullOrWhiteSpace(fileName) ? "license.log" : fileName;
        await File.AppendAllTextAsync(Path.Combine(LogsFolder, safeFileName), line + Environment.NewLine, Encoding.UTF8, cancellationToken);
    }

    /// <summary>
    /// Reuses the trimmed id from disk when it is non-blank. An empty or whitespace-only file is
    /// replaced by a new id: "win-" followed by a GUID in 32 hex digits with no hyphens.
    /// </summary>
    public async Task<string> GetOrCreateDeviceIdAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_storageFolder);
        if (File.Exists(_deviceIdFilePath))
        {
            var existing = (await File.ReadAllTextAsync(_deviceIdFilePath, cancellationToken)).Trim();
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }
        }

        var deviceId = $"win-{Guid.NewGuid():N}";
        await File.WriteAllTextAsync(_deviceIdFilePath, deviceId, Encoding.UTF8, cancellationToken);
        return deviceId;
    }

    /// <summary>
    /// Blank input returns an empty string instead of ciphertext, so blank values come back as null
    /// from UnprotectString.
    /// </summary>
    public string ProtectString(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Bad base64, data protected for another user and corrupted bytes all give null instead of
    /// throwing.
    /// </summary>
    public string? UnprotectString(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return null;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(protectedValue);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false when the stored hash cannot be decrypted, because null never equals the
    /// computed hex string.
    /// </summary>
    private bool ValidateProtectedMetadata(StoredLicenseState stored, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(stored.ProtectedMetadata))
        {
            // Compatibilidad con versiones anteriores.
            return true;
        }

        var expected = BuildMetadataFingerprint(stored, deviceId);
        var actual = UnprotectString(stored.ProtectedMetadata);

        return string.Equals(expected, actual, StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins the covered fields with '|' and returns the lowercase SHA-256 hex of the result.
    /// Booleans render as "True" or "False", and absent values are empty strings. Dates use UTC
    /// ticks, so the same instant stored with a different offset hashes the same.
    /// </summary>
    private static string BuildMetadataFingerprint(StoredLicenseState stored, string deviceId)
    {
        string[] parts =
        {
            deviceId ?? string.Empty,
            stored.Status ?? string.Empty,
            stored.Valid.ToString(),
            stored.Usable.ToString(),
            stored.IsTrial.ToString(),
            stored.IsPromotion.ToString(),
            stored.ExpiresAt?.UtcDateTime.Ticks.ToString() ?? string.Empty,
            stored.LastCheckAt?.UtcDateTime.Ticks.ToString() ?? string.Empty,
            stored.OfflineGraceUntil?.UtcDateTime.Ticks.ToString() ?? string.Empty,
            stored.OfflineEntitlementPaidUntil?.UtcDateTime.Ticks.ToString() ?? string.Empty,
            stored.OfflinePolicy ?? string.Empty,
            stored.OfflinePublicKeyId ?? string.Empty,
            stored.LastServerTimeUtc?.UtcDateTime.Ticks.ToString() ?? string.Empty,
            stored.LastEffectiveUtc?.UtcDateTime.Ticks.ToString() ?? string.Empty
        };

        var material = string.Join("|", parts);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The legacy folder is a fixed name under the same vendor folder. Nothing happens when it
    /// equals the new folder (ignoring case) or does not exist.
    /// </summary>
    private void MigrateLegacyStorageIfNeeded(string localAppData, string vendorFolder, string appFolder)
    {
        try
        {
            var legacyFolder = Path.Combine(localAppData, vendorFolder, "FentetroVideo");
            if (string.Equals(legacyFolder, _storageFolder, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(legacyFolder))
            {
                return;
            }

            Directory.CreateDirectory(_storageFolder);

            var legacyLicenseFile = Path.Combine(legacyFolder, LicenseStateFileName);
            // Each file is copied only when the new location lacks it, so existing new files win.
            // The legacy files are not deleted.
            if (!File.Exists(_licenseStateFilePath) && File.Exists(legacyLicenseFile))
            {
                File.Copy(legacyLicenseFile, _licenseStateFilePath, overwrite: false);
            }

            var legacyDeviceFile = Path.Combine(legacyFolder, DeviceIdFileName);
            if (!File.Exists(_deviceIdFilePath) && File.Exists(legacyDeviceFile))
            {
                File.Copy(legacyDeviceFile, _deviceIdFilePath, overwrite: false);
            }
        }
        catch
        {
            // No bloquea la ejecucion si falla la migracion.
        }
    }
}
