/*
 * Totals costs over the material results; each total is null if any material lacks that figure.
 */
namespace TordaVel.Estimating;

public sealed record CutListOptimizationReport(
    DateTimeOffset CreatedAt,
    string CurrencyCode,
    IReadOnlyList<MaterialCutOptimization> Materials)
{
    /// <summary>
    /// An empty list gives 0, not null.
    /// </summary>
    public decimal? TotalNaiveCost =>
        Materials.Any(material => !material.NaiveCost.HasValue)
            ? null
            : Materials.Sum(material => material.NaiveCost!.Value);

    public decimal? TotalOptimizedCost =>
        Materials.Any(material => !material.OptimizedCost.HasValue)
            ? null
            : Materials.Sum(material => material.OptimizedCost!.Value);

    /// <summary>
    /// Derived from the two totals rather than by summing each material's Savings, so 500 naive
    /// minus 420 optimized gives 80.
    /// </summary>
    public decimal? TotalSavings =>
        TotalNaiveCost is not null && TotalOptimizedCost is not null
            ? TotalNaiveCost.Value - TotalOptimizedCost.Value
            : null;
}
