namespace TordaVel.Core.Configuration;

/// <summary>
/// Application settings, stored as JSON by the settings store and inside each saved project.
/// Changes are made with "with" copies. Rates are fractions, so 0.0825 is 8.25 %. A blank
/// licensing URL means the built-in licensing service.
/// </summary>
public sealed record AppSettings
{
    public string Theme { get; init; } = "Dark";

    public bool RestorePreviousSession { get; init; } = true;

    public TimeSpan AutoSaveInterval { get; init; } = TimeSpan.FromMinutes(5);

    public UnitDisplaySystem UnitDisplaySystem { get; init; } = UnitDisplaySystem.Imperial;

    public bool EnablePlumbingFeatures { get; init; } = true;

    public decimal EstimateSalesTaxRate { get; init; } = 0.0825m;

    public decimal EstimateMarkupRate { get; init; } = 0.10m;

    public EstimatePricingProfileSettings EstimatePricingProfile { get; init; } = new();

    public StructuralAnalysisProfileSettings StructuralAnalysisProfile { get; init; } =
        StructuralAnalysisProfileSettings.ResidentialDefault;

    public string LicensingServiceBaseUrl { get; init; } = string.Empty;

    public string LicensingClaimSecret { get; init; } = string.Empty;
}
