/*
 * Defines millimetre value types for positions and regions on a printed sheet. Both reject NaN and
 * infinities at construction, and the rectangle also requires a positive width and height, so
 * every instance holds usable geometry.
 */
using System.Text.Json.Serialization;

namespace TordaVel.Reporting.Blueprints;

/// <summary>A finite location on a sheet measured in millimetres.</summary>
public readonly record struct SheetPoint
{
    [JsonConstructor]
    public SheetPoint(double xMillimeters, double yMillimeters)
    {
        RequireFinite(xMillimeters, nameof(xMillimeters));
        RequireFinite(yMillimeters, nameof(yMillimeters));
        XMillimeters = xMillimeters;
        YMillimeters = yMillimeters;
    }

    public double XMillimeters { get; }
    public double YMillimeters { get; }

    /// <summary>
    /// Both coordinates go through this check, so either one being NaN or infinite throws before
    /// any property is set.
    /// </summary>
    private static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }
}

/// <summary>An axis-aligned millimetre rectangle with a top-left origin.</summary>
public sealed record SheetRectangle
{
    public SheetRectangle(
        double xMillimeters,
        double yMillimeters,
        double widthMillimeters,
        double heightMillimeters)
    {
        if (!double.IsFinite(xMillimeters)) { throw new ArgumentOutOfRangeException(nameof(xMillimeters)); }
        if (!double.IsFinite(yMillimeters)) { throw new ArgumentOutOfRangeException(nameof(yMillimeters)); }
        if (!double.IsFinite(widthMillimeters) || widthMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMillimeters));
        }

        if (!double.IsFinite(heightMillimeters) || heightMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMillimeters));
        }

        XMillimeters = xMillimeters;
        YMillimeters = yMillimeters;
        WidthMillimeters = widthMillimeters;
        HeightMillimeters = heightMillimeters;
    }

    public double XMillimeters { get; }
    public double YMillimeters { get; }
    public double WidthMillimeters { get; }
    public double HeightMillimeters { get; }
    /// <summary>
    /// The right and bottom edges are derived rather than stored, so they always agree with the
    /// origin and size.
    /// </summary>
    public double RightMillimeters => XMillimeters + WidthMillimeters;
    public double BottomMillimeters => YMillimeters + HeightMillimeters;
    /// <summary>
    /// Containment is inclusive and allows 1e-9 mm of slack on each edge, so rounding in the
    /// derived edges does not reject an inner rectangle that touches the border. For example, a 400
    /// × 277 area at (10, 10) contains itself.
    /// </summary>
    public bool Contains(SheetRectangle other) => other.XMillimeters >= XMillimeters - 1e-9
        && other.YMillimeters >= YMillimeters - 1e-9
        && other.RightMillimeters <= RightMillimeters + 1e-9
        && other.BottomMillimeters <= BottomMillimeters + 1e-9;
}
