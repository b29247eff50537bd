/*
 * Builds one plan text label per plumbing pipe or fixture. A pipe label gives system code, run
 * length and nominal diameter in metric or imperial units and sits halfway along the route, nudged
 * off the line. A fixture label gives name and kind and sits just above the fixture's bounds.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>Derives non-authoritative plain-text drafting notes for Plumbing.</summary>
public sealed class PlumbingAnnotationDrawingProvider
{
    /// <summary>Creates a concise label with deterministic unit formatting.</summary>
    public TextDrawingPrimitive Create(PlumbingElement element, Guid layerId, bool useImperialLength)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }

        // Any other element type throws here, so the default position below is never reached.
        var label = element switch
        {
            PlumbingPipe pipe => $"{SystemLabel(pipe.System.SystemKind)} | {FormatLength(pipe.Geometry.LengthMeters, useImperialLength)} | " +
                $"Ø {FormatDiameter(pipe.Geometry.NominalDiameterMeters, useImperialLength)}",
            PlumbingFixture fixture => $"{fixture.Name} | {fixture.Fixture.FixtureKind}",
            _ => throw new ArgumentOutOfRangeException(nameof(element)),
        };
        var position = element is PlumbingPipe routedPipe
            ? RouteMidpoint(routedPipe.Geometry)
            : element is PlumbingFixture plumbingFixture
                ? plumbingFixture.Geometry.Center with { Y = plumbingFixture.Geometry.Bounds.Maximum.Y + 0.15 }
                : default;
        return new TextDrawingPrimitive(
            Guid.NewGuid(),
            element.Id,
            layerId,
            position,
            label,
            Math.Max(1.2, label.Length * 0.075),
            0.22);
    }

    private static string FormatLength(double meters, bool imperial) => imperial
        ? new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16, false).Format(meters)
        : new DimensionUnitFormat(DimensionUnitSystem.Metric, 16, false).Format(meters);

    /// <summary>
    /// Imperial diameters are printed in inches with up to three decimals, so 0.0254 m prints as 1
    /// with an inch mark; metric diameters are printed in millimetres with one decimal, so 0.015 m
    /// prints as 15 mm.
    /// </summary>
    private static string FormatDiameter(double meters, bool imperial) => imperial ? $"{meters / MeasurementInputParser.MetersPerInch:0.###}\"" : $"{meters * 1000:0.#} mm";

    /// <summary>
    /// Unlisted system kinds fall back to the enum name.
    /// </summary>
    private static string SystemLabel(PlumbingSystemKind kind) => kind switch
    {
        PlumbingSystemKind.ColdWater => "CW",
        PlumbingSystemKind.HotWater => "HW",
        PlumbingSystemKind.DrainWaste => "DW",
        PlumbingSystemKind.Vent => "V",
        _ => kind.ToString(),
    };

    private static Point2D RouteMidpoint(PlumbingPipeGeometry geometry)
    {
        // Walks the route summing segment lengths until half of PlanLengthMeters is reached, then
        // interpolates inside that segment and shifts 0.12 to the left of travel. Points (0,0),
        // (4,0), (4,2) with plan length 6 give half 3, fraction 0.75 and a label at (3, 0.12).
        var half = geometry.PlanLengthMeters / 2.0;
        var traversed = 0.0;
        for (var index = 1; index < geometry.Points.Count; index++)
        {
            var start = geometry.Points[index - 1];
            var end = geometry.Points[index];
            var length = start.DistanceTo(end);
            if (traversed + length >= half)
            {
                var fraction = length <= 1e-9 ? 0.0 : (half - traversed) / length;
                var direction = end - start;
                return start + direction * fraction + (direction.Normalize().PerpendicularCounterClockwise() * 0.12);
            }

            traversed += length;
        }

        // If the half length is never reached, the last route point is used without the sideways
        // shift.
        return geometry.Points[^1];
    }
}
