/*
 * Pairs a takeoff and profile with optional linear and sheet cut lists, which default to null.
 */
namespace TordaVel.Estimating;

public sealed record CutListOptimizationRequest(
    QuantityTakeoffReport QuantityTakeoff,
    CutOptimizationProfile Profile,
    IReadOnlyCollection<LinearCutDemand>? LinearCuts = null,
    IReadOnlyCollection<SheetCutDemand>? SheetCuts = null);
