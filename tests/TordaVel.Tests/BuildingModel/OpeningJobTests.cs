/*
 * Checks that doors, windows and archways attached through WallOpeningPlacementService cut their
 * host wall, and that the cuts stay in step with later edits. Each test builds a fresh
 * BuildingModelDocument and adds one straight wall from the ModelFixture helpers. It then attaches
 * openings by their distance from the wall start and inspects the wall's Openings cuts and its
 * HostedBy connections. Resizing, sliding and deleting go through the same placement service, so
 * the wall is recut in the same place it was first cut. The Door, Window and Archway builders
 * differ only in distance, sill height and kind.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class OpeningJobTests
{
    /// <summary>
    /// Internal rather than private so WallJobTests can host a door on its walls. Each call makes a
    /// new Guid, so several doors on one wall never share an Id.
    /// </summary>
    internal static DoorDefinition Door(double distance) => new()
    {
        Id = Guid.NewGuid(),
        Name = "Door",
        DistanceFromWallStartMeters = distance,
        Assembly = DoorAssembly(),
        ThermalProperties = new ThermalProperties(0.5),
        FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
        UserMetadata = Metadata()
    };

    /// <summary>
    /// The sill height passed here is what the first test reads back as the attached window's
    /// SillHeight.
    /// </summary>
    private static WindowDefinition Window(double distance, double sill) => new()
    {
        Id = Guid.NewGuid(),
        Name = "Window",
        DistanceFromWallStartMeters = distance,
        SillHeightMeters = sill,
        Assembly = WindowAssembly(),
        ThermalProperties = new ThermalProperties(0.35),
        FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
        UserMetadata = Metadata()
    };

    /// <summary>
    /// Uses the door assembly; only the ArchwayKind separates it from a door definition.
    /// </summary>
    private static ArchwayDefinition Archway(double distance, ArchwayKind kind) => new()
    {
        Id = Guid.NewGuid(),
        Name = "Archway",
        DistanceFromWallStartMeters = distance,
        Assembly = DoorAssembly(),
        Kind = kind,
        ThermalProperties = new ThermalProperties(0.5),
        FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
        UserMetadata = Metadata()
    };

    [Fact]
    public void DoorWindowAndArchwayAreCutIntoTheirHostWall()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(6, 0));
        document.Add(wall);
        var placement = new WallOpeningPlacementService(document);

        var door = placement.AttachDoor(wall.Id, Door(1.0), User);
        var window = placement.AttachWindow(wall.Id, Window(3.0, 0.9), User);
        var archway = placement.AttachArchway(wall.Id, Archway(5.0, ArchwayKind.Curved), User);

        // Cuts are listed in attach order, which here is also left to right along the 6 m wall:
        // door at 1.0, window at 3.0, archway at 5.0.
        Assert.Equal([door.Id, window.Id, archway.Id], wall.Openings.Select(cut => cut.OpeningElementId));
        Assert.Equal(0.9, window.SillHeight, 9);
        // The archway is given no sill in its definition and reports a sill height of zero.
        Assert.Equal(0, archway.SillHeight, 9);
        Assert.Equal(ArchwayKind.Curved, archway.Kind);
        Assert.Equal(ElementCategory.Archway, archway.Category);
        // Every attached opening, whatever its kind, gets a HostedBy connection on the wall.
        Assert.All(new WallOpening[] { door, window, archway },
            opening => Assert.Contains(wall.ConnectedElements, connection => connection.TargetElementId == opening.Id && connection.Kind == ConnectionKind.HostedBy));
    }

    [Fact]
    public void ResizingAndMovingAnOpeningRecutsTheWall()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(6, 0));
        document.Add(wall);
        var placement = new WallOpeningPlacementService(document);
        var door = placement.AttachDoor(wall.Id, Door(1.5), User);
        var archway = placement.AttachArchway(wall.Id, Archway(4.0, ArchwayKind.Square), User);
        // Captured before the resize so the width increase can be checked afterwards.
        var narrowWidth = archway.Width;

        // After the resize the width comes from the framing rough width of the archway's
        // construction assembly, and the wall cut takes that same width.
        placement.Resize(archway.Id, 1.2, 2.1, null, User);
        // The door slides from 1.5 to 1.0, and the wall cut's distance from the start follows it
        // to 1.0.
        placement.MoveAlongWall(door.Id, 1.0, User);

        Assert.True(archway.Width > narrowWidth);
        Assert.Equal(archway.ConstructionAssembly.Specification.Framing.RoughWidthMeters, archway.Width, 9);
        Assert.Equal(archway.Width, wall.Openings.Single(cut => cut.OpeningElementId == archway.Id).WidthMeters, 9);
        Assert.Equal(ArchwayKind.Square, archway.Kind);
        Assert.Equal(1.0, wall.Openings.Single(cut => cut.OpeningElementId == door.Id).DistanceFromStartMeters, 9);
    }

    [Fact]
    public void AnOpeningOutsideTheWallClearanceIsRejectedWithoutTouchingTheWall()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var placement = new WallOpeningPlacementService(document);
        // On this 4 m wall the first door at 1.0 is accepted; the two attaches below are measured
        // against it and the wall ends.
        placement.AttachDoor(wall.Id, Door(1.0), User);

        // ThrowsAny accepts any ArgumentException subtype the service raises for a position it
        // refuses.
        Assert.ThrowsAny<ArgumentException>(() => placement.AttachDoor(wall.Id, Door(0.3), User));
        Assert.ThrowsAny<ArgumentException>(() => placement.AttachArchway(wall.Id, Archway(1.6, ArchwayKind.Curved), User));

        // Neither refused attach left a cut, and the document still holds only the wall and the
        // first door.
        Assert.Single(wall.Openings);
        Assert.Equal(2, document.Elements.Count);
    }

    [Fact]
    public void ArchwayKindIsKeptAsACustomPropertyAndHostedSizeChangesGoThroughThePlacementService()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var archway = new WallOpeningPlacementService(document).AttachArchway(wall.Id, Archway(2.0, ArchwayKind.Square), User);

        // The type name is fully qualified because the test class's own Archway builder method
        // hides it. Setting the kind property turns the Square archway Curved, so Kind is read
        // from the custom property.
        archway.SetCustomProperty(TordaVel.BuildingModel.Archway.CreateKindProperty(ArchwayKind.Curved), User);

        Assert.Equal("Curved", archway.CustomProperties[TordaVel.BuildingModel.Archway.KindPropertyName].Value);
        Assert.Equal(ArchwayKind.Curved, archway.Kind);
        // Replacing the construction directly on a hosted archway is refused, while Resize through
        // the placement service in the earlier test succeeds.
        Assert.Throws<InvalidOperationException>(() => archway.ReplaceConstruction(DoorAssembly(), User));
    }

    [Fact]
    public void DeletingAnOpeningClosesTheWallCut()
    {
        var document = new BuildingModelDocument();
        var wall = Wall(new Point2D(0, 0), new Point2D(4, 0));
        document.Add(wall);
        var placement = new WallOpeningPlacementService(document);
        var window = placement.AttachWindow(wall.Id, Window(2.0, 0.9), User);

        // Delete returns true and removes both the wall cut and the wall's connection to the
        // window.
        Assert.True(placement.Delete(window.Id, User));

        Assert.Empty(wall.Openings);
        Assert.DoesNotContain(wall.ConnectedElements, connection => connection.TargetElementId == window.Id);
    }
}
