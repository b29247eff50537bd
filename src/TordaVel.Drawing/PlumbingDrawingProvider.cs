/*
 * Converts a plumbing element into drawing primitives on one layer, handling pipes and fixtures by
 * the element's runtime type. A pipe becomes one coloured line for each pair of neighbouring route
 * points, with colour and width taken from the style by system kind. A fixture becomes a footprint
 * outline plus a centred mark chosen by fixture kind, and its cross marks are rotated to match the
 * fixture. Every primitive gets a fresh Id but carries the source element's Id, and LayerName
 * gives a layer name for the same element kinds.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>
/// Marks are dimensionless device symbols, while route centre-lines remain drawn to metric
/// scale. The marks are therefore intentionally indicative and do not imply a manufacturer or
/// model.
/// </summary>
public sealed class PlumbingDrawingProvider
{
    /// <summary>Creates lightweight drawing primitives on a plumbing order or nomenclature layer.</summary>
    public IReadOnlyList<DrawingPrimitive> Create(
        PlumbingElement element,
        Guid layerId,
        PlumbingDrawingStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A plumbing layer is required.", nameof(layerId));
        }

        // A null style falls back to the shared default instance, so callers may leave it out.
        var resolvedStyle = style ?? PlumbingDrawingStyle.Default;
        // Elements that are neither pipes nor fixtures give an empty list here, whereas LayerName
        // throws for them.
        return element switch
        {
            PlumbingPipe pipe => CreatePipe(pipe, layerId, resolvedStyle),
            PlumbingFixture fixture => CreateFixture(fixture, layerId, resolvedStyle.FixtureColor),
            _ => []
        };
    }

    /// <summary>Returns the conventional layer for the plumbing or fixture order.</summary>
    public static string LayerName(PlumbingElement element) => element switch
    {
        PlumbingPipe { System.SystemKind: PlumbingSystemKind.ColdWater } => "Plumbing - Cold Water",
        PlumbingPipe { System.SystemKind: PlumbingSystemKind.HotWater } => "Plumbing - Hot Water",
        PlumbingPipe { System.SystemKind: PlumbingSystemKind.DrainWaste } => "Plumbing - Drain Waste",
        PlumbingPipe { System.SystemKind: PlumbingSystemKind.Vent } => "Plumbing - Vent",
        PlumbingFixture => "Plumbing Fixtures",
        _ => throw new ArgumentOutOfRangeException(nameof(element))
    };

    private static IReadOnlyList<DrawingPrimitive> CreatePipe(
        PlumbingPipe pipe,
        Guid layerId,
        PlumbingDrawingStyle style)
    {
        // A system kind outside these four throws, as LayerName does. Both water-supply kinds
        // share SupplyStrokeWidth and differ only in colour.
        var (color, width) = pipe.System.SystemKind switch
        {
            PlumbingSystemKind.ColdWater => (style.ColdWaterColor, style.SupplyStrokeWidth),
            PlumbingSystemKind.HotWater => (style.HotWaterColor, style.SupplyStrokeWidth),
            PlumbingSystemKind.DrainWaste => (style.DrainWasteColor, style.DrainWasteStrokeWidth),
            PlumbingSystemKind.Vent => (style.VentColor, style.VentStrokeWidth),
            _ => throw new ArgumentOutOfRangeException()
        };

        // There is one line for each pair of neighbouring points: a 4-point route gives 3
        // segments, and a single point gives an empty array.
        var primitives = new DrawingPrimitive[pipe.Geometry.Points.Count - 1];
        for (var index = 0; index < primitives.Length; index++)
        {
            // Each segment gets a new primitive Id but keeps pipe.Id as its source, so all
            // segments of one pipe share the same source Id.
            primitives[index] = new LineDrawingPrimitive(
                Guid.NewGuid(),
                pipe.Id,
                layerId,
                new LineSegment(pipe.Geometry.Points[index], pipe.Geometry.Points[index + 1]),
                color,
                width);
        }

        return primitives;
    }

    private static IReadOnlyList<DrawingPrimitive> CreateFixture(
        PlumbingFixture fixture,
        Guid layerId,
        DrawingColor color)
    {
        // The unfilled footprint outline at width 1.5 is always the first primitive, and any mark
        // is appended after it.
        var primitives = new List<DrawingPrimitive>
        {
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                fixture.Id,
                layerId,
                fixture.Geometry.Footprint,
                false,
                color,
                1.5)
        };

        var center = fixture.Geometry.Center;
        // Marks scale with the smaller plan dimension: a 0.6 by 0.4 fixture gets a radius of 0.4 ×
        // 0.12 = 0.048.
        var smallMarkRadius = Math.Min(fixture.Geometry.WidthMeters, fixture.Geometry.DepthMeters) * 0.12;
        // Fixture kinds with no case here keep only the outline.
        switch (fixture.Fixture.FixtureKind)
        {
            case PlumbingFixtureKind.Toilet:
            case PlumbingFixtureKind.FloorDrain:
            case PlumbingFixtureKind.Cleanout:
                primitives.Add(new CircleDrawingPrimitive(
                    Guid.NewGuid(), fixture.Id, layerId, new Circle(center, smallMarkRadius), false, color, 1.25));
                break;
            case PlumbingFixtureKind.Shower:
                // The shower circle uses 0.28 of the smaller dimension, so the 0.4 example gives
                // 0.112.
                primitives.Add(new CircleDrawingPrimitive(
                    Guid.NewGuid(), fixture.Id, layerId,
                    new Circle(center, Math.Min(fixture.Geometry.WidthMeters, fixture.Geometry.DepthMeters) * 0.28),
                    false, color, 1.25));
                break;
            case PlumbingFixtureKind.Sink:
                AddCross(primitives, fixture, layerId, color);
                break;
            case PlumbingFixtureKind.WaterHeater:
                // The water heater has the only filled mark, with a cross drawn over it.
                primitives.Add(new CircleDrawingPrimitive(
                    Guid.NewGuid(), fixture.Id, layerId, new Circle(center, smallMarkRadius), true, color, 1.25));
                AddCross(primitives, fixture, layerId, color);
                break;
        }

        return primitives;
    }

    private static void AddCross(
        ICollection<DrawingPrimitive> primitives,
        PlumbingFixture fixture,
        Guid layerId,
        DrawingColor color)
    {
        var center = fixture.Geometry.Center;
        // Rotated turns a local offset by RotationDegrees about the centre: at 90 degrees, the
        // local point (0.3, 0.15) maps to (center.X − 0.15, center.Y + 0.3).
        Point2D Rotated(double localX, double localY)
        {
            var radians = fixture.Geometry.RotationDegrees * Math.PI / 180.0;
            var cosine = Math.Cos(radians);
            var sine = Math.Sin(radians);
            return new Point2D(
                center.X + (localX * cosine) - (localY * sine),
                center.Y + (localX * sine) + (localY * cosine));
        }

        // Each arm reaches 30% of the width and depth from the centre, so on a 1.0 by 0.5 fixture
        // the diagonals run between the local points (±0.3, ±0.15).
        var halfWidth = fixture.Geometry.WidthMeters * 0.30;
        var halfDepth = fixture.Geometry.DepthMeters * 0.30;
        primitives.Add(new LineDrawingPrimitive(
            Guid.NewGuid(), fixture.Id, layerId,
            new LineSegment(Rotated(-halfWidth, -halfDepth), Rotated(halfWidth, halfDepth)), color, 1.25));
        primitives.Add(new LineDrawingPrimitive(
            Guid.NewGuid(), fixture.Id, layerId,
            new LineSegment(Rotated(-halfWidth, halfDepth), Rotated(halfWidth, -halfDepth)), color, 1.25));
    }
}
