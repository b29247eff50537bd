/*
 * Prices a quantity takeoff against a material catalog under one pricing scenario, giving a
 * pricing result.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public interface IPricingEngine
{
    PricingResult Price(
        QuantityTakeoffReport takeoff,
        IEnumerable<MaterialDefinition> materialCatalog,
        PricingScenario scenario);
}
