/*
 * Carries a finished estimate: the priced lines, their totals, and any takeoff quantities that
 * stayed unpriced.
 */
namespace TordaVel.Estimating;

/// <summary>
/// Totals come grouped three ways: by trade, by room and for the whole project.
/// </summary>
public sealed record EstimateReport(
    string ScenarioName,
    string CurrencyCode,
    DateTimeOffset CreatedAt,
    IReadOnlyCollection<EstimateLine> Lines,
    IReadOnlyCollection<EstimateTradeTotal> TradeTotals,
    IReadOnlyCollection<EstimateRoomTotal> RoomTotals,
    EstimateTotal ProjectTotal,
    IReadOnlyCollection<QuantityTakeoffLine> UnpricedLines);
