/*
 * Holds a symbol's width and depth in meters together with the unit its source drawing used; the
 * constructor rejects any size that is not a finite positive number.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines source drawing dimensions for a normalized symbol definition.
/// </summary>
public sealed record SymbolDimensions
{
    public SymbolDimensions(double widthMeters, double depthMeters, SymbolDefinitionUnit sourceUnit)
    {
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));

        WidthMeters = widthMeters;
        DepthMeters = depthMeters;
        SourceUnit = sourceUnit;
    }

    public double WidthMeters { get; }
    public double DepthMeters { get; }
    public SymbolDefinitionUnit SourceUnit { get; }

    private static void ValidatePositive(double value, string parameterName)
    {
        // NaN and infinities fail IsFinite, and zero is rejected too, so a symbol always has
        // nonzero extent on both axes.
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
