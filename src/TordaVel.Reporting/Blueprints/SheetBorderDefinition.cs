/*
 * Holds a sheet border's bounds and stroke width, checking both in the constructor so every
 * instance has non-null bounds and a positive finite width.
 */
namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Declares the ruled sheet boundary retained with the composed drafting document.
/// </summary>
public sealed record SheetBorderDefinition
{
    /// <param name="bounds">Sheet field enclosed by the single-line border.</param>
    /// <param name="lineWidthMillimeters">Border stroke weight measured in millimetres.</param>
    public SheetBorderDefinition(
        SheetRectangle bounds,
        double lineWidthMillimeters)
    {
        ArgumentNullException.ThrowIfNull(bounds);

        // Rejects NaN, infinities, zero and negatives; for example 0.35 passes, while 0 or -0.5
        // throws.
        if (!double.IsFinite(lineWidthMillimeters)
            || lineWidthMillimeters <= 0d)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lineWidthMillimeters));
        }

        Bounds = bounds;
        LineWidthMillimeters = lineWidthMillimeters;
    }

    public SheetRectangle Bounds { get; }

    public double LineWidthMillimeters { get; }
}
