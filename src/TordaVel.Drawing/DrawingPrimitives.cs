/*
 * Holds immutable drawing data: colours, named layers, and line, polygon and circle shapes. Each
 * shape reports its bounds and answers a hit test, a rectangle-overlap test and snap points near a
 * cursor position. Constructors reject empty identifiers and bad stroke widths, so later lookups
 * can rely on every id. DrawingScene checks its layers and shapes, keeps each shape's input
 * position and builds a spatial index. Query takes the index's candidates, drops shapes on hidden
 * layers, and sorts them by layer DisplayOrder, then by input position.
 */
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>
/// Alpha defaults to 255 when omitted; the byte type already limits every channel to 0–255, so no
/// checks are needed.
/// </summary>
public readonly record struct DrawingColor(byte Red, byte Green, byte Blue, byte Alpha = 255);

public sealed record DrawingLayer
{
    public DrawingLayer(
        Guid id,
        string name,
        int displayOrder,
        DrawingColor color,
        bool isVisible = true,
        bool isLocked = false)
    {
        // An empty identifier is rejected because the scene keys its layer dictionary by Id.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(id));
        }

        // The name must contain a non-whitespace character and is stored trimmed, so "  Walls "
        // becomes "Walls".
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        Name = name.Trim();
        DisplayOrder = displayOrder;
        Color = color;
        IsVisible = isVisible;
        IsLocked = isLocked;
    }

    public Guid Id { get; }

    public string Name { get; }

    /// <summary>
    /// Lower values come first in DrawingScene.Layers and in Query results.
    /// </summary>
    public int DisplayOrder { get; }

    public DrawingColor Color { get; }

    public bool IsVisible { get; }

    public bool IsLocked { get; }
}

public abstract class DrawingPrimitive
{
    protected DrawingPrimitive(
        Guid id,
        Guid elementId,
        Guid layerId,
        DrawingColor? colorOverride = null,
        double strokeWidth = 1.25)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A primitive identifier is required.", nameof(id));
        }

        if (elementId == Guid.Empty)
        {
            throw new ArgumentException("An element identifier is required.", nameof(elementId));
        }

        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }

        Id = id;
        ElementId = elementId;
        LayerId = layerId;
        // Rejects NaN, infinities, zero and negative widths; the ids are checked before this, so
        // an empty id is reported even when the width is also bad.
        if (!double.IsFinite(strokeWidth) || strokeWidth <= 0d)
        {
            throw new ArgumentOutOfRangeException(nameof(strokeWidth));
        }

        ColorOverride = colorOverride;
        StrokeWidth = strokeWidth;
    }

    public Guid Id { get; }

    public Guid ElementId { get; }

    public Guid LayerId { get; }

    public DrawingColor? ColorOverride { get; }

    public double StrokeWidth { get; }

    public abstract BoundingBox Bounds { get; }

    public abstract PlanarGeometryDescriptor GeometryDescriptor { get; }

    public abstract bool HitTest(Point2D point, double tolerance);

    public abstract bool Intersects(BoundingBox bounds);

    public abstract IEnumerable<SnapCandidate> GetSnapCandidates(Point2D nearPoint, double tolerance);

    /// <summary>
    /// Returns the rectangle's sides as segments, bottom, top, right, left. A side is skipped when
    /// its extent is 1e-9 or less. For a flat box (0,0)-(4,0), width 4 and height 0 give only the
    /// bottom and top edges, both lying on (0,0)-(4,0). A single-point box gives an empty list.
    /// </summary>
    protected static IReadOnlyList<LineSegment> GetEdges(BoundingBox bounds)
    {
        var bottomRight = new Point2D(bounds.Maximum.X, bounds.Minimum.Y);
        var topLeft = new Point2D(bounds.Minimum.X, bounds.Maximum.Y);
        var edges = new List<LineSegment>(4);
        if (bounds.Width > 1e-9)
        {
            edges.Add(new LineSegment(bounds.Minimum, bottomRight));
            edges.Add(new LineSegment(bounds.Maximum, topLeft));
        }

        if (bounds.Height > 1e-9)
        {
            edges.Add(new LineSegment(bottomRight, bounds.Maximum));
            edges.Add(new LineSegment(topLeft, bounds.Minimum));
        }

        return edges;
    }
}

public sealed class LineDrawingPrimitive : DrawingPrimitive
{
    public LineDrawingPrimitive(
        Guid id,
        Guid elementId,
        Guid layerId,
        LineSegment segment,
        DrawingColor? colorOverride = null,
        double strokeWidth = 1.25)
        : base(id, elementId, layerId, colorOverride, strokeWidth)
    {
        Segment = segment ?? throw new ArgumentNullException(nameof(segment));
    }

    public LineSegment Segment { get; }

    public override BoundingBox Bounds => Segment.BoundingBox;

    public override PlanarGeometryDescriptor GeometryDescriptor =>
        PlanarGeometryDescriptor.From(Segment);

    public override bool HitTest(Point2D point, double tolerance) => Segment.Contains(point, tolerance);

    /// <summary>
    /// An endpoint inside the box covers a segment lying wholly within it. The edge crossings cover
    /// a segment that passes through the box with both ends outside.
    /// </summary>
    public override bool Intersects(BoundingBox bounds) =>
        bounds.Contains(Segment.Start, 1e-9) ||
        bounds.Contains(Segment.End, 1e-9) ||
        GetEdges(bounds).Any(edge => Segment.Intersect(edge, 1e-9).Kind != SegmentIntersectionKind.None);

    /// <summary>
    /// Candidates come in the order start, end, midpoint, nearest. One cursor position can yield
    /// several: near the start of a segment it can give both an Endpoint and a Nearest candidate
    /// for nearly the same point.
    /// </summary>
    public override IEnumerable<SnapCandidate> GetSnapCandidates(Point2D nearPoint, double tolerance)
    {
        var midpoint = Segment.Start + Segment.Direction * 0.5;
        if (Segment.Start.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(Segment.Start, Drawing.ObjectSnapKind.Endpoint, Id, ElementId);
        }

        if (Segment.End.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(Segment.End, Drawing.ObjectSnapKind.Endpoint, Id, ElementId);
        }

        if (midpoint.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(midpoint, Drawing.ObjectSnapKind.Midpoint, Id, ElementId);
        }

        var projected = Segment.Project(nearPoint);
        if (projected.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(projected, Drawing.ObjectSnapKind.Nearest, Id, ElementId);
        }
    }
}

public sealed class PolygonDrawingPrimitive : DrawingPrimitive
{
    public PolygonDrawingPrimitive(
        Guid id,
        Guid elementId,
        Guid layerId,
        Polygon polygon,
        bool isFilled = false,
        DrawingColor? colorOverride = null,
        double strokeWidth = 1.25)
        : base(id, elementId, layerId, colorOverride, strokeWidth)
    {
        Polygon = polygon ?? throw new ArgumentNullException(nameof(polygon));
        IsFilled = isFilled;
    }

    public Polygon Polygon { get; }

    public bool IsFilled { get; }

    public override BoundingBox Bounds => Polygon.BoundingBox;

    public override PlanarGeometryDescriptor GeometryDescriptor =>
        PlanarGeometryDescriptor.From(Polygon);

    /// <summary>
    /// A filled polygon hits anywhere inside within tolerance. An outline hits only within
    /// tolerance of an edge, so a click in the middle of an unfilled room misses.
    /// </summary>
    public override bool HitTest(Point2D point, double tolerance) =>
        IsFilled
            ? Polygon.Contains(point, tolerance)
            : Polygon.Edges.Any(edge => edge.Contains(point, tolerance));

    public override bool Intersects(BoundingBox bounds)
    {
        // The test runs in three stages: a polygon vertex inside the rectangle, then a rectangle
        // corner inside a filled polygon, then any edge crossing.
        if (Polygon.Vertices.Any(point => bounds.Contains(point, 1e-9)))
        {
            return true;
        }

        var rectangleCorners = new[]
        {
            bounds.Minimum,
            new Point2D(bounds.Maximum.X, bounds.Minimum.Y),
            bounds.Maximum,
            new Point2D(bounds.Minimum.X, bounds.Maximum.Y)
        };
        // The corner test catches a rectangle lying wholly inside a filled polygon. For an
        // outline, such a rectangle touches no edge and the method returns false.
        if (IsFilled && rectangleCorners.Any(point => Polygon.Contains(point, 1e-9)))
        {
            return true;
        }

        var rectangleEdges = GetEdges(bounds);
        return Polygon.Edges.Any(edge =>
            rectangleEdges.Any(rectangleEdge => edge.Intersect(rectangleEdge, 1e-9).Kind != SegmentIntersectionKind.None));
    }

    public override IEnumerable<SnapCandidate> GetSnapCandidates(Point2D nearPoint, double tolerance)
    {
        // Vertices are reported with the Endpoint kind, like line ends.
        foreach (var vertex in Polygon.Vertices.Where(vertex => vertex.DistanceTo(nearPoint) <= tolerance))
        {
            yield return new SnapCandidate(vertex, Drawing.ObjectSnapKind.Endpoint, Id, ElementId);
        }

        // Every edge's midpoint within tolerance is yielded, so small polygons can produce several
        // Midpoint candidates at once.
        foreach (var edge in Polygon.Edges)
        {
            var midpoint = edge.Start + edge.Direction * 0.5;
            if (midpoint.DistanceTo(nearPoint) <= tolerance)
            {
                yield return new SnapCandidate(midpoint, Drawing.ObjectSnapKind.Midpoint, Id, ElementId);
            }
        }

        var projected = Polygon.Project(nearPoint);
        if (projected.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(projected, Drawing.ObjectSnapKind.Nearest, Id, ElementId);
        }
    }
}

public sealed class CircleDrawingPrimitive : DrawingPrimitive
{
    public CircleDrawingPrimitive(
        Guid id,
        Guid elementId,
        Guid layerId,
        Circle circle,
        bool isFilled = false,
        DrawingColor? colorOverride = null,
        double strokeWidth = 1.25)
        : base(id, elementId, layerId, colorOverride, strokeWidth)
    {
        Circle = circle ?? throw new ArgumentNullException(nameof(circle));
        IsFilled = isFilled;
    }

    public Circle Circle { get; }

    public bool IsFilled { get; }

    public override BoundingBox Bounds => Circle.BoundingBox;

    public override PlanarGeometryDescriptor GeometryDescriptor =>
        PlanarGeometryDescriptor.From(Circle);

    /// <summary>
    /// With radius 5 and tolerance 0.5, a point at distance 4.7 hits the outline, because |4.7−5| =
    /// 0.3. A point at distance 3 hits only a filled circle, because 3 ≤ 5.5.
    /// </summary>
    public override bool HitTest(Point2D point, double tolerance)
    {
        var distance = Circle.Center.DistanceTo(point);
        return IsFilled
            ? distance <= Circle.Radius + tolerance
            : Math.Abs(distance - Circle.Radius) <= tolerance;
    }

    public override bool Intersects(BoundingBox bounds)
    {
        // Clamping the centre into the box gives the box point nearest the centre. When the centre
        // lies inside the box, closest equals the centre and the distance is 0.
        var closest = new Point2D(
            Math.Clamp(Circle.Center.X, bounds.Minimum.X, bounds.Maximum.X),
            Math.Clamp(Circle.Center.Y, bounds.Minimum.Y, bounds.Maximum.Y));
        var closestDistance = Circle.Center.DistanceTo(closest);
        if (IsFilled)
        {
            return closestDistance <= Circle.Radius;
        }

        // An outline overlaps only if the box reaches the ring and the box is not wholly inside
        // the circle. For centre (0,0), radius 5 and box (-1,-1)-(1,1), closest is 0 but the
        // farthest corner is about 1.41, below 5, so the result is false.
        if (closestDistance > Circle.Radius)
        {
            return false;
        }

        var farthest = new[]
        {
            bounds.Minimum,
            new Point2D(bounds.Maximum.X, bounds.Minimum.Y),
            bounds.Maximum,
            new Point2D(bounds.Minimum.X, bounds.Maximum.Y)
        }.Max(Circle.Center.DistanceTo);
        return farthest >= Circle.Radius;
    }

    public override IEnumerable<SnapCandidate> GetSnapCandidates(Point2D nearPoint, double tolerance)
    {
        if (Circle.Center.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(Circle.Center, Drawing.ObjectSnapKind.Center, Id, ElementId);
        }

        // When the cursor sits on the centre, the radial direction is undefined, so only the
        // Center candidate can be produced.
        var radial = nearPoint - Circle.Center;
        if (radial.Length <= 1e-9)
        {
            yield break;
        }

        // For centre (0,0), radius 5 and cursor (6,8), the radial (6,8) normalises to (0.6,0.8),
        // giving projected (3,4) at distance 5. It snaps only when tolerance is at least 5.
        var projected = Circle.Center + radial.Normalize() * Circle.Radius;
        if (projected.DistanceTo(nearPoint) <= tolerance)
        {
            yield return new SnapCandidate(projected, Drawing.ObjectSnapKind.Nearest, Id, ElementId);
        }
    }
}

public sealed class DrawingScene
{
    private readonly IReadOnlyDictionary<Guid, DrawingLayer> layers;
    private readonly IReadOnlyList<DrawingPrimitive> primitives;
    /// <summary>
    /// Maps each primitive id to its index in the constructor input; Query uses it as the tie-break
    /// inside one layer.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, int> primitiveOrder;
    private readonly DrawingSpatialIndex spatialIndex;

    public DrawingScene(IEnumerable<DrawingLayer> layers, IEnumerable<DrawingPrimitive> primitives)
    {
        ArgumentNullException.ThrowIfNull(layers);
        ArgumentNullException.ThrowIfNull(primitives);
        // The inputs are copied to arrays once, so each sequence is enumerated a single time and
        // later changes to it do not affect the scene.
        var layerValues = layers.ToArray();
        if (layerValues.Any(layer => layer is null))
        {
            throw new ArgumentException("Layers cannot contain null values.");
        }

        // Duplicates are caught here so the caller gets this message rather than ToDictionary's
        // duplicate-key error.
        if (layerValues.Select(layer => layer.Id).Distinct().Count() != layerValues.Length)
        {
            throw new ArgumentException("Layer identifiers must be unique.");
        }

        this.layers = layerValues.ToDictionary(layer => layer.Id);
        var primitiveValues = primitives.ToArray();
        if (primitiveValues.Any(primitive => primitive is null))
        {
            throw new ArgumentException("Primitives cannot contain null values.");
        }

        if (primitiveValues.Select(primitive => primitive.Id).Distinct().Count() != primitiveValues.Length)
        {
            throw new ArgumentException("Primitive identifiers must be unique.");
        }

        // Every primitive must name a known layer, which lets Query index layers[...] directly
        // without TryGetValue.
        var missingLayer = primitiveValues.FirstOrDefault(primitive => !this.layers.ContainsKey(primitive.LayerId));
        if (missingLayer is not null)
        {
            throw new ArgumentException($"Primitive '{missingLayer.Id}' references an unknown layer.");
        }

        this.primitives = Array.AsReadOnly(primitiveValues);
        primitiveOrder = primitiveValues
            .Select(static (primitive, index) => (primitive.Id, index))
            .ToDictionary(static pair => pair.Id, static pair => pair.index);
        // OrderBy is stable, so layers sharing a DisplayOrder keep their input order.
        Layers = Array.AsReadOnly(layerValues.OrderBy(static layer => layer.DisplayOrder).ToArray());
        spatialIndex = new DrawingSpatialIndex(primitiveValues);
    }

    public IReadOnlyList<DrawingLayer> Layers { get; }

    public IReadOnlyList<DrawingPrimitive> Primitives => primitives;

    /// <summary>
    /// A single shared scene with no layers and no primitives, built once.
    /// </summary>
    public static DrawingScene Empty { get; } = new([], []);

    /// <summary>
    /// An unknown id throws with the id in the message instead of returning null.
    /// </summary>
    public DrawingLayer GetLayer(Guid id)
    {
        if (!layers.TryGetValue(id, out var layer))
        {
            throw new KeyNotFoundException($"Drawing layer '{id}' was not found.");
        }

        return layer;
    }

    /// <summary>
    /// With visibleOnly false, hidden layers are included. For layers A (order 2) and B (order 1)
    /// and input [a1 on A, b1 on B, a2 on A], the result is b1, a1, a2. Each call returns a new
    /// array.
    /// </summary>
    public IReadOnlyList<DrawingPrimitive> Query(BoundingBox bounds, bool visibleOnly = true)
    {
        return spatialIndex.Query(bounds)
            .Where(primitive => !visibleOnly || layers[primitive.LayerId].IsVisible)
            .OrderBy(primitive => layers[primitive.LayerId].DisplayOrder)
            .ThenBy(primitive => primitiveOrder[primitive.Id])
            .ToArray();
    }
}
