using System.Text.Json.Serialization;

namespace TordaVel.Licensing;

public enum LicenseStatusCode
{
    Trial,
    Activated,
    OfflineGrace,
    Unlicensed,
    Expired,
    DeviceLimitExceeded,
    Revoked,
    Invalid
}

public enum LicenseRefreshStatus
{
    Refreshed,
    Current,
    NotApplicable,
    Rejected,
    TransientFailure
}

/// <summary>
/// A device's hardware-independent identity, as a lowercase hexadecimal SHA-256 hash.
/// </summary>
public sealed record DeviceFingerprint(string Hash);

/// <summary>
/// A licence as the licensing service issued it for one device. The service signs every field
/// except <see cref="Signature"/> (see <see cref="LicenseClaimSignature"/>), so a claim cannot be
/// changed without the signature failing. The offline grace runs from the last online validation.
/// </summary>
public sealed record LicenseClaim
{
    public required string LicenseId { get; init; }

    public required string LicenseType { get; init; }

    public required string BillingType { get; init; }

    public required string DeviceFingerprintHash { get; init; }

    public int DeviceLimit { get; init; }

    public IReadOnlyList<LicensedFeature> Features { get; init; } = [];

    public DateTimeOffset IssuedAtUtc { get; init; }

    public DateTimeOffset LastValidatedAtUtc { get; init; }

    public TimeSpan OfflineGracePeriod { get; init; }

    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public DateTimeOffset? UpdatesUntilUtc { get; init; }

    public string Signature { get; init; } = string.Empty;

    [JsonIgnore]
    public DateTimeOffset OfflineGraceExpiresAtUtc => LastValidatedAtUtc + OfflineGracePeriod;
}

/// <summary>
/// What an evaluation grants: the plan and the features it lists.
/// </summary>
public sealed record LicenseEntitlement(
    string LicenseType,
    string BillingType,
    IReadOnlyCollection<LicensedFeature> Features)
{
    /// <summary>
    /// Trial mode grants the basic drawing tools only.
    /// </summary>
    public static LicenseEntitlement Trial { get; } = new("Trial", "None", [LicensedFeature.Wall]);

    public static LicenseEntitlement FromClaim(LicenseClaim claim) =>
        new(claim.LicenseType, claim.BillingType, claim.Features);
}

/// <summary>
/// The local view of the licence. Entitlement is null when nothing is granted.
/// </summary>
public sealed record LicenseEvaluation(
    LicenseStatusCode Status,
    bool IsUsable,
    string Message,
    LicenseEntitlement? Entitlement);

public sealed record LicenseActivationRequest(
    string LicenseKey,
    DeviceFingerprint DeviceFingerprint,
    string ApplicationVersion,
    string MachineName);

public sealed record LicenseDeactivationRequest(
    string LicenseId,
    DeviceFingerprint DeviceFingerprint);

/// <summary>
/// The answer to an activation or validation. Claim is set only on success, after its signature
/// was checked; Status carries the service's reason on failure (Revoked, DeviceLimitExceeded, ...).
/// </summary>
public sealed record LicenseActivationResult(
    bool Succeeded,
    LicenseStatusCode Status,
    string Message,
    LicenseClaim? Claim)
{
    public static LicenseActivationResult Failed(LicenseStatusCode status, string message) =>
        new(false, status, message, null);
}

public sealed record LicenseRefreshResult(LicenseRefreshStatus Status, string Message);
