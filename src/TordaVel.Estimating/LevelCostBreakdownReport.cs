using TordaVel.Materials;

namespace TordaVel.Estimating;

/// <summary>
/// A material quantity allocated to a specific level (or unassigned).
/// </summary>
/// <param name="LevelId">Identifier of the output level, or <see langword="null"/> for unassigned elements.</param>
/// <param name="LevelName">Name of the level, or a placeholder for unassigned.</param>
/// <param name="LevelNumber">Floor number, or 0 for unassigned.</param>
/// <param name="Category">Quantity category (Flooring, Framing, etc.).</param>
/// <param name="MaterialSku">SKU of the material.</param>
/// <param name="Description">Human-readable label for the quantity line.</param>
/// <param name="Unit">Unit of measurement.</param>
/// <param name="BaseQuantity">Net material quantity in <paramref name="Unit"/>.</param>
/// <param name="WasteQuantity">Additional waste allocation in <paramref name="Unit"/>.</param>
/// <param name="MaterialCost">Total cost including applicable markup, when pricing was available.</param>
public sealed record LevelQuantityAllocation(
    Guid? LevelId,
    string LevelName,
    int LevelNumber,
    QuantityTakeoffCategory Category,
    string MaterialSku,
    string Description,
    MeasurementUnit Unit,
    double BaseQuantity,
    double WasteQuantity,
    decimal? MaterialCost)
{
    /// <summary>Gets the combined base and waste quantity.</summary>
    public double TotalQuantity => BaseQuantity + WasteQuantity;
}

/// <summary>
/// Material cost total for a single output level.
/// </summary>
/// <param name="LevelId">Identifier of the output level, or <see langword="null"/> for unassigned.</param>
/// <param name="LevelName">Name of the level.</param>
/// <param name="LevelNumber">Floor number.</param>
/// <param name="ElementCount">Number of quantity lines attributed to this level.</param>
/// <param name="Total">Cost totals for the level.</param>
public sealed record LevelEstimateTotal(
    Guid? LevelId,
    string LevelName,
    int LevelNumber,
    int ElementCount,
    EstimateTotal Total);

/// <summary>
/// Per-level quantities and material cost totals aligned to output levels.
/// </summary>
/// <param name="Quantities">SKU-level quantity allocations per level.</param>
/// <param name="Estimates">Material cost totals per level, ordered with unassigned last.</param>
/// <param name="CurrencyCode">Currency for cost amounts.</param>
public sealed record LevelCostBreakdownReport(
    IReadOnlyList<LevelQuantityAllocation> Quantities,
    IReadOnlyList<LevelEstimateTotal> Estimates,
    string CurrencyCode);
