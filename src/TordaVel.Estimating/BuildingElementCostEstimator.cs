/*
 * Sums each element's embedded cost total, but only when every element shares the first element's
 * currency code, compared ignoring case. Empty input returns zero, and mixed currencies throw
 * instead of returning a partial sum.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

/// <summary>
/// Sums material costs already embedded on building elements.
/// </summary>
public sealed class BuildingElementCostEstimator : ICostEstimator
{
    /// <summary>Calculates the aggregate cost of all elements.</summary>
    /// <param name="elements">Building elements with embedded cost breakdowns.</param>
    /// <returns>Sum of all <see cref="BuildingElement.Cost"/> totals.</returns>
    public decimal CalculateTotal(IEnumerable<BuildingElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        // The input is materialized once because it is read twice: by the currency check and by
        // the sum.
        BuildingElement[] materializedElements = elements.ToArray();
        if (materializedElements.Length == 0)
        {
            // With no elements there is no reference currency, so zero is returned directly.
            return 0m;
        }

        // For example, codes "usd" and "USD" pass the check, while "USD" and "EUR" throw.
        string currency = materializedElements[0].Cost.CurrencyCode;
        if (materializedElements.Any(element =>
            !string.Equals(element.Cost.CurrencyCode, currency, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Costs with different currencies cannot be summed.");
        }

        return materializedElements.Sum(element => element.Cost.Total);
    }
}
