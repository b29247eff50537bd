/*
 * Snaps a world-space cursor point to the best nearby grid point or object point. A pixel
 * tolerance is turned into world units by dividing by zoom. Grid, per-primitive and
 * line-intersection candidates within that distance are then collected from visible unlocked
 * primitives. The winner has the best kind priority, then the shortest distance; null means
 * nothing lay within tolerance.
 */
using TordaVel.Geometry;
namespace TordaVel.Drawing;

/// <summary>Runtime grid and object-snap modes as immutable value settings.</summary>
public sealed record SnapSettings
{
    public bool GridEnabled { get; init; } = true;
    public bool ObjectEnabled { get; init; } = true;
    public double GridSpacing { get; init; } = 1.0;
    public double PixelTolerance { get; init; } = 10.0;
    public ObjectSnapKind EnabledObjectSnaps { get; init; } =
        ObjectSnapKind.Endpoint | ObjectSnapKind.Midpoint | ObjectSnapKind.Center | ObjectSnapKind.Intersection;

    /// <summary>
    /// FindSnap runs this first because the grid rounding divides by GridSpacing.
    /// </summary>
    public void Validate()
    {
        if (!double.IsFinite(GridSpacing) || GridSpacing <= 0) throw new ArgumentOutOfRangeException(nameof(GridSpacing));
        if (!double.IsFinite(PixelTolerance) || PixelTolerance <= 0) throw new ArgumentOutOfRangeException(nameof(PixelTolerance));
    }
}

/// <summary>A provenance-bearing object-snap candidate.</summary>
public sealed record SnapCandidate(Point2D Point, ObjectSnapKind Kind, Guid? PrimitiveId = null, Guid? ElementId = null);

/// <summary>World-space grid + object snapping over the spatial index.</summary>
public sealed class DrawingSnapService
{
    public SnapCandidate? FindSnap(DrawingScene scene, Point2D worldPoint, double zoom, SnapSettings settings)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();
        if (!double.IsFinite(zoom) || zoom <= 0) throw new ArgumentOutOfRangeException(nameof(zoom));
        // E.g. 10 pixels at zoom 50 gives a 0.2 world-unit radius; zooming in shrinks the snap
        // reach in world units.
        var tolerance = settings.PixelTolerance / zoom;
        var candidates = new List<SnapCandidate>();
        if (settings.GridEnabled)
        {
            // Each axis rounds to the nearest spacing multiple: with spacing 1.0, (2.4, 3.6)
            // becomes (2, 4), kept only if that distance, about 0.57, is within tolerance.
            var grid = new Point2D(Math.Round(worldPoint.X / settings.GridSpacing) * settings.GridSpacing, Math.Round(worldPoint.Y / settings.GridSpacing) * settings.GridSpacing);
            if (grid.DistanceTo(worldPoint) <= tolerance) candidates.Add(new SnapCandidate(grid, ObjectSnapKind.Grid));
        }
        if (settings.ObjectEnabled)
        {
            var range = Around(worldPoint, tolerance);
            var nearby = scene.Query(range, visibleOnly: true).Where(primitive => !scene.GetLayer(primitive.LayerId).IsLocked).ToArray();
            foreach (var primitive in nearby)
            {
                // Primitives offer their own candidates; only kinds whose flag is enabled in
                // settings survive.
                candidates.AddRange(primitive.GetSnapCandidates(worldPoint, tolerance)
                    .Where(candidate => settings.EnabledObjectSnaps.HasFlag(candidate.Kind)));
            }
            // Intersections come from pairs of nearby lines rather than from one primitive, so
            // they are computed separately.
            if (settings.EnabledObjectSnaps.HasFlag(ObjectSnapKind.Intersection))
                candidates.AddRange(FindLineIntersections(nearby, worldPoint, tolerance));
        }
        // A farther endpoint beats a closer grid point because priority is compared before
        // distance.
        return candidates.OrderBy(candidate => Priority(candidate.Kind)).ThenBy(candidate => candidate.Point.DistanceTo(worldPoint)).FirstOrDefault();
    }

    private static IEnumerable<SnapCandidate> FindLineIntersections(IReadOnlyList<DrawingPrimitive> nearby, Point2D point, double tolerance)
    {
        // Checking every candidate pair would make one cursor move quadratic; a local
        // bounded candidate list preserves useful snaps without an abrupt UI stall.
        var lines = nearby.OfType<LineDrawingPrimitive>().Take(64).ToArray();
        for (var first = 0; first < lines.Length; first++)
        {
            for (var second = first + 1; second < lines.Length; second++)
            {
                var intersection = lines[first].Segment.Intersect(lines[second].Segment, 1e-9);
                // Only a single-point result is used; any other intersection kind or a missing
                // point is skipped.
                if (intersection.Kind != SegmentIntersectionKind.Point || intersection.Point is null) continue;
                var value = intersection.Point.Value;
                // These candidates carry no primitive or element id.
                if (value.DistanceTo(point) <= tolerance) yield return new SnapCandidate(value, ObjectSnapKind.Intersection);
            }
        }
    }

    private static BoundingBox Around(Point2D point, double tolerance) => new(new Point2D(point.X - tolerance, point.Y - tolerance), new Point2D(point.X + tolerance, point.Y + tolerance));

    /// <summary>
    /// Lower numbers win; any other kind ranks last at 6.
    /// </summary>
    private static int Priority(ObjectSnapKind kind) => kind switch
    {
        ObjectSnapKind.Endpoint => 0,
        ObjectSnapKind.Intersection => 1,
        ObjectSnapKind.Midpoint => 2,
        ObjectSnapKind.Center => 3,
        ObjectSnapKind.Nearest => 4,
        ObjectSnapKind.Grid => 5,
        _ => 6
    };
}
