/*
 * Tests building levels: adding and duplicating a level with its walls, door, panel and joins,
 * rejecting duplicate names and numbers, deleting an occupied level only with a reassignment
 * target, editing a level in place, and refusing a snapshot that refers to an unknown level
 * without touching the document.
 */
using TordaVel.BuildingModel;
using static TordaVel.Tests.BuildingModel.ModelFixture;
using TordaVel.Geometry;

namespace TordaVel.Tests.BuildingModel;

public sealed class LevelJobTests
{
    [Fact]
    public void ALevelIsAddedAndDuplicatedWithItsWallsOpeningsAndJoins()
    {
        var document = new BuildingModelDocument();
        var history = new CommandHistory();
        var ground = Level("Level 1", 1, 0);
        history.Execute(new AddBuildingLevelCommand(document, ground));
        // Room assigns each of the four walls to the ground level.
        var walls = Room(document, ground.Id);
        // The door's opening element is assigned to the level as well, so it counts among the
        // level's elements.
        new WallOpeningPlacementService(document).AttachDoor(walls[0].Id, OpeningJobTests.Door(2.0), User);
        document.AssignElementToLevel(walls[0].Openings[0].OpeningElementId, ground.Id, User);
        var panel = (BreakerPanel)new ElectricalPlacementService().PlaceOnWall(walls[1], ElectricalElementKind.BreakerPanel, 1.0, ElectricalAssembly(), new ElectricalCircuitData("C1", 120, 15, 600), new ElectricalPlacementData(0.4, 0.6, 1.2), User);
        // The slot count is changed from the default of 12 so the test can see that the copy keeps
        // the edited value.
        panel.SetBreakerSlotCount(24, User);
        history.Execute(new AddElementCommand(document, panel, ground.Id, User));
        var upper = Level("Level 2", 2, 3.0, 1);

        // The duplicate is expected to carry the walls, the door, the panel and the wall joins to
        // the upper level.
        history.Execute(new DuplicateBuildingLevelCommand(document, new BuildingLevelDuplicationService(), ground.Id, upper, true, User));

        var copies = document.Elements.Where(element => element.LevelId == upper.Id).ToArray();
        Assert.Equal([ground.Id, upper.Id], document.Levels.Select(level => level.Id));
        Assert.Equal(4, copies.OfType<Wall>().Count());
        var copiedDoor = Assert.Single(copies.OfType<Door>());
        // The copied door must be hosted by a copied wall, not by a wall on the ground level.
        Assert.Contains(copiedDoor.HostWallId, copies.Select(copy => copy.Id));
        // Each copied wall keeps the two corner joins that Room made.
        Assert.All(copies.OfType<Wall>(), wall => Assert.Equal(2, wall.ConnectedElements.Count(connection => connection.Kind == ConnectionKind.Joined)));
        Assert.Equal(upper, document.GetLevelAbove(ground.Id));
        Assert.Equal(24, Assert.Single(copies.OfType<BreakerPanel>()).BreakerSlotCount);

        // Undoing the duplication removes the upper level and all copies, leaving the 4 walls, the
        // door and the panel.
        history.Undo();
        Assert.Single(document.Levels);
        Assert.Equal(6, document.Elements.Count);
    }

    [Fact]
    public void LevelNumbersNamesAndAbbreviationsMustBeUnique()
    {
        var document = new BuildingModelDocument();
        document.AddLevel(Level("Level 1", 1, 0));

        // Names are compared without regard to case, so "LEVEL 1" clashes with "Level 1".
        Assert.Throws<InvalidOperationException>(() => document.AddLevel(Level("LEVEL 1", 2, 3)));
        // Number 1 is taken; the fixture also derives the abbreviation "L1" from it, so the
        // abbreviation clashes too.
        Assert.Throws<InvalidOperationException>(() => document.AddLevel(Level("Level 2", 1, 3)));
        Assert.Single(document.Levels);
    }

    [Fact]
    public void AnOccupiedLevelIsDeletedOnlyAfterItsElementsAreReassigned()
    {
        var document = new BuildingModelDocument();
        var ground = Level("Level 1", 1, 0);
        var upper = Level("Level 2", 2, 3, 1);
        document.AddLevel(ground);
        document.AddLevel(upper);
        var walls = Room(document, upper.Id);
        var history = new CommandHistory();

        // An occupied level with no reassignment target is refused.
        Assert.Throws<InvalidOperationException>(() => history.Execute(new DeleteBuildingLevelCommand(document, upper.Id, null, User)));
        // With a target, the walls move to the ground level and then the level is removed.
        history.Execute(new DeleteBuildingLevelCommand(document, upper.Id, ground.Id, User));

        Assert.Equal([ground.Id], document.Levels.Select(level => level.Id));
        Assert.All(walls, wall => Assert.Equal(ground.Id, wall.LevelId));
        // Deleting the remaining level, which now holds the walls, directly is refused.
        Assert.Throws<InvalidOperationException>(() => document.DeleteLevel(ground.Id));
    }

    [Fact]
    public void EditingALevelKeepsItsIdentityAndOrder()
    {
        var document = new BuildingModelDocument();
        var ground = Level("Level 1", 1, 0);
        var upper = Level("Level 2", 2, 3, 1);
        // The levels are added upper first, so the listing order must come from each level's order
        // value rather than from insertion.
        document.AddLevel(upper);
        document.AddLevel(ground);

        // The with-expression keeps the level's id, so the update replaces the level in place.
        new CommandHistory().Execute(new UpdateBuildingLevelCommand(document, ground with { Name = "Ground", ElevationMeters = -0.5 }));

        Assert.Equal(["Ground", "Level 2"], document.Levels.Select(level => level.Name));
        // Top elevation follows the new base: -0.5 + 3.0 = 2.5.
        Assert.Equal(2.5, document.GetLevel(ground.Id).TopElevationMeters, 9);
    }

    [Fact]
    public void ARestoreRejectedForAnUnknownLevelLeavesTheDocumentAndItsListenersUntouched()
    {
        var document = new BuildingModelDocument();
        var ground = Level("Level 1", 1, 0);
        document.AddLevel(ground);
        var walls = Room(document, ground.Id);
        var stray = Wall(new Point2D(0, 10), new Point2D(4, 10));
        // The snapshot gives the stray wall a fresh level id that its own level list (only "Level
        // 2") does not contain.
        var snapshot = new BuildingModelDocumentSnapshot(
            [stray],
            new Dictionary<Guid, BuildingElementSnapshot> { [stray.Id] = stray.CreateSnapshot() with { LevelId = Guid.NewGuid() } },
            [Level("Level 2", 2, 3)]);
        var changes = 0;
        document.Changed += (_, _) => changes++;

        // The restore must fail before changing anything: same levels, same walls and no Changed
        // event.
        Assert.Throws<ArgumentException>(() => document.RestoreSnapshot(snapshot));

        Assert.Equal([ground.Id], document.Levels.Select(level => level.Id));
        Assert.Equal(walls.Select(wall => wall.Id).Order(), document.Elements.Select(element => element.Id).Order());
        Assert.Equal(0, changes);
    }
}
