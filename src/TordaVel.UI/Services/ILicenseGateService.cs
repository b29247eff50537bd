/*
 * Checks asynchronously whether a licensed feature may be used, giving a readable feature name.
 */
using TordaVel.Licensing;

namespace TordaVel.UI.Services;

public interface ILicenseGateService
{
    Task<bool> EnsureAccessAsync(LicensedFeature feature, string featureName);
}
