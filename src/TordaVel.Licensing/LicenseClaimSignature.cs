using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TordaVel.Licensing;

/// <summary>
/// Claims are signed by the licensing service with HMAC-SHA256 under the claim signing secret. The
/// signed text is the claim's canonical JSON: the fields below in this order, features as sorted
/// names, times as Unix seconds, the grace period in whole seconds, no white space. The signature
/// is the lowercase hexadecimal MAC.
/// </summary>
public static class LicenseClaimSignature
{
    public static string CanonicalJson(LicenseClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        return JsonSerializer.Serialize(new
        {
            licenseId = claim.LicenseId,
            licenseType = claim.LicenseType,
            billingType = claim.BillingType,
            deviceFingerprintHash = claim.DeviceFingerprintHash,
            deviceLimit = claim.DeviceLimit,
            features = claim.Features.Select(feature => feature.ToString()).Distinct().Order(StringComparer.Ordinal).ToArray(),
            issuedAt = claim.IssuedAtUtc.ToUnixTimeSeconds(),
            lastValidatedAt = claim.LastValidatedAtUtc.ToUnixTimeSeconds(),
            offlineGraceSeconds = (long)claim.OfflineGracePeriod.TotalSeconds,
            expiresAt = claim.ExpiresAtUtc?.ToUnixTimeSeconds(),
            updatesUntil = claim.UpdatesUntilUtc?.ToUnixTimeSeconds()
        });
    }

    public static string Compute(LicenseClaim claim, string secret)
    {
        ArgumentException.ThrowIfNullOrEmpty(secret);
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(CanonicalJson(claim)));
        return Convert.ToHexString(mac).ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when the claim's signature matches one of the secrets. Blank secrets are skipped, so
    /// an empty list verifies nothing.
    /// </summary>
    public static bool IsValid(LicenseClaim claim, IEnumerable<string> secrets)
    {
        ArgumentNullException.ThrowIfNull(claim);
        var actual = Encoding.ASCII.GetBytes((claim.Signature ?? string.Empty).Trim().ToLowerInvariant());
        return secrets
            .Where(secret => !string.IsNullOrWhiteSpace(secret))
            .Any(secret => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(Compute(claim, secret)),
                actual));
    }
}
