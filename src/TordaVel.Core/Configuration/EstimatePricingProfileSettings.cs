namespace TordaVel.Core.Configuration;

/// <summary>
/// A pricing profile as stored in settings and in pricing profile files. Empty lists and a zero
/// margin mean "use the default pricing scenario".
/// </summary>
public sealed record EstimatePricingProfileSettings
{
    public string Name { get; init; } = string.Empty;

    public Guid? PreferredSupplierId { get; init; }

    public string? PreferredSupplierName { get; init; }

    public decimal ProfitMarginRate { get; init; }

    public IReadOnlyList<EstimateRateSetting> LaborRates { get; init; } = [];

    public IReadOnlyList<EstimateRateSetting> EquipmentRates { get; init; } = [];

    public IReadOnlyList<EstimateWasteSetting> DefaultWasteFactors { get; init; } = [];
}

/// <summary>
/// Category and Unit hold enum names (takeoff category, measurement unit) as text.
/// </summary>
public sealed record EstimateRateSetting
{
    public string Category { get; init; } = string.Empty;

    public string Unit { get; init; } = string.Empty;

    public decimal UnitCost { get; init; }

    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// WasteFactor is a fraction from 0 to 1.
/// </summary>
public sealed record EstimateWasteSetting
{
    public string Category { get; init; } = string.Empty;

    public double WasteFactor { get; init; }
}
