/*
 * Settings a quantity takeoff runs with: the prefix that marks hand-entered quantities in custom
 * properties, and a waste factor per category for those quantities. ClassifyMaterial sorts a
 * catalog material into a takeoff category by its category code, or its parent code, compared
 * without case; codes with no matching category give Other.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed record QuantityTakeoffProfile(
    string CustomQuantityPrefix,
    IReadOnlyDictionary<QuantityTakeoffCategory, double> WasteFactors)
{
    private static readonly IReadOnlyDictionary<string, QuantityTakeoffCategory> categoriesByCode =
        new Dictionary<string, QuantityTakeoffCategory>(StringComparer.OrdinalIgnoreCase)
        {
            ["FRAMING"] = QuantityTakeoffCategory.Studs,
            ["DRYWALL"] = QuantityTakeoffCategory.Drywall,
            ["INSULATION"] = QuantityTakeoffCategory.Insulation,
            ["ROOFING"] = QuantityTakeoffCategory.Roofing,
            ["CONCRETE"] = QuantityTakeoffCategory.Concrete,
            ["REBAR"] = QuantityTakeoffCategory.Rebar,
            ["FASTENER"] = QuantityTakeoffCategory.Fasteners,
            ["PAINT"] = QuantityTakeoffCategory.Paint,
            ["DOOR"] = QuantityTakeoffCategory.Doors,
            ["WINDOW"] = QuantityTakeoffCategory.Windows,
            ["FLOORING"] = QuantityTakeoffCategory.Flooring,
            ["SIDING"] = QuantityTakeoffCategory.Siding,
            ["TRIM"] = QuantityTakeoffCategory.Trim,
            ["SEALANT"] = QuantityTakeoffCategory.Sealants,
            ["FLASHING"] = QuantityTakeoffCategory.Flashing
        };

    /// <summary>
    /// Custom quantities are read from properties named "Takeoff.Category.Unit".
    /// </summary>
    public static QuantityTakeoffProfile ResidentialDefault { get; } = new(
        "Takeoff",
        new Dictionary<QuantityTakeoffCategory, double>
        {
            [QuantityTakeoffCategory.Studs] = 0.10,
            [QuantityTakeoffCategory.Plates] = 0.10,
            [QuantityTakeoffCategory.Drywall] = 0.12,
            [QuantityTakeoffCategory.Insulation] = 0.05,
            [QuantityTakeoffCategory.Roofing] = 0.10,
            [QuantityTakeoffCategory.Siding] = 0.10,
            [QuantityTakeoffCategory.Flooring] = 0.08,
            [QuantityTakeoffCategory.Concrete] = 0.05,
            [QuantityTakeoffCategory.Gravel] = 0.10,
            [QuantityTakeoffCategory.Fill] = 0.10
        });

    /// <summary>
    /// A category without an entry has no waste.
    /// </summary>
    public double ResolveWasteFactor(QuantityTakeoffCategory category) =>
        WasteFactors.TryGetValue(category, out var factor) ? factor : 0d;

    public static QuantityTakeoffCategory ClassifyMaterial(MaterialDefinition material)
    {
        ArgumentNullException.ThrowIfNull(material);
        if (categoriesByCode.TryGetValue(material.Category.Code, out var category))
        {
            return category;
        }

        return material.Category.ParentCode is { } parentCode &&
               categoriesByCode.TryGetValue(parentCode, out var parentCategory)
            ? parentCategory
            : QuantityTakeoffCategory.Other;
    }
}
