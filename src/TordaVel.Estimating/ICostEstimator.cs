/*
 * Reduces a set of building elements to a single decimal total cost.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

public interface ICostEstimator
{
    decimal CalculateTotal(IEnumerable<BuildingElement> elements);
}
