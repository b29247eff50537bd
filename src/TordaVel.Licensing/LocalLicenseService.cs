namespace TordaVel.Licensing;

public interface ILicenseService
{
    Task<LicenseEvaluation> GetCurrentLicenseAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Evaluates the stored claim on this device. No claim: Trial, usable, basic drawing tools only.
/// A claim counts only while its signature verifies with one of the accepted claim secrets, it is bound to this device's fingerprint, not expired and within its
/// offline grace; once its online validation is older than <see cref="OnlineValidationInterval"/>
/// it runs on offline grace. A clock set before the claim's last validation invalidates it.
/// </summary>
public sealed class LocalLicenseService : ILicenseService
{
    /// <summary>
    /// How long an online validation stays current before the next refresh calls the service.
    /// </summary>
    public static TimeSpan OnlineValidationInterval { get; } = TimeSpan.FromDays(1);

    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);

    private readonly ILicenseClaimStore claimStore;
    private readonly IDeviceFingerprintProvider fingerprintProvider;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>> acceptedClaimSecrets;

    public LocalLicenseService(
        ILicenseClaimStore claimStore,
        IDeviceFingerprintProvider fingerprintProvider,
        Func<CancellationToken, Task<IReadOnlyList<string>>> acceptedClaimSecrets)
    {
        this.claimStore = claimStore ?? throw new ArgumentNullException(nameof(claimStore));
        this.fingerprintProvider = fingerprintProvider ?? throw new ArgumentNullException(nameof(fingerprintProvider));
        this.acceptedClaimSecrets = acceptedClaimSecrets ?? throw new ArgumentNullException(nameof(acceptedClaimSecrets));
    }

    public async Task<LicenseEvaluation> GetCurrentLicenseAsync(CancellationToken cancellationToken = default)
    {
        var claim = await claimStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (claim is null)
        {
            return new LicenseEvaluation(
                LicenseStatusCode.Trial,
                true,
                "TordaVel is running in trial mode. Basic drawing tools are available; activate a license for full access.",
                LicenseEntitlement.Trial);
        }

        if (!LicenseClaimSignature.IsValid(claim, await acceptedClaimSecrets(cancellationToken).ConfigureAwait(false)))
        {
            return Refused(LicenseStatusCode.Invalid, "The installed license is not signed by the licensing service.");
        }

        if (!string.Equals(claim.DeviceFingerprintHash, fingerprintProvider.GetFingerprint().Hash, StringComparison.OrdinalIgnoreCase))
        {
            return Refused(LicenseStatusCode.Invalid, "The installed license was issued for another device.");
        }

        var now = DateTimeOffset.UtcNow;
        if (now + ClockTolerance < claim.LastValidatedAtUtc)
        {
            return Refused(LicenseStatusCode.Invalid, "The system clock is earlier than the license's last validation.");
        }

        if (claim.ExpiresAtUtc is { } expiresAt && now >= expiresAt)
        {
            return Refused(LicenseStatusCode.Expired, $"The license expired on {expiresAt.UtcDateTime:yyyy-MM-dd} UTC.");
        }

        if (now > claim.OfflineGraceExpiresAtUtc)
        {
            return Refused(
                LicenseStatusCode.Expired,
                $"The license has not been validated online since {claim.LastValidatedAtUtc.UtcDateTime:yyyy-MM-dd} UTC and its offline grace period has ended. Connect to the internet and refresh the license status.");
        }

        if (now > claim.LastValidatedAtUtc + OnlineValidationInterval)
        {
            return new LicenseEvaluation(
                LicenseStatusCode.OfflineGrace,
                true,
                $"License validation is overdue. Offline grace ends {claim.OfflineGraceExpiresAtUtc.UtcDateTime:yyyy-MM-dd HH:mm} UTC.",
                LicenseEntitlement.FromClaim(claim));
        }

        return new LicenseEvaluation(
            LicenseStatusCode.Activated,
            true,
            "TordaVel license is active.",
            LicenseEntitlement.FromClaim(claim));
    }

    private static LicenseEvaluation Refused(LicenseStatusCode status, string message) =>
        new(status, false, message, null);
}
