/*
 * Covers room detection from closed wall loops, floors derived from walls and detached from them,
 * vertex edits through commands, the polygon drawing session, room numbering and the exterior
 * footprint. Most cases use the 6 m by 4 m room from ModelFixture, so areas follow from its
 * corners.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class FootprintJobTests
{
    [Fact]
    public void RoomsAreDetectedFromEnclosingWallsAndSplitByAPartition()
    {
        var document = new BuildingModelDocument();
        var walls = Room(document);
        var detector = new RoomDetectionService();

        // A closed loop of four walls gives one room of 6 × 4 = 24 m².
        var single = detector.Detect(walls);
        // A partition at x = 3 splits the room into two 3 × 4 = 12 m² rooms; areas are rounded
        // before comparison because floating-point results are not exact.
        var split = detector.Detect([.. walls, Wall(new Point2D(3, 0), new Point2D(3, 4))]);
        // Three walls leave the loop open, so no room is found.
        var open = detector.Detect(walls.Take(3));

        Assert.Equal(24, Assert.Single(single.Rooms).Geometry.CenterlineFootprint.Area, 6);
        Assert.Equal([12d, 12d], split.Rooms.Select(room => Math.Round(room.Geometry.CenterlineFootprint.Area, 6)));
        Assert.Empty(open.Rooms);
    }

    [Fact]
    public void AFloorGeneratedFromWallsFollowsTheWallsWhenTheyMove()
    {
        var document = new BuildingModelDocument();
        var walls = Room(document);
        var footprints = new WallDerivedFootprintService(new RoomDetectionService());
        using var hosts = new PlanarHostRelationshipService(document, footprints);
        var floor = Floor(Assert.Single(footprints.CreateEnclosedFootprints(walls)));

        // Registering the floor as derived from the walls lets it regenerate when a wall moves:
        // shifting walls[1] by 1 m widens the room to 7 × 4 = 28 m².
        hosts.AddDerivedElement(floor, walls, User);
        new WallEditingService(document).Move(walls[1].Id, new Vector2D(1, 0), User);

        Assert.Equal(28, floor.AreaSquareMeters, 6);
        // Both id lists are sorted because the order of the dependencies is not part of the
        // contract.
        Assert.Equal(walls.Select(wall => wall.Id).Order(), floor.Dependencies.Where(dependency => dependency.Kind == DependencyKind.DerivedFrom).Select(dependency => dependency.TargetElementId).Order());
    }

    [Fact]
    public void ADetachedFloorNoLongerFollowsItsWalls()
    {
        var document = new BuildingModelDocument();
        var walls = Room(document);
        var footprints = new WallDerivedFootprintService(new RoomDetectionService());
        using var hosts = new PlanarHostRelationshipService(document, footprints);
        var floor = Floor(footprints.CreateExteriorFootprint(walls));
        hosts.AddDerivedElement(floor, walls, User);

        // After the detach the floor keeps its 24 m² footprint when walls move, and regenerating
        // it throws.
        new CommandHistory().Execute(new DetachPlanarFootprintCommand(document, hosts, floor.Id, User));
        new WallEditingService(document).Move(walls[1].Id, new Vector2D(1, 0), User);

        Assert.Equal(24, floor.AreaSquareMeters, 6);
        Assert.Throws<InvalidOperationException>(() => hosts.Regenerate(floor.Id, User));
    }

    [Fact]
    public void FootprintVerticesAreMovedInsertedAndRemovedThroughCommands()
    {
        var document = new BuildingModelDocument();
        var floor = Floor(Rectangle(0, 0, 4, 3));
        document.Add(floor);
        var editing = new PolygonEditingService();
        var history = new CommandHistory();

        // Vertex 2 is (4,3); moving it to (5,3) makes a trapezoid (0,0),(4,0),(5,3),(0,3) whose
        // shoelace area is 27 / 2 = 13.5.
        history.Execute(new MovePlanarVertexCommand(document, editing, floor.Id, 2, new Point2D(5, 3), User));
        Assert.Equal(13.5, floor.AreaSquareMeters, 9);
        // The new point (2,-1) adds a 2 m² triangle below the first edge, giving five vertices.
        history.Execute(new InsertPlanarVertexCommand(document, editing, floor.Id, 0, new Point2D(2, -1), User));
        Assert.Equal(5, floor.Footprint.VertexCount);
        // Removing index 1 brings the area back to 13.5 only if index 1 is the inserted point, so
        // the test expects insertion after vertex 0.
        history.Execute(new RemovePlanarVertexCommand(document, editing, floor.Id, 1, User));

        Assert.Equal(13.5, floor.AreaSquareMeters, 9);
    }

    [Fact]
    public void FootprintEditsThatBreakThePolygonRulesAreRejected()
    {
        var document = new BuildingModelDocument();
        var floor = Floor(ModelFixture.Rectangle(0, 0, 4, 3));
        document.Add(floor);
        var editing = new PolygonEditingService();
        var history = new CommandHistory();
        // RemoveVertex returns a new polygon; the floor still reports 12 m² at the end, so its
        // footprint is unchanged. Dropping vertex 3 leaves the triangle (0,0),(4,0),(4,3).
        var triangle = editing.RemoveVertex(floor.Footprint, 3);

        // Two more removals would leave two vertices, which is rejected.
        Assert.Throws<PolygonValidationException>(() => editing.RemoveVertex(editing.RemoveVertex(triangle, 0), 0));
        // Moving (4,3) to (4.01,0) puts it 0.01 m from vertex 1; the command is refused and the
        // floor keeps its 4 × 3 = 12 m².
        Assert.Throws<PolygonValidationException>(() => history.Execute(new MovePlanarVertexCommand(document, editing, floor.Id, 2, new Point2D(4.01, 0), User)));
        // A four-vertex polygon has indexes 0 to 3, so index 4 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => editing.MoveVertex(floor.Footprint, 4, new Point2D(1, 1)));
        Assert.Equal(12, floor.AreaSquareMeters, 9);
    }

    [Fact]
    public void APolygonSessionClosesOnTheFirstVertexAndRejectsTooShortEdges()
    {
        var session = new PolygonCreationSession();
        session.Accept(new Point2D(0, 0));
        session.Accept(new Point2D(3, 0));

        // This point lies 0.01 m from the previous one, so it would form a too-short edge.
        Assert.Throws<PolygonValidationException>(() => session.Accept(new Point2D(3.01, 0)));
        session.Accept(new Point2D(3, 2));
        // A point close to the first vertex closes the polygon instead of adding a vertex; the
        // triangle (0,0),(3,0),(3,2) has area 3.
        var closed = session.Accept(new Point2D(0.05, 0.05));

        Assert.Equal(PolygonPointAcceptance.Closed, closed.Acceptance);
        Assert.Equal(3, closed.CompletedPolygon.Area, 9);
    }

    [Fact]
    public void ANewRoomDoesNotTakeTheNumberOfAKeptRoom()
    {
        var detector = new RoomDetectionService();
        var walls = Room(new BuildingModelDocument());
        var previous = detector.Detect(walls).Rooms;
        // A second 6 m by 4 m loop to the left of the first room, from x = -10 to x = -4.
        Point2D[] corners = [new(-10, 0), new(-4, 0), new(-4, 4), new(-10, 4)];
        var added = corners.Select((corner, index) => Wall(corner, corners[(index + 1) % corners.Length]));

        // Passing the earlier rooms lets detection keep the existing room, its instance and its
        // number "1", so the new room gets "2".
        var rooms = detector.Detect([.. added, .. walls], previous).Rooms;

        Assert.Equal(["1", "2"], rooms.Select(room => room.Number));
        Assert.Same(previous[0], rooms[0]);
    }

    [Fact]
    public void AnExteriorFootprintJoinsRoomsLinkedOnlyThroughASmallerRoom()
    {
        // A 10 m by 4 m outline with partitions at x = 6 and x = 7 gives rooms 6 m, 1 m and 3 m
        // wide; the exterior footprint must join all three into 40 m².
        Point2D[] corners = [new(0, 0), new(10, 0), new(10, 4), new(0, 4)];
        var walls = corners.Select((corner, index) => Wall(corner, corners[(index + 1) % corners.Length]))
            .Append(Wall(new Point2D(6, 0), new Point2D(6, 4)))
            .Append(Wall(new Point2D(7, 0), new Point2D(7, 4)))
            .ToArray();
        var footprints = new WallDerivedFootprintService(new RoomDetectionService());

        Assert.Equal(40, footprints.CreateExteriorFootprint(walls).Area, 6);
    }
}
