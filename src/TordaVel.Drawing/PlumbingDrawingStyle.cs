/*
 * Holds the colours and stroke widths that the plumbing drawing provider reads: one colour for
 * each pipe system and one for fixtures, plus three widths shared by the supply, drain-waste and
 * vent lines. Default repeats the constructor's default widths.
 */
namespace TordaVel.Drawing;

/// <summary>Paper-scale line weights and colours for plumbing notation.</summary>
public sealed record PlumbingDrawingStyle
{
    /// <summary>Default working style: saturated colour, deliberately fine line.</summary>
    public static PlumbingDrawingStyle Default { get; } = new(
        coldWaterColor: new DrawingColor(45, 135, 230, 255),
        hotWaterColor: new DrawingColor(225, 75, 65, 255),
        drainWasteColor: new DrawingColor(80, 165, 105, 255),
        ventColor: new DrawingColor(165, 110, 210, 255),
        fixtureColor: new DrawingColor(80, 195, 205, 255),
        supplyStrokeWidth: 1.15,
        drainWasteStrokeWidth: 1.80,
        ventStrokeWidth: 1.25);

    /// <summary>
    /// Widths are checked before any property is set, so a failing call creates no instance.
    /// Colours are taken as given.
    /// </summary>
    public PlumbingDrawingStyle(
        DrawingColor coldWaterColor,
        DrawingColor hotWaterColor,
        DrawingColor drainWasteColor,
        DrawingColor ventColor,
        DrawingColor fixtureColor,
        double supplyStrokeWidth = 1.15,
        double drainWasteStrokeWidth = 1.80,
        double ventStrokeWidth = 1.25)
    {
        ValidateStroke(supplyStrokeWidth, nameof(supplyStrokeWidth));
        ValidateStroke(drainWasteStrokeWidth, nameof(drainWasteStrokeWidth));
        ValidateStroke(ventStrokeWidth, nameof(ventStrokeWidth));
        ColdWaterColor = coldWaterColor;
        HotWaterColor = hotWaterColor;
        DrainWasteColor = drainWasteColor;
        VentColor = ventColor;
        FixtureColor = fixtureColor;
        SupplyStrokeWidth = supplyStrokeWidth;
        DrainWasteStrokeWidth = drainWasteStrokeWidth;
        VentStrokeWidth = ventStrokeWidth;
    }

    /// <summary>
    /// These properties are get-only and set only in the constructor, so every instance holds
    /// validated widths.
    /// </summary>
    public DrawingColor ColdWaterColor { get; }
    public DrawingColor HotWaterColor { get; }
    public DrawingColor DrainWasteColor { get; }
    public DrawingColor VentColor { get; }
    public DrawingColor FixtureColor { get; }
    public double SupplyStrokeWidth { get; }
    public double DrainWasteStrokeWidth { get; }
    public double VentStrokeWidth { get; }

    private static void ValidateStroke(double value, string parameterName)
    {
        // NaN, infinities, zero and negative widths all throw, naming the parameter: 0 or −1.2
        // fails, while 0.01 passes.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
