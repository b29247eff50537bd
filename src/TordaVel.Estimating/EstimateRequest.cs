/*
 * Bundles the inputs an estimate is computed from, all priced under a single scenario.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed record EstimateRequest(
    IEnumerable<BuildingElement> Elements,
    IEnumerable<Room> Rooms,
    IEnumerable<MaterialDefinition> MaterialCatalog,
    PricingScenario Scenario);
