namespace TordaVel.Licensing;

public interface ILicenseActivationClient
{
    Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks the service whether a stored claim still holds. A success carries a renewed claim.
    /// Network failures throw.
    /// </summary>
    Task<LicenseActivationResult> ValidateAsync(LicenseClaim claim, DeviceFingerprint deviceFingerprint, CancellationToken cancellationToken = default);

    Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken = default);
}
