/*
 * A single cut length in meters paired with a source label.
 */
namespace TordaVel.Estimating;

public sealed record AssignedLinearCut(
    double LengthMeters,
    string Source);
