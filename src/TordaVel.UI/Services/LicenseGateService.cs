using TordaVel.Licensing;

namespace TordaVel.UI.Services;

/// <summary>
/// Grants a feature only when the current licence evaluation authorizes it. Callers block on the
/// result from the UI thread, so the evaluation runs on the thread pool and never resumes on the
/// caller's context.
/// </summary>
public sealed class LicenseGateService : ILicenseGateService
{
    private readonly ILicenseService licenseService;
    private readonly ILicenseFeatureAuthorizer featureAuthorizer;

    public LicenseGateService(ILicenseService licenseService, ILicenseFeatureAuthorizer featureAuthorizer)
    {
        this.licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        this.featureAuthorizer = featureAuthorizer ?? throw new ArgumentNullException(nameof(featureAuthorizer));
    }

    public async Task<bool> EnsureAccessAsync(LicensedFeature feature, string featureName)
    {
        var evaluation = await Task.Run(() => licenseService.GetCurrentLicenseAsync()).ConfigureAwait(false);
        return featureAuthorizer.IsAuthorized(evaluation, feature);
    }
}
