/*
 * The elements a takeoff engine measures, with the profile to use; a null profile selects the
 * residential default.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

public sealed record QuantityTakeoffRequest(
    IEnumerable<BuildingElement> Elements,
    QuantityTakeoffProfile? Profile = null);
