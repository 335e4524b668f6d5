/*
 * Checks an offline license token made of three base64url segments (header, payload and signature)
 * and reports whether it grants use right now. Verify decodes the header and picks an embedded
 * Ed25519 public key by its key id. It then verifies the signature over the first two segments and
 * checks the product, the machine fingerprint, the policy and the not-before/paid-until window.
 * Every rejection, including any exception while decoding or parsing, becomes a result from
 * Invalid with Valid false and both dates null. The time check uses the later of the system clock
 * and the caller's last-seen time, so a clock set earlier than lastSeenUtc is not used.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using NSec.Cryptography;

namespace VideoLoopCutter;

/// <summary>
/// Outcome of Verify. On success, PaidUntil and EffectiveNow hold the two instants that were
/// compared; on failure, both are null.
/// </summary>
public sealed record OfflineEntitlementResult(
    bool Valid,
    string Status,
    string Message,
    DateTimeOffset? PaidUntil,
    DateTimeOffset? EffectiveNow);

/// <summary>
/// Verifies the Ed25519-signed offline entitlement issued by the server.
/// Only public keys are present in the client.
/// </summary>
public static class OfflineEntitlementVerifier
{
    private const string ProductSlug = "fentetro-video";
    private const string TokenType = "FENTETRO-PAID-OFFLINE-ENTITLEMENT";

    /// <summary>
    /// Maps the key id from the token header to a raw 32-byte Ed25519 public key. A token whose kid
    /// is not in this map is rejected before any signature check.
    /// </summary>
    private static readonly Dictionary<string, byte[]> PublicKeys = new()
    {
        // Clave publica Ed25519 para autorizaciones offline firmadas por el servidor.
        ["offline-2026-01"] = Convert.FromHexString("78c2a79675615e5fbb3e7ed9565cfbead658b89e3483a73a4e68deaa5f8d620d")
    };

    public static OfflineEntitlementResult Verify(string? certificate, string? machineFingerprint, DateTimeOffset? lastSeenUtc)
    {
        if (string.IsNullOrWhiteSpace(certificate))
        {
            return Invalid("No hay autorizacion offline guardada.");
        }

        try
        {
            // The expected shape is header.payload.signature. Empty segments still pass this
            // count, but they then fail JSON parsing and land in the catch.
            var parts = certificate.Split('.');
            if (parts.Length != 3)
            {
                return Invalid("Formato de autorizacion offline no valido.");
            }

            // Header and payload are parsed before the signature check because the key id that
            // selects the key lives in the header. Malformed base64 or JSON throws here.
            var headerJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
            var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));

            using var header = JsonDocument.Parse(headerJson);
            using var payload = JsonDocument.Parse(payloadJson);
            var headerRoot = header.RootElement;
            var payloadRoot = payload.RootElement;

            var kid = FindString(headerRoot, "kid");
            var alg = FindString(headerRoot, "alg");
            var typ = FindString(headerRoot, "typ");

            // All three header values are compared exactly. FindString matches property names
            // ignoring case, so a "KID" property is read as kid.
            if (alg != "EdDSA" || typ != TokenType || kid is null || !PublicKeys.TryGetValue(kid, out var publicKeyBytes))
            {
                return Invalid("Clave publica offline no reconocida.");
            }

            // The signature covers the encoded text of the first two segments joined by a dot, not
            // the decoded JSON. Re-encoding either segment would break verification.
            var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            var signature = Base64UrlDecode(parts[2]);

            var publicKey = PublicKey.Import(
                SignatureAlgorithm.Ed25519,
                publicKeyBytes,
                KeyBlobFormat.RawPublicKey);

            // Payload claims are only acted on after this check passes.
            if (!SignatureAlgorithm.Ed25519.Verify(publicKey, signingInput, signature))
            {
                return Invalid("La autorizacion offline esta manipulada o no es valida.");
            }

            var productSlug = FindString(payloadRoot, "product_slug");
            if (productSlug != ProductSlug)
            {
                return Invalid("La autorizacion offline no corresponde a este producto.");
            }

            var payloadFingerprint = FindString(payloadRoot, "machine_fingerprint_hash");
            // Exact, case-sensitive comparison of the signed claim with the caller's fingerprint.
            if (payloadFingerprint != machineFingerprint)
            {
                return Invalid("La autorizacion offline no corresponde a este equipo.");
            }

            var policy = FindString(payloadRoot, "offline_policy");
            if (policy != "until_paid_until")
            {
                return Invalid("Politica offline no valida.");
            }

            var now = DateTimeOffset.UtcNow;
            // Example: if now is 10:00 and lastSeenUtc is 12:00, effectiveNow is 12:00. A null
            // lastSeenUtc gives now.
            var effectiveNow = Max(now, lastSeenUtc ?? now);
            var notBefore = ParseDate(FindString(payloadRoot, "not_before"));
            var paidUntil = ParseDate(FindString(payloadRoot, "paid_until"));

            // A missing or unparseable not_before skips this check, whereas paid_until below is
            // mandatory.
            if (notBefore.HasValue && effectiveNow < notBefore.Value)
            {
                return Invalid("La autorizacion offline aun no es valida.");
            }

            // An effectiveNow exactly equal to paid_until still passes; one tick later fails.
            if (!paidUntil.HasValue || effectiveNow > paidUntil.Value)
            {
                return Invalid("La licencia offline ha caducado.");
            }

            return new OfflineEntitlementResult(
                true,
                "active",
                "Licencia activa en modo offline.",
                paidUntil,
                effectiveNow);
        }
        catch
        {
            // Exceptions from decoding, parsing, key import or verification become a generic
            // invalid result instead of propagating.
            return Invalid("La autorizacion offline no se pudo verificar.");
        }
    }

    private static OfflineEntitlementResult Invalid(string message)
    {
        return new OfflineEntitlementResult(false, "invalid", message, null, null);
    }

    /// <summary>
    /// On a tie, returns a.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b)
    {
        return a >= b ? a : b;
    }

    /// <summary>
    /// Blank or unparseable text gives null. Parsing uses the current culture's formats, and
    /// results are normalised to UTC.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTimeOffset.TryParse(value, out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return null;
    }

    /// <summary>
    /// Returns the first property whose name matches ignoring case. Non-string values come back as
    /// raw JSON text, so the number 5 becomes "5" and true becomes "true". A non-object element
    /// makes EnumerateObject throw, and Verify catches that.
    /// </summary>
    private static string? FindString(JsonElement element, string name)
    {
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString()
                    : prop.Value.GetRawText();
            }
        }

        return null;
    }

    /// <summary>
    /// Restores the standard base64 alphabet and padding. A 6-character segment gets two '='
    /// because (4 - 6 % 4) % 4 = 2; an 8-character segment gets none.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }

}
