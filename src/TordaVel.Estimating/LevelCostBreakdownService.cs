/*
 * Splits a priced takeoff and an estimate across building levels. Each takeoff or estimate line is
 * divided among levels in proportion to the quantities of its source elements, using each
 * element's level. Quantity allocations and per-level direct costs come from those fractions.
 * Project-wide sales tax, markup and profit are then shared out by each level's portion of the
 * project direct cost. Lines whose elements have no known level go to an unassigned bucket.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

public sealed class LevelCostBreakdownService
{
    /// <summary>
    /// The default value is all zeros, so adding to a missing dictionary entry starts from zero.
    /// </summary>
    private readonly record struct DirectCosts(decimal Material, decimal Labor, decimal Equipment)
    {
        public decimal Direct => Material + Labor + Equipment;
        public static DirectCosts operator +(DirectCosts left, DirectCosts right)
            => new(
                left.Material + right.Material,
                left.Labor + right.Labor,
                left.Equipment + right.Equipment);
    }

    public LevelCostBreakdownReport Create(
        IEnumerable<BuildingLevel> levels,
        IEnumerable<BuildingElement> elements,
        QuantityTakeoffReport takeoff,
        EstimateReport estimate)
    {
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(takeoff);
        ArgumentNullException.ThrowIfNull(estimate);

        // Duplicate level or element ids make ToDictionary throw.
        var levelById = levels.ToDictionary(static level => level.Id);
        var elementArray = elements.ToArray();
        var elementLevel = elementArray.ToDictionary(
            static element => element.Id,
            static element => element.LevelId);

        var allocations = takeoff.Lines
            .SelectMany(line => AllocateQuantity(line, elementLevel, levelById))
            .OrderBy(allocation => IsUnassigned(allocation.LevelId, levelById))
            .ThenBy(static allocation => allocation.LevelNumber)
            .ThenBy(static allocation => allocation.Category)
            .ThenBy(static allocation => allocation.MaterialSku, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Dictionary keys cannot be null, so Guid.Empty stands for the unassigned bucket here and
        // is turned back into null below.
        var costsByLevel = new Dictionary<Guid, DirectCosts>();
        foreach (var line in estimate.Lines)
        {
            foreach (var (levelId, fraction) in SourceFractions(line.Sources, elementLevel))
            {
                var levelKey = levelId ?? Guid.Empty;
                costsByLevel.TryGetValue(levelKey, out var current);
                costsByLevel[levelKey] = current + new DirectCosts(
                    line.MaterialCost * fraction,
                    line.LaborCost * fraction,
                    line.EquipmentCost * fraction);
            }
        }

        // This ensures the report always has at least one totals row, even with no estimate lines.
        if (costsByLevel.Count == 0)
        {
            costsByLevel[Guid.Empty] = default;
        }

        var projectDirect = estimate.ProjectTotal.DirectCost;
        var totals = costsByLevel.Select(pair =>
        {
            var levelId = pair.Key == Guid.Empty ? (Guid?)null : pair.Key;
            var description = Describe(levelId, levelById);
            // For example, a level direct cost of 40,000 out of 100,000, with 15,000 of tax,
            // markup and profit, receives 6,000. A zero project direct cost gives no share.
            var markupFraction = projectDirect == 0 ? 0m : pair.Value.Direct / projectDirect;
            return new LevelEstimateTotal(
                levelId,
                description.Name,
                description.Number,
                elementArray.Count(element => element.LevelId == levelId),
                new EstimateTotal(
                    pair.Value.Material,
                    pair.Value.Labor,
                    pair.Value.Equipment,
                    estimate.ProjectTotal.SalesTax * markupFraction,
                    estimate.ProjectTotal.Markup * markupFraction,
                    estimate.ProjectTotal.Profit * markupFraction,
                    pair.Value.Direct
                        + ((estimate.ProjectTotal.SalesTax
                            + estimate.ProjectTotal.Markup
                            + estimate.ProjectTotal.Profit)
                            * markupFraction)));
        })
        .OrderBy(total => IsUnassigned(total.LevelId, levelById))
        .ThenBy(static total => total.LevelNumber)
        .ThenBy(static total => total.LevelName, StringComparer.OrdinalIgnoreCase)
        .ToArray();

        return new LevelCostBreakdownReport(
            allocations,
            totals,
            estimate.CurrencyCode);
    }

    /// <summary>
    /// Both base and waste quantities are scaled by the level's fraction. For example, 100 base and
    /// 10 waste at a fraction of 0.25 and a cost of 2 give 27.5, 2.5 and a cost of 60. The cost is
    /// null when the line has no unit cost.
    /// </summary>
    private static IEnumerable<LevelQuantityAllocation> AllocateQuantity(
        QuantityTakeoffLine line,
        IReadOnlyDictionary<Guid, Guid?> elementLevel,
        IReadOnlyDictionary<Guid, BuildingLevel> levelById)
    {
        foreach (var (levelId, fraction) in SourceFractions(line.Sources, elementLevel))
        {
            var (name, number) = Describe(levelId, levelById);
            var baseQuantity = line.BaseQuantity * (double)fraction;
            var wasteQuantity = line.WasteQuantity * (double)fraction;
            yield return new LevelQuantityAllocation(
                levelId,
                name,
                number,
                line.Category,
                line.MaterialSku,
                line.Description,
                line.Unit,
                baseQuantity,
                wasteQuantity,
                line.UnitCost is { } unitCost
                    ? (decimal)(baseQuantity + wasteQuantity) * unitCost
                    : null);
        }
    }

    /// <summary>
    /// Sources whose element is unknown go to the null level, and negative quantities weigh zero.
    /// Weights of 30 and 10 give 0.75 and 0.25. If every weight is zero the split is equal. The
    /// last level takes the remainder, so the fractions always sum to exactly 1.
    /// </summary>
    private static IReadOnlyList<(Guid? LevelId, decimal Fraction)> SourceFractions(
        IReadOnlyCollection<QuantityTakeoffSource> sources,
        IReadOnlyDictionary<Guid, Guid?> elementLevel)
    {
        var weighted = sources
            .GroupBy(source => elementLevel.TryGetValue(source.ElementId, out var levelId)
                ? levelId
                : (Guid?)null)
            .Select(group => (
                LevelId: group.Key,
                Weight: group.Sum(source => Math.Max(0, source.BaseQuantity + source.WasteQuantity))))
            .ToArray();

        if (weighted.Length == 0)
        {
            // With no sources, the whole line goes to the unassigned level.
            return [(null, 1)];
        }

        var totalWeight = weighted.Sum(item => item.Weight);
        var result = new List<(Guid? LevelId, decimal Fraction)>(weighted.Length);
        var consumed = 0m;
        for (var index = 0; index < weighted.Length; index++)
        {
            var fraction = index == weighted.Length - 1
                ? 1 - consumed
                : totalWeight <= 0
                    ? 1m / weighted.Length
                    : (decimal)(weighted[index].Weight / totalWeight);
            result.Add((weighted[index].LevelId, fraction));
            consumed += fraction;
        }

        return result;
    }

    /// <summary>
    /// A null or unknown level id is reported as Unassigned with number 0, and it sorts after
    /// every real level.
    /// </summary>
    private static (string Name, int Number) Describe(
        Guid? levelId,
        IReadOnlyDictionary<Guid, BuildingLevel> levelById)
        => levelId is { } id && levelById.TryGetValue(id, out var level)
            ? (level.Name, level.LevelNumber)
            : ("Unassigned", 0);

    private static bool IsUnassigned(Guid? levelId, IReadOnlyDictionary<Guid, BuildingLevel> levelById)
        => levelId is not { } id || !levelById.ContainsKey(id);
}
