namespace TordaVel.Licensing;

public interface ILicenseRefreshService
{
    Task<LicenseRefreshResult> RefreshAsync(bool force = true, CancellationToken cancellationToken = default);
}

/// <summary>
/// Validates the stored claim with the licensing service. Without a claim there is nothing to
/// validate. Unless forced, a claim validated within the online validation interval is left
/// alone. A renewed claim replaces the stored one; a refusal removes it, so a revoked licence
/// stops working; an outage keeps it, and the offline grace runs on.
/// </summary>
public sealed class LicenseRefreshService : ILicenseRefreshService
{
    private readonly ILicenseClaimStore claimStore;
    private readonly ILicenseActivationClient activationClient;
    private readonly IDeviceFingerprintProvider fingerprintProvider;

    public LicenseRefreshService(
        ILicenseClaimStore claimStore,
        ILicenseActivationClient activationClient,
        IDeviceFingerprintProvider fingerprintProvider)
    {
        this.claimStore = claimStore ?? throw new ArgumentNullException(nameof(claimStore));
        this.activationClient = activationClient ?? throw new ArgumentNullException(nameof(activationClient));
        this.fingerprintProvider = fingerprintProvider ?? throw new ArgumentNullException(nameof(fingerprintProvider));
    }

    public async Task<LicenseRefreshResult> RefreshAsync(bool force = true, CancellationToken cancellationToken = default)
    {
        var claim = await claimStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (claim is null)
        {
            return new LicenseRefreshResult(
                LicenseRefreshStatus.NotApplicable,
                "No license claim is installed. TordaVel is running in trial mode.");
        }

        var now = DateTimeOffset.UtcNow;
        if (!force && claim.LastValidatedAtUtc <= now && now < claim.LastValidatedAtUtc + LocalLicenseService.OnlineValidationInterval)
        {
            return new LicenseRefreshResult(LicenseRefreshStatus.Current, "License validation is current.");
        }

        LicenseActivationResult result;
        try
        {
            result = await activationClient
                .ValidateAsync(claim, fingerprintProvider.GetFingerprint(), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new LicenseRefreshResult(LicenseRefreshStatus.TransientFailure, exception.Message);
        }

        if (!result.Succeeded || result.Claim is null)
        {
            await claimStore.ClearAsync(cancellationToken).ConfigureAwait(false);
            return new LicenseRefreshResult(LicenseRefreshStatus.Rejected, result.Message);
        }

        await claimStore.SaveAsync(result.Claim, cancellationToken).ConfigureAwait(false);
        return new LicenseRefreshResult(LicenseRefreshStatus.Refreshed, result.Message);
    }
}
