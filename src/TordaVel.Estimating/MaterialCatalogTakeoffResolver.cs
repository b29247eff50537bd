/*
 * Prices quantity takeoff lines from a material catalog and returns a new report, leaving the
 * input report untouched. Each line is matched by SKU first. If that fails, it takes the best
 * catalog material of the same or a related takeoff category. A matched line takes the material's
 * identity, currency and a unit cost converted to the line's measurement unit. The result must
 * carry a single currency. Lines are regrouped into sections by category.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public static class MaterialCatalogTakeoffResolver
{
    public static QuantityTakeoffReport Resolve(
        QuantityTakeoffReport report,
        IEnumerable<MaterialDefinition> catalog)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(catalog);

        var materials = catalog.ToArray();
        // SKUs are compared case-insensitively, and when the catalog repeats a SKU the first one
        // in catalog order wins.
        var bySku = materials
            .GroupBy(
                static material => material.Sku,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                static group => group.Key,
                static group => group.First(),
                StringComparer.OrdinalIgnoreCase);

        // A line with no SKU match and no category fallback is kept as it was. A matched material
        // that cannot price the line's unit still replaces the line, but its unit cost becomes
        // null.
        var lines = report.Lines
            .Select(line => (bySku.GetValueOrDefault(line.MaterialSku)
                ?? FindCategoryMaterial(line, materials)) is { } material
                    ? new QuantityTakeoffLine(
                        line.Category,
                        material.Id,
                        material.Sku,
                        material.Description,
                        line.Unit,
                        line.BaseQuantity,
                        line.WasteQuantity,
                        material.CurrencyCode,
                        ResolveUnitCost(material, line.Unit),
                        line.Sources)
                    : line)
            .ToArray();

        // Unmatched lines keep their own currency, so they also count toward this check.
        var currencies = lines
            .Select(static line => line.CurrencyCode)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (currencies.Length > 1)
        {
            throw new InvalidOperationException("Resolved material definitions contain multiple currencies.");
        }

        // With no lines the report's own currency is kept. Sections follow the category enum's
        // order.
        return new QuantityTakeoffReport(
            report.CreatedAt,
            currencies.SingleOrDefault() ?? report.CurrencyCode,
            lines
                .GroupBy(static line => line.Category)
                .OrderBy(static group => group.Key)
                .Select(group => new QuantityTakeoffSection(
                    group.Key,
                    group.ToArray()))
                .ToArray());
    }

    /// <summary>
    /// Candidates that can price the unit come first, then exact-category matches ahead of related
    /// ones, then SKU order, so the pick is deterministic. Returns null when no material falls in
    /// an accepted category.
    /// </summary>
    private static MaterialDefinition? FindCategoryMaterial(
        QuantityTakeoffLine line,
        IReadOnlyCollection<MaterialDefinition> materials)
    {
        var acceptedCategories = RelatedCategories(line.Category);
        return materials
            .Select(material => new
            {
                Material = material,
                Category = QuantityTakeoffProfile.ClassifyMaterial(material)
            })
            .Where(candidate => acceptedCategories.Contains(candidate.Category))
            .OrderByDescending(candidate => CanPrice(candidate.Material, line.Unit))
            .ThenByDescending(candidate => candidate.Category == line.Category)
            .ThenBy(candidate => candidate.Material.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => candidate.Material)
            .FirstOrDefault();
    }

    private static IReadOnlySet<QuantityTakeoffCategory> RelatedCategories(
        QuantityTakeoffCategory category)
    {
        // Joists and rafters may be priced from stud stock; every other category accepts only
        // itself.
        return category switch
        {
            QuantityTakeoffCategory.Joists or QuantityTakeoffCategory.Rafters => new HashSet<QuantityTakeoffCategory>
            {
                category,
                QuantityTakeoffCategory.Studs
            },
            _ => new HashSet<QuantityTakeoffCategory> { category }
        };
    }

    private static bool CanPrice(
        MaterialDefinition material,
        MeasurementUnit unit)
        => Matches(material.Unit, unit)
            || material.Coverage is { } coverage && coverage.Unit == unit;

    /// <summary>
    /// A direct unit match takes precedence over coverage. For example, a cost of 30 covering 10
    /// square feet gives 3 per square foot. Returns null when neither applies.
    /// </summary>
    private static decimal? ResolveUnitCost(
        MaterialDefinition material,
        MeasurementUnit unit)
    {
        if (Matches(material.Unit, unit))
        {
            return material.UnitCost;
        }

        if (material.Coverage is { } coverage && coverage.Unit == unit)
        {
            return material.UnitCost / (decimal)coverage.Quantity;
        }

        return null;
    }

    /// <summary>
    /// Unit kinds not listed here never match a measurement unit.
    /// </summary>
    private static bool Matches(MaterialUnit materialUnit, MeasurementUnit measurementUnit)
        => materialUnit switch
        {
            MaterialUnit.Each => measurementUnit == MeasurementUnit.Each,
            MaterialUnit.LinearMeter => measurementUnit == MeasurementUnit.LinearMeter,
            MaterialUnit.SquareMeter => measurementUnit == MeasurementUnit.SquareMeter,
            MaterialUnit.CubicMeter => measurementUnit == MeasurementUnit.CubicMeter,
            MaterialUnit.Kilogram => measurementUnit == MeasurementUnit.Kilogram,
            _ => false
        };
}
