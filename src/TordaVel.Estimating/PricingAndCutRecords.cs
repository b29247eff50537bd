/*
 * Holds the pricing outcome, with priced estimate lines kept apart from unpriced takeoff lines,
 * and a linear cut demand given as material SKU, length and piece count.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed record PricingResult(
    IReadOnlyCollection<EstimateLine> Lines,
    IReadOnlyCollection<QuantityTakeoffLine> UnpricedLines);

public sealed record LinearCutDemand(
    string MaterialSku,
    string Description,
    double LengthMeters,
    int Quantity,
    Guid? MaterialId = null,
    string? Source = null);
