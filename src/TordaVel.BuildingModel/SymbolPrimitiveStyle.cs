/*
 * Stores a stroke color, an optional fill color and a stroke thickness in meters, validating and
 * trimming them once so every style instance holds normalized values.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines a small renderer-neutral vector style used by source-derived symbols.
/// </summary>
public sealed record SymbolPrimitiveStyle
{
    public SymbolPrimitiveStyle(string strokeColor = "#FFFFFFFF", string? fillColor = null, double strokeThicknessMeters = 0.01)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(strokeColor);
        // Zero thickness is allowed, unlike symbol dimensions; negative, NaN and infinite values
        // throw.
        if (!double.IsFinite(strokeThicknessMeters) || strokeThicknessMeters < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(strokeThicknessMeters));
        }

        StrokeColor = strokeColor.Trim();
        // A blank fill color becomes null, so null is the only form an absent fill takes.
        FillColor = string.IsNullOrWhiteSpace(fillColor) ? null : fillColor.Trim();
        StrokeThicknessMeters = strokeThicknessMeters;
    }

    public string StrokeColor { get; }
    public string? FillColor { get; }
    public double StrokeThicknessMeters { get; }
}
