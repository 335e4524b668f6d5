/*
 * Mutable snapshot of the licence as the client last saw it: the server's verdict, the stored key
 * in protected and masked form, offline continuity data and the app details it was made for. A
 * default state carries no key and is not usable.
 */
namespace VideoLoopCutter;

public sealed class LicenseState
{
    public string Status { get; set; } = "inactive";

    public string Message { get; set; } = string.Empty;

    public bool Valid { get; set; }

    public bool Usable { get; set; }

    public bool IsTrial { get; set; }

    public bool IsPromotion { get; set; }

    public bool Offline { get; set; }

    public string? DeviceId { get; set; }

    public string? ProtectedLicenseKey { get; set; }

    public string? MaskedLicenseKey { get; set; }

    /// <summary>
    /// A key is stored when its protected form is present; the masked form alone is display text.
    /// </summary>
    public bool HasStoredLicenseKey => !string.IsNullOrWhiteSpace(ProtectedLicenseKey);

    public string? ActivationId { get; set; }

    public string? LicenseType { get; set; }

    public string? TemplateType { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public DateTimeOffset? LastCheckAt { get; set; }

    public int? OfflineGraceDays { get; set; }

    public DateTimeOffset? OfflineGraceUntil { get; set; }

    public int? CheckIntervalDays { get; set; }

    public int? MaxActivations { get; set; }

    public string? OfflineEntitlement { get; set; }

    public DateTimeOffset? OfflineEntitlementPaidUntil { get; set; }

    public string? OfflinePolicy { get; set; }

    public string? OfflinePublicKeyId { get; set; }

    public DateTimeOffset? LastServerTimeUtc { get; set; }

    public DateTimeOffset? LastEffectiveUtc { get; set; }

    public string AppName { get; set; } = string.Empty;

    public string AppVersion { get; set; } = string.Empty;

    public string ProductSlug { get; set; } = string.Empty;

    public string LicenseManagerBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// All members are values or immutable strings, so a shallow copy is independent.
    /// </summary>
    public LicenseState Clone() => (LicenseState)MemberwiseClone();

    public static LicenseState CreateDefault(string appName, string appVersion, string productSlug, string licenseManagerBaseUrl, string message)
    {
        return new LicenseState
        {
            AppName = appName,
            AppVersion = appVersion,
            ProductSlug = productSlug,
            LicenseManagerBaseUrl = licenseManagerBaseUrl,
            Message = message
        };
    }
}
