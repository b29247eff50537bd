/*
 * Turns wall and room geometry into DimensionAnnotation values, each with a new Guid and, except
 * for overall dimensions, the source element's Id. Generate is the main path. It unions every wall
 * footprint's bounding box once, then uses that box for two things: dropping wall dimensions that
 * the overall pair already shows, and turning each wall's offset direction away from the box
 * centre. Room and overall dimensions follow bounding-box edges, with width offset downward and
 * depth offset to the left. The class holds no state, so its methods can be called in any order.
 */
using System.Linq;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>Creates persistent editable dimensions from authoritative model geometry.</summary>
public sealed class DimensionGenerator
{
    /// <summary>
    /// Linear keeps the caller's offset direction exactly as given, whereas the aligned variants
    /// derive it from the segment.
    /// </summary>
    public DimensionAnnotation CreateLinear(
        Point2D start, Point2D end, Vector2D offsetDirection, double offsetDistanceMeters,
        DimensionStyle style, Guid? sourceId = null) =>
        new(
            Guid.NewGuid(), sourceId, DimensionKind.Linear, start, end,
            offsetDirection, offsetDistanceMeters, style);

    /// <summary>
    /// The offset direction is the unit start-to-end direction turned a quarter turn
    /// counterclockwise, so a segment from (0,0) to (4,0) gets (0,1).
    /// </summary>
    public DimensionAnnotation CreateAligned(
        Point2D start, Point2D end, double offsetDistanceMeters, DimensionStyle style,
        Guid? sourceId = null) =>
        new(
            Guid.NewGuid(), sourceId, DimensionKind.Aligned, start, end,
            Perpendicular(start, end), offsetDistanceMeters, style);

    /// <summary>
    /// Measures the wall's centre line, not its faces, and tags the annotation with wall.Id. It
    /// falls back to the style's DefaultOffsetMeters when no offset is passed. The direction is not
    /// yet oriented outward here.
    /// </summary>
    public DimensionAnnotation CreateWall(
        Wall wall, DimensionStyle style, double? offsetDistanceMeters = null)
    {
        ArgumentNullException.ThrowIfNull(wall);
        return new(
            Guid.NewGuid(), wall.Id, DimensionKind.Aligned,
            wall.Geometry.CenterLine.Start, wall.Geometry.CenterLine.End,
            Perpendicular(wall.Geometry.CenterLine.Start, wall.Geometry.CenterLine.End),
            offsetDistanceMeters ?? style.DefaultOffsetMeters, style);
    }

    /// <summary>Creates an editable width and depth pair for one closed room polygon.</summary>
    public IReadOnlyList<DimensionAnnotation> CreateRoom(
        Room room, DimensionStyle style, double offsetDistanceMeters)
    {
        ArgumentNullException.ThrowIfNull(room);
        // Only the footprint's bounding box is used, so an L-shaped room gets the width and depth
        // of its enclosing rectangle. Both annotations start at the minimum corner and carry a
        // label built from the room name, " width " or " depth ", and the formatted size.
        var bounds = room.Geometry.Footprint.BoundingBox;
        return
        [
            new DimensionAnnotation(
                Guid.NewGuid(), room.Id, DimensionKind.Room, bounds.Minimum,
                new Point2D(bounds.Maximum.X, bounds.Minimum.Y),
                new Vector2D(0, -1), offsetDistanceMeters, style,
                room.Name + " width " + style.UnitFormat.Format(bounds.Width)),
            new DimensionAnnotation(
                Guid.NewGuid(), room.Id, DimensionKind.Room, bounds.Minimum,
                new Point2D(bounds.Minimum.X, bounds.Maximum.Y),
                new Vector2D(-1, 0), offsetDistanceMeters, style,
                room.Name + " depth " + style.UnitFormat.Format(bounds.Height))
        ];
    }

    /// <summary>Creates horizontal and vertical chains spanning all supplied walls.</summary>
    public IReadOnlyList<DimensionAnnotation> CreateOverallBuilding(
        IEnumerable<Wall> walls, DimensionStyle style, double offsetDistanceMeters)
    {
        ArgumentNullException.ThrowIfNull(walls);
        Wall[] wallArray = walls.ToArray();
        // Aggregate without a seed throws on an empty sequence, so an empty wall list returns an
        // empty list instead.
        if (wallArray.Length == 0) return [];
        var bounds = wallArray.Select(wall => wall.Geometry.Footprint.BoundingBox)
            .Aggregate((left, right) => left.Union(right));
        return CreateOverallDimensions(bounds, style, offsetDistanceMeters);
    }

    /// <summary>Creates model-driven wall, room and overall building dimensions as selected by the options.</summary>
    public IReadOnlyList<DimensionAnnotation> Generate(
        IEnumerable<Wall> walls, IEnumerable<Room> rooms, DimensionGenerationOptions options)
    {
        ArgumentNullException.ThrowIfNull(walls);
        ArgumentNullException.ThrowIfNull(rooms);
        ArgumentNullException.ThrowIfNull(options);
        Wall[] wallArray = walls.ToArray();
        // buildingBounds stays null when there are no walls, and both the wall filter and the
        // outward orientation treat null as having no building box.
        BoundingBox? buildingBounds = wallArray.Length is 0
            ? null
            : wallArray.Select(wall => wall.Geometry.Footprint.BoundingBox).Aggregate(
                (left, right) => left.Union(right));
        var result = new List<DimensionAnnotation>();
        if (options.IncludeWallDimensions)
        {
            // A wall is kept unless overall dimensions are enabled and IsRedundantWithOverall
            // finds that its length already matches the overall width or height.
            result.AddRange(wallArray
                .Where(wall => buildingBounds is null ||
                    (!options.IncludeOverallBuildingDimensions ||
                     !IsRedundantWithOverall(wall, buildingBounds)))
                .Select(wall => CreateOutwardWallDimension(wall, options.Style, buildingBounds)));
        }
        // Rooms use RoomOffsetMeters and overall dimensions use OverallOffsetMeters, while walls
        // always use the style's default offset. The result lists walls first, then rooms, then
        // the overall pair.
        if (options.IncludeRoomDimensions)
            result.AddRange(rooms.SelectMany(room => CreateRoom(room, options.Style, options.RoomOffsetMeters)));
        // CreateOverallBuilding recomputes the same union of bounding boxes from wallArray rather
        // than reusing buildingBounds.
        if (options.IncludeOverallBuildingDimensions)
            result.AddRange(CreateOverallBuilding(wallArray, options.Style, options.OverallOffsetMeters));
        return result;
    }

    private DimensionAnnotation CreateOutwardWallDimension(
        Wall wall, DimensionStyle style, BoundingBox? buildingBounds)
    {
        // Keeps the Id and every other value from CreateWall and replaces only the direction.
        // Without bounds, the unoriented annotation is returned as is.
        var annotation = CreateWall(wall, style);
        if (buildingBounds is null) return annotation;
        var center = new Point2D(
            (buildingBounds.Minimum.X + buildingBounds.Maximum.X) / 2,
            (buildingBounds.Minimum.Y + buildingBounds.Maximum.Y) / 2);
        // This is the vector from the box centre to Start plus half of Direction. Example: centre
        // (5,5), wall from (0,0) whose Start plus half Direction lands at (5,0), gives outward
        // (0,-5).
        Vector2D outward = wall.Geometry.CenterLine.Start + wall.Geometry.CenterLine.Direction * 0.5 - center;
        // A negative dot product means the perpendicular points toward the centre, so it is
        // reversed. In the example, (0,1)·(0,-5) = -5, so the direction becomes (0,-1). A zero dot
        // product keeps the original direction.
        Vector2D direction = annotation.OffsetDirection.Dot(outward) < 0
            ? annotation.OffsetDirection * -1
            : annotation.OffsetDirection;
        return new DimensionAnnotation(
            annotation.Id, annotation.SourceId, annotation.Kind, annotation.Start, annotation.End,
            direction, annotation.OffsetDistanceMeters, annotation.Style, annotation.LabelOverride);
    }

    private static bool IsRedundantWithOverall(Wall wall, BoundingBox bounds)
    {
        LineSegment center = wall.Geometry.CenterLine;
        Vector2D direction = center.Direction.Normalize();
        // Horizontal and vertical are decided with a 1e-6 tolerance on the unit direction's
        // components. A diagonal wall is neither, so it is never treated as redundant.
        bool horizontal = Math.Abs(direction.Y) <= 1e-6;
        bool vertical = Math.Abs(direction.X) <= 1e-6;
        // Example: a wall 0.2 m thick gives a tolerance of 0.4, so a 10 m centre line against a
        // 10.2 m box width differs by 0.2 and counts as redundant.
        double tolerance = wall.Thickness * 2 + 1e-9;
        return horizontal && Math.Abs(center.Length - bounds.Width) <= tolerance ||
            vertical && Math.Abs(center.Length - bounds.Height) <= tolerance;
    }

    /// <summary>
    /// Both overall annotations start at the box's minimum corner, have a null SourceId, and run
    /// along the bottom and left edges, offset down and left.
    /// </summary>
    private static IReadOnlyList<DimensionAnnotation> CreateOverallDimensions(
        BoundingBox bounds, DimensionStyle style, double offsetDistanceMeters) =>
        [
            new DimensionAnnotation(
                Guid.NewGuid(), null, DimensionKind.OverallBuilding,
                new Point2D(bounds.Minimum.X, bounds.Minimum.Y),
                new Point2D(bounds.Maximum.X, bounds.Minimum.Y),
                new Vector2D(0, -1), offsetDistanceMeters, style),
            new DimensionAnnotation(
                Guid.NewGuid(), null, DimensionKind.OverallBuilding,
                new Point2D(bounds.Minimum.X, bounds.Minimum.Y),
                new Point2D(bounds.Minimum.X, bounds.Maximum.Y),
                new Vector2D(-1, 0), offsetDistanceMeters, style)
        ];

    private static Vector2D Perpendicular(Point2D start, Point2D end)
    {
        Vector2D normal = (end - start).Normalize();
        return new Vector2D(-normal.Y, normal.X);
    }
}
