/*
 * Groups the available stock with saw kerf and reusable-offcut thresholds; the defaults are
 * one-eighth inch, one foot and one square foot in metric.
 */
namespace TordaVel.Estimating;

public sealed record CutOptimizationProfile(
    IReadOnlyList<StockLengthOption> StockLengths,
    IReadOnlyList<SheetStockOption> SheetStocks,
    double KerfMeters = 0.003175,
    double MinimumReusableOffcutMeters = 0.3048,
    double MinimumReusableSheetOffcutAreaSquareMeters = 0.092903)
{
    /// <summary>
    /// Lengths of 8 to 20 feet plus one 4x8 sheet, all at zero cost.
    /// </summary>
    public static CutOptimizationProfile ResidentialDefault { get; } = new(
        new[] { 8.0, 10.0, 12.0, 14.0, 16.0, 20.0 }.Select(feet => StockLengthOption.FromFeet(feet)).ToArray(),
        [SheetStockOption.FourByEightFeet()]);
}
