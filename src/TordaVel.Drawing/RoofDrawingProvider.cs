/*
 * Builds a roof plan from a roof element: a translucent fill and an opaque outline of the
 * displayed footprint, then indicator lines chosen by roof system type. The displayed footprint is
 * the measured footprint pushed outward by any overhang. Its bounding box drives the indicators,
 * so an overhang lengthens them too. Indicators run along or across the box's longer side through
 * its centre. A gable roof instead gets a ridge shortened at each end by half the short span.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Drawing;

/// <summary>Creates roof-system-dependent roof plans without constructing structural framing.</summary>
public sealed class RoofDrawingProvider
{
    public IReadOnlyList<DrawingPrimitive> Create(RoofElement roof, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(roof);
        ValidateLayer(layerId);

        var displayFootprint = DisplayFootprint(roof);
        var bounds = displayFootprint.BoundingBox;
        var primitives = new List<DrawingPrimitive>
        {
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                roof.Id,
                layerId,
                displayFootprint,
                true,
                new DrawingColor(156, 86, 72, 72),
                0.10),
            // The outline keeps the roof boundary visible even when its fill is
            // translucent over other layers.
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                roof.Id,
                layerId,
                displayFootprint,
                false,
                new DrawingColor(198, 112, 92, 225),
                1.50)
        };

        // CreateIndicators is lazy, but AddRange enumerates it at once, so an unsupported system
        // type throws out of Create.
        primitives.AddRange(CreateIndicators(roof, bounds, layerId));
        return primitives;
    }

    /// <summary>
    /// Eaves and barge projections are visible at engineering scale yet must not alter
    /// quantities or structural extents. Fall back to the measured footprint rather than
    /// fabricating a projection when the requested outward offset is unresolved.
    /// </summary>
    private static Polygon DisplayFootprint(RoofElement roof)
    {
        // A zero, negative or negligible overhang skips the offset and draws the footprint
        // unchanged.
        if (roof.OverhangMeters <= 1e-9)
        {
            return roof.Footprint;
        }

        // Displaying an eave/barge projection is only cosmetic; sliver caps from buffering
        // must not replace the exact measured roof boundary.
        return roof.Footprint.Offset(roof.OverhangMeters, PolygonJoinStyle.Miter)
            .Contours.Where(contour => contour.IsCounterClockwise)
            .OrderByDescending(contour => contour.Area)
            .ToArray()
            .FirstOrDefault() ?? roof.Footprint;
    }

    private static void ValidateLayer(Guid layerId)
    {
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }
    }

    private static IEnumerable<DrawingPrimitive> CreateIndicators(
        RoofElement roof,
        BoundingBox bounds,
        Guid layerId)
    {
        var center = bounds.Center;
        // Ties go to the X axis, so a square box lays Within lines along X.
        var longAxisX = bounds.Width >= bounds.Height;
        var longLength = longAxisX ? bounds.Width : bounds.Height;
        var shortLength = longAxisX ? bounds.Height : bounds.Width;

        // Within draws a centred line along the long side: for a 10 by 4 box, Within(0.9) spans 9,
        // from center.X − 4.5 to center.X + 4.5.
        LineSegment Within(double fraction)
        {
            var half = longLength * fraction / 2.0;
            return longAxisX
                ? new LineSegment(new Point2D(center.X - half, center.Y), new Point2D(center.X + half, center.Y))
                : new LineSegment(new Point2D(center.X, center.Y - half), new Point2D(center.X, center.Y + half));
        }

        LineSegment Across(double fraction)
        {
            var half = shortLength * fraction / 2.0;
            return longAxisX
                ? new LineSegment(new Point2D(center.X, center.Y - half), new Point2D(center.X, center.Y + half))
                : new LineSegment(new Point2D(center.X - half, center.Y), new Point2D(center.X + half, center.Y));
        }

        LineDrawingPrimitive ToPrimitive(LineSegment segment) => new(
            Guid.NewGuid(),
            roof.Id,
            layerId,
            segment,
            new DrawingColor(225, 152, 126, 230),
            1.2);

        switch (roof.Specification.SystemType)
        {
            case RoofSystemType.Hip:
                yield return ToPrimitive(Within(0.9));
                break;
            case RoofSystemType.Gable:
                // The ridge is drawn only when the footprint is longer than its span.
                if (TryCreateRidge(bounds, longAxisX, out var ridge))
                {
                    yield return ToPrimitive(ridge);
                }

                break;
            case RoofSystemType.Shed:
                yield return ToPrimitive(Across(0.8));
                break;
            case RoofSystemType.Flat:
                // A flat roof gets a small cross in both directions, 1.4 by 3.5 for the 10 by 4
                // box.
                yield return ToPrimitive(Across(0.35));
                yield return ToPrimitive(Within(0.35));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(roof.Specification.SystemType));
        }
    }

    internal static bool TryCreateRidge(BoundingBox box, bool isLongAxisX, out LineSegment ridge)
    {
        // The ridge starts and ends half the short span in from each end: a box from X 0 to 10 and
        // Y 0 to 4 gives a halfRun of 2 and a ridge from (2, 2) to (8, 2).
        var halfRun = (isLongAxisX ? box.Height : box.Width) / 2.0;
        var halfLengthMinimum = (isLongAxisX ? box.Minimum.X : box.Minimum.Y) + halfRun;
        var halfLengthMaximum = (isLongAxisX ? box.Maximum.X : box.Maximum.Y) - halfRun;
        // A square box leaves no positive length, so the method returns false with a null ridge
        // that callers must not use.
        if (halfLengthMaximum - halfLengthMinimum <= 1e-9)
        {
            ridge = null!;
            return false;
        }

        ridge = isLongAxisX
            ? new LineSegment(new Point2D(halfLengthMinimum, box.Center.Y), new Point2D(halfLengthMaximum, box.Center.Y))
            : new LineSegment(new Point2D(box.Center.X, halfLengthMinimum), new Point2D(box.Center.X, halfLengthMaximum));
        return true;
    }
}
