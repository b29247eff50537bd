namespace TordaVel.Licensing;

/// <summary>
/// Used when no usable licensing service address is configured. It issues no claim: activation and
/// validation fail with a message, and deactivation has nothing to release.
/// </summary>
public sealed class LocalLicenseActivationClient : ILicenseActivationClient
{
    private const string DefaultMessage =
        "No licensing service is configured. Set a valid licensing service URL in License Settings to activate TordaVel.";

    private readonly string message;

    public LocalLicenseActivationClient(string? message)
    {
        this.message = string.IsNullOrWhiteSpace(message) ? DefaultMessage : message;
    }

    public Task<LicenseActivationResult> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.FromResult(LicenseActivationResult.Failed(LicenseStatusCode.Unlicensed, message));
    }

    public Task<LicenseActivationResult> ValidateAsync(LicenseClaim claim, DeviceFingerprint deviceFingerprint, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        return Task.FromResult(LicenseActivationResult.Failed(LicenseStatusCode.Invalid, message));
    }

    public Task DeactivateAsync(LicenseDeactivationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.CompletedTask;
    }
}
