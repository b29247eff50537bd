/*
 * Builds building elements and drawing layers for the drawing tests, using TestModel materials and
 * assemblies. Each builder makes its own materials and new Guids, so repeated calls never share
 * Ids. AddRoom and AddDoor change the document they are given. Every other builder returns an
 * element that is not yet in any document, made through the element Create method or a placement
 * service. The private Assembly helper gives most builders a one-material, one-layer definition
 * that they extend with a with expression for their own specification.
 */
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.Materials;
using TordaVel.Tests.Estimating;

namespace TordaVel.Tests.Drawing;

/// <summary>A 6 m by 4 m room of four walls, one door and one floor, and the canvas's drawing layers.</summary>
internal static class DrawingTestModel
{
    /// <summary>
    /// Built once per test run, with new Guids each run, so tests look a layer up by name through
    /// Layer. A layer's order is its index in this list, and all share one grey colour.
    /// </summary>
    public static IReadOnlyList<DrawingLayer> Layers { get; } =
        new[] { "Walls", "Doors", "Windows", "Archways", "Floors", "Roofs", "Foundations", "Rooms", "Room Labels", "Dimensions",
            "Roof Rafters", "Pier Locations", "Cabinets", "Vertical Connectors", "Electrical", "Plumbing Fixtures",
            "HVAC - Fresh Air Ducts", "Symbols", "Structural Load Paths" }
            .Select((name, order) => new DrawingLayer(Guid.NewGuid(), name, order, new DrawingColor(200, 200, 200)))
            .ToArray();

    /// <summary>
    /// Single throws if the name is missing or appears twice, so a misspelt layer name fails the
    /// test.
    /// </summary>
    public static Guid Layer(string name) => Layers.Single(layer => layer.Name == name).Id;

    /// <summary>
    /// The modulo wraps the last corner back to the first, giving four walls: (0,0)-(6,0),
    /// (6,0)-(6,4), (6,4)-(0,4) and (0,4)-(0,0). Each wall is added to the document before any
    /// level assignment, which happens only when levelId is given.
    /// </summary>
    public static Wall[] AddRoom(BuildingModelDocument document, Guid? levelId = null)
    {
        Point2D[] corners = [new(0, 0), new(6, 0), new(6, 4), new(0, 4)];
        var walls = corners.Select((corner, index) => TestModel.CreateWall(corner, corners[(index + 1) % corners.Length])).ToArray();
        foreach (var wall in walls)
        {
            document.Add(wall);
            if (levelId is { } level) document.AssignElementToLevel(wall.Id, level, "test");
        }

        return walls;
    }

    /// <summary>
    /// Builds a door assembly from new frame and header materials. The header Id is passed once and
    /// the frame Id in each remaining material slot of the framing specification.
    /// </summary>
    public static Door AddDoor(BuildingModelDocument document, Wall wall, double distanceFromStart)
    {
        var frame = TestModel.Material("FRAME", MaterialUnit.LinearMeter, 2m);
        var header = TestModel.Material("HEADER", MaterialUnit.LinearMeter, 3m);
        var framing = new OpeningFramingSpecification(0.9144, 2.032, 0.0127, 0.01905, 0.18415, 2, header.Id, frame.Id, frame.Id, frame.Id, frame.Id);
        var assembly = new DoorAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Door,
            Name = "Door",
            Materials = [frame, header],
            Layers = [new MaterialLayer(frame.Id, 0.0381)],
            DoorSpecification = new DoorAssemblySpecification(framing)
        });
        // Attached through the placement service so the host wall gets its cut and HostedBy
        // connection.
        return new WallOpeningPlacementService(document).AttachDoor(wall.Id, new DoorDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Door",
            DistanceFromWallStartMeters = distanceFromStart,
            Assembly = assembly,
            ThermalProperties = new ThermalProperties(0.5),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = Metadata()
        }, "test");
    }

    /// <summary>
    /// Four new materials fill the wood-framed floor specification; the subfloor is also the single
    /// assembly layer.
    /// </summary>
    public static FloorElement Floor(Polygon footprint, double baseElevationMeters = 0)
    {
        var subfloor = TestModel.Material("SUB", MaterialUnit.SquareMeter, 8m);
        var nails = TestModel.Material("NAIL", MaterialUnit.Each, 0.05m);
        var joist = TestModel.Material("JOIST", MaterialUnit.LinearMeter, 2.4m);
        var blocking = TestModel.Material("BLOCK", MaterialUnit.LinearMeter, 1.9m);
        return FloorElement.Create(new FloorElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Floor",
            Footprint = footprint,
            BaseElevationMeters = baseElevationMeters,
            HeightMeters = 0.3,
            Assembly = new FloorAssembly(new ConstructionAssemblyDefinition
            {
                Type = ConstructionAssemblyType.Floor,
                Name = "Floor",
                Materials = [subfloor, nails, joist, blocking],
                Layers = [new MaterialLayer(subfloor.Id, 0.019)],
                FloorSpecification = new FloorAssemblySpecification(
                    FloorSystemType.WoodFraming, subfloor.Id, 0.019, nails.Id, 2, joist.Id, 0.4, blocking.Id, 1.2)
            }),
            StructuralProperties = new StructuralProperties(true),
            ThermalProperties = new ThermalProperties(3.3),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = Metadata()
        });
    }

    /// <summary>A gable roof whose every component uses one material.</summary>
    public static RoofElement Roof(Polygon footprint)
    {
        // One roofing material is reused in every material slot of the gable specification. The
        // roof base sits at 2.7 with a 0.3 overhang.
        var m = TestModel.Material("ROOF", MaterialUnit.SquareMeter, 10m);
        return RoofElement.Create(new RoofElementDefinition
        {
            Id = Guid.NewGuid(), Name = "Roof", Footprint = footprint, BaseElevationMeters = 2.7, HeightMeters = 0.3, OverhangMeters = 0.3,
            Assembly = new RoofAssembly(Assembly(ConstructionAssemblyType.Roof, m) with
            {
                RoofSpecification = new RoofAssemblySpecification(RoofSystemType.Gable, RoofCoveringType.Shingles, 0.5, m.Id, 0.4,
                    m.Id, m.Id, m.Id, m.Id, m.Id, m.Id, m.Id, 0.1, m.Id, 20)
            }),
            StructuralProperties = new StructuralProperties(true), ThermalProperties = new ThermalProperties(5),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = Metadata()
        });
    }

    /// <summary>A pier foundation with piers every 2 m.</summary>
    public static FoundationElement PierFoundation(Polygon footprint)
    {
        // Base -0.1 and height 0.1 put the foundation top at elevation 0.
        var m = TestModel.Material("CONCRETE", MaterialUnit.CubicMeter, 150m);
        return FoundationElement.Create(new FoundationElementDefinition
        {
            Id = Guid.NewGuid(), Name = "Foundation", Footprint = footprint, BaseElevationMeters = -0.1, HeightMeters = 0.1,
            Assembly = new FoundationAssembly(Assembly(ConstructionAssemblyType.Foundation, m) with
            {
                FoundationSpecification = new FoundationAssemblySpecification(FoundationSystemType.Pier, m.Id, m.Id, 80, m.Id, 0.1, m.Id, 0.3,
                    m.Id, m.Id, 1.8, m.Id, pierDiameterMeters: 0.3, pierDepthMeters: 1.2, pierSpacingMeters: 2,
                    pierHorizontalSpacingMeters: 2, pierVerticalSpacingMeters: 2)
            }),
            StructuralProperties = new StructuralProperties(true), ThermalProperties = new ThermalProperties(0.5),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = Metadata()
        });
    }

    /// <summary>
    /// A base cabinet with no rotation at the given insertion point, using one casework material
    /// for both cabinet specification slots.
    /// </summary>
    public static CabinetElement Cabinet(Point2D insertionPoint)
    {
        var m = TestModel.Material("CASEWORK", MaterialUnit.SquareMeter, 32m);
        return CabinetElement.Create(new CabinetElementDefinition
        {
            Id = Guid.NewGuid(), Name = "Base Cabinet", Parameters = new CabinetParameters(CabinetType.Base, 0.6, 0.6, 0.9),
            InsertionPoint = insertionPoint, RotationRadians = 0,
            Assembly = new CabinetAssembly(Assembly(ConstructionAssemblyType.Cabinet, m) with { CabinetSpecification = new CabinetAssemblySpecification(m.Id, m.Id) }),
            StructuralProperties = new StructuralProperties(false), ThermalProperties = new ThermalProperties(0),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = Metadata()
        });
    }

    /// <summary>
    /// A stair spanning the two given levels, 3 high from elevation 0.
    /// </summary>
    public static VerticalConnectorElement Stair(Polygon footprint, Guid sourceLevelId, Guid targetLevelId)
    {
        var m = TestModel.Material("STAIR", MaterialUnit.SquareMeter, 25m);
        return VerticalConnectorElement.Create(new VerticalConnectorDefinition
        {
            Id = Guid.NewGuid(), Name = "Stair", Footprint = footprint, BaseElevationMeters = 0, HeightMeters = 3,
            ConnectorKind = VerticalConnectorKind.Stair, SourceLevelId = sourceLevelId, TargetLevelId = targetLevelId,
            Assembly = new VerticalConnectorAssembly(Assembly(ConstructionAssemblyType.VerticalConnector, m)),
            StructuralProperties = new StructuralProperties(true), ThermalProperties = new ThermalProperties(0),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = Metadata()
        });
    }

    /// <summary>
    /// Placed through PlumbingPlacementService, so the fixture is built the way the application
    /// builds one.
    /// </summary>
    public static PlumbingFixture Toilet(Point2D center) => new PlumbingPlacementService().PlaceFixture(
        "Toilet", new PlumbingFixtureGeometry(center, 0.5, 0.7, 0, 0.8),
        new PlumbingFixtureData(PlumbingFixtureKind.Toilet, 3, 4, true, false, true, true), TestModel.PlumbingAssembly(), "test");

    /// <summary>
    /// A ceiling light placed through ElectricalPlacementService, on circuit L1, with one material
    /// in every electrical specification slot.
    /// </summary>
    public static ElectricalDevice CeilingLight(Point2D center)
    {
        var m = TestModel.Material("LIGHT", MaterialUnit.Each, 8m);
        return new ElectricalPlacementService().PlaceCeilingFixture(center, ElectricalElementKind.LightFixture,
            new ElectricalAssembly(Assembly(ConstructionAssemblyType.Electrical, m) with { ElectricalSpecification = new ElectricalAssemblySpecification(m.Id, m.Id, m.Id, m.Id) }),
            new ElectricalCircuitData("L1", 120, 1, 60), new ElectricalPlacementData(0.3, 0.1, 2.4), "test");
    }

    /// <summary>A flexible fresh-air duct along the given points.</summary>
    public static DuctRun FreshAirDuct(params Point2D[] points) => new(new BuildingElementDefinition
    {
        Id = Guid.NewGuid(), Name = "Duct", Category = ElementCategory.HvacDuct,
        Geometry = new HvacDuctGeometry(points, 2.4, 2.4, HvacDuctShape.Flex, 0.15, 0.15, 0.15),
        ConstructionAssembly = TestModel.HvacAssembly(), Cost = new CostData(0, 0, 0, 0, "USD"),
        StructuralProperties = new StructuralProperties(false), ThermalProperties = new ThermalProperties(0),
        FireRating = new FireRating(TimeSpan.Zero, "Unrated"), UserMetadata = Metadata()
    }, new HvacDuctData(HvacAirPathKind.FreshAir, HvacDuctShape.Flex, new HvacAirflowData(100)));

    /// <summary>A one-line symbol from (0,0) to (1,0), placed with the given placement.</summary>
    public static SymbolElement LineSymbol(SymbolPlacement placement) =>
        Symbol(placement, new SymbolVectorPrimitive(SymbolPrimitiveKind.Line, [new Point2D(0, 0), new Point2D(1, 0)]));

    /// <summary>A symbol holding one path primitive, placed at the origin unscaled.</summary>
    public static SymbolElement PathSymbol(string pathData) =>
        Symbol(new SymbolPlacement(new Point2D(0, 0), 0, 1, 1, false, false), new SymbolVectorPrimitive(SymbolPrimitiveKind.Path, [], pathData: pathData));

    /// <summary>
    /// Shared by LineSymbol and PathSymbol. Wraps the single primitive in a 1 by 1 metre definition
    /// whose reference point is the origin.
    /// </summary>
    private static SymbolElement Symbol(SymbolPlacement placement, SymbolVectorPrimitive primitive)
    {
        var m = TestModel.Material("SYMBOL", MaterialUnit.Each, 0m);
        return SymbolElement.Create(new SymbolElementDefinition
        {
            Id = Guid.NewGuid(), Name = "Symbol", Placement = placement, UserMetadata = Metadata(),
            SymbolDefinition = new SymbolDefinition(Guid.NewGuid(), "Symbol", "Test", new SymbolDimensions(1, 1, SymbolDefinitionUnit.Meter),
                new Point2D(0, 0), [primitive],
                new SymbolSourceInfo("SVG"), new Dictionary<string, string>()),
            Assembly = new ImportedSymbolAssembly(Assembly(ConstructionAssemblyType.ImportedSymbol, m))
        });
    }

    /// <summary>
    /// The assembly name is the enum's text, and the only layer is 0.02 thick in the given
    /// material.
    /// </summary>
    private static ConstructionAssemblyDefinition Assembly(ConstructionAssemblyType type, MaterialDefinition material) => new()
    {
        Type = type, Name = type.ToString(), Materials = [material], Layers = [new MaterialLayer(material.Id, 0.02)]
    };

    /// <summary>
    /// Anchored at the origin, with corners counterclockwise for positive width and depth.
    /// </summary>
    public static Polygon Rectangle(double width, double depth) =>
        new([new Point2D(0, 0), new Point2D(width, 0), new Point2D(width, depth), new Point2D(0, depth)]);

    /// <summary>
    /// The same test user and the current UTC time are used for both the created and modified
    /// entries.
    /// </summary>
    private static UserMetadata Metadata() => new("test", DateTimeOffset.UtcNow, "test", DateTimeOffset.UtcNow);
}
