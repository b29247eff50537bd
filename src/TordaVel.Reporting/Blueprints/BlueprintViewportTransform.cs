/*
 * Maps model points onto sheet millimetres for one placed viewport by centring, rotating and
 * scaling them.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>Converts model coordinates into deterministic paper coordinates.</summary>
public sealed class BlueprintViewportTransform
{
    private readonly DrawingViewport viewport;
    private readonly double radians;
    private readonly double modelToPaper;

    /// <summary>Creates a transform for one placed viewport.</summary>
    public BlueprintViewportTransform(DrawingViewport viewport)
    {
        this.viewport = viewport ?? throw new ArgumentNullException(nameof(viewport));
        radians = viewport.RotationDegrees * Math.PI / 180d;
        // Paper millimetres per model unit: at a scale denominator of 50 this is 1000 / 50 = 20.
        modelToPaper = 1000d / viewport.Scale.Denominator;
    }

    /// <summary>Projects one model point into paper millimeters.</summary>
    public SheetPoint ModelToSheet(Point2D point)
    {
        // The centre of the model bounds lands on the centre of the sheet bounds. The offset from
        // that centre is rotated counterclockwise by the viewport angle and then scaled, and its Y
        // is subtracted because sheet Y grows downward. At a scale of 1:50 and 90°, a point 2
        // units right of centre rotates to (0, 2) and lands 40 mm above the sheet centre.
        var modelCenter = new Point2D(
            (viewport.ModelBounds.MinimumX + viewport.ModelBounds.MaximumX) / 2d,
            (viewport.ModelBounds.MinimumY + viewport.ModelBounds.MaximumY) / 2d);
        var relativeX = point.X - modelCenter.X;
        var relativeY = point.Y - modelCenter.Y;
        var rotatedX = relativeX * Math.Cos(radians) - relativeY * Math.Sin(radians);
        var rotatedY = relativeX * Math.Sin(radians) + relativeY * Math.Cos(radians);
        return new SheetPoint(
            viewport.SheetBounds.XMillimeters + viewport.SheetBounds.WidthMillimeters / 2d +
                rotatedX * modelToPaper,
            viewport.SheetBounds.YMillimeters + viewport.SheetBounds.HeightMillimeters / 2d -
                rotatedY * modelToPaper);
    }
}
