/*
 * Builds wall footprint polygons. Create squares off each end, or mitres it against the first
 * other wall in the context whose endpoint it shares. CreateWithOpenings cuts the wall into solid
 * runs between openings and does not mitre. Instead it lengthens an end by half the thickness
 * wherever that end touches another wall. Mitring works one side at a time: MiterEndpoint finds
 * the neighbour and its outward direction, and MiterSide intersects the wall's face line with the
 * neighbour's two faces through TryIntersectInfinite.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

public sealed class WallDrawingProvider
{
    public PolygonDrawingPrimitive Create(
        Wall wall,
        Guid layerId,
        IEnumerable<Wall>? wallContext = null)
    {
        ArgumentNullException.ThrowIfNull(wall);
        if (layerId == Guid.Empty) throw new ArgumentException("A layer identifier is required.", nameof(layerId));

        Polygon footprint = CreateDisplayFootprint(wall, wallContext);
        return new PolygonDrawingPrimitive(Guid.NewGuid(), wall.Id, layerId, footprint);
    }

    public IReadOnlyList<PolygonDrawingPrimitive> CreateWithOpenings(Wall wall, Guid layerId, IEnumerable<Wall>? wallContext = null)
    {
        ArgumentNullException.ThrowIfNull(wall);
        // Without openings the result is the single mitred footprint, so the two methods can shape
        // the same wall's ends differently.
        if (wall.Openings.Count == 0) return [Create(wall, layerId, wallContext)];

        Vector2D direction = wall.Geometry.CenterLine.Direction.Normalize();
        (double Start, double End) endpointExtensions = CalculateEndpointExtensions(wall, wallContext);
        (double Start, double End)[] intervals = [.. wall.Openings
            .Select(opening => (
                Start: opening.DistanceFromStartMeters - opening.WidthMeters / 2d,
                End: opening.DistanceFromStartMeters + opening.WidthMeters / 2d))
            .OrderBy(interval => interval.Start)];
        var result = new List<PolygonDrawingPrimitive>();

        // Distances are measured along the centre line from its start, and a negative distance
        // lies before the start. Runs of 1e-9 or less are skipped, so touching or overlapping
        // openings leave no zero-length pieces.
        void AddRun(double startDistance, double endDistance)
        {
            if (endDistance - startDistance <= 1e-9) return;
            Point2D start = wall.Geometry.CenterLine.Start + direction * startDistance;
            Point2D end = wall.Geometry.CenterLine.Start + direction * endDistance;
            var runGeometry = new WallGeometry(start, end, wall.Height, wall.Thickness);
            result.Add(new PolygonDrawingPrimitive(Guid.NewGuid(), wall.Id, layerId, runGeometry.Footprint));
        }

        // The cursor starts before the wall start when that end is joined. Example: a 4 m wall,
        // 0.2 thick, joined at both ends, with the opening above gives runs −0.1 to 1.55 and 2.45
        // to 4.1.
        double cursor = -endpointExtensions.Start;
        foreach ((double start, double end) in intervals)
        {
            AddRun(cursor, start);
            cursor = Math.Max(cursor, end);
        }

        AddRun(cursor, wall.Length + endpointExtensions.End);
        return result;
    }

    /// <summary>
    /// Left means the counter-clockwise side of the start-to-end direction. Vertices run leftStart,
    /// leftEnd, rightEnd, rightStart, so the corners stay in order around the outline.
    /// </summary>
    private static Polygon CreateDisplayFootprint(Wall wall, IEnumerable<Wall>? wallContext)
    {
        Vector2D direction = wall.Geometry.CenterLine.Direction.Normalize();
        Vector2D normal = direction.PerpendicularCounterClockwise();
        Vector2D halfNormal = normal * (wall.Thickness / 2d);
        Point2D leftStart = wall.Geometry.CenterLine.Start + halfNormal;
        Point2D leftEnd = wall.Geometry.CenterLine.End + halfNormal;
        Point2D rightEnd = wall.Geometry.CenterLine.End - halfNormal;
        Point2D rightStart = wall.Geometry.CenterLine.Start - halfNormal;

        // The wall itself is excluded by id. With a null context or only itself, the outline stays
        // a plain square-ended rectangle.
        Wall[] otherWalls = wallContext?.Where(candidate => candidate.Id != wall.Id).ToArray() ?? [];
        if (otherWalls.Length > 0)
        {
            (Point2D mitreLeftStart, Point2D mitreRightStart) = MiterEndpoint(wall.Geometry.CenterLine.Start, direction, normal, wall.Thickness / 2d, otherWalls);
            leftStart = mitreLeftStart;
            rightStart = mitreRightStart;
            (Point2D mitreLeftEnd, Point2D mitreRightEnd) = MiterEndpoint(wall.Geometry.CenterLine.End, -direction, normal, wall.Thickness / 2d, otherWalls);
            leftEnd = mitreLeftEnd;
            rightEnd = mitreRightEnd;
        }

        return new Polygon([
            leftStart,
            leftEnd,
            rightEnd,
            rightStart]);
    }

    /// <summary>
    /// An end gets half the thickness when it meets another wall's endpoint or lies on that wall's
    /// centre line, as at a T-junction.
    /// </summary>
    private static (double Start, double End) CalculateEndpointExtensions(Wall wall, IEnumerable<Wall>? wallContext)
    {
        if (wallContext is null) return (0d, 0d);
        Wall[] candidates = [.. wallContext.Where(candidate => candidate.Id != wall.Id)];
        if (candidates.Length == 0) return (0d, 0d);

        bool joinedStart = IsJoined(wall.Geometry.CenterLine.Start, candidates);
        bool joinedEnd = IsJoined(wall.Geometry.CenterLine.End, candidates);
        return (joinedStart ? wall.Thickness / 2d : 0d, joinedEnd ? wall.Thickness / 2d : 0d);
    }

    /// <summary>
    /// Endpoints must coincide within 1e-9. Otherwise the centre line's Contains check catches an
    /// end that touches the other wall midway.
    /// </summary>
    private static bool IsJoined(Point2D endpoint, IEnumerable<Wall> candidates) => candidates.Any(candidate =>
        endpoint.DistanceTo(candidate.Geometry.CenterLine.Start) <= 1e-9 ||
        endpoint.DistanceTo(candidate.Geometry.CenterLine.End) <= 1e-9 ||
        candidate.Geometry.CenterLine.Contains(endpoint));

    private static (Point2D Left, Point2D Right) MiterEndpoint(
        Point2D endpoint,
        Vector2D inwardDirection,
        Vector2D normal,
        double halfThickness,
        IReadOnlyCollection<Wall> candidates)
    {
        // Only the first matching wall is used, so at a junction of three or more walls the others
        // do not shape this corner.
        Wall? joinedWall = FindJoinedWall(endpoint, candidates);
        if (joinedWall is null) return (endpoint + normal * halfThickness, endpoint - normal * halfThickness);

        Vector2D? neighborDirection = DirectionAwayFrom(endpoint, joinedWall);
        // An end that touches the neighbour midway has no direction away from it, so a T-junction
        // keeps a square end.
        if (neighborDirection is null) return (endpoint + normal * halfThickness, endpoint - normal * halfThickness);

        // Each face is mitred separately, against the neighbour's centre line offset to both of
        // its faces.
        Point2D left = MiterSide(endpoint, inwardDirection, normal, neighborDirection.Value, halfThickness);
        Point2D right = MiterSide(endpoint, inwardDirection, -normal, neighborDirection.Value, halfThickness);
        return (left, right);
    }

    private static Wall? FindJoinedWall(Point2D endpoint, IEnumerable<Wall> candidates) => candidates.FirstOrDefault(candidate =>
        endpoint.DistanceTo(candidate.Geometry.CenterLine.Start) <= 1e-9 ||
        endpoint.DistanceTo(candidate.Geometry.CenterLine.End) <= 1e-9 ||
        candidate.Geometry.CenterLine.Contains(endpoint));

    /// <summary>
    /// Returns the neighbour's unit direction pointing away from the shared endpoint, or null when
    /// the point is not one of its ends.
    /// </summary>
    private static Vector2D? DirectionAwayFrom(Point2D endpoint, Wall wall)
    {
        if (endpoint.DistanceTo(wall.Geometry.CenterLine.Start) <= 1e-9)
            return wall.Geometry.CenterLine.Direction.Normalize();
        if (endpoint.DistanceTo(wall.Geometry.CenterLine.End) <= 1e-9)
            return (-wall.Geometry.CenterLine.Direction).Normalize();
        return null;
    }

    private static Point2D MiterSide(
        Point2D endpoint,
        Vector2D inwardDirection,
        Vector2D sideOffsetDirection,
        Vector2D neighborDirection,
        double halfThickness)
    {
        // The line through the square corner along the wall is intersected with both neighbour
        // faces. Hits more than 12 half-thicknesses from the endpoint are dropped, so a shallow
        // angle cannot fling the corner far away.
        Point2D sidePoint = endpoint + sideOffsetDirection * halfThickness;
        Vector2D normal = neighborDirection.PerpendicularCounterClockwise();
        Point2D[] candidates = new[] { endpoint + normal * halfThickness, endpoint - normal * halfThickness }
            .Select(point => TryIntersectInfinite(sidePoint, inwardDirection, point, neighborDirection))
            .Where(point => point.HasValue)
            .Select(point => point!.Value)
            .Where(point => point.DistanceTo(endpoint) <= halfThickness * 12d)
            .ToArray();

        // Parallel faces, or only distant hits, leave the square corner.
        if (candidates.Length == 0) return sidePoint;

        // The hit nearest the square corner wins, and ties go to the one further outward. Example:
        // a 0.2 wall along +x from (0,0), with a neighbour along +y from (0,0): the left side gets
        // (−0.1, 0.1) and (0.1, 0.1), tied at 0.2, so it picks (−0.1, 0.1), flush with the
        // neighbour's outer face.
        double closestDistance = candidates.Min(point => point.DistanceTo(sidePoint));
        return candidates
            .Where(point => point.DistanceTo(sidePoint) <= closestDistance + 1e-9)
            .OrderByDescending(point => (point - endpoint).Dot(-inwardDirection))
            .First();
    }

    private static Point2D? TryIntersectInfinite(
        Point2D firstPoint,
        Vector2D firstDirection,
        Point2D secondPoint,
        Vector2D secondDirection)
    {
        // The 2D cross product is zero for parallel directions. Within 1e-9 no single intersection
        // exists, so null is returned.
        double denominator = firstDirection.Cross(secondDirection);
        if (Math.Abs(denominator) <= 1e-9) return null;
        // Solves firstPoint + firstDirection·t = secondPoint + secondDirection·s for t. With a
        // unit firstDirection, t is a distance in metres.
        double distance = (secondPoint - firstPoint).Cross(secondDirection) / denominator;
        return firstPoint + firstDirection * distance;
    }
}
