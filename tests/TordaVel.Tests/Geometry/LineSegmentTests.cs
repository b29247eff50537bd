/*
 * Checks LineSegment.Intersect, Project and DistanceTo on hand-picked segments whose answers can
 * be worked out by eye. Segment builds a segment from its coordinates, given in the order x1, y1,
 * x2, y2.
 */
using TordaVel.Geometry;

namespace TordaVel.Tests.Geometry;

public class LineSegmentTests
{
    private static LineSegment Segment(double x1, double y1, double x2, double y2) => new(new Point2D(x1, y1), new Point2D(x2, y2));

    [Fact]
    public void Crossing_segments_meet_in_a_point()
    {
        // The two diagonals of the 2×2 square cross at its centre, (1, 1). The computed point is
        // compared to 9 decimal places.
        SegmentIntersection intersection = Segment(0, 0, 2, 2).Intersect(Segment(0, 2, 2, 0));

        Assert.Equal(SegmentIntersectionKind.Point, intersection.Kind);
        Assert.Equal(1, intersection.Point!.Value.X, 9);
        Assert.Equal(1, intersection.Point.Value.Y, 9);
    }

    [Fact]
    public void Collinear_segments_overlap_touch_or_stay_apart()
    {
        // [0,4] and [2,6] on the x-axis share [2,4]. The touching pair shares only x = 2, which
        // counts as a Point rather than an Overlap. The apart pair leaves a gap from x = 1 to x =
        // 2.
        SegmentIntersection overlap = Segment(0, 0, 4, 0).Intersect(Segment(2, 0, 6, 0));
        SegmentIntersection touch = Segment(0, 0, 2, 0).Intersect(Segment(2, 0, 3, 0));
        SegmentIntersection apart = Segment(0, 0, 1, 0).Intersect(Segment(2, 0, 3, 0));

        Assert.Equal(SegmentIntersectionKind.Overlap, overlap.Kind);
        Assert.Equal(new LineSegment(new Point2D(2, 0), new Point2D(4, 0)), overlap.Overlap);
        Assert.Equal(SegmentIntersectionKind.Point, touch.Kind);
        Assert.Equal(SegmentIntersectionKind.None, apart.Kind);
    }

    [Fact]
    public void Parallel_or_distant_segments_do_not_intersect()
    {
        Assert.Equal(SegmentIntersectionKind.None, Segment(0, 0, 2, 0).Intersect(Segment(0, 1, 2, 1)).Kind);
        // These segments are not parallel: their lines y = x and y = 3 − x meet at (1.5, 1.5).
        // That point is beyond the end of the first segment and before the start of the second, so
        // the result is None.
        Assert.Equal(SegmentIntersectionKind.None, Segment(0, 0, 1, 1).Intersect(Segment(3, 0, 2, 1)).Kind);
    }

    [Fact]
    public void Projection_is_clamped_to_the_segment()
    {
        LineSegment segment = Segment(0, 0, 2, 0);

        // (5, 1) falls on the line at (5, 0), past the segment's end, so the projection clamps to
        // (2, 0). The distance from (1, 1) is its perpendicular drop of 1.
        Assert.Equal(new Point2D(2, 0), segment.Project(new Point2D(5, 1)));
        Assert.Equal(1, segment.DistanceTo(new Point2D(1, 1)), 9);
    }
}
