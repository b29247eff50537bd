/*
 * Trade and room totals each wrap the same cost breakdown record, paired with their grouping key.
 */
namespace TordaVel.Estimating;

public sealed record EstimateTotal(
    decimal MaterialCost,
    decimal LaborCost,
    decimal EquipmentCost,
    decimal SalesTax,
    decimal Markup,
    decimal Profit,
    decimal Total)
{
    /// <summary>
    /// Excludes tax, markup and profit; Total is stored, not derived here.
    /// </summary>
    public decimal DirectCost => MaterialCost + LaborCost + EquipmentCost;
}

public sealed record EstimateTradeTotal(
    string Trade,
    EstimateTotal Total);

public sealed record EstimateRoomTotal(
    Guid RoomId,
    string RoomName,
    EstimateTotal Total);
