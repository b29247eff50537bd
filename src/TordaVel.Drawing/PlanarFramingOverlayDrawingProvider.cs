/*
 * Turns a floor or roof footprint into plan lines for joists and rafters. Floors, ceilings, flat
 * roofs and shed roofs share one path: evenly spaced lines across the short side of the bounding
 * box, each cut by the footprint polygon into the pieces that lie inside it. Gable and hip roofs
 * build each rafter from bounding-box corners, eaves and a ridge through the box centre. Every
 * such rafter passes one filter that drops it unless sample points along it fall inside the
 * footprint. The class holds no state, so each call returns a fresh list with new primitive
 * identifiers.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>Derives plan-scale floor and ceiling framing lines from committed structure.</summary>
public sealed class PlanarFramingOverlayDrawingProvider
{
    /// <summary>Creates conventional framing lines for a floor.</summary>
    public IReadOnlyList<LineDrawingPrimitive> CreateFloorJoists(FloorElement floor, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(floor);
        // A slab has no joists, so it returns an empty list before any layer check; an
        // empty layer identifier is only rejected for framed floors.
        if (floor.Specification.SystemType == Materials.FloorSystemType.Slab)
        {
            return [];
        }

        return CreateParallelMembers(floor.Id, floor.Footprint, floor.Specification.JoistSpacingMeters, layerId, spanShortDirection: true);
    }

    /// <summary>Creates conventional ceiling joist lines for a roof.</summary>
    public IReadOnlyList<LineDrawingPrimitive> CreateCeilingJoists(RoofElement roof, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(roof);
        // Ceiling joists reuse the rafter spacing and follow the same short-span layout as floor
        // joists.
        return CreateParallelMembers(roof.Id, roof.Footprint, roof.Specification.RafterSpacingMeters, layerId, spanShortDirection: true);
    }

    /// <summary>Creates roof rafters from committed roof topology.</summary>
    public IReadOnlyList<LineDrawingPrimitive> CreateRoofRafters(RoofElement roof, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(roof);
        // Checked here because the gable and hip paths never validate the layer themselves.
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }

        // A system type outside the four listed ones throws rather than drawing nothing.
        return roof.Specification.SystemType switch
        {
            Materials.RoofSystemType.Gable => CreateGableRafters(roof, layerId),
            Materials.RoofSystemType.Hip => CreateHipRafters(roof, layerId),
            Materials.RoofSystemType.Flat or Materials.RoofSystemType.Shed
                => CreateParallelMembers(roof.Id, roof.Footprint, roof.Specification.RafterSpacingMeters, layerId, spanShortDirection: true),
            _ => throw new ArgumentOutOfRangeException(nameof(roof.Specification.SystemType)),
        };
    }

    /// <summary>
    /// Draws gable rafters in pairs at each station along the long side of the bounding box, each
    /// pair meeting at a ridge through the box centre. For a 10 by 6 box at the origin with 0.6
    /// spacing, stations run x = 0, 0.6, 1.2 and onward, each drawing (x,0)-(x,3) and (x,3)-(x,6).
    /// </summary>
    private static IReadOnlyList<LineDrawingPrimitive> CreateGableRafters(RoofElement roof, Guid layerId)
    {
        var bounds = roof.Footprint.BoundingBox;
        // Ties go to X, so a square roof runs its ridge along X.
        var longAxisX = bounds.Width >= bounds.Height;
        var start = longAxisX ? bounds.Minimum.X : bounds.Minimum.Y;
        var end = longAxisX ? bounds.Maximum.X : bounds.Maximum.Y;
        var ridgeCenter = bounds.Center;
        var rafters = new List<LineDrawingPrimitive>();
        // A zero or negative spacing would keep the station loop below from advancing, so no
        // lines are produced.
        if (!double.IsFinite(roof.Specification.RafterSpacingMeters) || roof.Specification.RafterSpacingMeters <= 1e-9)
        {
            return rafters;
        }

        // The small tolerance lets a station that lands on the far edge after repeated addition
        // still be drawn.
        for (var station = start; station <= end + 1e-9; station += roof.Specification.RafterSpacingMeters)
        {
            var ridge = longAxisX
                ? new Point2D(station, ridgeCenter.Y)
                : new Point2D(ridgeCenter.X, station);
            var eaveA = longAxisX
                ? new Point2D(station, bounds.Minimum.Y)
                : new Point2D(bounds.Minimum.X, station);
            var eaveB = longAxisX
                ? new Point2D(station, bounds.Maximum.Y)
                : new Point2D(bounds.Maximum.X, station);
            // Rafters that leave a non-rectangular footprint are dropped by AddRafter rather than
            // shortened.
            AddRafter(rafters, roof, layerId, eaveA, ridge);
            AddRafter(rafters, roof, layerId, ridge, eaveB);
        }

        return rafters;
    }

    private static IReadOnlyList<LineDrawingPrimitive> CreateHipRafters(RoofElement roof, Guid layerId)
    {
        var bounds = roof.Footprint.BoundingBox;
        var center = bounds.Center;
        var longAxisX = bounds.Width >= bounds.Height;
        var spacing = roof.Specification.RafterSpacingMeters;
        var rafters = new List<LineDrawingPrimitive>();
        // A zero or negative spacing would keep the station loops below from advancing, so no
        // lines are produced.
        if (!double.IsFinite(spacing) || spacing <= 1e-9)
        {
            return rafters;
        }

        var shortLength = longAxisX ? bounds.Height : bounds.Width;
        // The ridge is inset by half the short side from each end, so hips meet it at 45 degrees
        // in plan. For a 10 by 6 box at the origin the ridge runs from x = 3 to x = 7 at y = 3.
        var ridgeStartStation = (longAxisX ? bounds.Minimum.X : bounds.Minimum.Y) + (shortLength / 2.0);
        var ridgeEndStation = (longAxisX ? bounds.Maximum.X : bounds.Maximum.Y) - (shortLength / 2.0);
        // A square box gives equal ends (6 by 6: 0 + 3 and 6 - 3), a single apex; if the end ever
        // falls below the start, both collapse onto the centre.
        if (ridgeEndStation < ridgeStartStation)
        {
            ridgeStartStation = ridgeEndStation = longAxisX ? center.X : center.Y;
        }

        var ridgeStart = longAxisX
            ? new Point2D(ridgeStartStation, center.Y)
            : new Point2D(center.X, ridgeStartStation);
        var ridgeEnd = longAxisX
            ? new Point2D(ridgeEndStation, center.Y)
            : new Point2D(center.X, ridgeEndStation);

        AddHipRidgeAndHipLines(rafters, roof, layerId, bounds, ridgeStart, ridgeEnd);
        AddHipCommonRafters(rafters, roof, layerId, bounds, longAxisX, ridgeStartStation, ridgeEndStation, spacing);
        // The start zone spans from the low end eave to the ridge start; the end zone below spans
        // from the ridge end to the high end eave.
        AddHipJackRafterZone(
            rafters,
            roof,
            layerId,
            bounds,
            longAxisX,
            longAxisX ? bounds.Minimum.X : bounds.Minimum.Y,
            ridgeStartStation,
            ridgeStart,
            isStartZone: true,
            spacing);
        AddHipJackRafterZone(
            rafters,
            roof,
            layerId,
            bounds,
            longAxisX,
            ridgeEndStation,
            longAxisX ? bounds.Maximum.X : bounds.Maximum.Y,
            ridgeEnd,
            isStartZone: false,
            spacing);
        return rafters;
    }

    private static void AddHipRidgeAndHipLines(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        Point2D ridgeStart,
        Point2D ridgeEnd)
    {
        // The long-axis test repeats the caller's rule, which keeps the corner pairing consistent.
        // Along X the two low-X corners meet ridgeStart; along Y the two low-Y corners do.
        var longAxisX = bounds.Width >= bounds.Height;
        AddRafter(rafters, roof, layerId, ridgeStart, ridgeEnd);
        AddRafter(rafters, roof, layerId, bounds.Minimum, ridgeStart);
        AddRafter(rafters, roof, layerId, new Point2D(bounds.Minimum.X, bounds.Maximum.Y), longAxisX ? ridgeStart : ridgeEnd);
        AddRafter(rafters, roof, layerId, new Point2D(bounds.Maximum.X, bounds.Minimum.Y), longAxisX ? ridgeEnd : ridgeStart);
        AddRafter(rafters, roof, layerId, bounds.Maximum, ridgeEnd);
    }

    private static void AddHipCommonRafters(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        bool longAxisX,
        double ridgeStartStation,
        double ridgeEndStation,
        double spacing)
    {
        // A zero-length ridge, as on a square roof, has no common rafters; hips and jacks cover
        // the whole roof.
        if (ridgeEndStation - ridgeStartStation <= 1e-9)
        {
            return;
        }

        // Common rafters run from both side eaves to the ridge at stations between the ridge ends;
        // in the 10 by 6 example they fall at x = 3, 3.6 and onward up to 6.6.
        for (var station = ridgeStartStation; station <= ridgeEndStation + 1e-9; station += spacing)
        {
            var ridge = longAxisX
                ? new Point2D(station, bounds.Center.Y)
                : new Point2D(bounds.Center.X, station);
            var firstEave = longAxisX
                ? new Point2D(station, bounds.Minimum.Y)
                : new Point2D(bounds.Minimum.X, station);
            var secondEave = longAxisX
                ? new Point2D(station, bounds.Maximum.Y)
                : new Point2D(bounds.Maximum.X, station);
            AddRafter(rafters, roof, layerId, firstEave, ridge);
            AddRafter(rafters, roof, layerId, secondEave, ridge);
        }
    }

    private static void AddHipJackRafterZone(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        bool longAxisX,
        double zoneStart,
        double zoneEnd,
        Point2D ridgeTarget,
        bool isStartZone,
        double spacing)
    {
        // Skips a zone with no width along the long axis.
        if (zoneEnd - zoneStart <= 1e-9)
        {
            return;
        }

        // When the ridge runs along X, jacks off the end eave run horizontally and creepers off
        // the side eaves run vertically; the Y case swaps both.
        if (longAxisX)
        {
            var endEaveX = isStartZone ? bounds.Minimum.X : bounds.Maximum.X;
            AddHorizontalHipJackRafters(rafters, roof, layerId, bounds, ridgeTarget, endEaveX, spacing);
            AddVerticalHipCreeperRafters(rafters, roof, layerId, bounds, ridgeTarget, endEaveX, spacing);
            return;
        }

        var endEaveY = isStartZone ? bounds.Minimum.Y : bounds.Maximum.Y;
        AddVerticalHipJackRafters(rafters, roof, layerId, bounds, ridgeTarget, endEaveY, spacing);
        AddHorizontalHipCreeperRafters(rafters, roof, layerId, bounds, ridgeTarget, endEaveY, spacing);
    }

    private static void AddHorizontalHipJackRafters(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        Point2D ridgeTarget,
        double eaveX,
        double spacing)
    {
        // Each jack runs from the end eave inward to the hip between the low corner and the ridge
        // end, its X interpolated by how far y has risen toward the ridge. In the start zone of
        // the 10 by 6 example, y = 0.6 gives fraction 0.2 and a jack (0,0.6)-(0.6,0.6).
        for (var y = bounds.Minimum.Y + spacing; y < ridgeTarget.Y - 1e-9; y += spacing)
        {
            AddRafter(
                rafters,
                roof,
                layerId,
                new Point2D(eaveX, y),
                new Point2D(InterpolateHipTarget(y, bounds.Minimum.Y, ridgeTarget.Y, eaveX, ridgeTarget.X), y));
        }

        // The upper half mirrors this, measuring from the high side eave down toward the ridge.
        for (var y = ridgeTarget.Y + spacing; y < bounds.Maximum.Y - 1e-9; y += spacing)
        {
            AddRafter(
                rafters,
                roof,
                layerId,
                new Point2D(eaveX, y),
                new Point2D(InterpolateHipTarget(y, bounds.Maximum.Y, ridgeTarget.Y, eaveX, ridgeTarget.X), y));
        }
    }

    private static void AddVerticalHipJackRafters(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        Point2D ridgeTarget,
        double eaveY,
        double spacing)
    {
        // Same as the horizontal jacks with X and Y swapped, for a ridge running along Y.
        for (var x = bounds.Minimum.X + spacing; x < ridgeTarget.X - 1e-9; x += spacing)
        {
            AddRafter(
                rafters,
                roof,
                layerId,
                new Point2D(x, eaveY),
                new Point2D(x, InterpolateHipTarget(x, bounds.Minimum.X, ridgeTarget.X, eaveY, ridgeTarget.Y)));
        }

        for (var x = ridgeTarget.X + spacing; x < bounds.Maximum.X - 1e-9; x += spacing)
        {
            AddRafter(
                rafters,
                roof,
                layerId,
                new Point2D(x, eaveY),
                new Point2D(x, InterpolateHipTarget(x, bounds.Maximum.X, ridgeTarget.X, eaveY, ridgeTarget.Y)));
        }
    }

    private static void AddVerticalHipCreeperRafters(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        Point2D ridgeTarget,
        double endEaveX,
        double spacing)
    {
        // Stations run strictly between the end eave and the ridge end, whichever is larger, so
        // one loop serves both zones.
        var inner = Math.Min(endEaveX, ridgeTarget.X) + spacing;
        var outer = Math.Max(endEaveX, ridgeTarget.X) - 1e-9;
        for (var x = inner; x < outer; x += spacing)
        {
            // Each creeper rises from a side eave to the hip through the corner at endEaveX. In
            // the end zone of the 10 by 6 example (endEaveX 10, ridge end x 7), x = 7.6 gives
            // fraction 0.8, a lower creeper (7.6,0)-(7.6,2.4) and an upper one (7.6,6)-(7.6,3.6).
            var lowerTarget = InterpolateHipTarget(x, endEaveX, ridgeTarget.X, bounds.Minimum.Y, ridgeTarget.Y);
            var upperTarget = InterpolateHipTarget(x, endEaveX, ridgeTarget.X, bounds.Maximum.Y, ridgeTarget.Y);
            AddRafter(rafters, roof, layerId, new(x, bounds.Minimum.Y), new(x, lowerTarget));
            AddRafter(rafters, roof, layerId, new(x, bounds.Maximum.Y), new(x, upperTarget));
        }
    }

    private static void AddHorizontalHipCreeperRafters(
        ICollection<LineDrawingPrimitive> rafters,
        RoofElement roof,
        Guid layerId,
        BoundingBox bounds,
        Point2D ridgeTarget,
        double endEaveY,
        double spacing)
    {
        // Y-axis counterpart of the vertical creepers, with creepers running in from the left and
        // right eaves.
        var inner = Math.Min(endEaveY, ridgeTarget.Y) + spacing;
        var outer = Math.Max(endEaveY, ridgeTarget.Y) - 1e-9;
        for (var y = inner; y < outer; y += spacing)
        {
            var lowerTarget = InterpolateHipTarget(y, endEaveY, ridgeTarget.Y, bounds.Minimum.X, ridgeTarget.X);
            var upperTarget = InterpolateHipTarget(y, endEaveY, ridgeTarget.Y, bounds.Maximum.X, ridgeTarget.X);
            AddRafter(rafters, roof, layerId, new(bounds.Minimum.X, y), new(lowerTarget, y));
            AddRafter(rafters, roof, layerId, new(bounds.Maximum.X, y), new(upperTarget, y));
        }
    }

    private static double InterpolateHipTarget(
        double station,
        double eaveStation,
        double ridgeStation,
        double eaveValue,
        double ridgeValue)
    {
        // The station's fraction of the way from eave to ridge is clamped to 0..1, so a station
        // past either end stays on the hip segment.
        var fraction = Math.Clamp((station - eaveStation) / (ridgeStation - eaveStation), 0, 1);
        return eaveValue + ((ridgeValue - eaveValue) * fraction);
    }

    private static void AddRafter(ICollection<LineDrawingPrimitive> rafters, RoofElement roof, Guid layerId, Point2D start, Point2D end)
    {
        // Degenerate lines are not drawn.
        if (start.DistanceTo(end) <= 1e-9)
        {
            return;
        }

        var direction = end - start;
        // The quarter, half and three-quarter points must all lie inside the footprint within
        // tolerance. A rafter crossing a notch is dropped whole, never trimmed, and the endpoints
        // themselves are not tested.
        var coveredByRoof = new[] { 0.25, 0.5, 0.75 }
            .All(fraction => roof.Footprint.Contains(start + (direction * fraction), 1e-9));
        if (!coveredByRoof)
        {
            return;
        }

        rafters.Add(new LineDrawingPrimitive(
            Guid.NewGuid(),
            roof.Id,
            layerId,
            new LineSegment(start, end),
            strokeWidth: 0.9));
    }

    /// <summary>
    /// Draws evenly spaced parallel members across the footprint's bounding box and clips each one
    /// to the polygon, so a concave outline can give several pieces per station.
    /// </summary>
    private static IReadOnlyList<LineDrawingPrimitive> CreateParallelMembers(
        Guid elementId,
        Polygon footprint,
        double spacing,
        Guid layerId,
        bool spanShortDirection)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }
        if (!double.IsFinite(spacing) || spacing <= 1e-9)
        {
            return [];
        }

        var bounds = footprint.BoundingBox;
        // With spanShortDirection true, members run along the shorter box side and stations step
        // along the longer one; ties run members along X. A 4 wide by 10 tall box with 0.4 spacing
        // gets horizontal lines at y = 0, 0.4, 0.8 and onward to the top.
        var spanAlongX = bounds.Width <= bounds.Height;
        var membersAlongX = spanShortDirection ? spanAlongX : !spanAlongX;
        var start = membersAlongX ? bounds.Minimum.Y : bounds.Minimum.X;
        var end = membersAlongX ? bounds.Maximum.Y : bounds.Maximum.X;
        var spanStart = membersAlongX ? bounds.Minimum.X : bounds.Minimum.Y;
        var spanEnd = membersAlongX ? bounds.Maximum.X : bounds.Maximum.Y;
        // Each candidate line is extended past the box on both sides by more than the box size, so
        // every crossing with the footprint edges lies strictly inside it.
        var overhang = Math.Max(bounds.Width, bounds.Height) + spacing;
        var members = new List<LineDrawingPrimitive>();

        for (var station = start; station <= end + 1e-9; station += spacing)
        {
            var candidate = membersAlongX
                ? new LineSegment(new Point2D(spanStart - overhang, station), new Point2D(spanEnd + overhang, station))
                : new LineSegment(new Point2D(station, spanStart - overhang), new Point2D(station, spanEnd + overhang));
            // A station that only touches the polygon at a single point produces no segment.
            foreach (var segment in ClipToPolygon(candidate, footprint))
            {
                members.Add(new LineDrawingPrimitive(
                    Guid.NewGuid(),
                    elementId,
                    layerId,
                    segment,
                    strokeWidth: 0.9));
            }
        }

        return members;
    }

    private static IReadOnlyList<LineSegment> ClipToPolygon(LineSegment cutter, Polygon polygon)
    {
        const double distanceTolerance = 1e-9;
        var direction = cutter.Direction;
        // Collects every point where the cutter meets an edge, taking both ends of a collinear
        // overlap. Points that round to the same tolerance grid cell, such as a vertex shared by
        // two edges, are merged, and the rest are sorted by distance along the cutter.
        var crossings = polygon.Edges
            .Select(edge => cutter.Intersect(edge, distanceTolerance))
            .SelectMany(intersection => intersection.Kind switch
            {
                SegmentIntersectionKind.Point => new[] { intersection.Point!.Value },
                SegmentIntersectionKind.Overlap => new[] { intersection.Overlap!.Start, intersection.Overlap.End },
                _ => Array.Empty<Point2D>(),
            })
            .DistinctBy(point => (Math.Round(point.X / distanceTolerance), Math.Round(point.Y / distanceTolerance)))
            .OrderBy(point => (point - cutter.Start).Dot(direction))
            .ToArray();
        // With fewer than two crossings no piece can lie inside.
        if (crossings.Length < 2)
        {
            return [];
        }

        var clipped = new List<LineSegment>();
        // Consecutive crossings bound candidate pieces, and a piece is kept only if its midpoint
        // is inside. A horizontal line through both prongs of a U gives four crossings and keeps
        // the first and third pieces.
        for (var index = 1; index < crossings.Length; index++)
        {
            var start = crossings[index - 1];
            var end = crossings[index];
            if (start.DistanceTo(end) <= distanceTolerance)
            {
                continue;
            }

            var interior = start + ((end - start) * 0.5);
            if (polygon.Contains(interior, distanceTolerance))
            {
                clipped.Add(new LineSegment(start, end));
            }
        }

        return clipped;
    }
}
