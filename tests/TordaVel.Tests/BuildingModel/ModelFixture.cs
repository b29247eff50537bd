/*
 * Builds the levels, walls, rooms, floors, risers and construction assemblies that the model tests
 * use, filling every definition field the way the canvas tools do. Each helper call creates new
 * material definitions with new ids, so elements from separate calls never share materials. Wall,
 * Floor and Riser go through the element factory methods with their assemblies, and Room adds four
 * walls to a document and joins them at the corners. Every user field and command author is the
 * User constant.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Tests.BuildingModel;

/// <summary>Elements and assemblies built the way the canvas tools build them.</summary>
internal static class ModelFixture
{
    /// <summary>
    /// Used both in metadata and as the acting user in every command and service call in the tests.
    /// </summary>
    public const string User = "test";

    public static UserMetadata Metadata()
    {
        // Created and modified stamps share one instant.
        var now = DateTimeOffset.UtcNow;
        return new UserMetadata(User, now, User, now);
    }

    /// <summary>
    /// The SKU also serves as the material name, and each call gets a new id.
    /// </summary>
    public static MaterialDefinition Material(string sku, MaterialUnit unit, decimal unitCost) =>
        new(Guid.NewGuid(), sku, sku, "TordaVel", new MaterialCategory("Default", "Default tool material"), unit, unitCost, "USD");

    /// <summary>
    /// The abbreviation is "L" plus the number, so two levels with the same number also clash on
    /// abbreviation; LevelJobTests relies on top elevation being elevation + 3.0.
    /// </summary>
    public static BuildingLevel Level(string name, int number, double elevation, int order = 0) =>
        new(Guid.NewGuid(), name, "L" + number, number, elevation, 3.0, 2.7, 2.4, order, BuildingLevelType.Standard);

    /// <summary>
    /// Every wall gets its own assembly and materials; the defaults make it 2.7 m high and
    /// load-bearing.
    /// </summary>
    public static Wall Wall(Point2D start, Point2D end, double height = 2.7, bool loadBearing = true)
    {
        var studs = Material("STUD", MaterialUnit.LinearMeter, 1.95m);
        var plates = Material("PLATE", MaterialUnit.LinearMeter, 1.95m);
        var sheathing = Material("OSB", MaterialUnit.SquareMeter, 7.5m);
        var insulation = Material("BATT", MaterialUnit.SquareMeter, 3.5m);
        var inside = Material("DRY", MaterialUnit.SquareMeter, 4.8m);
        var outside = Material("SIDING", MaterialUnit.SquareMeter, 9.5m);
        // All six materials are listed so that each id in the specification, layer and cost rule
        // refers to a material in this assembly.
        var assembly = new WallAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Wall,
            Name = "Wall",
            Materials = [studs, plates, sheathing, insulation, inside, outside],
            Layers = [new MaterialLayer(sheathing.Id, 0.0111125)],
            StructuralComponents = [new StructuralComponent("Studs", studs.Id, QuantityBasis.LinearLength, 1.0, MeasurementUnit.LinearMeter)],
            Insulation = [new InsulationComponent("Cavity", insulation.Id, 0.0888875)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.LinearMeter, studs.UnitCost, 0.85m, studs.Id)],
            WallSpecification = new WallAssemblySpecification(new StudSize(0.0381, 0.0873), 0.4064, 2, 1,
                studs.Id, plates.Id, sheathing.Id, insulation.Id, inside.Id, outside.Id)
        });
        // The type name is fully qualified because inside this class the simple name Wall in an
        // expression would refer to this method.
        return TordaVel.BuildingModel.Wall.Create(new WallDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Wall",
            Start = start,
            End = end,
            HeightMeters = height,
            Assembly = assembly,
            IsLoadBearing = loadBearing,
            ThermalProperties = new ThermalProperties(3.0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = Metadata()
        });
    }

    /// <summary>A 6 m by 4 m room of four walls added to the document and joined at the corners.</summary>
    public static Wall[] Room(BuildingModelDocument document, Guid? levelId = null)
    {
        // The corners run counter-clockwise around a 6 m by 4 m rectangle.
        Point2D[] corners = [new(0, 0), new(6, 0), new(6, 4), new(0, 4)];
        // Each wall runs from one corner to the next, and the modulo makes the last wall end at
        // the first corner.
        var walls = corners.Select((corner, index) => Wall(corner, corners[(index + 1) % corners.Length])).ToArray();
        foreach (var wall in walls)
        {
            document.Add(wall);
            // Level assignment happens only when a level id is given; otherwise the walls have no
            // level.
            if (levelId is { } level) document.AssignElementToLevel(wall.Id, level, User);
        }

        // The end of each wall is joined to the start of the next, last to first included, so
        // every wall has two Joined connections.
        for (var index = 0; index < walls.Length; index++)
            document.Connect(walls[index].Id, WallPorts.End, walls[(index + 1) % walls.Length].Id, WallPorts.Start, ConnectionKind.Joined, User);
        return walls;
    }

    /// <summary>
    /// Returns the framing and hands back its two materials through the out parameter; the one
    /// frame material fills four framing slots.
    /// </summary>
    private static OpeningFramingSpecification Framing(double width, double height, out MaterialDefinition[] materials)
    {
        var frame = Material("FRAME", MaterialUnit.LinearMeter, 1.95m);
        var header = Material("HEADER", MaterialUnit.LinearMeter, 4.5m);
        materials = [frame, header];
        return new OpeningFramingSpecification(width, height, 0.0127, 0.01905, 0.18415, 2, header.Id, frame.Id, frame.Id, frame.Id, frame.Id);
    }

    public static DoorAssembly DoorAssembly()
    {
        // The door and window share framing rules and differ only in size and specification type.
        var framing = Framing(0.9144, 2.032, out var materials);
        return new DoorAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Door,
            Name = "Door",
            Materials = materials,
            Layers = [new MaterialLayer(materials[0].Id, 0.0381)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.LinearMeter, 1.95m, 0.85m, materials[0].Id)],
            DoorSpecification = new DoorAssemblySpecification(framing)
        });
    }

    public static WindowAssembly WindowAssembly()
    {
        var framing = Framing(0.9144, 1.2192, out var materials);
        return new WindowAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Window,
            Name = "Window",
            Materials = materials,
            Layers = [new MaterialLayer(materials[0].Id, 0.0381)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.LinearMeter, 1.95m, 0.85m, materials[0].Id)],
            WindowSpecification = new WindowAssemblySpecification(framing)
        });
    }

    public static FloorElement Floor(Polygon footprint, FloorSystemType systemType = FloorSystemType.WoodFraming)
    {
        var subfloor = Material("SUBFLOOR", MaterialUnit.SquareMeter, 8m);
        var fasteners = Material("NAIL", MaterialUnit.Each, 0.05m);
        var joists = Material("JOIST", MaterialUnit.LinearMeter, 2.4m);
        var blocking = Material("BLOCK", MaterialUnit.LinearMeter, 1.9m);
        var concrete = Material("CONC", MaterialUnit.CubicMeter, 150m);
        // A slab takes the concrete material and zeroes the joist and blocking fields; other
        // systems take joists and blocking and no concrete.
        var slab = systemType == FloorSystemType.Slab;
        return FloorElement.Create(new FloorElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Floor",
            Footprint = footprint,
            BaseElevationMeters = 0,
            HeightMeters = 0.2921,
            Assembly = new FloorAssembly(new ConstructionAssemblyDefinition
            {
                Type = ConstructionAssemblyType.Floor,
                Name = "Floor",
                Materials = [subfloor, fasteners, joists, blocking, concrete],
                Layers = [new MaterialLayer(subfloor.Id, 0.01905)],
                CostRules = [new AssemblyCostRule(MeasurementUnit.CubicMeter, 420m, 45m, subfloor.Id)],
                FloorSpecification = new FloorAssemblySpecification(systemType, subfloor.Id, 0.01905, fasteners.Id, 18.0,
                    slab ? null : joists.Id, slab ? 0 : 0.4064, slab ? null : blocking.Id, slab ? 0 : 1.2192,
                    null, 0, null, 0, slab ? concrete.Id : null, slab ? 0.1016 : 0, null, 0)
            }),
            StructuralProperties = new StructuralProperties(true),
            ThermalProperties = new ThermalProperties(3.3),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = Metadata()
        });
    }

    /// <summary>
    /// With x0 &lt; x1 and y0 &lt; y1 the vertices run counter-clockwise; Rectangle(0, 0, 4, 3) has
    /// area 12.
    /// </summary>
    public static Polygon Rectangle(double x0, double y0, double x1, double y1) =>
        new([new Point2D(x0, y0), new Point2D(x1, y0), new Point2D(x1, y1), new Point2D(x0, y1)]);

    /// <summary>
    /// Two cost rules price the conductor per linear metre and the device per piece.
    /// </summary>
    public static ElectricalAssembly ElectricalAssembly()
    {
        var conductor = Material("WIRE", MaterialUnit.LinearMeter, 0.9m);
        var device = Material("DEVICE", MaterialUnit.Each, 8m);
        var box = Material("BOX", MaterialUnit.Each, 2m);
        var hardware = Material("HARDWARE", MaterialUnit.Each, 0.15m);
        return new ElectricalAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Electrical,
            Name = "Electrical",
            Materials = [conductor, device, box, hardware],
            Layers = [new MaterialLayer(conductor.Id, 0.001)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, conductor.UnitCost, 0.45m, conductor.Id),
                new AssemblyCostRule(MeasurementUnit.Each, device.UnitCost, 2m, device.Id)
            ],
            ElectricalSpecification = new ElectricalAssemblySpecification(conductor.Id, device.Id, box.Id, hardware.Id, 2, 0.1)
        });
    }

    /// <summary>
    /// The specification refers to all four materials, which are listed in the same assembly.
    /// </summary>
    public static PlumbingAssembly PlumbingAssembly()
    {
        var pipe = Material("PIPE", MaterialUnit.LinearMeter, 2.25m);
        var fittings = Material("FITTING", MaterialUnit.Each, 1.5m);
        var fixture = Material("FIXTURE", MaterialUnit.Each, 120m);
        var connections = Material("CONN", MaterialUnit.Each, 2.5m);
        return new PlumbingAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Plumbing,
            Name = "Plumbing",
            Materials = [pipe, fittings, fixture, connections],
            Layers = [new MaterialLayer(pipe.Id, 0.001)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.LinearMeter, pipe.UnitCost, 1.1m, pipe.Id)],
            PlumbingSpecification = new PlumbingAssemblySpecification(pipe.Id, fittings.Id, fixture.Id, connections.Id, 2, 0.1, 0.05, 0.05)
        });
    }

    public static HvacAssembly HvacAssembly()
    {
        // The specification below picks materials by index, so the order of these SKUs matters;
        // only the duct is priced per linear metre.
        MaterialDefinition[] materials = new[] { "DUCT", "FIT", "REG", "EQUIP", "CTRL", "SUPPORT" }
            .Select(sku => Material(sku, sku == "DUCT" ? MaterialUnit.LinearMeter : MaterialUnit.Each, 5m)).ToArray();
        return new HvacAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Hvac,
            Name = "HVAC",
            Materials = materials,
            Layers = [new MaterialLayer(materials[0].Id, 0.001)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.LinearMeter, 7m, 6m, materials[0].Id)],
            HvacSpecification = new HvacAssemblySpecification(materials[0].Id, materials[1].Id, materials[2].Id, materials[3].Id,
                materials[4].Id, materials[5].Id, 0.1, 0.05, 0.02, 0.05)
        });
    }

    /// <summary>
    /// Base elevation is the lower of the two levels and height is their difference, so the
    /// argument order does not change the geometry; ground at 0 and upper at 3 give base 0 and
    /// height 3.
    /// </summary>
    public static VerticalConnectorElement Riser(VerticalConnectorKind kind, BuildingLevel source, BuildingLevel target)
    {
        // One material serves as the layer, the enclosure component and the cost rule.
        var material = Material("VERT", MaterialUnit.SquareMeter, 25m);
        return VerticalConnectorElement.Create(new VerticalConnectorDefinition
        {
            Id = Guid.NewGuid(),
            Name = kind.ToString(),
            Footprint = Rectangle(1, 1, 1.5, 1.5),
            BaseElevationMeters = Math.Min(source.ElevationMeters, target.ElevationMeters),
            HeightMeters = Math.Abs(target.ElevationMeters - source.ElevationMeters),
            ConnectorKind = kind,
            SourceLevelId = source.Id,
            TargetLevelId = target.Id,
            Assembly = new VerticalConnectorAssembly(new ConstructionAssemblyDefinition
            {
                Type = ConstructionAssemblyType.VerticalConnector,
                Name = kind.ToString(),
                Materials = [material],
                Layers = [new MaterialLayer(material.Id, 0.01905)],
                StructuralComponents = [new StructuralComponent("Enclosure", material.Id, QuantityBasis.GrossArea, 1.0, MeasurementUnit.SquareMeter)],
                CostRules = [new AssemblyCostRule(MeasurementUnit.SquareMeter, material.UnitCost, 8m, material.Id)]
            }),
            StructuralProperties = new StructuralProperties(false),
            ThermalProperties = new ThermalProperties(0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = Metadata()
        });
    }
}
