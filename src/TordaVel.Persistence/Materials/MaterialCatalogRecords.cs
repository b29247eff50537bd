/*
 * Entity rows of the normalized material catalog, one class per table that TordaVelDbContext maps
 * and the NormalizedMaterialCatalog migration creates. Enum values are stored as their integers,
 * prices as whole millionths, and keys are set once when a row is created.
 */
namespace TordaVel.Persistence.Materials;

public sealed class MasterMaterialRecord
{
    public Guid MaterialId { get; init; }
    public required string MaterialNumber { get; set; }
    public required string Category { get; set; }
    public required string SubCategory { get; set; }
    public required string Name { get; set; }
    public required string Description { get; set; }
    public required string MaterialType { get; set; }
    public int Unit { get; set; }
    public double? CoverageQuantity { get; set; }
    public int? CoverageUnit { get; set; }
    public double? DensityKgPerCubicMeter { get; set; }
    public double? WeightKgPerUnit { get; set; }
    public double WasteFactor { get; set; }
    public double? RValue { get; set; }
    public string? FireRating { get; set; }
    public int IndoorOutdoor { get; set; }
    public int MoistureResistance { get; set; }
    public string? Color { get; set; }
    public string? Finish { get; set; }
    public double? LengthMeters { get; set; }
    public double? WidthMeters { get; set; }
    public double? HeightMeters { get; set; }
    public double? ThicknessMeters { get; set; }
    public double? DiameterMeters { get; set; }
    public string? PressureRating { get; set; }
    public string? Schedule { get; set; }
    public double? Voltage { get; set; }
    public double? Amperage { get; set; }
    public double? Btu { get; set; }
    public double? FlowRate { get; set; }
    public string? InstallationMethod { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? Upc { get; set; }
    public string? Notes { get; set; }
}

public sealed class SupplierRecord
{
    public Guid SupplierId { get; init; }
    public required string SupplierName { get; set; }
    public string? Website { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
}

public sealed class SupplierMaterialRecord
{
    public Guid SupplierMaterialId { get; init; }
    public Guid SupplierId { get; set; }
    public Guid MasterMaterialId { get; set; }
    public required string SupplierSku { get; set; }
    public required string SupplierDescription { get; set; }
    public double PackageQuantity { get; set; }
    public int PackageUnit { get; set; }
    public long UnitPriceMicros { get; set; }
    public DateTimeOffset LastUpdated { get; set; }
    public string? Availability { get; set; }
    public string? SupplierUrl { get; set; }
}

public sealed class MaterialAssemblyRecord
{
    public Guid AssemblyId { get; init; }
    public required string AssemblyName { get; set; }
    public required string Category { get; set; }
    public required string Description { get; set; }
}

public sealed class MaterialAssemblyComponentRecord
{
    public Guid AssemblyId { get; init; }
    public Guid MasterMaterialId { get; init; }
    public required string QuantityFormula { get; set; }
    public double WasteFactor { get; set; }
}
