/*
 * Holds the thresholds that footprint validation uses; Validate requires all three to be finite
 * and greater than zero.
 */
namespace TordaVel.BuildingModel;

public sealed record PolygonEditingOptions
{
    public double MinimumEdgeLengthMeters { get; init; } = 0.0254;
    public double MinimumAreaSquareMeters { get; init; } = 0.01;
    public double ClosePointToleranceMeters { get; init; } = 0.1;

    public void Validate()
    {
        ValidatePositive(MinimumEdgeLengthMeters, nameof(MinimumEdgeLengthMeters));
        ValidatePositive(MinimumAreaSquareMeters, nameof(MinimumAreaSquareMeters));
        ValidatePositive(ClosePointToleranceMeters, nameof(ClosePointToleranceMeters));
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        // NaN and infinities fail IsFinite, and zero and negative values fail the second test.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
