namespace TordaVel.Licensing;

public interface ILicenseFeatureAuthorizer
{
    bool IsAuthorized(LicenseEvaluation evaluation, LicensedFeature feature);
}

/// <summary>
/// A feature is granted only by a usable evaluation whose entitlement lists it, so trial mode
/// grants the basic drawing tools and nothing else.
/// </summary>
public sealed class LocalLicenseFeatureAuthorizer : ILicenseFeatureAuthorizer
{
    public bool IsAuthorized(LicenseEvaluation evaluation, LicensedFeature feature)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        return evaluation.IsUsable && evaluation.Entitlement?.Features.Contains(feature) == true;
    }
}
