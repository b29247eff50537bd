/*
 * Turns a set of walls into rooms. All pairwise centerline crossings and overlaps split each wall,
 * and the pieces are welded through a tolerance-based point registry into an undirected planar
 * graph. TraceFaces walks that graph into counterclockwise faces. CreateDetectedRoom gives each
 * face an interior footprint, a height and a net wall area. Reconcile then matches faces to
 * previous rooms by overlap area so existing Room objects keep their identity. Overlaps and
 * doubled segments found along the way are returned as issues next to the rooms.
 */
using System.Globalization;

using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Derives room faces from wall centerlines and wall thicknesses.
/// </summary>
public sealed class RoomDetectionService
{
    /// <summary>
    /// Walls are compared all-pairs, so cost grows quadratically with wall count. The same
    /// tolerance drives intersection, point welding, collinearity and minimum face area.
    /// </summary>
    public RoomDetectionResult Detect(
        IEnumerable<Wall> walls,
        IEnumerable<Room>? previousRooms = null,
        double tolerance = 1e-7,
        BuildingLevel? level = null)
    {
        ArgumentNullException.ThrowIfNull(walls);
        // The tolerance must be a finite positive number, because PointRegistry divides by it to
        // size its grid cells.
        if (!double.IsFinite(tolerance) || tolerance <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(tolerance));
        }

        // Materialising the inputs means each sequence is enumerated only once, even though the
        // walls are scanned several times below.
        var wallArray = walls.ToArray();
        var previous = (previousRooms ?? []).ToArray();
        // Fewer than three walls cannot close a face, so the result has no rooms and no issues,
        // and previous rooms are not carried over.
        if (wallArray.Length < 3)
        {
            return new([], []);
        }

        var issues = new List<RoomDetectionIssue>();
        // Each wall starts with its own endpoints as split points. ToDictionary throws if two
        // walls share an Id.
        var pointsOnWall = wallArray.ToDictionary(
            wall => wall.Id,
            wall => new List<Point2D> { wall.Geometry.CenterLine.Start, wall.Geometry.CenterLine.End });

        for (var first = 0; first < wallArray.Length; first++)
        {
            for (var second = first + 1; second < wallArray.Length; second++)
            {
                var firstLine = wallArray[first].Geometry.CenterLine;
                var secondLine = wallArray[second].Geometry.CenterLine;
                // The cheap bounding-box test skips pairs that cannot meet before the exact
                // intersection is computed.
                if (!firstLine.BoundingBox.Intersects(secondLine.BoundingBox, tolerance))
                {
                    continue;
                }

                var intersection = firstLine.Intersect(secondLine, tolerance);
                if (intersection.Kind == SegmentIntersectionKind.Point &&
                    intersection.Point is { } point)
                {
                    pointsOnWall[wallArray[first].Id].Add(point);
                    pointsOnWall[wallArray[second].Id].Add(point);
                }
                else if (intersection.Kind == SegmentIntersectionKind.Overlap &&
                         intersection.Overlap is not null)
                {
                    // Both ends of a shared stretch split both walls, so the overlap becomes
                    // common graph edges. Those later also raise DuplicateBoundary.
                    pointsOnWall[wallArray[first].Id].Add(intersection.Overlap.Start);
                    pointsOnWall[wallArray[first].Id].Add(intersection.Overlap.End);
                    pointsOnWall[wallArray[second].Id].Add(intersection.Overlap.Start);
                    pointsOnWall[wallArray[second].Id].Add(intersection.Overlap.End);
                    issues.Add(new(
                        "OverlappingWalls",
                        $"Walls '{wallArray[first].Id}' and '{wallArray[second].Id}' overlap."));
                }
            }
        }

        var registry = new PointRegistry(tolerance);
        var edgesByPair = new Dictionary<(int From, int To), GraphEdge>();
        foreach (var wall in wallArray)
        {
            var line = wall.Geometry.CenterLine;
            // Sorting by Parameter orders split points along the wall from Start to End.
            // DistinctBy with GetOrAdd both registers each point and drops later points that weld
            // to an already used vertex.
            var points = pointsOnWall[wall.Id]
                .Select(point => (Point: point, Parameter: Parameter(line, point)))
                .OrderBy(item => item.Parameter)
                .Select(item => item.Point)
                .DistinctBy(point => registry.GetOrAdd(point))
                .ToArray();

            for (var index = 0; index < points.Length - 1; index++)
            {
                // Registered vertices are always more than tolerance apart, but the raw points
                // here can still lie closer than that, so near-zero pieces are skipped.
                if (points[index].DistanceTo(points[index + 1]) <= tolerance)
                {
                    continue;
                }

                var from = registry.GetOrAdd(points[index]);
                var to = registry.GetOrAdd(points[index + 1]);
                // The unordered key makes A–B and B–A the same segment. When a second wall covers
                // it, the first wall keeps the edge and an issue is recorded.
                var key = from < to ? (from, to) : (to, from);
                if (!edgesByPair.TryAdd(key, new(from, to, wall.Id)))
                {
                    issues.Add(new(
                        "DuplicateBoundary",
                        $"Multiple walls occupy boundary segment {registry[from]} to {registry[to]}."));
                }
            }
        }

        var faces = TraceFaces(registry, edgesByPair.Values, tolerance);
        var detected = faces.Select(face => CreateDetectedRoom(face, wallArray)).ToArray();
        var rooms = Reconcile(detected, previous, level);
        return new(rooms, issues);
    }

    private static IReadOnlyList<Face> TraceFaces(
        PointRegistry points,
        IEnumerable<GraphEdge> edges,
        double tolerance)
    {
        // Each undirected edge becomes two half-edges, so every segment can border one face on
        // each side.
        var directed = edges.SelectMany(edge => new[]
        {
            new DirectedEdge(edge.From, edge.To, edge.WallId),
            new DirectedEdge(edge.To, edge.From, edge.WallId)
        }).ToArray();
        // Outgoing half-edges at each vertex are sorted counterclockwise by angle (Atan2, from -π
        // to π).
        var outgoing = directed
            .GroupBy(edge => edge.From)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(edge => Math.Atan2(points[edge.To].Y - points[edge.From].Y, points[edge.To].X - points[edge.From].X)).ToArray());
        var visited = new HashSet<(int, int)>();
        var faces = new List<Face>();

        foreach (var start in directed)
        {
            if (visited.Contains((start.From, start.To)))
            {
                continue;
            }

            var current = start;
            var cycle = new List<Point2D>();
            var boundaries = new List<RoomBoundarySegment>();
            var closed = false;
            // The step cap of one pass over all half-edges bounds the walk even if the cycle never
            // returns to its start.
            for (var step = 0; step <= directed.Length; step++)
            {
                // Each half-edge belongs to at most one face, so meeting a used one ends this walk
                // unclosed.
                if (!visited.Add((current.From, current.To)))
                {
                    break;
                }

                cycle.Add(points[current.From]);
                boundaries.Add(new(current.WallId, points[current.From], points[current.To]));
                var edgesAtTarget = outgoing[current.To];
                var reverseIndex = Array.FindIndex(edgesAtTarget, edge => edge.To == current.From);
                if (reverseIndex < 0)
                {
                    break;
                }

                // Taking the entry just before the reverse edge picks the sharpest left turn.
                // Example: outgoing [south, east, north] arriving westward, the reverse edge east
                // is at index 1, so index 0 (south) is taken. Bounded faces therefore come out
                // counterclockwise.
                current = edgesAtTarget[(reverseIndex - 1 + edgesAtTarget.Length) % edgesAtTarget.Length];
                if (current.From == start.From && current.To == start.To)
                {
                    closed = true;
                    break;
                }
            }

            // Open walks and faces of fewer than three vertices, such as a dangling wall traced
            // out and back, cannot enclose area.
            if (!closed || cycle.Count < 3)
            {
                continue;
            }

            var collinearFiltered = RemoveCollinear(cycle, tolerance);
            if (collinearFiltered.Count < 3)
            {
                continue;
            }

            try
            {
                var polygon = new Polygon(collinearFiltered);
                // Only faces with positive signed area larger than the tolerance are kept. The
                // unbounded outer boundary traces with the opposite orientation and is dropped
                // here.
                if (polygon.SignedArea > tolerance)
                {
                    faces.Add(new(polygon, boundaries));
                }
            }
            catch (ArgumentException)
            {
                // Degenerate appendage tracing cannot describe room area.
            }
        }

        return faces;
    }

    private static DetectedRoom CreateDetectedRoom(Face face, IReadOnlyCollection<Wall> walls)
    {
        var wallsById = walls.ToDictionary(wall => wall.Id);
        // The lowest bounding wall sets the room height, so a face bounded by 3.0 and 2.5 walls
        // gets 2.5.
        var height = face.Boundaries
            .Select(boundary => wallsById[boundary.WallId])
            .Min(wall => wall.Height);
        var interior = CreateInteriorFootprint(face, wallsById);
        // Example: a 4 by 3 interior has perimeter 14, so at height 2.5 the gross wall area is 35.
        var boundaryWallArea = interior.Perimeter * height;
        // An opening is counted when its distance from the wall start falls inside a piece of that
        // wall bounding this face, with 1e-9 slack. Any() counts it once even if it sits where two
        // pieces meet. A 0.9 by 2.1 door subtracts 1.89.
        var openingArea = face.Boundaries.GroupBy(boundary => boundary.WallId).Sum(group =>
        {
            var wall = wallsById[group.Key];
            return wall.Openings.Where(opening => group.Any(boundary =>
            {
                // Parameter gives a fraction along the centerline, which is scaled by wall.Length
                // to compare with the opening's distance. On a wall of Length 4, a point at 0.25
                // is at 1.
                var start = Parameter(wall.Geometry.CenterLine, boundary.Start) * wall.Length;
                var end = Parameter(wall.Geometry.CenterLine, boundary.End) * wall.Length;
                var min = Math.Min(start, end);
                var max = Math.Max(start, end);
                return opening.DistanceFromStartMeters >= min - 1e-9 &&
                       opening.DistanceFromStartMeters <= max + 1e-9;
            })).Sum(opening => opening.WidthMeters * opening.HeightMeters);
        });
        var geometry = new RoomGeometry(interior, height, face.Polygon);
        // Wall area is clamped at zero when openings exceed the gross area.
        return new(geometry, face.Boundaries, Math.Max(0, boundaryWallArea - openingArea));
    }

    private static Polygon CreateInteriorFootprint(
        Face face,
        IReadOnlyDictionary<Guid, Wall> wallsById)
    {
        // Distinct IDs ensure each wall footprint is subtracted only once, even when a wall
        // borders the face in several pieces.
        var boundaryWallIds = face.Boundaries.Select(boundary => boundary.WallId).Distinct().ToArray();
        try
        {
            IReadOnlyList<Polygon> candidates = [face.Polygon];
            foreach (var wallId in boundaryWallIds)
            {
                var wallFootprint = wallsById[wallId].Geometry.Footprint;
                // Each wall footprint is cut from every remaining piece in turn. Only
                // counterclockwise contours above 1e-9 area survive, so hole contours and slivers
                // are discarded.
                candidates = candidates
                    .SelectMany(candidate => candidate.Difference(wallFootprint).Contours)
                    .Where(contour => contour.IsCounterClockwise && contour.Area > 1e-9)
                    .ToArray();
                if (candidates.Count == 0)
                {
                    return OffsetInteriorFallback(face.Polygon, boundaryWallIds, wallsById);
                }
            }

            // When clipping splits the face, the largest remaining piece is reported as the
            // interior.
            return candidates.OrderByDescending(candidate => candidate.Area).First();
        }
        catch (ArgumentException)
        {
            // Touching or self-intersecting wall ends can transiently confound exact
            // clipping. Fall back to an explicit core offset instead of failing detection.
            return OffsetInteriorFallback(face.Polygon, boundaryWallIds, wallsById);
        }
    }

    private static Polygon OffsetInteriorFallback(
        Polygon centerlineFootprint,
        IReadOnlyCollection<Guid> boundaryWallIds,
        IReadOnlyDictionary<Guid, Wall> wallsById)
    {
        try
        {
            // The whole face is offset by minus half the mean thickness of its distinct walls, so
            // a 0.2 and a 0.3 wall give -0.125. The centerline polygon is returned when no
            // counterclockwise contour remains or the offset throws.
            var averageHalfThickness = boundaryWallIds.Average(id => wallsById[id].Thickness) / 2.0;
            return centerlineFootprint
                .Offset(-averageHalfThickness)
                .Contours
                .Where(contour => contour.IsCounterClockwise)
                .OrderByDescending(contour => contour.Area)
                .ToArray()
                .FirstOrDefault() ?? centerlineFootprint;
        }
        catch (ArgumentException)
        {
            return centerlineFootprint;
        }
    }

    private static IReadOnlyList<Room> Reconcile(
        IReadOnlyList<DetectedRoom> detected,
        IReadOnlyList<Room> previous,
        BuildingLevel? level)
    {
        // Each previous room can be claimed by at most one detected face. Faces are matched in
        // detection order, greedily by the largest overlap area.
        var unmatched = previous.ToList();
        var result = new List<Room>(detected.Count);
        // Each previous room's overlap with each face is computed once; it decides the matches
        // below and which numbers stay reserved.
        var overlaps = previous.ToDictionary(
            room => room,
            room => detected.Select(candidate => room.Geometry.Footprint.Intersection(candidate.Geometry.Footprint).Area).ToArray());
        // Numbers of previous rooms that overlap a detected face are kept from new rooms; those of
        // rooms that vanished are free again.
        var usedNumbers = new HashSet<string>(
            previous.Where(room => overlaps[room].Any(area => area > 1e-9)).Select(room => room.Number),
            StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < detected.Count; index++)
        {
            var candidate = detected[index];
            var overlapping = unmatched
                .Select(room => (
                    Room: room,
                    Overlap: overlaps[room][index]))
                .Where(item => item.Overlap > 1e-9)
                .OrderByDescending(item => item.Overlap)
                .FirstOrDefault();

            if (overlapping.Room is not null)
            {
                // A matched room is updated in place, keeping its identity, name and number. The
                // elevation is 0 when no level is given.
                overlapping.Room.Update(
                    new(
                        candidate.Geometry.Footprint,
                        candidate.Geometry.HeightMeters,
                        candidate.Geometry.CenterlineFootprint,
                        level?.ElevationMeters ?? 0),
                    candidate.Boundaries,
                    candidate.WallArea);
                unmatched.Remove(overlapping.Room);
                result.Add(overlapping.Room);
            }
            else
            {
                // A new room is numbered by its position among detected faces, one-based, or by
                // the next higher number when that one is already taken.
                var next = index + 1;
                var number = next.ToString(CultureInfo.InvariantCulture);
                while (!usedNumbers.Add(number))
                {
                    next++;
                    number = next.ToString(CultureInfo.InvariantCulture);
                }
                result.Add(new(
                    Guid.NewGuid(),
                    "Room " + number,
                    number,
                    new(
                        candidate.Geometry.Footprint,
                        candidate.Geometry.HeightMeters,
                        candidate.Geometry.CenterlineFootprint,
                        level?.ElevationMeters ?? 0),
                    candidate.Boundaries,
                    candidate.WallArea,
                    level));
            }
        }

        // Previous rooms that matched no face are left out. Numbers sort as strings, so "10" comes
        // before "2".
        return result.OrderBy(room => room.Number, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// This returns the projection of the point onto the line as a fraction of its length. For
    /// (0,0)–(4,0) and point (1,0): (1·4)/16 = 0.25. Values fall outside 0–1 beyond the ends.
    /// </summary>
    private static double Parameter(LineSegment line, Point2D point) =>
        (point - line.Start).Dot(line.Direction) / line.Direction.LengthSquared;

    private static IReadOnlyList<Point2D> RemoveCollinear(
        IReadOnlyList<Point2D> points,
        double tolerance)
    {
        var result = new List<Point2D>();
        for (var index = 0; index < points.Count; index++)
        {
            var previous = points[(index - 1 + points.Count) % points.Count];
            var point = points[index];
            var next = points[(index + 1) % points.Count];
            // The vertex is kept only when the cross product of the incoming and outgoing edge
            // vectors exceeds the tolerance. Example: (0,0),(1,0),(2,0) gives cross 0, so (1,0) is
            // dropped. A point where the path doubles straight back also has cross 0 and is
            // dropped.
            if (Math.Abs((point - previous).Cross(next - point)) > tolerance)
            {
                result.Add(point);
            }
        }

        return result;
    }

    private sealed record GraphEdge(int From, int To, Guid WallId);
    private sealed record DirectedEdge(int From, int To, Guid WallId);
    private sealed record Face(Polygon Polygon, IReadOnlyList<RoomBoundarySegment> Boundaries);
    private sealed record DetectedRoom(
        RoomGeometry Geometry,
        IReadOnlyList<RoomBoundarySegment> Boundaries,
        double WallArea);

    private sealed class PointRegistry
    {
        private readonly double tolerance;
        private readonly List<Point2D> points = [];
        /// <summary>
        /// Grid cells are tolerance wide, so any point within tolerance of a query lies in the
        /// query's cell or one of its eight neighbours.
        /// </summary>
        private readonly Dictionary<(long X, long Y), List<int>> cells = [];

        public PointRegistry(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public Point2D this[int index] => points[index];

        /// <summary>
        /// The first stored point within tolerance is reused. Otherwise the point becomes a new
        /// vertex with the next index, filed only under its own cell.
        /// </summary>
        public int GetOrAdd(Point2D point)
        {
            var cell = Cell(point);
            for (var x = cell.X - 1; x <= cell.X + 1; x++)
            {
                for (var y = cell.Y - 1; y <= cell.Y + 1; y++)
                {
                    if (!cells.TryGetValue((x, y), out var indexes))
                    {
                        continue;
                    }

                    foreach (var index in indexes)
                    {
                        if (points[index].DistanceTo(point) <= tolerance)
                        {
                            return index;
                        }
                    }
                }
            }

            var newIndex = points.Count;
            points.Add(point);
            if (!cells.TryGetValue(cell, out var cellIndexes))
            {
                cells[cell] = cellIndexes = [];
            }

            cellIndexes.Add(newIndex);
            return newIndex;
        }

        /// <summary>
        /// The checked conversion throws OverflowException when a coordinate divided by the
        /// tolerance exceeds the long range.
        /// </summary>
        private (long X, long Y) Cell(Point2D point) =>
            checked(((long)Math.Floor(point.X / tolerance), (long)Math.Floor(point.Y / tolerance)));
    }
}
