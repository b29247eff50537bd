using TordaVel.Licensing;

namespace TordaVel.Tests.Licensing;

internal static class LicenseTestClaims
{
    /// <summary>
    /// A secret made up for these tests only; the service and the client are both given it.
    /// </summary>
    public const string TestSecret = "test-only-claim-secret";

    public static string ThisDevice => new DefaultDeviceFingerprintProvider().GetFingerprint().Hash;

    /// <summary>
    /// A claim for this device, validated an hour ago, granting estimating, signed with the test
    /// secret.
    /// </summary>
    public static LicenseClaim Signed(Func<LicenseClaim, LicenseClaim>? change = null)
    {
        var now = DateTimeOffset.UtcNow;
        var claim = new LicenseClaim
        {
            LicenseId = "LIC-TEST-1",
            LicenseType = "Professional",
            BillingType = "Annual",
            DeviceFingerprintHash = ThisDevice,
            DeviceLimit = 2,
            Features = [LicensedFeature.Wall, LicensedFeature.Estimating],
            IssuedAtUtc = now.AddDays(-30),
            LastValidatedAtUtc = now.AddHours(-1),
            OfflineGracePeriod = TimeSpan.FromDays(14),
            ExpiresAtUtc = now.AddDays(300)
        };
        claim = change?.Invoke(claim) ?? claim;
        return claim with { Signature = LicenseClaimSignature.Compute(claim, TestSecret) };
    }

    public static string TempClaimPath() =>
        Path.Combine(Path.GetTempPath(), "tordavel-tests", Guid.NewGuid().ToString("N"), "license-claim.json");
}
