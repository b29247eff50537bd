/*
 * Builds a quantity takeoff report synchronously, straight from the building elements.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

public interface IQuantityTakeoffService
{
    QuantityTakeoffReport Generate(IEnumerable<BuildingElement> elements);
}
