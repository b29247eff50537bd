/*
 * Represents a drawing scale as a positive denominator with a display label, and converts model
 * distances in metres to paper millimetres.
 */
namespace TordaVel.Reporting.Blueprints;

/// <summary>Real-world model units to drawing/paper millimetres. 1/4 inch = 1 ft is 48:1.</summary>
public sealed record ViewportScale
{
    public static ViewportScale ArchitecturalQuarterInch { get; } = new(48, "1/4\" = 1'-0\"");
    public static ViewportScale MetricOneToFifty { get; } = new(50, "1:50");

    public ViewportScale(double denominator, string displayName)
    {
        if (!double.IsFinite(denominator) || denominator <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(denominator));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        Denominator = denominator;
        DisplayName = displayName.Trim();
    }

    public double Denominator { get; }
    public string DisplayName { get; }
    public double ModelMetersToPaperMillimeters(double modelMeters)
    {
        if (!double.IsFinite(modelMeters)) { throw new ArgumentOutOfRangeException(nameof(modelMeters)); }
        // Metres become millimetres and are then divided by the denominator: 10 m at 1:50 is 10000
        // / 50 = 200 mm on paper.
        return modelMeters * 1000 / Denominator;
    }
}
