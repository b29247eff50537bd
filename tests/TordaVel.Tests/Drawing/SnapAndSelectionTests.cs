/*
 * Tests the snapping and selection services against a small fixed scene. The scene has a
 * horizontal line from (0,0) to (4,0), a vertical line at x = 1 from y -1 to 3 that crosses it at
 * (1,0), and a unit circle around (10,10), all on one layer that can be locked. Snaps are found in
 * world units from a pixel tolerance and a zoom. Selection covers point hits, window and crossing
 * rectangles, and how new hits combine with an existing set.
 */
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.Tests.Drawing;

public sealed class SnapAndSelectionTests
{
    /// <summary>
    /// Fixed element ids are shared by every scene built here, so results can be compared across
    /// calls.
    /// </summary>
    private static readonly Guid Layer = Guid.NewGuid();
    private static readonly Guid Horizontal = Guid.NewGuid();
    private static readonly Guid Vertical = Guid.NewGuid();
    private static readonly Guid Ring = Guid.NewGuid();

    private static DrawingScene Scene(bool locked = false) => new(
        [new DrawingLayer(Layer, "Walls", 0, new DrawingColor(1, 2, 3), isLocked: locked)],
        [
            new LineDrawingPrimitive(Guid.NewGuid(), Horizontal, Layer, new LineSegment(new Point2D(0, 0), new Point2D(4, 0))),
            new LineDrawingPrimitive(Guid.NewGuid(), Vertical, Layer, new LineSegment(new Point2D(1, -1), new Point2D(1, 3))),
            new CircleDrawingPrimitive(Guid.NewGuid(), Ring, Layer, new Circle(new Point2D(10, 10), 1)),
        ]);

    /// <summary>
    /// Each cursor lies within reach of one feature. For example, (1.03,0.02) is near both the
    /// horizontal line and the crossing at (1,0), and the intersection is chosen. (5.95,6.05) is
    /// far from all geometry, so only the grid point (6,6) is left.
    /// </summary>
    [Theory]
    [InlineData(0.05, 0.05, ObjectSnapKind.Endpoint, 0, 0)]
    [InlineData(1.03, 0.02, ObjectSnapKind.Intersection, 1, 0)]
    [InlineData(2.02, 0.03, ObjectSnapKind.Midpoint, 2, 0)]
    [InlineData(10.05, 10, ObjectSnapKind.Center, 10, 10)]
    [InlineData(5.95, 6.05, ObjectSnapKind.Grid, 6, 6)]
    public void Snapping_picks_the_best_kind_within_the_pixel_tolerance(double x, double y, ObjectSnapKind kind, double snapX, double snapY)
    {
        // Ten pixels at zoom 50 reach 0.2 m.
        SnapCandidate? snap = new DrawingSnapService().FindSnap(Scene(), new Point2D(x, y), 50, new SnapSettings());

        Assert.NotNull(snap);
        Assert.Equal(kind, snap.Kind);
        Assert.Equal(new Point2D(snapX, snapY), snap.Point);
    }

    [Fact]
    public void Nearest_snap_projects_onto_a_line_and_locked_layers_or_far_points_give_nothing()
    {
        var service = new DrawingSnapService();
        // Only nearest-point snapping is on, with the grid off. The cursor (3.3,0.1) projects
        // straight down onto the horizontal line at (3.3,0).
        var nearestOnly = new SnapSettings { GridEnabled = false, EnabledObjectSnaps = ObjectSnapKind.Nearest };

        SnapCandidate? nearest = service.FindSnap(Scene(), new Point2D(3.3, 0.1), 50, nearestOnly);

        Assert.Equal(ObjectSnapKind.Nearest, nearest!.Kind);
        Assert.Equal(3.3, nearest.Point.X, 9);
        Assert.Equal(0, nearest.Point.Y, 9);
        Assert.Equal(Horizontal, nearest.ElementId);
        // A locked layer yields no snap even right on an endpoint. (5.5,5.5) has nothing within
        // the 0.2 m reach under the default settings.
        Assert.Null(service.FindSnap(Scene(locked: true), new Point2D(0.05, 0.05), 50, nearestOnly with { EnabledObjectSnaps = ObjectSnapKind.Endpoint }));
        Assert.Null(service.FindSnap(Scene(), new Point2D(5.5, 5.5), 50, new SnapSettings()));
    }

    [Fact]
    public void Point_selection_hits_the_element_under_the_cursor()
    {
        var service = new DrawingSelectionService();

        // The circle is hit on its rim at (11,10) but not at its center, so circles are picked by
        // their outline. Locked layers are never hit.
        Assert.Equal(Horizontal, service.HitTest(Scene(), new Point2D(3, 0.05), 0.1));
        Assert.Equal(Ring, service.HitTest(Scene(), new Point2D(11, 10), 0.1));
        Assert.Null(service.HitTest(Scene(), new Point2D(10, 10), 0.1));
        Assert.Null(service.HitTest(Scene(locked: true), new Point2D(3, 0.05), 0.1));
    }

    [Fact]
    public void Window_selection_takes_enclosed_elements_and_crossing_selection_takes_touched_ones()
    {
        var service = new DrawingSelectionService();
        // The rectangle fully encloses the horizontal line but only crosses the vertical one,
        // which runs from y -1 to 3. Window mode takes the first line alone, and crossing mode
        // takes both.
        var rectangle = new BoundingBox(new Point2D(-0.5, -0.5), new Point2D(4.5, 0.5));

        Assert.True(service.SelectRectangle(Scene(), rectangle, crossingSelection: false).SetEquals([Horizontal]));
        Assert.True(service.SelectRectangle(Scene(), rectangle, crossingSelection: true).SetEquals([Horizontal, Vertical]));
    }

    [Fact]
    public void Selection_modes_combine_hits_with_the_current_set()
    {
        var service = new DrawingSelectionService();
        IReadOnlySet<Guid> current = new HashSet<Guid> { Horizontal, Vertical };

        Assert.True(service.Apply(current, [Ring], SelectionMode.Replace).SetEquals([Ring]));
        Assert.True(service.Apply(current, [Ring], SelectionMode.Add).SetEquals([Horizontal, Vertical, Ring]));
        Assert.True(service.Apply(current, [Horizontal], SelectionMode.Remove).SetEquals([Vertical]));
        // Toggle removes hits already in the set and adds the rest. The final count check shows
        // that Apply returns a new set and leaves current unchanged.
        Assert.True(service.Apply(current, [Horizontal, Ring], SelectionMode.Toggle).SetEquals([Vertical, Ring]));
        Assert.Equal(2, current.Count);
    }
}
