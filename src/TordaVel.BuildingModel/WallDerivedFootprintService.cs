/*
 * Derives floor polygons from wall center lines in two ways: through the injected room detection
 * service, and by tracing the planar graph the center lines form. Connected walkable footprints
 * come from grouping detected rooms with a union-find whenever a shared wall carries a floor-level
 * opening, merging each group's outlines, then adding the parts of traced exterior shells that no
 * room covers. Face tracing splits center lines where they meet, snaps nearby points to shared
 * nodes, and walks half-edges by angular order. No state is kept between calls except the
 * detection service.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Creates wall-derived footprints from explicit walls without issuing measurements or persisting anything.
/// </summary>
public sealed class WallDerivedFootprintService
{
    private readonly RoomDetectionService _roomDetectionService;

    public WallDerivedFootprintService(RoomDetectionService roomDetectionService)
    {
        _roomDetectionService = roomDetectionService;
    }

    public IReadOnlyList<Polygon> CreateConnectedWalkableFootprints(IEnumerable<Wall> walls, double tolerance = 1e-7)
    {
        ArgumentNullException.ThrowIfNull(walls);
        var wallArray = walls.ToArray();
        // Fewer than three walls return an empty list before room detection runs.
        if (wallArray.Length < 3) return [];
        var rooms = _roomDetectionService.Detect(wallArray, tolerance: tolerance).Rooms;
        if (rooms.Count == 0)
        {
            // With no rooms there is nothing to subtract, so every traced exterior shell is
            // returned whole.
            return CreateExteriorShellRemainders(wallArray, [], tolerance).OrderByDescending(polygon => polygon.Area).ToArray();
        }

        // Union-find over room indices, where each room starts as its own root. Every pair is
        // tested, so the opening check runs n(n-1)/2 times.
        var parents = Enumerable.Range(0, rooms.Count).ToArray();
        for (var first = 0; first < rooms.Count; first++)
            for (var second = first + 1; second < rooms.Count; second++)
                if (ConnectedThroughFloorLevelOpening(rooms[first], rooms[second], wallArray, tolerance)) Union(first, second);
        // Path halving points each visited node at its grandparent; for parents [0,0,1], Find(2)
        // sets parents[2] to 0 and returns 0.
        int Find(int index)
        {
            while (parents[index] != index) index = parents[index] = parents[parents[index]];
            return index;
        }
        void Union(int first, int second)
        {
            var left = Find(first); var right = Find(second);
            // The second root is attached under the first, with no rank or size balancing.
            if (left != right) parents[right] = left;
        }
        // Rooms are grouped by their final root and each group's footprints are merged; a group
        // whose outlines do not touch still yields several polygons.
        var footprints = rooms.Select((room, index) => (Room: room, Group: Find(index)))
            .GroupBy(item => item.Group, item => item.Room.Geometry.CenterlineFootprint)
            .SelectMany(group => MergeContours(group))
            .ToArray();
        // Footprints are built first so their areas can be removed from the shells.
        var shells = CreateExteriorShellRemainders(wallArray, footprints, tolerance);
        return footprints.Concat(shells).OrderByDescending(polygon => polygon.Area).ToArray();
    }

    private static IReadOnlyList<Polygon> CreateExteriorShellRemainders(IReadOnlyCollection<Wall> walls, IReadOnlyCollection<Polygon> occupiedRegions, double tolerance)
    {
        var shells = TraceExteriorShells(walls, tolerance);
        var remainders = new List<Polygon>();
        foreach (var shell in shells)
        {
            IReadOnlyList<Polygon> pieces = [shell];
            foreach (var occupied in occupiedRegions)
            {
                // Regions whose bounding boxes miss the shell cannot change it and are skipped.
                if (!shell.BoundingBox.Intersects(occupied.BoundingBox, tolerance)) continue;
                // Only counter-clockwise contours above the tolerance area survive, so clockwise
                // hole contours from the difference are dropped.
                pieces = pieces.SelectMany(candidate => SafeDifference(candidate, occupied))
                    .Where(contour => contour.IsCounterClockwise && contour.Area > tolerance).ToArray();
                if (pieces.Count == 0) break;
            }

            // This second check discards pieces that still overlap an occupied region, such as a
            // shell kept whole after a failed difference.
            remainders.AddRange(pieces.Where(candidate =>
                candidate.Area > tolerance && occupiedRegions.All(occupied => candidate.Intersection(occupied).Area <= tolerance)));
        }
        return MergeContours(remainders);
    }

    /// <summary>
    /// When the boolean difference throws ArgumentException the subject comes back unchanged,
    /// leaving the overlap filter in the caller to decide whether to keep it.
    /// </summary>
    private static IReadOnlyList<Polygon> SafeDifference(Polygon subject, Polygon clip)
    {
        try
        {
            return subject.Difference(clip).Contours;
        }
        catch (ArgumentException)
        {
            return [subject];
        }
    }

    private static IReadOnlyList<Polygon> TraceExteriorShells(IReadOnlyCollection<Wall> walls, double tolerance)
    {
        // Split at true nodes and trace every directed face. CounterClockwise is the interior; the
        // clockwise outer ring, reversed, is the exterior shell.
        return TraceCenterlineFaces(walls, tolerance)
            .Where(face => !face.IsCounterClockwise)
            .Select(face => new Polygon(face.Vertices.Reverse()))
            .Where(face => face.Area > tolerance)
            .OrderByDescending(face => face.Area)
            .ToArray();
    }

    /// <summary>
    /// Splits center lines only at real topological nodes and traces every atomic face.
    /// </summary>
    private static IReadOnlyList<Polygon> TraceCenterlineFaces(IReadOnlyCollection<Wall> walls, double tolerance)
    {
        // Each wall's break list starts with its own endpoints. ToDictionary throws if two walls
        // share an Id.
        var breaks = walls.ToDictionary(wall => wall.Id, wall => new List<Point2D> { wall.Geometry.CenterLine.Start, wall.Geometry.CenterLine.End });
        var wallArray = walls.ToArray();
        for (var first = 0; first < wallArray.Length; first++)
        {
            for (var second = first + 1; second < wallArray.Length; second++)
            {
                var a = wallArray[first].Geometry.CenterLine; var b = wallArray[second].Geometry.CenterLine;
                if (!a.BoundingBox.Intersects(b.BoundingBox, tolerance)) continue;
                var intersection = a.Intersect(b, tolerance);
                if (intersection.Kind == SegmentIntersectionKind.Point && intersection.Point is { } point)
                {
                    // A crossing or touching point becomes a node on both walls.
                    breaks[wallArray[first].Id].Add(point); breaks[wallArray[second].Id].Add(point); continue;
                }
                if (intersection.Kind == SegmentIntersectionKind.Overlap && intersection.Overlap is { } overlap)
                {
                    // For overlapping collinear walls, both overlap ends go on both walls, so the
                    // shared stretch produces identical node pairs that deduplicate below.
                    breaks[wallArray[first].Id].Add(overlap.Start); breaks[wallArray[first].Id].Add(overlap.End);
                    breaks[wallArray[second].Id].Add(overlap.Start); breaks[wallArray[second].Id].Add(overlap.End);
                }
            }
        }

        var registry = new PointRegistry(tolerance);
        var edges = new Dictionary<(int A, int B), GraphEdge>();
        foreach (var wall in wallArray)
        {
            var line = wall.Geometry.CenterLine;
            // Breaks are ordered by their projection along the wall. DistinctBy also registers
            // each point, collapsing points within tolerance into one node index.
            var points = breaks[wall.Id].Select(point => (Point: point, Parameter: Parameter(line, point))).OrderBy(item => item.Parameter)
                .Select(item => item.Point).DistinctBy(registry.GetOrAdd).ToArray();
            for (var index = 0; index < points.Length - 1; index++)
            {
                // Sub-tolerance pieces would join a node to itself and are skipped.
                if (points[index].DistanceTo(points[index + 1]) <= tolerance) continue;
                var from = registry.GetOrAdd(points[index]); var to = registry.GetOrAdd(points[index + 1]);
                // The key is ordered so the same stretch drawn by two overlapping walls is stored
                // once.
                var key = from < to ? (from, to) : (to, from);
                edges.TryAdd(key, new GraphEdge(from, to));
            }
        }
        return TraceFaces(registry, edges.Values, tolerance);
    }

    private sealed record GraphEdge(int From, int To);
    private sealed record DirectedEdge(int From, int To);

    private static IReadOnlyList<Polygon> TraceFaces(PointRegistry points, IEnumerable<GraphEdge> edges, double tolerance)
    {
        // Each undirected edge becomes two half-edges, one for each face it borders.
        var directed = edges.SelectMany(edge => new[] { new DirectedEdge(edge.From, edge.To), new DirectedEdge(edge.To, edge.From) }).ToArray();
        // Outgoing half-edges are sorted counter-clockwise by angle from -π.
        var outgoing = directed.GroupBy(edge => edge.From).ToDictionary(group => group.Key,
            group => group.OrderBy(edge => Math.Atan2(points[edge.To].Y - points[edge.From].Y, points[edge.To].X - points[edge.From].X)).ToArray());
        var used = new HashSet<(int, int)>();
        var faces = new List<Polygon>();
        foreach (var start in directed)
        {
            if (used.Contains((start.From, start.To))) continue;
            var current = start; var ring = new List<Point2D>(); var closed = false;
            // The step limit stops a walk that never returns to its start.
            for (var step = 0; step <= directed.Length; step++)
            {
                // A half-edge already used belongs to another face, so this walk is abandoned.
                if (!used.Add((current.From, current.To))) break;
                ring.Add(points[current.From]);
                if (!outgoing.TryGetValue(current.To, out var options)) break;
                var index = Array.FindIndex(options, edge => edge.To == current.From);
                if (index < 0) break;
                // Taking the edge just before the reverse edge in angular order makes the tightest
                // turn. For the unit square, arriving at (1,0) from (0,0) gives [to (1,1), to
                // (0,0)]; the reverse edge is at index 1, so (1,1) is next and the ring runs
                // counter-clockwise. At a dead end the only option is the reverse edge, so the
                // walk doubles back.
                current = options[(index - 1 + options.Length) % options.Length];
                if (current.From == start.From && current.To == start.To) { closed = true; break; }
            }
            // Open walks and rings with fewer than three points produce no face.
            if (!closed || ring.Count < 3) continue;
            var compact = RemoveCollinear(ring, tolerance);
            // A ring the Polygon constructor rejects with ArgumentException is skipped.
            if (compact.Count >= 3) try { faces.Add(new Polygon(compact)); } catch (ArgumentException) { }
        }
        return faces;
    }

    /// <summary>
    /// Snaps points to the first registered point within tolerance. The grid cells are tolerance
    /// wide, so any such point lies in the 3×3 block around the query cell.
    /// </summary>
    private sealed class PointRegistry
    {
        private readonly double _tolerance;
        private readonly List<Point2D> _points = [];
        private readonly Dictionary<(long X, long Y), List<int>> _cells = [];
        public PointRegistry(double tolerance) => _tolerance = tolerance;
        public Point2D this[int index] => _points[index];
        public int GetOrAdd(Point2D point)
        {
            var cell = Cell(point);
            for (var x = cell.X - 1; x <= cell.X + 1; x++)
                for (var y = cell.Y - 1; y <= cell.Y + 1; y++)
                    if (_cells.TryGetValue((x, y), out var candidates))
                        foreach (var candidate in candidates) if (_points[candidate].DistanceTo(point) <= _tolerance) return candidate;
            var index = _points.Count; _points.Add(point);
            if (!_cells.TryGetValue(cell, out var bucket)) _cells[cell] = bucket = [];
            bucket.Add(index);
            return index;
        }
        /// <summary>
        /// With tolerance 1e-7, x = 2.5e-7 falls in cell 2. A zero tolerance, or a coordinate too
        /// large for a long after division, makes the checked cast throw OverflowException.
        /// </summary>
        private (long X, long Y) Cell(Point2D point) => checked(((long)Math.Floor(point.X / _tolerance), (long)Math.Floor(point.Y / _tolerance)));
    }

    /// <summary>Returns the center-line footprints of the rooms enclosed by the selected walls, largest first.</summary>
    public IReadOnlyList<Polygon> CreateEnclosedFootprints(IEnumerable<Wall> walls, double tolerance = 1e-7)
    {
        ArgumentNullException.ThrowIfNull(walls);
        // Unlike the other entry points, this has no minimum wall count and relies on detection
        // alone.
        return _roomDetectionService.Detect(walls, tolerance: tolerance).Rooms.Select(room => room.Geometry.CenterlineFootprint).OrderByDescending(polygon => polygon.Area).ToArray();
    }

    /// <summary>Returns the counter-clockwise atomic center-line regions of the selected walls for labelling, smallest first.</summary>
    public IReadOnlyList<Polygon> CreateRoomLabelFootprints(IEnumerable<Wall> walls, double tolerance = 1e-7)
    {
        ArgumentNullException.ThrowIfNull(walls);
        var wallArray = walls.ToArray();
        if (wallArray.Length < 3) return [];
        // Counter-clockwise faces are the bounded regions, so the clockwise outer ring is
        // excluded.
        return TraceCenterlineFaces(wallArray, tolerance).Where(face => face.IsCounterClockwise && face.Area > tolerance).OrderBy(face => face.Area).ToArray();
    }

    public Polygon CreateExteriorFootprint(IEnumerable<Wall> walls, double tolerance = 1e-7)
    {
        var regions = CreateEnclosedFootprints(walls, tolerance);
        if (regions.Count == 0) throw new InvalidOperationException("The selected walls do not enclose a footprint.");
        // A single region is returned as detected, without any union.
        if (regions.Count == 1) return regions[0];
        // Clockwise contours (holes) are ignored. All regions are merged greedily, and the walls
        // must yield exactly one connected contour, or this throws.
        var combined = MergeContours(regions);
        if (combined.Count != 1) throw new InvalidOperationException("The selected walls contain disconnected enclosed regions; create separate elements.");
        return combined[0];
    }

    /// <summary>
    /// Merges greedily: each polygon absorbs every existing contour it unions into exactly one
    /// counter-clockwise contour. The scan restarts from zero after each merge because the enlarged
    /// contour may now join contours it skipped.
    /// </summary>
    private static IReadOnlyList<Polygon> MergeContours(IEnumerable<Polygon> polygons)
    {
        var contours = new List<Polygon>();
        foreach (var polygon in polygons)
        {
            var current = polygon;
            for (var index = 0; index < contours.Count;)
            {
                var union = contours[index].Union(current).Contours.Where(contour => contour.IsCounterClockwise).ToArray();
                if (union.Length != 1) { index++; continue; }
                current = union[0]; contours.RemoveAt(index); index = 0;
            }
            contours.Add(current);
        }
        return contours;
    }

    /// <summary>
    /// Two rooms are connected when they bound the same wall, their spans along that wall overlap,
    /// and an opening with a sill at floor level starts inside the overlap. For example, on a 5 m
    /// wall with spans 0–3 and 1–5, a door at 2 m with sill 0 connects them. Only the opening's
    /// start distance is tested, not its width.
    /// </summary>
    private static bool ConnectedThroughFloorLevelOpening(Room first, Room second, IReadOnlyCollection<Wall> walls, double tolerance)
    {
        // The Id lookup is rebuilt on every pair check.
        var byId = walls.ToDictionary(wall => wall.Id);
        foreach (var firstBoundary in first.Boundaries)
            foreach (var secondBoundary in second.Boundaries)
            {
                if (firstBoundary.WallId != secondBoundary.WallId || !byId.TryGetValue(firstBoundary.WallId, out var wall) || wall.Openings.Count == 0) continue;
                var (firstMinimum, firstMaximum) = BoundaryInterval(wall, firstBoundary);
                var (secondMinimum, secondMaximum) = BoundaryInterval(wall, secondBoundary);
                var minimum = Math.Max(firstMinimum, secondMinimum); var maximum = Math.Min(firstMaximum, secondMaximum);
                // Spans that only touch within tolerance still count as overlapping.
                if (maximum < minimum - tolerance) continue;
                if (wall.Openings.Any(opening => opening.SillHeightMeters <= tolerance && opening.DistanceFromStartMeters >= minimum - tolerance && opening.DistanceFromStartMeters <= maximum + tolerance)) return true;
            }
        return false;
    }

    private static (double Minimum, double Maximum) BoundaryInterval(Wall wall, RoomBoundarySegment boundary)
    {
        // Boundary endpoints become distances from the wall start, clamped to between 0 and the
        // wall's Length.
        var start = Parameter(wall.Geometry.CenterLine, boundary.Start) * wall.Length;
        var end = Parameter(wall.Geometry.CenterLine, boundary.End) * wall.Length;
        return (Math.Min(start, end), Math.Max(start, end));
    }

    private static double Parameter(LineSegment line, Point2D point)
    {
        var delta = line.End - line.Start;
        var denominator = delta.Dot(delta);
        // Projection parameter clamped to [0, 1], with 0 for a degenerate line. Line (0,0)–(4,0)
        // and point (1,3) give 4/16 = 0.25.
        return denominator <= 1e-9 ? 0 : Math.Clamp((point - line.Start).Dot(delta) / denominator, 0, 1);
    }

    private static IReadOnlyList<Point2D> RemoveCollinear(IReadOnlyList<Point2D> points, double tolerance)
    {
        var result = new List<Point2D>();
        for (var index = 0; index < points.Count; index++)
        {
            var previous = points[(index - 1 + points.Count) % points.Count]; var current = points[index]; var next = points[(index + 1) % points.Count];
            // A vertex is kept only when the cross product of its incoming and outgoing edges
            // exceeds the tolerance, which drops straight-through and repeated vertices. Neighbors
            // come from the input list, not from the filtered result.
            if (Math.Abs((current - previous).Cross(next - current)) > tolerance) result.Add(current);
        }
        return result;
    }
}
