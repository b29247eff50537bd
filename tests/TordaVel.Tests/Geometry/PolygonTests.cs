/*
 * Checks Polygon's measures, ring validation, point containment, offsetting and Boolean operations
 * on axis-aligned squares whose areas are easy to work out. Square lists its corners
 * counter-clockwise, starting at (minX, minY), which is why reversing its vertices yields a
 * clockwise ring.
 */
using TordaVel.Geometry;

namespace TordaVel.Tests.Geometry;

public class PolygonTests
{
    private static Polygon Square(double minX, double minY, double size) => new(
    [
        new Point2D(minX, minY), new Point2D(minX + size, minY),
        new Point2D(minX + size, minY + size), new Point2D(minX, minY + size)
    ]);

    [Fact]
    public void Area_and_orientation_follow_the_vertex_order()
    {
        Polygon square = Square(0, 0, 2);
        // Reversing the vertex order flips the orientation, so the signed area of the 2×2 square
        // goes from 4 to −4.
        Polygon clockwise = new(square.Vertices.Reverse());

        Assert.Equal(4, square.Area, 9);
        Assert.True(square.IsCounterClockwise);
        Assert.Equal(-4, clockwise.SignedArea, 9);
        Assert.Equal(8, square.Perimeter, 9);
    }

    [Fact]
    public void Invalid_rings_are_refused()
    {
        // Both a two-point ring and three collinear points, which enclose zero area, throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new Polygon([new Point2D(0, 0), new Point2D(1, 0)]));
        Assert.Throws<ArgumentException>(() => new Polygon([new Point2D(0, 0), new Point2D(1, 0), new Point2D(2, 0)]));
    }

    [Fact]
    public void Contains_counts_the_boundary_within_the_tolerance()
    {
        Polygon square = Square(0, 0, 2);

        Assert.True(square.Contains(new Point2D(1, 1)));
        // 2.0000001 lies 1e-7 outside the right edge, within the 1e-6 tolerance. 2.1 lies 0.1
        // outside and is refused.
        Assert.True(square.Contains(new Point2D(2.0000001, 1), 1e-6));
        Assert.False(square.Contains(new Point2D(2.1, 1), 1e-6));
        Assert.Equal(new Point2D(2, 1), square.Project(new Point2D(3, 1)));
    }

    [Fact]
    public void Offset_grows_and_shrinks_a_counter_clockwise_ring()
    {
        Polygon square = Square(0, 0, 2);

        // Growing the 2×2 square by 0.5 on every side is expected to give area 9, a 3×3 square, so
        // the default join leaves the corners unrounded.
        Polygon grown = Assert.Single(square.Offset(0.5).Contours);
        // The clockwise copy offset by −0.5 with miter joins is expected to become the 1×1 inner
        // square, of area 1.
        Polygon shrunk = Assert.Single(new Polygon(square.Vertices.Reverse()).Offset(-0.5, PolygonJoinStyle.Miter).Contours);

        Assert.Equal(9, grown.Area, 6);
        Assert.Equal(1, shrunk.Area, 6);
    }

    [Fact]
    public void Difference_with_an_inner_square_leaves_a_clockwise_hole()
    {
        // Removing the 2×2 square at (1, 1) from the 4×4 square leaves the outer ring plus one
        // clockwise hole, with net area 16 − 4 = 12.
        PolygonBooleanResult result = Square(0, 0, 4).Difference(Square(1, 1, 2));

        Assert.Equal(2, result.Contours.Count);
        Assert.Single(result.Contours, contour => !contour.IsCounterClockwise);
        Assert.Equal(12, result.Area, 6);
    }

    [Fact]
    public void Union_and_intersection_of_overlapping_squares()
    {
        Polygon first = Square(0, 0, 2);
        Polygon second = Square(1, 0, 2);

        // The squares span x in [0,2] and [1,3] and overlap in a 1×2 strip. Their union is 4 + 4 −
        // 2 = 6 in a single contour, and their intersection is 2. A disjoint square gives an empty
        // intersection.
        Assert.Equal(6, Assert.Single(first.Union(second).Contours).Area, 6);
        Assert.Equal(2, first.Intersection(second).Area, 6);
        Assert.True(first.Intersection(Square(5, 5, 1)).IsEmpty);
    }
}
