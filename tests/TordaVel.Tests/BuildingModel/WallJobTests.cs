/*
 * Checks wall editing through WallEditingService and the wall commands. Walls that share an
 * endpoint are joined, and moving or stretching one wall drags the shared end of its neighbour. A
 * hosted door follows its wall when the wall moves. A stretch that the hosted door forbids is
 * refused and rolled back with no history entry, and deleting a wall also deletes its openings.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class WallJobTests
{
    [Fact]
    public void DrawnWallsJoinAtSharedEndsAndAMoveDragsTheJoinedWall()
    {
        var document = new BuildingModelDocument();
        var history = new CommandHistory();
        var first = Wall(new Point2D(0, 0), new Point2D(4, 0));
        var second = Wall(new Point2D(4, 0), new Point2D(4, 3));
        history.Execute(new AddElementCommand(document, first, null, User));
        history.Execute(new AddElementCommand(document, second, null, User));

        // Moving the first wall up by 1 carries the second wall's shared start from (4,0) to
        // (4,1). Its far end at (4,3) stays put, so the joined wall tilts rather than translates.
        history.Execute(new MoveWallCommand(new WallEditingService(document), document, first.Id, new Vector2D(0, 1), User));

        Assert.Contains(first.ConnectedElements, connection => connection.TargetElementId == second.Id && connection.Kind == ConnectionKind.Joined);
        Assert.Equal(new Point2D(4, 1), second.Geometry.CenterLine.Start);
        Assert.Equal(new Point2D(4, 3), second.Geometry.CenterLine.End);
    }

    [Fact]
    public void StretchingACornerCarriesTheJoinedWallEnd()
    {
        var document = new BuildingModelDocument();
        var walls = Room(document);

        // The first Room wall's end is dragged from (6,0) to (7,0). The next wall's start follows
        // to (7,0), while its other end at (6,4) is unchanged.
        new CommandHistory().Execute(new StretchWallCommand(new WallEditingService(document), document, walls[0].Id, WallEnd.End, new Point2D(7, 0), User));

        Assert.Equal(7, walls[0].Length, 9);
        Assert.Equal(new Point2D(7, 0), walls[1].Geometry.CenterLine.Start);
        Assert.Equal(new Point2D(6, 4), walls[1].Geometry.CenterLine.End);
    }

    [Fact]
    public void MovingAWallCarriesItsHostedDoor()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        // Door 2.0 m along a wall from (0,0) to (4,0). After the wall moves by (0,2), the door
        // centre is at (2,2).
        var door = new WallOpeningPlacementService(document).AttachDoor(wall.Id, OpeningJobTests.Door(2.0), User);

        new WallEditingService(document).Move(wall.Id, new Vector2D(0, 2), User);

        Assert.Equal(new Point2D(2, 2), door.Geometry.Center);
    }

    [Fact]
    public void AStretchThatWouldCutThroughAnOpeningIsRejectedAndRolledBack()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        new WallOpeningPlacementService(document).AttachDoor(wall.Id, OpeningJobTests.Door(2.0), User);
        var history = new CommandHistory();

        // Pulling the end back to 2.2 m with the door at 2.0 is refused. The exception passes out
        // of Execute, the length stays 4 and nothing is put on the undo stack.
        Assert.ThrowsAny<ArgumentException>(() => history.Execute(
            new StretchWallCommand(new WallEditingService(document), document, wall.Id, WallEnd.End, new Point2D(2.2, 0), User)));

        Assert.Equal(4, wall.Length, 9);
        Assert.False(history.CanUndo);
    }

    [Fact]
    public void DeletingAWallRemovesItsHostedOpenings()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var door = new WallOpeningPlacementService(document).AttachDoor(wall.Id, OpeningJobTests.Door(2.0), User);

        // Delete returns true, and the hosted door leaves the document with the wall, leaving it
        // empty.
        Assert.True(new WallEditingService(document).Delete(wall.Id, User));

        Assert.False(document.Contains(door.Id));
        Assert.Empty(document.Elements);
    }
}
