/*
 * Computes where the framing members of one wall go and returns them as filled rectangles on a
 * given layer. Create caps the stud size at the wall's length and thickness. It then gets sorted
 * distances along the centre line from CreateStations and turns each into a footprint with
 * MemberFootprint. CreateStations starts from end studs and evenly spaced studs, clears the span
 * of each opening, then lets ApplyCornerFraming move or replace end studs where a perpendicular
 * wall meets an endpoint. For nearly horizontal walls, CreateCornerBlocking adds one more member
 * at each such corner, between the two members ApplyCornerFraming placed there.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public sealed class StudOverlayDrawingProvider
{
    /// <summary>
    /// Each station is a distance from the centre line's start, measured along the unit direction.
    /// A stud is centred there, studWidth long along the wall and studDepth across it. Because of
    /// the caps, a wall shorter or thinner than a stud gets members no larger than itself.
    /// </summary>
    public IReadOnlyList<PolygonDrawingPrimitive> Create(Wall wall, Guid layerId, IEnumerable<Wall>? wallContext = null)
    {
        ArgumentNullException.ThrowIfNull(wall);
        if (layerId == Guid.Empty)
        { throw new ArgumentException("A layer identifier is required.", nameof(layerId)); }

        var specification = wall.ConstructionAssembly.Specification;
        var direction = wall.Geometry.CenterLine.Direction.Normalize();
        var normal = direction.PerpendicularCounterClockwise();
        var studWidth = Math.Min(specification.StudSize.WidthMeters, wall.Length);
        var studDepth = Math.Min(specification.StudSize.DepthMeters, wall.Thickness);
        // Walls sharing this wall's Id are dropped, so a wall passed in its own context never
        // counts as connected to itself.
        var contextWalls = (wallContext ?? []).Where(candidate => candidate.Id != wall.Id).ToArray();
        var stations = CreateStations(wall, specification.StudSpacingMeters, studWidth, contextWalls);
        var result = stations.Select(station =>
        {
            var center = wall.Geometry.CenterLine.Start + (direction * station);
            var footprint = MemberFootprint(center, direction, normal, studWidth, studDepth);
            return new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                wall.Id,
                layerId,
                footprint,
                isFilled: true,
                colorOverride: null,
                strokeWidth: 1.25);
        }).ToList();
        // Blocking is appended after the studs, so studs always come first in the returned list.
        result.AddRange(CreateCornerBlocking(wall, layerId, studWidth, studDepth, direction, normal, contextWalls));
        return result;
    }

    private static IReadOnlyList<double> CreateStations(
        Wall wall,
        double spacing,
        double studWidth,
        IReadOnlyCollection<Wall> wallContext)
    {
        // A SortedSet keeps stations in increasing order and collapses exact duplicates, such as a
        // regular station landing on a jamb stud's position.
        var stations = new SortedSet<double>
        {
            studWidth / 2,
            wall.Length - (studWidth / 2)
        };

        // Regular studs sit at every whole multiple of spacing strictly less than the wall length,
        // measured from the start and independent of the end studs.
        for (var value = spacing; value < wall.Length; value += spacing)
        {
            stations.Add(value);
        }

        foreach (var opening in wall.Openings)
        {
            var halfWidth = opening.WidthMeters / 2;
            var minimum = opening.DistanceFromStartMeters - halfWidth;
            var maximum = opening.DistanceFromStartMeters + halfWidth;
            // Example: an opening centred at 2.0 with width 0.9 spans 1.55 to 2.45. With spacing
            // 0.4 the stations 1.6, 2.0 and 2.4 are removed, and with studWidth 0.04 jamb studs go
            // at 1.53 and 2.47, just outside each edge. Clamping keeps a jamb inside the wall when
            // an opening reaches an end.
            stations.RemoveWhere(station => station > minimum - (studWidth / 2) && station < maximum + (studWidth / 2));
            stations.Add(Math.Clamp(minimum - (studWidth / 2), studWidth / 2, wall.Length - (studWidth / 2)));
            stations.Add(Math.Clamp(maximum + (studWidth / 2), studWidth / 2, wall.Length - (studWidth / 2)));
        }
        ApplyCornerFraming(wall, WallEnd.Start, studWidth, wallContext, stations);
        ApplyCornerFraming(wall, WallEnd.End, studWidth, wallContext, stations);

        return [.. stations];
    }

    private static void ApplyCornerFraming(
        Wall wall,
        WallEnd end,
        double studWidth,
        IReadOnlyCollection<Wall> wallContext,
        SortedSet<double> stations)
    {
        var endpoint = WallPorts.Point(wall, end);
        // Only walls whose centre line starts or ends within 1e-9 of this endpoint count, so a
        // wall meeting mid-span is not seen. Among several matches, the lowest Id wins, so the
        // choice does not depend on context order.
        var connected = wallContext
            .Where(candidate => endpoint.DistanceTo(candidate.Geometry.CenterLine.Start) <= 1e-09 ||
                endpoint.DistanceTo(candidate.Geometry.CenterLine.End) <= 1e-09)
            .Where(candidate => IsPerpendicular(wall, candidate))
            .OrderBy(candidate => candidate.Id)
            .FirstOrDefault();
        if (connected is null)
        { return; }

        var horizontal = IsHorizontal(wall);
        // Remove deletes only an exactly equal value; the end stud added in CreateStations has
        // exactly this value.
        var endStation = end == WallEnd.Start ? studWidth / 2 : wall.Length - (studWidth / 2);
        if (horizontal)
        {
            // A horizontal wall replaces its end stud with two members over the connected wall:
            // one at the connected wall's outer face and one just past the blocking between them.
            stations.Remove(endStation);
            var halfConnectedThickness = connected.Thickness / 2;
            // Example at the start with connected thickness 0.2 and studWidth 0.04: memberWidth is
            // 0.12, the first member sits at -0.08 (before the wall's start, over the connected
            // wall) and the second at 0.08, leaving -0.06 to 0.06 for blocking. The 2e-9 floor
            // keeps the width positive when two studs fill the thickness. These stations are not
            // clamped, unlike the other branch.
            var memberWidth = Math.Max(2e-09, connected.Thickness - (2 * studWidth));
            var firstMemberStation = end == WallEnd.Start
                ? -halfConnectedThickness + (studWidth / 2)
                : wall.Length + halfConnectedThickness - (studWidth / 2);
            var secondMemberStation = -halfConnectedThickness + studWidth + memberWidth + (studWidth / 2);
            var secondStation = end == WallEnd.Start ? secondMemberStation : wall.Length - secondMemberStation;
            stations.Add(firstMemberStation);
            stations.Add(secondStation);
            return;
        }

        // Other walls move the end stud just past the face of the perpendicular wall.
        stations.Remove(endStation);
        // Example: thickness 0.2 and studWidth 0.04 give a stud centred 0.12 from the end, its
        // near face touching the connected wall's face at 0.1.
        var adjacentEdgeOffset = connected.Thickness / 2 + (studWidth / 2);
        var frameStation = end == WallEnd.Start ? adjacentEdgeOffset : wall.Length - adjacentEdgeOffset;
        stations.Add(Math.Clamp(frameStation, studWidth / 2, wall.Length - (studWidth / 2)));
    }

    private static IReadOnlyList<PolygonDrawingPrimitive> CreateCornerBlocking(Wall wall,
        Guid layerId,
        double studWidth,
        double studDepth,
        Vector2D direction,
        Vector2D normal,
        IReadOnlyCollection<Wall> wallContext)
    {
        if (!IsHorizontal(wall))
        { return []; }

        var result = new List<PolygonDrawingPrimitive>();
        foreach (var end in new[] { WallEnd.Start, WallEnd.End })
        {
            var endpoint = WallPorts.Point(wall, end);
            // Like ApplyCornerFraming, this takes the matching wall with the lowest Id, so the
            // choice does not depend on context order.
            var connected = wallContext.Where(candidate => IsPerpendicular(wall, candidate) &&
                (endpoint.DistanceTo(candidate.Geometry.CenterLine.Start) <= 1e-09 ||
                endpoint.DistanceTo(candidate.Geometry.CenterLine.End) <= 1e-09))
                .OrderBy(candidate => candidate.Id)
                .FirstOrDefault();
            if (connected is null)
            { continue; }

            var memberWidth = Math.Max(2e-09, connected.Thickness - (2 * studWidth));
            var halfConnectedThickness = connected.Thickness / 2;
            // Unless the 2e-9 floor applies, this reduces to zero, so the block is centred on the
            // endpoint, which is the connected wall's centre line; at the end its station is
            // wall.Length.
            var firstStation = -halfConnectedThickness + studWidth + (memberWidth / 2);
            var station = end == WallEnd.Start ? firstStation : wall.Length - firstStation;
            var footprint = MemberFootprint(wall.Geometry.CenterLine.Start + (direction * station), direction, normal, memberWidth, studDepth);
            result.Add(new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                wall.Id,
                layerId,
                footprint,
                isFilled: true,
                colorOverride: new DrawingColor(165, 110, 55, 255),
                strokeWidth: 1.25));
        }
        return result;
    }

    private static Polygon MemberFootprint(Point2D center, Vector2D direction, Vector2D normal, double width, double depth)
    {
        // The four corners are listed in order around the rectangle, so consecutive points form
        // its edges.
        var halfLength = direction * (width / 2);
        var halfDepth = normal * (depth / 2);
        return new Polygon(
        [
            center - halfLength + halfDepth,
            center + halfLength + halfDepth,
            center + halfLength - halfDepth,
            center - halfLength - halfDepth
        ]);
    }

    private static bool IsPerpendicular(Wall first, Wall second)
    {
        var firstDirection = first.Geometry.CenterLine.Direction.Normalize();
        var secondDirection = second.Geometry.CenterLine.Direction.Normalize();
        // A dot product of unit vectors at most 0.15 means the walls meet at roughly 81.4 to 98.6
        // degrees, whichever way each one runs.
        return Math.Abs(firstDirection.Dot(secondDirection)) <= 0.15;
    }

    private static bool IsHorizontal(Wall wall)
    {
        var direction = wall.Geometry.CenterLine.Direction.Normalize();
        // An absolute Y of at most 0.15 means the wall runs within about 8.6 degrees of the X
        // axis, in either direction.
        return Math.Abs(direction.Y) <= 0.15;
    }
}
