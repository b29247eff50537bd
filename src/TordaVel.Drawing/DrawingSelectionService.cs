/*
 * Picks drawing elements by point or rectangle and merges the hits into a new selection set. Both
 * picking paths query the scene's spatial index for visible primitives and drop those on locked
 * layers. They report element ids rather than primitive ids, so an element drawn with several
 * primitives is selected once. Apply then combines those ids with the current selection without
 * changing the caller's set.
 */
using TordaVel.Geometry;

namespace TordaVel.Drawing;

/// <summary>Application-owned selection operations independent of toolkit widgets.</summary>
public sealed class DrawingSelectionService
{
    /// <summary>Returns the topmost visible unlocked element at the point, so selection matches click behavior.</summary>
    public Guid? HitTest(DrawingScene scene, Point2D point, double tolerance) =>
        HitTest(scene, point, tolerance, _ => true);

    /// <summary>Returns the topmost visible unlocked element accepted by the caller-supplied element predicate.</summary>
    public Guid? HitTest(DrawingScene scene, Point2D point, double tolerance, Func<Guid, bool> elementFilter)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(elementFilter);
        if (!double.IsFinite(tolerance) || tolerance < 0) throw new ArgumentOutOfRangeException(nameof(tolerance));
        // A square of half-width tolerance around the point only narrows the index query; the
        // exact test is each primitive's own HitTest.
        var range = new BoundingBox(new Point2D(point.X - tolerance, point.Y - tolerance), new Point2D(point.X + tolerance, point.Y + tolerance));
        return scene.Query(range, visibleOnly: true)
            .Where(primitive => !scene.GetLayer(primitive.LayerId).IsLocked)
            .Where(primitive => elementFilter(primitive.ElementId))
            .Reverse()
            .FirstOrDefault(primitive => primitive.HitTest(point, tolerance))?.ElementId;
    }

    /// <summary>Returns elements inside a window, or touching a crossing window, from visible unlocked layers.</summary>
    public IReadOnlySet<Guid> SelectRectangle(DrawingScene scene, BoundingBox rectangle, bool crossingSelection)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(rectangle);
        return scene.Query(rectangle, visibleOnly: true)
            .Where(primitive => !scene.GetLayer(primitive.LayerId).IsLocked)
            .Where(primitive => crossingSelection ? primitive.Intersects(rectangle) : Contains(rectangle, primitive.Bounds))
            .Select(primitive => primitive.ElementId)
            .ToHashSet();
    }

    /// <summary>Produces an immutable selection using Replace, Add, Remove, or Toggle behavior.</summary>
    public IReadOnlySet<Guid> Apply(IReadOnlySet<Guid> current, IEnumerable<Guid> hits, SelectionMode mode)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(hits);
        // Replace starts from empty so only the new hits remain; other modes copy current, leaving
        // the input set unchanged.
        var next = mode == SelectionMode.Replace ? [] : current.ToHashSet();
        // Guid.Empty ids are skipped, so they never enter the selection.
        foreach (var id in hits.Where(id => id != Guid.Empty))
        {
            switch (mode)
            {
                case SelectionMode.Replace:
                case SelectionMode.Add:
                    next.Add(id);
                    break;
                case SelectionMode.Remove:
                    next.Remove(id);
                    break;
                case SelectionMode.Toggle:
                    // Toggle removes an id already present and adds it otherwise; an id hit twice
                    // in one call toggles back to its starting state.
                    if (!next.Remove(id)) next.Add(id);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }
        return next;
    }

    private static bool Contains(BoundingBox outer, BoundingBox inner) =>
        outer.Contains(inner.Minimum, 1e-9) && outer.Contains(inner.Maximum, 1e-9);
}
