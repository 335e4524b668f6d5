/*
 * Checks that OfflineEntitlementVerifier.Verify rejects a missing, malformed, forged, unknown-key
 * or undecodable entitlement, each with its own message, and always reports status "invalid",
 * Valid false and no paid-until date.
 */
using System.Text;
using Xunit;

namespace VideoLoopCutter.Tests;

public sealed class OfflineEntitlementVerifierTests
{
    private const string Fingerprint = "fingerprint";

    [Fact]
    public void ForgedOrMalformedEntitlementsAreRejected()
    {
        var header = Encode("{\"alg\":\"EdDSA\",\"typ\":\"FENTETRO-PAID-OFFLINE-ENTITLEMENT\",\"kid\":\"offline-2026-01\"}");
        var payload = Encode("{\"product_slug\":\"fentetro-video\",\"machine_fingerprint_hash\":\"fingerprint\",\"offline_policy\":\"until_paid_until\",\"paid_until\":\"2099-01-01T00:00:00Z\"}");
        // 64 zero bytes, in base64 without padding, act as a signature that cannot match the
        // header and payload.
        var forgedSignature = Convert.ToBase64String(new byte[64]).TrimEnd('=');
        var unknownKeyHeader = Encode("{\"alg\":\"EdDSA\",\"typ\":\"FENTETRO-PAID-OFFLINE-ENTITLEMENT\",\"kid\":\"made-up\"}");

        AssertRejected(null, "No hay autorizacion offline guardada.");
        AssertRejected("not-a-token", "Formato de autorizacion offline no valido.");
        AssertRejected($"{header}.{payload}.{forgedSignature}", "La autorizacion offline esta manipulada o no es valida.");
        // This uses the same forged signature but an unknown kid, so the different message shows
        // that the key lookup is what fails.
        AssertRejected($"{unknownKeyHeader}.{payload}.{forgedSignature}", "Clave publica offline no reconocida.");
        // "%%%" is not valid base64url, so decoding the payload fails.
        AssertRejected($"{header}.%%%.{forgedSignature}", "La autorizacion offline no se pudo verificar.");
    }

    private static void AssertRejected(string? certificate, string message)
    {
        var result = OfflineEntitlementVerifier.Verify(certificate, Fingerprint, null);
        Assert.False(result.Valid);
        Assert.Equal("invalid", result.Status);
        Assert.Equal(message, result.Message);
        Assert.Null(result.PaidUntil);
    }

    /// <summary>
    /// Produces unpadded base64url, where '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Encode(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
