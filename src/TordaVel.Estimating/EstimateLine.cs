/*
 * Keeps one priced line immutable; its direct cost is computed on each read, never stored.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed record EstimateLine(
    QuantityTakeoffCategory Category,
    string Trade,
    Guid? MaterialId,
    string MaterialSku,
    string Description,
    MeasurementUnit Unit,
    double Quantity,
    double WasteQuantity,
    decimal MaterialUnitCost,
    decimal LaborUnitCost,
    decimal EquipmentUnitCost,
    decimal MaterialCost,
    decimal LaborCost,
    decimal EquipmentCost,
    IReadOnlyCollection<QuantityTakeoffSource> Sources)
{
    /// <summary>
    /// Adds only the stored extended costs, with no unit-cost recalculation; e.g. 120 + 80 + 0
    /// gives 200.
    /// </summary>
    public decimal DirectCost => MaterialCost + LaborCost + EquipmentCost;
}
