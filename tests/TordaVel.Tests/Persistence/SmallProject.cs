/*
 * Builds a one-level building model and a save request around it for the project persistence
 * tests. Model adds a load-bearing wall, places a door and a window on it through
 * WallOpeningPlacementService, then assigns every element to the shared level. Request wraps any
 * document with fixed camera, undo history, publishing information, one sheet, an active level and
 * one room label. Material, WallAssembly and Opening build the assembly definitions, whose layers,
 * components and specifications refer to material ids from the same assembly's material list.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Core.Projects;
using TordaVel.Geometry;
using TordaVel.Materials;
using TordaVel.Persistence.Projects;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.Tests.Persistence;

/// <summary>
/// One level with a wall holding a door and a window, a room label, a sheet and publishing
/// information, built the way the UI's DefaultToolFactory builds them.
/// </summary>
internal static class SmallProject
{
    /// <summary>
    /// Static readonly, so Model and Request use the same id for the whole run; ActiveLevelId and
    /// the tests' level checks all depend on that match.
    /// </summary>
    public static readonly Guid LevelId = Guid.NewGuid();

    public static BuildingModelDocument Model()
    {
        var document = new BuildingModelDocument();
        // Values are metres; 3.048, 2.7432 and 2.4384 are 10, 9 and 8 feet.
        document.AddLevel(new BuildingLevel(LevelId, "Ground", "G", 1, 0, 3.048, 2.7432, 2.4384, 0, BuildingLevelType.Standard));
        var metadata = new UserMetadata("test", DateTimeOffset.UtcNow, "test", DateTimeOffset.UtcNow);
        // The wall runs 6 m along the x axis from the origin.
        var wall = Wall.Create(new WallDefinition
        {
            Id = Guid.NewGuid(), Name = "North wall", Start = new Point2D(0, 0), End = new Point2D(6, 0), HeightMeters = 2.7432,
            Assembly = WallAssembly(), IsLoadBearing = true, ThermalProperties = new ThermalProperties(3.0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"), UserMetadata = metadata
        });
        document.Add(wall);
        // Openings are attached by wall id through the placement service rather than added to the
        // document directly.
        var openings = new WallOpeningPlacementService(document);
        // The door sits 1 m from the wall start and the window 4 m, with door height 2.032 m and
        // window height 1.2192 m passed to Opening.
        openings.AttachDoor(wall.Id, new DoorDefinition
        {
            Id = Guid.NewGuid(), Name = "Front door", DistanceFromWallStartMeters = 1, Assembly = new DoorAssembly(Opening(ConstructionAssemblyType.Door, 2.032)),
            ThermalProperties = new ThermalProperties(0.5), FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = metadata
        }, "test");
        openings.AttachWindow(wall.Id, new WindowDefinition
        {
            Id = Guid.NewGuid(), Name = "Kitchen window", DistanceFromWallStartMeters = 4, SillHeightMeters = 0.9,
            Assembly = new WindowAssembly(Opening(ConstructionAssemblyType.Window, 1.2192)), CustomProperties = [],
            ThermalProperties = new ThermalProperties(0.35), FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = metadata
        }, "test");
        // Every element, the door and window included, is put on the shared level, which the
        // round-trip test checks element by element.
        foreach (var element in document.Elements)
        {
            document.AssignElementToLevel(element.Id, LevelId, "test");
        }

        return document;
    }

    /// <summary>
    /// The camera centre (3, 4) and zoom 1.5 are what the persistence test expects back; the undo
    /// snapshot holds the single entry "Add wall".
    /// </summary>
    public static ProjectSaveRequest Request(BuildingModelDocument document) => new(
        Guid.NewGuid(), "Small house", document, new AppSettings(), new ProjectCameraState(3, 4, 1.5),
        new UndoHistorySnapshot(["Add wall"], [], 100), [],
        PublishingInformation: ProjectPublishingInformation.Empty with { ProjectName = "Small house", ClientName = "Client" },
        BlueprintPublishing: PersistedBlueprintPublishingState.Empty with
        {
            Sheets = [new BlueprintSheet(Guid.NewGuid(), "A-101", "Floor plan", SheetSize.CreateStandard(SheetStandard.AnsiB), new SheetMargins(10, 10, 10, 10), Guid.NewGuid(), Guid.NewGuid())]
        },
        ActiveLevelId: LevelId,
        RoomLabels: [new PersistedRoomLabel(Guid.NewGuid(), Guid.NewGuid(), new Point2D(3, 2), "101 Kitchen")]);

    /// <summary>
    /// Each call makes a new Guid, so materials with the same SKU are still distinct; each costs 2
    /// USD per unit.
    /// </summary>
    private static MaterialDefinition Material(string sku, MaterialUnit unit) =>
        new(Guid.NewGuid(), sku, sku + " material", "TordaVel", new MaterialCategory("Default", "Default tool material"), unit, 2m, "USD");

    private static WallAssembly WallAssembly()
    {
        var studs = Material("LBR-STUD-2X4", MaterialUnit.LinearMeter);
        var sheathing = Material("SHT-WALL-OSB", MaterialUnit.SquareMeter);
        var insulation = Material("INS-WALL-BATT", MaterialUnit.SquareMeter);
        var drywall = Material("DRY-1-2", MaterialUnit.SquareMeter);
        // Layers, components, insulation and the wall specification refer only to the four
        // material ids listed in Materials; sizes are metres, e.g. 0.4064 m is 16 in.
        return new WallAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Wall,
            Name = "Default framed wall",
            Materials = [studs, sheathing, insulation, drywall],
            Layers = [new MaterialLayer(sheathing.Id, 0.0111125)],
            StructuralComponents = [new StructuralComponent("Studs", studs.Id, QuantityBasis.LinearLength, 1.0, MeasurementUnit.LinearMeter)],
            Insulation = [new InsulationComponent("Cavity insulation", insulation.Id, 0.0888875)],
            WallSpecification = new WallAssemblySpecification(
                new StudSize(0.0381, 0.0873), 0.4064, 2, 1, studs.Id, studs.Id, sheathing.Id, insulation.Id, drywall.Id, drywall.Id)
        });
    }

    /// <summary>
    /// The assembly type's name starts each SKU (e.g. "Door-FRAME"), and only the specification
    /// matching the type is set; the other stays null.
    /// </summary>
    private static ConstructionAssemblyDefinition Opening(ConstructionAssemblyType type, double height)
    {
        var frame = Material(type + "-FRAME", MaterialUnit.LinearMeter);
        var header = Material(type + "-HEADER", MaterialUnit.LinearMeter);
        // The height passed in is the second framing value, so doors and windows differ only in
        // that value and their type.
        var framing = new OpeningFramingSpecification(0.9144, height, 0.0127, 0.01905, 0.18415, 2, header.Id, frame.Id, frame.Id, frame.Id, frame.Id);
        return new ConstructionAssemblyDefinition
        {
            Type = type,
            Name = "Default framed " + type,
            Materials = [frame, header],
            Layers = [new MaterialLayer(frame.Id, 0.0381)],
            DoorSpecification = type == ConstructionAssemblyType.Door ? new DoorAssemblySpecification(framing) : null,
            WindowSpecification = type == ConstructionAssemblyType.Window ? new WindowAssemblySpecification(framing) : null
        };
    }
}
