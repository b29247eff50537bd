/*
 * Checks DimensionGenerator on the DrawingTestModel room, and the drawing primitive
 * DimensionDrawingProvider builds from one dimension. The first two tests turn the room and
 * overall-building options on and off to look at each dimension kind alone. The last test
 * hit-tests the primitive against its offset dimension line.
 */
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.Tests.Drawing;

public sealed class DimensionTests
{
    [Fact]
    public void Generated_dimensions_cover_the_building_and_each_room()
    {
        var document = new BuildingModelDocument();
        Wall[] walls = DrawingTestModel.AddRoom(document);
        // RoomModel is disposable, and its Rooms are filled in only after Refresh.
        using var rooms = new RoomModel(document, new RoomDetectionService());
        rooms.Refresh();

        var dimensions = new DimensionGenerator().Generate(walls, rooms.Rooms, new DimensionGenerationOptions());

        // Every wall runs the full width or depth, so the overall pair replaces the wall dimensions.
        Assert.DoesNotContain(dimensions, dimension => dimension.Kind == DimensionKind.Aligned);
        var overall = dimensions.Where(dimension => dimension.Kind == DimensionKind.OverallBuilding).ToArray();
        Assert.Equal(2, overall.Length);
        // The overall sizes run face to face: the 6 m centre-line span plus half a wall thickness
        // at each end gives 6 + t, and the same for the 4 m side.
        Assert.Equal(6 + walls[0].Thickness, overall[0].MeasuredLengthMeters, 9);
        Assert.Equal(4 + walls[0].Thickness, overall[1].MeasuredLengthMeters, 9);
        var room = Assert.Single(rooms.Rooms);
        // The single detected room gets two dimensions of its own.
        Assert.Equal(2, dimensions.Count(dimension => dimension.Kind == DimensionKind.Room && dimension.SourceId == room.Id));
    }

    [Fact]
    public void Wall_dimensions_measure_center_lines_and_point_away_from_the_building()
    {
        var document = new BuildingModelDocument();
        Wall[] walls = DrawingTestModel.AddRoom(document);

        // With room and overall dimensions turned off, only the per-wall aligned dimensions
        // remain, one for each of the four walls.
        var dimensions = new DimensionGenerator().Generate(walls, [],
            new DimensionGenerationOptions(includeRoomDimensions: false, includeOverallBuildingDimensions: false));

        Assert.Equal(4, dimensions.Count);
        var center = new Point2D(3, 2);
        foreach (var dimension in dimensions)
        {
            var wall = Assert.Single(walls, wall => wall.Id == dimension.SourceId);
            Assert.Equal(wall.Length, dimension.MeasuredLengthMeters, 9);
            // A positive dot product means the text sits on the side of the offset direction
            // facing away from the room centre at (3,2).
            Assert.True(dimension.OffsetDirection.Dot(dimension.TextLocation - center) > 0);
        }

        // The 6 m wall is about 236.22 inches, that is 19 ft 8.22 in, shown as 8 1/4 in the
        // architectural default format.
        Assert.Equal("19'-8 1/4\"", dimensions.Single(dimension => dimension.SourceId == walls[0].Id).Text);
    }

    [Fact]
    public void Dimension_primitives_carry_their_source_element_and_hit_on_their_lines()
    {
        var layer = Guid.NewGuid();
        var source = Guid.NewGuid();
        // Measures (0,0) to (4,0) with the dimension line pushed 0.5 towards -y, so the line lies
        // at y = -0.5.
        var dimension = new DimensionGenerator().CreateLinear(
            new Point2D(0, 0), new Point2D(4, 0), new Vector2D(0, -1), 0.5, DimensionStyle.ArchitecturalDefault, source);

        var primitive = Assert.Single(new DimensionDrawingProvider().Create([dimension], layer));

        Assert.Equal(source, primitive.ElementId);
        // The primitive hits on the offset dimension line, not on the measured points' own line at
        // y = 0.
        Assert.True(primitive.HitTest(new Point2D(2, -0.5), 0.01));
        Assert.False(primitive.HitTest(new Point2D(2, 0), 0.01));
        Assert.True(primitive.Intersects(new BoundingBox(new Point2D(1, -0.6), new Point2D(2, -0.4))));
    }
}
