/*
 * Builds ready-to-place building elements and their construction assemblies for the drafting
 * tools. Each element gets a new Guid, fixed default dimensions in meters, and creation metadata
 * in which the caller's name is both creator and last modifier, with one UTC timestamp for both.
 * The element factories check their arguments, then fill a definition record that includes an
 * assembly from the matching assembly factory. Each assembly factory makes its own
 * MaterialDefinition objects through Material, so material Ids match only inside one assembly,
 * never across calls. Door, window and archway assemblies are built at the default opening size
 * and then resized by the caller.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Creates predictable elements for direct-manipulation drafting tools.
/// </summary>
internal static class DefaultToolFactory
{
    /// <summary>
    /// Plays several roles: CreateWall requires a thickness strictly above it, it caps the wall
    /// sheathing layer, it is subtracted to get the cavity insulation depth, and it is the roof
    /// sheathing layer thickness.
    /// </summary>
    private const double SheathingThicknessMeters = 0.0111125;
    /// <summary>
    /// Used when CreateWall gets no thickness. With it, cavity insulation is 0.1 - 0.0111125 =
    /// 0.0888875 and the stud depth is 0.1 - 0.0127 = 0.0873.
    /// </summary>
    private const double StandardWallThicknessMeters = 0.1;
    /// <summary>
    /// Every wall from CreateWall gets this height; no argument overrides it.
    /// </summary>
    private const double DefaultWallHeightMeters = 2.4384;
    /// <summary>
    /// Shared by doors and archways, both as the factory default and as the size CreateDoorAssembly
    /// frames before resizing.
    /// </summary>
    private const double DoorDefaultWidthMeters = 0.9144;
    private const double DoorDefaultHeightMeters = 2.032;
    /// <summary>
    /// The window defaults size the framing in CreateWindowAssembly and are CreateWindow's argument
    /// defaults, so the two stay in step.
    /// </summary>
    private const double WindowDefaultWidthMeters = 0.9144;
    private const double WindowDefaultHeightMeters = 1.2192;
    /// <summary>
    /// A default sill equal to the default width; the two constants are independent and can change
    /// separately.
    /// </summary>
    private const double WindowDefaultSillHeightMeters = 0.9144;
    /// <summary>
    /// Applied as the minimum clearance on doors, windows and archways alike; no factory takes a
    /// per-opening override.
    /// </summary>
    private const double DefaultOpeningClearanceMeters = 0.1;
    /// <summary>
    /// Default spacing for wall studs, floor joists and roof rafters. Changing it moves all three
    /// unless callers pass their own spacing.
    /// </summary>
    private const double StandardWoodFramingSpacingMeters = 0.4064;
    /// <summary>
    /// Rise per run, so 0.5 means 0.5 m of rise for each 1 m of run. CreateRoofAssembly clamps
    /// whatever value arrives.
    /// </summary>
    private const double StandardRafterPitchRisePerRun = 0.5;

    /// <summary>Creates a straight fully framed wall with a complete assembly.</summary>
    public static Wall CreateWall(Point2D start, Point2D end, string createdBy, double thicknessMeters = StandardWallThicknessMeters)
    {
        // IsFinite rejects NaN and both infinities. The strict comparison rejects a thickness
        // equal to the sheathing thickness. Example: 0.011 throws, 0.0111125 throws, 0.05 passes.
        if (!double.IsFinite(thicknessMeters) || thicknessMeters <= SheathingThicknessMeters)
        {
            throw new ArgumentOutOfRangeException(nameof(thicknessMeters), "Wall thickness must exceed the sheathing thickness.");
        }

        // Captured once so the created and modified stamps in UserMetadata are identical.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Only thickness is checked here; start and end go straight to Wall.Create. Every wall is
        // marked load-bearing with a one-hour rating, whatever its length or thickness.
        return Wall.Create(new WallDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Wall",
            Start = start,
            End = end,
            HeightMeters = DefaultWallHeightMeters,
            Assembly = CreateWallAssembly(thicknessMeters),
            IsLoadBearing = true,
            ThermalProperties = new ThermalProperties(3.0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        });
    }

    /// <summary>Creates a single door opening with a complete framed opening assembly.</summary>
    public static DoorDefinition CreateDoor(
        double distanceFromWallStartMeters,
        string createdBy,
        double nominalWidthMeters = DoorDefaultWidthMeters,
        double nominalHeightMeters = DoorDefaultHeightMeters,
        DoorSwingDirection swingDirection = DoorSwingDirection.LeftIn)
    {
        // Width and height must be finite and greater than zero. The distance from the wall start
        // is passed through unchecked.
        ValidatePositive(nominalWidthMeters, nameof(nominalWidthMeters));
        ValidatePositive(nominalHeightMeters, nameof(nominalHeightMeters));

        // Enum.IsDefined catches integers cast to the enum that name no member, such as
        // (DoorSwingDirection)99, which the default parameter alone cannot prevent.
        if (!Enum.IsDefined(swingDirection))
        {
            throw new ArgumentOutOfRangeException(nameof(swingDirection));
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The assembly is built at the default door size and Resize is then applied with the
        // requested nominal size. The property holds whatever Resize returns.
        return new DoorDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Door",
            DistanceFromWallStartMeters = distanceFromWallStartMeters,
            MinimumClearanceMeters = DefaultOpeningClearanceMeters,
            Assembly = CreateDoorAssembly().Resize(nominalWidthMeters, nominalHeightMeters),
            SwingDirection = swingDirection,
            ThermalProperties = new ThermalProperties(0.5),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        };
    }

    /// <summary>Creates a single window opening with a complete framed opening assembly.</summary>
    public static WindowDefinition CreateWindow(
        double distanceFromWallStartMeters,
        string createdBy,
        double nominalWidthMeters = WindowDefaultWidthMeters,
        double nominalHeightMeters = WindowDefaultHeightMeters,
        double sillHeightMeters = WindowDefaultSillHeightMeters)
    {
        // The same finite and positive checks as doors. The sill uses the non-negative check, so a
        // sill of 0 is accepted while -0.1 or NaN throws.
        ValidatePositive(nominalWidthMeters, nameof(nominalWidthMeters));
        ValidatePositive(nominalHeightMeters, nameof(nominalHeightMeters));
        ValidateNonNegative(sillHeightMeters, nameof(sillHeightMeters));
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Unlike doors, the sill height travels with the definition, and there is no swing
        // direction.
        return new WindowDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Window",
            DistanceFromWallStartMeters = distanceFromWallStartMeters,
            SillHeightMeters = sillHeightMeters,
            MinimumClearanceMeters = DefaultOpeningClearanceMeters,
            Assembly = CreateWindowAssembly().Resize(nominalWidthMeters, nominalHeightMeters),
            ThermalProperties = new ThermalProperties(0.35),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        };
    }

    /// <summary>Creates an archway inside a wall.</summary>
    public static ArchwayDefinition CreateArchway(
        double distanceFromWallStartMeters,
        string createdBy,
        double nominalWidthMeters = DoorDefaultWidthMeters,
        double nominalHeightMeters = DoorDefaultHeightMeters,
        ArchwayKind kind = ArchwayKind.Curved)
    {
        // Same size checks as CreateDoor, then the kind is checked the same way the swing
        // direction is.
        ValidatePositive(nominalWidthMeters, nameof(nominalWidthMeters));
        ValidatePositive(nominalHeightMeters, nameof(nominalHeightMeters));
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Archways reuse CreateDoorAssembly, so their assembly is typed Door and carries the door
        // framing materials and cost rules, resized to the archway's nominal size.
        return new ArchwayDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Archway",
            DistanceFromWallStartMeters = distanceFromWallStartMeters,
            MinimumClearanceMeters = DefaultOpeningClearanceMeters,
            Assembly = CreateDoorAssembly().Resize(nominalWidthMeters, nominalHeightMeters),
            Kind = kind,
            ThermalProperties = new ThermalProperties(0.5),
            FireRating = new FireRating(TimeSpan.Zero, "Unrated"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        };
    }

    /// <summary>
    /// Creates a floor slab with an assigned floor assembly. Floors, roofs and foundations carry
    /// absolute elevations, so the level's elevation is added to their defaults.
    /// </summary>
    public static FloorElement CreateFloor(Polygon footprint, string createdBy, double levelElevationMeters = 0)
    {
        // A null footprint throws here, before anything is allocated.
        ArgumentNullException.ThrowIfNull(footprint);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The slab base sits at the level elevation with a fixed 0.2921 thickness. The assembly
        // uses CreateFloorAssembly's defaults, wood framing at standard joist spacing, so the
        // floor system cannot be chosen through this method.
        return FloorElement.Create(new FloorElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Floor",
            Footprint = footprint,
            BaseElevationMeters = levelElevationMeters,
            HeightMeters = 0.2921,
            Assembly = CreateFloorAssembly(),
            StructuralProperties = new StructuralProperties(isLoadBearing: true),
            ThermalProperties = new ThermalProperties(3.3),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        });
    }

    /// <summary>Creates a roof with an assigned roof assembly.</summary>
    public static RoofElement CreateRoof(Polygon footprint, string createdBy, double levelElevationMeters = 0)
    {
        // Checked before building the definition so a null footprint fails early.
        ArgumentNullException.ThrowIfNull(footprint);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The base elevation 2.7432 above the level is a literal equal to the default wall height
        // plus 0.3048. Changing DefaultWallHeightMeters does not move it.
        return RoofElement.Create(new RoofElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Roof",
            Footprint = footprint,
            BaseElevationMeters = levelElevationMeters + 2.7432,
            HeightMeters = 0.3048,
            OverhangMeters = 0.3048,
            Assembly = CreateRoofAssembly(),
            StructuralProperties = new StructuralProperties(isLoadBearing: true),
            ThermalProperties = new ThermalProperties(5.0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        });
    }

    /// <summary>Creates a foundation with an assigned foundation assembly.</summary>
    public static FoundationElement CreateFoundation(Polygon footprint, string createdBy, double levelElevationMeters = 0)
    {
        // Same null guard as the other footprint-based factories.
        ArgumentNullException.ThrowIfNull(footprint);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The base at -0.1016 below the level with height 0.1016 puts the top of the foundation at
        // the level's elevation, the base elevation CreateFloor uses.
        return FoundationElement.Create(new FoundationElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = "Foundation",
            Footprint = footprint,
            BaseElevationMeters = levelElevationMeters - 0.1016,
            HeightMeters = 0.1016,
            Assembly = CreateFoundationAssembly(),
            StructuralProperties = new StructuralProperties(isLoadBearing: true),
            ThermalProperties = new ThermalProperties(0.5),
            FireRating = new FireRating(TimeSpan.FromHours(2), "2 hour"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        });
    }

    /// <summary>Creates a vertical connector between adjacent levels.</summary>
    public static VerticalConnectorElement CreateVerticalConnector(
        Polygon footprint,
        BuildingLevel sourceLevel,
        BuildingLevel targetLevel,
        VerticalConnectorKind kind,
        string createdBy)
    {
        // The footprint and both levels must be non-null. The kind is not range-checked here,
        // unlike the opening factories.
        ArgumentNullException.ThrowIfNull(footprint);
        ArgumentNullException.ThrowIfNull(sourceLevel);
        ArgumentNullException.ThrowIfNull(targetLevel);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Taking the minimum elevation and the absolute difference makes the element the same
        // whichever level is the source. Example: source 3.0, target 0.0 gives base 0.0 and height
        // 3.0. If both levels share an elevation, the height is 0.
        double baseElevation = Math.Min(sourceLevel.ElevationMeters, targetLevel.ElevationMeters);
        double height = Math.Abs(targetLevel.ElevationMeters - sourceLevel.ElevationMeters);
        // The element name is the kind's enum text, and the source and target Ids keep the
        // direction even though the geometry ignores it.
        return VerticalConnectorElement.Create(new VerticalConnectorDefinition
        {
            Id = Guid.NewGuid(),
            Name = kind.ToString(),
            Footprint = footprint,
            BaseElevationMeters = baseElevation,
            HeightMeters = height,
            ConnectorKind = kind,
            SourceLevelId = sourceLevel.Id,
            TargetLevelId = targetLevel.Id,
            Assembly = CreateVerticalConnectorAssembly(kind),
            StructuralProperties = new StructuralProperties(isLoadBearing: kind is VerticalConnectorKind.Stair or VerticalConnectorKind.Shaft),
            ThermalProperties = new ThermalProperties(0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        });
    }

    /// <summary>
    /// Places a cabinet at a point with a rotation in radians. Neither value is checked; only the
    /// parameters object must be non-null. The name is the parameters' Type text followed by "
    /// Cabinet".
    /// </summary>
    public static CabinetElement CreateCabinet(
        Point2D insertionPoint,
        CabinetParameters parameters,
        double rotationRadians,
        string createdBy)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The assembly comes from CreateCabinetAssembly, which takes no input, so cabinet size and
        // type in the parameters do not affect its materials or cost rules.
        return CabinetElement.Create(new CabinetElementDefinition
        {
            Id = Guid.NewGuid(),
            Name = $"{parameters.Type} Cabinet",
            Parameters = parameters,
            InsertionPoint = insertionPoint,
            RotationRadians = rotationRadians,
            Assembly = CreateCabinetAssembly(),
            StructuralProperties = new StructuralProperties(isLoadBearing: false),
            ThermalProperties = new ThermalProperties(0),
            FireRating = new FireRating(TimeSpan.Zero, "Not rated"),
            UserMetadata = new UserMetadata(createdBy, now, createdBy, now)
        });
    }

    /// <summary>Creates an assembly for a standard platform-framed wall.</summary>
    public static WallAssembly CreateWallAssembly(double thicknessMeters)
    {
        // The six materials are created fresh on every call. Only their Ids tie the layers,
        // components, cost rules and specification below together, so each reference must point at
        // one of these locals.
        MaterialDefinition studs = Material("LBR-STUD-2X4", "Wall studs", MaterialUnit.LinearMeter, 1.95m);
        MaterialDefinition plates = Material("LBR-PLATE-2X4", "Wall plates", MaterialUnit.LinearMeter, 1.95m);
        MaterialDefinition sheathing = Material("SHT-WALL-OSB", "Wall sheathing", MaterialUnit.SquareMeter, 7.5m);
        MaterialDefinition insulation = Material("INS-WALL-BATT", "Wall cavity insulation", MaterialUnit.SquareMeter, 3.5m);
        MaterialDefinition interiorFinish = Material("DRY-1-2", "Interior drywall", MaterialUnit.SquareMeter, 4.8m);
        MaterialDefinition exteriorFinish = Material("SID-EXT", "Exterior siding", MaterialUnit.SquareMeter, 9.5m);
        // The method is public, so the thickness may arrive without CreateWall's guard. The
        // Math.Min and Math.Max floors keep values positive. Example with thickness 0.02: layer
        // min(0.0111125, 0.01) = 0.01, insulation 0.02 - 0.0111125 = 0.0088875, stud depth
        // max(0.0381, 0.0073) = 0.0381.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Wall,
            Name = "Default framed wall",
            Materials = [studs, plates, sheathing, insulation, interiorFinish, exteriorFinish],
            Layers = [new MaterialLayer(sheathing.Id, Math.Min(SheathingThicknessMeters, thicknessMeters / 2.0))],
            StructuralComponents = [new StructuralComponent("Studs", studs.Id, QuantityBasis.LinearLength, 1.0, MeasurementUnit.LinearMeter)],
            Finishes = [
                new FinishComponent("Interior drywall", interiorFinish.Id, QuantityBasis.NetArea, 1.0, MeasurementUnit.SquareMeter),
                new FinishComponent("Exterior siding", exteriorFinish.Id, QuantityBasis.NetArea, 1.0, MeasurementUnit.SquareMeter)
            ],
            Insulation = [new InsulationComponent("Cavity insulation", insulation.Id, Math.Max(0.001, thicknessMeters - SheathingThicknessMeters))],
            WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Structural, 0.10), new WasteFactorRule(AssemblyComponentKind.Layer, 0.10)],
            CostRules = [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, studs.UnitCost, 0.85m, studs.Id),
                new AssemblyCostRule(MeasurementUnit.CubicMeter, 675m, 55m, sheathing.Id),
                new AssemblyCostRule(MeasurementUnit.CubicMeter, 95m, 35m, insulation.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, interiorFinish.UnitCost, 2.1m, interiorFinish.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, exteriorFinish.UnitCost, 3.25m, exteriorFinish.Id)
            ],
            WallSpecification = new WallAssemblySpecification(
                new StudSize(0.0381, Math.Max(0.0381, thicknessMeters - 0.0127)),
                StandardWoodFramingSpacingMeters,
                2,
                1,
                studs.Id,
                plates.Id,
                sheathing.Id,
                insulation.Id,
                interiorFinish.Id,
                exteriorFinish.Id)
        };
        // Wraps the finished definition; the assembly type must match the Wall type set above.
        return new WallAssembly(definition);
    }

    /// <summary>Creates an assembly for a standard platform floor.</summary>
    public static FloorAssembly CreateFloorAssembly(FloorSystemType systemType = FloorSystemType.WoodFraming, double joistSpacingMeters = StandardWoodFramingSpacingMeters)
    {
        // All eight materials are created and listed whatever the system type. The specification
        // below decides which ones are referenced.
        MaterialDefinition subfloor = Material("SHT-SUBFLOOR", "Subfloor sheathing", MaterialUnit.SquareMeter, 8.0m);
        MaterialDefinition fasteners = Material("FST-FLOOR", "Floor fasteners", MaterialUnit.Each, 0.05m);
        MaterialDefinition joists = Material("LBR-FLOOR-JOIST", "Floor joists", MaterialUnit.LinearMeter, 2.4m);
        MaterialDefinition blocking = Material("LBR-BLOCKING", "Floor blocking", MaterialUnit.LinearMeter, 1.9m);
        MaterialDefinition posts = Material("LBR-BEAM", "Floor beams", MaterialUnit.LinearMeter, 8.0m);
        MaterialDefinition adhesive = Material("ADH-SUBFLOOR", "Subfloor adhesive", MaterialUnit.Each, 4.5m);
        MaterialDefinition concrete = Material("CONC-SLAB", "Concrete", MaterialUnit.CubicMeter, 150.0m);
        MaterialDefinition rebar = Material("REB-FLOOR", "Rebar", MaterialUnit.Kilogram, 1.8m);
        // The subfloor thickness 0.01905 and the fastener rate 18.0 appear both here and in the
        // specification, so a change must be made in both places.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Floor,
            Name = $"Default {systemType} floor",
            Materials = [subfloor, fasteners, joists, blocking, posts, adhesive, concrete, rebar],
            Layers = [new MaterialLayer(subfloor.Id, 0.01905)],
            Fasteners = [new FastenerDefinition("Subfloor fasteners", fasteners.Id, QuantityBasis.NetArea, 18.0)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.CubicMeter, 420m, 45m, subfloor.Id),
                new AssemblyCostRule(MeasurementUnit.Each, fasteners.UnitCost, 0.02m, fasteners.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, joists.UnitCost, 1.10m, joists.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, blocking.UnitCost, 0.90m, blocking.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, posts.UnitCost, 2.50m, posts.Id),
                new AssemblyCostRule(MeasurementUnit.Each, adhesive.UnitCost, 0.35m, adhesive.Id),
                new AssemblyCostRule(MeasurementUnit.CubicMeter, concrete.UnitCost, 30m, concrete.Id),
                new AssemblyCostRule(MeasurementUnit.Kilogram, rebar.UnitCost, 0.45m, rebar.Id)
            ],
            FloorSpecification = new FloorAssemblySpecification(
                systemType,
                subfloor.Id,
                0.01905,
                fasteners.Id,
                18.0,
                systemType == FloorSystemType.Slab ? null : joists.Id,
                systemType == FloorSystemType.Slab ? 0 : joistSpacingMeters,
                systemType == FloorSystemType.Slab ? null : blocking.Id,
                systemType == FloorSystemType.Slab ? 0 : 1.2192,
                systemType == FloorSystemType.RaisedFloor ? posts.Id : null,
                systemType == FloorSystemType.RaisedFloor ? 2 : 0,
                systemType == FloorSystemType.Slab ? null : adhesive.Id,
                systemType == FloorSystemType.Slab ? 0 : 0.08,
                systemType == FloorSystemType.Slab ? concrete.Id : null,
                systemType == FloorSystemType.Slab ? 0.1016 : 0,
                systemType == FloorSystemType.Slab ? rebar.Id : null,
                systemType == FloorSystemType.Slab ? 3 : 0)
        };
        // The returned assembly carries whichever specification branch the system type selected.
        return new FloorAssembly(definition);
    }

    /// <summary>Creates an assembly for a standard pitched residential roof.</summary>
    public static RoofAssembly CreateRoofAssembly(
        double pitchRisePerRun = StandardRafterPitchRisePerRun,
        RoofSystemType systemType = RoofSystemType.Gable,
        double rafterSpacingMeters = StandardWoodFramingSpacingMeters)
    {
        // A flat roof may have zero pitch; every other type is held to at least 0.001. A negative
        // input becomes 0 for Flat and 0.001 otherwise. Example: -0.2 on a gable becomes 0.001.
        pitchRisePerRun = systemType == RoofSystemType.Flat ? Math.Max(0, pitchRisePerRun) : Math.Max(0.001, pitchRisePerRun);
        MaterialDefinition rafters = Material("LBR-RAFTER", "Roof rafters", MaterialUnit.LinearMeter, 2.6m);
        MaterialDefinition sheathing = Material("SHT-ROOF", "Roof sheathing", MaterialUnit.SquareMeter, 8.0m);
        MaterialDefinition underlayment = Material("ROOF-UNDER", "Roof underlayment", MaterialUnit.SquareMeter, 1.4m);
        MaterialDefinition covering = Material("ROOF-COVER", "Roof covering", MaterialUnit.SquareMeter, 11.0m);
        MaterialDefinition flashing = Material("ROOF-FLASH", "Roof flashing", MaterialUnit.LinearMeter, 3.2m);
        MaterialDefinition fascia = Material("ROOF-FASCIA", "Fascia", MaterialUnit.LinearMeter, 4.2m);
        MaterialDefinition soffit = Material("ROOF-SOFFIT", "Soffit", MaterialUnit.SquareMeter, 6.0m);
        MaterialDefinition ventilation = Material("ROOF-VENT", "Roof ventilation", MaterialUnit.Each, 12.0m);
        MaterialDefinition fasteners = Material("FST-ROOF", "Roof fasteners", MaterialUnit.Each, 0.04m);
        // Covering is always Shingles whatever the system type. The 20.0 fastener rate is repeated
        // in the fastener definition and in the specification. The rafter spacing is used
        // unvalidated.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Roof,
            Name = $"Default {systemType} roof",
            Materials = [rafters, sheathing, underlayment, covering, flashing, fascia, soffit, ventilation, fasteners],
            Layers = [new MaterialLayer(sheathing.Id, SheathingThicknessMeters)],
            Fasteners = [new FastenerDefinition("Roof fasteners", fasteners.Id, QuantityBasis.NetArea, 20.0)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, rafters.UnitCost, 1.15m, rafters.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, sheathing.UnitCost, 2m, sheathing.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, underlayment.UnitCost, 0.45m, underlayment.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, covering.UnitCost, 3m, covering.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, flashing.UnitCost, 1.20m, flashing.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, fascia.UnitCost, 1.40m, fascia.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, soffit.UnitCost, 1.80m, soffit.Id),
                new AssemblyCostRule(MeasurementUnit.Each, ventilation.UnitCost, 4m, ventilation.Id),
                new AssemblyCostRule(MeasurementUnit.Each, fasteners.UnitCost, 0.02m, fasteners.Id)
            ],
            RoofSpecification = new RoofAssemblySpecification(
                systemType,
                RoofCoveringType.Shingles,
                pitchRisePerRun,
                rafters.Id,
                rafterSpacingMeters,
                sheathing.Id,
                underlayment.Id,
                covering.Id,
                flashing.Id,
                fascia.Id,
                soffit.Id,
                ventilation.Id,
                0.10,
                fasteners.Id,
                20.0)
        };
        // The roof assembly's name includes the system type.
        return new RoofAssembly(definition);
    }

    /// <summary>Creates an assembly for a standard concrete foundation.</summary>
    public static FoundationAssembly CreateFoundationAssembly(
        FoundationSystemType systemType = FoundationSystemType.Slab,
        double primarySpacingMeters = 1.8288,
        double? pierHorizontalSpacingMeters = null,
        double? pierVerticalSpacingMeters = null,
        double pierDiameterMeters = 0.3048)
    {
        // Seven foundation materials, all referenced by the specification whatever the system
        // type.
        MaterialDefinition concrete = Material("CONC-FOUND", "Foundation concrete", MaterialUnit.CubicMeter, 150.0m);
        MaterialDefinition rebar = Material("REB-FOUND", "Foundation rebar", MaterialUnit.Kilogram, 1.8m);
        MaterialDefinition gravel = Material("GRV-FOUND", "Foundation gravel", MaterialUnit.CubicMeter, 45.0m);
        MaterialDefinition excavation = Material("EXC-FOUND", "Excavation", MaterialUnit.CubicMeter, 18.0m);
        MaterialDefinition fill = Material("FILL-FOUND", "Foundation fill", MaterialUnit.CubicMeter, 28.0m);
        MaterialDefinition anchorBolts = Material("AB-FOUND", "Anchor bolts", MaterialUnit.Each, 2.5m);
        MaterialDefinition vaporBarrier = Material("VB-FOUND", "Vapor barrier", MaterialUnit.SquareMeter, 1.2m);
        // Apart from the system type, the primary spacing and the pier arguments, every number in
        // the specification is a fixed literal, the same for every system type.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Foundation,
            Name = $"Default {systemType} foundation",
            Materials = [concrete, rebar, gravel, excavation, fill, anchorBolts, vaporBarrier],
            Layers = [new MaterialLayer(vaporBarrier.Id, 0.001)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.CubicMeter, concrete.UnitCost, 30m, concrete.Id),
                new AssemblyCostRule(MeasurementUnit.Kilogram, rebar.UnitCost, 0.45m, rebar.Id),
                new AssemblyCostRule(MeasurementUnit.CubicMeter, gravel.UnitCost, 12m, gravel.Id),
                new AssemblyCostRule(MeasurementUnit.CubicMeter, excavation.UnitCost, 16m, excavation.Id),
                new AssemblyCostRule(MeasurementUnit.CubicMeter, fill.UnitCost, 12m, fill.Id),
                new AssemblyCostRule(MeasurementUnit.Each, anchorBolts.UnitCost, 0.75m, anchorBolts.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, vaporBarrier.UnitCost, 0.35m, vaporBarrier.Id)
            ],
            FoundationSpecification = new FoundationAssemblySpecification(
                systemType,
                concrete.Id,
                rebar.Id,
                80.0,
                gravel.Id,
                0.1016,
                excavation.Id,
                0.3048,
                fill.Id,
                anchorBolts.Id,
                primarySpacingMeters,
                vaporBarrier.Id,
                0.1016,
                0.4064,
                0.2032,
                0.2032,
                2.4384,
                pierDiameterMeters,
                1.2192,
                Math.Min(pierHorizontalSpacingMeters ?? primarySpacingMeters, pierVerticalSpacingMeters ?? primarySpacingMeters),
                pierHorizontalSpacingMeters ?? primarySpacingMeters,
                pierVerticalSpacingMeters ?? primarySpacingMeters)
        };
        // No spacing or diameter is checked, so zero or negative values pass into the assembly.
        return new FoundationAssembly(definition);
    }

    /// <summary>Creates an assembly for an electrical device.</summary>
    public static ElectricalAssembly CreateElectricalAssembly(ElectricalElementKind kind = ElectricalElementKind.Outlet)
    {
        // The conductor, box and hardware SKUs are fixed. Only the device SKU and description
        // include the kind's enum text, so each kind yields a distinct device material.
        MaterialDefinition conductor = Material("ELEC-WIRE", "Electrical conductor", MaterialUnit.LinearMeter, 0.9m);
        MaterialDefinition device = Material($"ELEC-{kind}", $"{kind} device", MaterialUnit.Each, 8.0m);
        MaterialDefinition box = Material("ELEC-BOX", "Electrical box", MaterialUnit.Each, 2.0m);
        MaterialDefinition hardware = Material("ELEC-HARDWARE", "Electrical mounting hardware", MaterialUnit.Each, 0.15m);
        // A token 0.001 conductor layer satisfies the layer list; quantities come from the
        // specification and the cost rules.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Electrical,
            Name = "Default electrical assembly",
            Materials = [conductor, device, box, hardware],
            Layers = [new MaterialLayer(conductor.Id, 0.001)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, conductor.UnitCost, 0.45m, conductor.Id),
                new AssemblyCostRule(MeasurementUnit.Each, device.UnitCost, 2m, device.Id),
                new AssemblyCostRule(MeasurementUnit.Each, box.UnitCost, 0.75m, box.Id),
                new AssemblyCostRule(MeasurementUnit.Each, hardware.UnitCost, 0.05m, hardware.Id)
            ],
            ElectricalSpecification = new ElectricalAssemblySpecification(conductor.Id, device.Id, box.Id, hardware.Id, 2, 0.1)
        };
        // The returned assembly carries the kind only through the device material's SKU and
        // description.
        return new ElectricalAssembly(definition);
    }

    /// <summary>Creates an assembly for a plumbing fixture.</summary>
    public static PlumbingAssembly CreatePlumbingAssembly(PlumbingFixtureKind fixtureKind = PlumbingFixtureKind.Sink)
    {
        // Mirrors the electrical factory: only the fixture material's SKU and description depend
        // on the fixture kind.
        MaterialDefinition pipe = Material("PLB-PIPE", "Plumbing pipe", MaterialUnit.LinearMeter, 2.25m);
        MaterialDefinition fittings = Material("PLB-FITTING", "Plumbing fittings", MaterialUnit.Each, 1.5m);
        MaterialDefinition fixture = Material($"PLB-{fixtureKind}", $"{fixtureKind} fixture", MaterialUnit.Each, 120.0m);
        MaterialDefinition connections = Material("PLB-CONN", "Plumbing fixture connections", MaterialUnit.Each, 2.5m);
        // The fixture has by far the largest unit cost here, at 120.0, and its cost rule adds 25.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Plumbing,
            Name = "Default plumbing assembly",
            Materials = [pipe, fittings, fixture, connections],
            Layers = [new MaterialLayer(pipe.Id, 0.001)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, pipe.UnitCost, 1.1m, pipe.Id),
                new AssemblyCostRule(MeasurementUnit.Each, fittings.UnitCost, 0.6m, fittings.Id),
                new AssemblyCostRule(MeasurementUnit.Each, fixture.UnitCost, 25m, fixture.Id),
                new AssemblyCostRule(MeasurementUnit.Each, connections.UnitCost, 0.8m, connections.Id)
            ],
            PlumbingSpecification = new PlumbingAssemblySpecification(pipe.Id, fittings.Id, fixture.Id, connections.Id, 2, 0.1, 0.05, 0.05)
        };
        // Wraps the definition as a PlumbingAssembly, matching the Plumbing type above.
        return new PlumbingAssembly(definition);
    }

    /// <summary>Creates an assembly for an HVAC air-distribution element.</summary>
    public static HvacAssembly CreateHvacAssembly()
    {
        // Takes no arguments, so every HVAC element gets the same six materials, costs and
        // specification ratios.
        MaterialDefinition duct = Material("HVAC-DUCT", "HVAC duct", MaterialUnit.LinearMeter, 7.0m);
        MaterialDefinition fitting = Material("HVAC-FIT", "HVAC duct fitting", MaterialUnit.Each, 8.0m);
        MaterialDefinition diffuser = Material("HVAC-REG", "HVAC supply return register", MaterialUnit.Each, 15.0m);
        MaterialDefinition equipment = Material("HVAC-EQUIP", "HVAC equipment", MaterialUnit.Each, 1200.0m);
        MaterialDefinition controls = Material("HVAC-CTRL", "HVAC thermostat control", MaterialUnit.Each, 80.0m);
        MaterialDefinition support = Material("HVAC-SUPPORT", "HVAC duct hanger support", MaterialUnit.Each, 3.0m);
        // The duct is the nominal 0.001 layer; all six materials are referenced by the
        // specification.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Hvac,
            Name = "Default HVAC assembly",
            Materials = [duct, fitting, diffuser, equipment, controls, support],
            Layers = [new MaterialLayer(duct.Id, 0.001)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, duct.UnitCost, 6.0m, duct.Id),
                new AssemblyCostRule(MeasurementUnit.Each, fitting.UnitCost, 12.0m, fitting.Id),
                new AssemblyCostRule(MeasurementUnit.Each, diffuser.UnitCost, 20.0m, diffuser.Id),
                new AssemblyCostRule(MeasurementUnit.Each, equipment.UnitCost, 150.0m, equipment.Id),
                new AssemblyCostRule(MeasurementUnit.Each, controls.UnitCost, 35.0m, controls.Id),
                new AssemblyCostRule(MeasurementUnit.Each, support.UnitCost, 2.0m, support.Id)
            ],
            HvacSpecification = new HvacAssemblySpecification(duct.Id, fitting.Id, diffuser.Id, equipment.Id, controls.Id, support.Id, 0.1, 0.05, 0.02, 0.05)
        };
        return new HvacAssembly(definition);
    }

    /// <summary>Creates a limited 2D symbol assembly for imported symbol blocks.</summary>
    public static ImportedSymbolAssembly CreateImportedSymbolAssembly()
    {
        // Zero unit cost and a zero cost rule mean imported symbols add nothing to estimates.
        MaterialDefinition symbol = Material("SYM-2D", "Imported 2D symbol representation", MaterialUnit.Each, decimal.Zero);
        // No type-specific specification is set, unlike the other assembly factories.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.ImportedSymbol,
            Name = "Imported 2D symbol",
            Materials = [symbol],
            Layers = [new MaterialLayer(symbol.Id, 0.001)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.Each, decimal.Zero, decimal.Zero, symbol.Id)]
        };
        return new ImportedSymbolAssembly(definition);
    }

    /// <summary>
    /// Three materials and three waste factors (12% structural, 8% layer, 5% finish). The 0.01905
    /// casework layer and the specification are the same for every cabinet.
    /// </summary>
    public static CabinetAssembly CreateCabinetAssembly()
    {
        MaterialDefinition casework = Material("CAB-CASE", "Cabinet casework panels", MaterialUnit.SquareMeter, 32.0m);
        MaterialDefinition countertop = Material("CAB-CTOP", "Cabinet countertop", MaterialUnit.SquareMeter, 58.0m);
        MaterialDefinition hardware = Material("CAB-HARDWARE", "Cabinet hinges, pulls, and slides", MaterialUnit.Each, 3.5m);
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Cabinet,
            Name = "Default cabinet assembly",
            Materials = [casework, countertop, hardware],
            Layers = [new MaterialLayer(casework.Id, 0.01905)],
            WasteFactors = [
                new WasteFactorRule(AssemblyComponentKind.Structural, 0.12),
                new WasteFactorRule(AssemblyComponentKind.Layer, 0.08),
                new WasteFactorRule(AssemblyComponentKind.Finish, 0.05)
            ],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.SquareMeter, casework.UnitCost, 14.0m, casework.Id),
                new AssemblyCostRule(MeasurementUnit.SquareMeter, countertop.UnitCost, 12.0m, countertop.Id),
                new AssemblyCostRule(MeasurementUnit.Each, hardware.UnitCost, 0.8m, hardware.Id)
            ],
            CabinetSpecification = new CabinetAssemblySpecification(casework.Id, hardware.Id, countertop.Id, 6)
        };
        return new CabinetAssembly(definition);
    }

    /// <summary>
    /// Builds one material per kind, named from the kind's enum text, quantified by gross area at a
    /// factor of 1.0 per square meter.
    /// </summary>
    public static VerticalConnectorAssembly CreateVerticalConnectorAssembly(VerticalConnectorKind kind)
    {
        MaterialDefinition material = Material($"VERT-{kind}", $"{kind} assembly material", MaterialUnit.SquareMeter, 25.0m);
        // The single material serves as layer, structural component and cost-rule target, so all
        // three share one Id.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.VerticalConnector,
            Name = $"Default {kind}",
            Materials = [material],
            Layers = [new MaterialLayer(material.Id, 0.01905)],
            StructuralComponents = [new StructuralComponent("Vertical enclosure", material.Id, QuantityBasis.GrossArea, 1.0, MeasurementUnit.SquareMeter)],
            CostRules = [new AssemblyCostRule(MeasurementUnit.SquareMeter, material.UnitCost, 8.0m, material.Id)]
        };
        return new VerticalConnectorAssembly(definition);
    }

    /// <summary>
    /// Shared by doors and archways. The opening framing specification is sized by the door default
    /// constants; callers resize it afterwards.
    /// </summary>
    private static DoorAssembly CreateDoorAssembly()
    {
        // Materials are created here, not cached, so every door or archway gets distinct material
        // Ids.
        MaterialDefinition frame = Material("LBR-DOOR-FRAME", "Door and archway framing", MaterialUnit.LinearMeter, 1.95m);
        MaterialDefinition header = Material("LBR-DOOR-HEADER", "Opening header", MaterialUnit.LinearMeter, 4.5m);
        MaterialDefinition trim = Material("TRM-DOOR-CASING", "Opening casing trim", MaterialUnit.LinearMeter, 1.4m);
        MaterialDefinition flashing = Material("FLSH-DOOR", "Opening flashing", MaterialUnit.LinearMeter, 0.95m);
        MaterialDefinition sealant = Material("SEAL-DOOR", "Opening sealant", MaterialUnit.LinearMeter, 0.65m);
        // Apart from width and height, the opening framing values are fixed literals that Resize
        // receives as built here.
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Door,
            Name = "Default framed opening",
            Materials = [frame, header, trim, flashing, sealant],
            Layers = [new MaterialLayer(frame.Id, 0.0381)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.CubicMeter, 515m, 45m, frame.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, header.UnitCost, 1.25m, header.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, frame.UnitCost, 0.85m, frame.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, trim.UnitCost, 0.65m, trim.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, flashing.UnitCost, 0.35m, flashing.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, sealant.UnitCost, 0.25m, sealant.Id)
            ],
            DoorSpecification = new DoorAssemblySpecification(new OpeningFramingSpecification(DoorDefaultWidthMeters, DoorDefaultHeightMeters, 0.0127, 0.01905, 0.18415, 2, header.Id, frame.Id, trim.Id, flashing.Id, sealant.Id))
        };
        return new DoorAssembly(definition);
    }

    /// <summary>
    /// The opening framing specification is sized by the window default constants; CreateWindow
    /// resizes it afterwards.
    /// </summary>
    private static WindowAssembly CreateWindowAssembly()
    {
        // Mirrors CreateDoorAssembly apart from the type, names, SKUs and default height. Changes
        // to opening cost rules or framing literals must be made in both methods.
        MaterialDefinition frame = Material("LBR-WINDOW-FRAME", "Window framing", MaterialUnit.LinearMeter, 1.95m);
        MaterialDefinition header = Material("LBR-WINDOW-HEADER", "Window header", MaterialUnit.LinearMeter, 4.5m);
        MaterialDefinition trim = Material("TRM-WINDOW-CASING", "Window casing trim", MaterialUnit.LinearMeter, 1.4m);
        MaterialDefinition flashing = Material("FLSH-WINDOW", "Window flashing", MaterialUnit.LinearMeter, 0.95m);
        MaterialDefinition sealant = Material("SEAL-WINDOW", "Window sealant", MaterialUnit.LinearMeter, 0.65m);
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Window,
            Name = "Default framed window",
            Materials = [frame, header, trim, flashing, sealant],
            Layers = [new MaterialLayer(frame.Id, 0.0381)],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.CubicMeter, 515m, 45m, frame.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, header.UnitCost, 1.25m, header.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, frame.UnitCost, 0.85m, frame.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, trim.UnitCost, 0.65m, trim.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, flashing.UnitCost, 0.35m, flashing.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, sealant.UnitCost, 0.25m, sealant.Id)
            ],
            WindowSpecification = new WindowAssemblySpecification(new OpeningFramingSpecification(WindowDefaultWidthMeters, WindowDefaultHeightMeters, 0.0127, 0.01905, 0.18415, 2, header.Id, frame.Id, trim.Id, flashing.Id, sealant.Id))
        };
        // Returned at the default window size; CreateWindow applies the caller's width and height
        // through Resize.
        return new WindowAssembly(definition);
    }

    /// <summary>
    /// Every call yields a new Guid, so two materials with the same SKU are still different
    /// materials. The supplier string, the "Default" category and the currency code are the same
    /// for all tool materials.
    /// </summary>
    private static MaterialDefinition Material(string sku, string description, MaterialUnit unit, decimal unitCost) =>
        new(Guid.NewGuid(), sku, description, "TordaVel", new MaterialCategory("Default", "Default tool material"), unit, unitCost, "USD");

    /// <summary>
    /// Rejects NaN, both infinities, zero and negatives. Example: 0 throws, 1e-9 passes. The
    /// exception carries only the parameter name.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Same as ValidatePositive but lets zero through. Example: 0 passes, -0.001 and NaN throw.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
