/*
 * Defines the four assembly kinds. Each constructor checks that its specification is present and
 * that every material the specification names is among the assembly's materials, so later
 * calculations can rely on those ids. Walls and floors turn dimensions into material requirements.
 * Each picks a waste factor per component kind, then merges rows that share a material and unit
 * and sorts them. Doors and windows pass their framing specification to a shared opening
 * calculator. Resizing and re-templating always build a new instance through ToDefinition, so the
 * constructor checks run again.
 */
namespace TordaVel.Materials;

public sealed class WallAssembly : ConstructionAssembly
{
    public WallAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null) : base(definition, ConstructionAssemblyType.Wall, template)
    {
        Specification = definition.WallSpecification
            ?? throw new ArgumentException("Wall assemblies require a wall specification.", nameof(definition));
        // A single component id missing from the assembly's materials fails construction.
        // Components may share an id, such as one material used for both studs and plates.
        var materialIds = Materials.Select(material => material.Id).ToHashSet();
        var componentIds = new[]
        {
            Specification.StudMaterialId,
            Specification.PlateMaterialId,
            Specification.SheathingMaterialId,
            Specification.InsulationMaterialId,
            Specification.InteriorFinishMaterialId,
            Specification.ExteriorFinishMaterialId
        };
        if (componentIds.Any(id => !materialIds.Contains(id)))
        {
            throw new ArgumentException(
                "Every wall specification component must reference an assembly material.");
        }
    }

    public WallAssemblySpecification Specification { get; }

    public IReadOnlyList<MaterialRequirement> CalculateWallMaterialRequirements(
        double lengthMeters,
        double heightMeters,
        double openingArea = 0)
    {
        if (!double.IsFinite(lengthMeters) || lengthMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lengthMeters));
        }

        if (!double.IsFinite(heightMeters) || heightMeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMeters));
        }

        // The gross wall face area, length times height, goes to the base calculation together
        // with openingArea and the length; openingArea is not checked here.
        var aggregate = CalculateMaterialRequirements(
            new AssemblyMeasurement(lengthMeters * heightMeters, openingArea, lengthMeters));
        // There is one stud per spacing interval plus one closing stud. For example, a 3.0 m wall
        // at 0.4 m spacing gives ceil(7.5) + 1 = 9 studs, which is 21.6 linear meters at a 2.4 m
        // height.
        var studCount = Math.Ceiling(lengthMeters / Specification.StudSpacingMeters) + 1;
        var specific = new[]
        {
            CreateStructuralRequirement(Specification.StudMaterialId, studCount * heightMeters),
            CreateStructuralRequirement(
                Specification.PlateMaterialId,
                lengthMeters * (Specification.TopPlateCount + Specification.BottomPlateCount))
        };
        // Base rows and stud or plate rows with the same material and unit are summed into one
        // row. Sorting by material and then by unit keeps the output order stable.
        return aggregate.Concat(specific)
            .GroupBy(requirement => (requirement.MaterialId, requirement.Unit))
            .Select(group => new MaterialRequirement(
                group.Key.MaterialId,
                group.Key.Unit,
                group.Sum(requirement => requirement.BaseQuantity),
                group.Sum(requirement => requirement.WasteQuantity)))
            .OrderBy(requirement => requirement.MaterialId)
            .ThenBy(requirement => requirement.Unit)
            .ToArray();
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        // Rebuilding through the constructor runs the specification and material checks again for
        // the new name and template reference.
        return new WallAssembly(ToDefinition(name), templateReference);
    }

    private MaterialRequirement CreateStructuralRequirement(
        Guid materialId,
        double quantity)
    {
        // A structural waste rule for this exact material is used first. Otherwise the first
        // structural rule with no material applies, and if neither exists the waste is zero. Only
        // the first match at each step counts.
        var materialRule = WasteFactors.FirstOrDefault(rule =>
            rule.ComponentKind == AssemblyComponentKind.Structural && rule.MaterialId == materialId);
        var factor = materialRule?.Factor ?? WasteFactors.FirstOrDefault(rule =>
            rule.ComponentKind == AssemblyComponentKind.Structural && rule.MaterialId is null)?.Factor ?? 0;
        return new MaterialRequirement(materialId, MeasurementUnit.LinearMeter, quantity, quantity * factor);
    }
}

public sealed class DoorAssembly : ConstructionAssembly
{
    public DoorAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null) : base(definition, ConstructionAssemblyType.Door, template)
    {
        Specification = definition.DoorSpecification
            ?? throw new ArgumentException("Door assemblies require a door specification.", nameof(definition));
        ValidateMaterials(Specification.Framing.MaterialIds);
    }

    public DoorAssemblySpecification Specification { get; }

    public OpeningFramingTakeoff CalculateFramingRequirements(double hostWallHeight, double hostStudSpacing)
    {
        // The host wall's height and stud spacing go to the shared calculator; doors pass a zero
        // sill height.
        return OpeningFramingCalculator.Calculate(this, Specification.Framing, hostWallHeight, hostStudSpacing, 0, isDoor: true);
    }

    public DoorAssembly Resize(double nominalWidthMeters, double nominalHeightMeters)
    {
        var current = Specification.Framing;
        // Only the nominal width and height change. Clearances, header sizing and every framing
        // material id are copied, and the template reference is kept, so the resized door still
        // points to its template. The constructor validates the new instance.
        return new DoorAssembly(ToDefinition() with
        {
            DoorSpecification = new DoorAssemblySpecification(new OpeningFramingSpecification(
                nominalWidthMeters,
                nominalHeightMeters,
                current.SideClearanceMeters,
                current.HeadClearanceMeters,
                current.HeaderDepthMeters,
                current.HeaderPlyCount,
                current.HeaderMaterialId,
                current.FramingMaterialId,
                current.TrimMaterialId,
                current.FlashingMaterialId,
                current.SealantMaterialId))
        }, Template);
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        return new DoorAssembly(ToDefinition(name), templateReference);
    }

    private void ValidateMaterials(IEnumerable<Guid> ids)
    {
        var materials = Materials.Select(material => material.Id).ToHashSet();
        if (ids.Any(id => !materials.Contains(id)))
        {
            throw new ArgumentException(
                "Every door specification component must reference an assembly material.");
        }
    }
}

public sealed class WindowAssembly : ConstructionAssembly
{
    public WindowAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null) : base(definition, ConstructionAssemblyType.Window, template)
    {
        Specification = definition.WindowSpecification
            ?? throw new ArgumentException("Window assemblies require a window specification.", nameof(definition));
        var materials = Materials.Select(material => material.Id).ToHashSet();
        if (Specification.Framing.MaterialIds.Any(id => !materials.Contains(id)))
        {
            throw new ArgumentException(
                "Every window specification component must reference an assembly material.");
        }
    }

    public WindowAssemblySpecification Specification { get; }

    public OpeningFramingTakeoff CalculateFramingRequirements(
        double hostWallHeight,
        double hostStudSpacing,
        double sillHeight)
    {
        // Unlike doors, windows pass a sill height, which also gives them cripples below the sill.
        return OpeningFramingCalculator.Calculate(
            this,
            Specification.Framing,
            hostWallHeight,
            hostStudSpacing,
            sillHeight,
            isDoor: false);
    }

    public WindowAssembly Resize(double nominalWidthMeters, double nominalHeightMeters)
    {
        var current = Specification.Framing;
        // Returns a new window built from a copied definition, following the same copying as the
        // door resize.
        return new WindowAssembly(ToDefinition() with
        {
            WindowSpecification = new WindowAssemblySpecification(new OpeningFramingSpecification(
                nominalWidthMeters,
                nominalHeightMeters,
                current.SideClearanceMeters,
                current.HeadClearanceMeters,
                current.HeaderDepthMeters,
                current.HeaderPlyCount,
                current.HeaderMaterialId,
                current.FramingMaterialId,
                current.TrimMaterialId,
                current.FlashingMaterialId,
                current.SealantMaterialId))
        }, Template);
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        return new WindowAssembly(ToDefinition(name), templateReference);
    }
}

public sealed class FloorAssembly : ConstructionAssembly
{
    public FloorAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null) : base(definition, ConstructionAssemblyType.Floor, template)
    {
        Specification = definition.FloorSpecification
            ?? throw new ArgumentException("Floor assemblies require a floor specification.", nameof(definition));
        var materials = Materials.Select(material => material.Id).ToHashSet();
        if (Specification.MaterialIds.Any(id => !materials.Contains(id)))
        {
            throw new ArgumentException(
                "Every floor specification component must reference an assembly material.");
        }
    }

    public FloorAssemblySpecification Specification { get; }

    public IReadOnlyList<MaterialRequirement> CalculateFloorMaterialRequirements(
        double lengthMeters,
        double widthMeters)
    {
        ValidatePositive(lengthMeters, nameof(lengthMeters));
        ValidatePositive(widthMeters, nameof(widthMeters));
        // A rectangle becomes a planar measurement whose area is length times width and whose
        // perimeter is 2(length + width); e.g. 4 m by 3 m gives 12 m² and 14 m. The rectangular
        // flag selects row-counted joists below.
        return CalculateFloorMaterialRequirementsCore(
            new PlanarAssemblyMeasurement(
                lengthMeters * widthMeters,
                2 * (lengthMeters + widthMeters),
                lengthMeters,
                widthMeters,
                0),
            useRectangularLayout: true);
    }

    public IReadOnlyList<MaterialRequirement> CalculateFloorMaterialRequirements(
        PlanarAssemblyMeasurement measurement)
    {
        // Measurements given directly take the area-based joist estimate instead of counting joist
        // rows.
        return CalculateFloorMaterialRequirementsCore(measurement, useRectangularLayout: false);
    }

    private IReadOnlyList<MaterialRequirement> CalculateFloorMaterialRequirementsCore(
        PlanarAssemblyMeasurement measurement,
        bool useRectangularLayout)
    {
        ArgumentNullException.ThrowIfNull(measurement);
        var area = measurement.AreaSquareMeters;
        // Subfloor and fasteners are always listed. Fasteners use the Each unit, so Requirement
        // rounds them up to whole pieces.
        var requirements = new List<MaterialRequirement>
        {
            Requirement(
                Specification.SubfloorMaterialId,
                MeasurementUnit.SquareMeter,
                area,
                AssemblyComponentKind.Layer),
            Requirement(
                Specification.FastenerMaterialId,
                MeasurementUnit.Each,
                area * Specification.FastenersPerSquareMeter,
                AssemblyComponentKind.Fastener)
        };
        // Adhesive is added only when an adhesive material is set, and it is measured as coverage
        // area.
        if (Specification.AdhesiveMaterialId is { } adhesiveId)
        {
            requirements.Add(Requirement(
                adhesiveId,
                MeasurementUnit.SquareMeter,
                area * Specification.AdhesiveQuantityPerSquareMeter,
                AssemblyComponentKind.Finish));
        }

        if (Specification.SystemType is FloorSystemType.WoodFraming or FloorSystemType.RaisedFloor)
        {
            // For a rectangle, joists are counted across the width, one per spacing plus one, and
            // each runs the full length: 4 m by 3 m at 0.4 m gives (ceil(7.5) + 1) × 4 = 36 m.
            // Otherwise the run is area over spacing plus one extra length: 12 / 0.4 + 4 = 34 m.
            var joistLinearMeters = useRectangularLayout
                ? (Math.Ceiling(measurement.WidthMeters / Specification.JoistSpacingMeters) + 1)
                    * measurement.LengthMeters
                : (area / Specification.JoistSpacingMeters) + measurement.LengthMeters;
            requirements.Add(Requirement(
                Specification.JoistMaterialId!.Value,
                MeasurementUnit.LinearMeter,
                joistLinearMeters,
                AssemblyComponentKind.Structural));
            // There is one blocking row per full blocking interval along the length, with at least
            // one row, and each row spans area ÷ length. For example, 4 m at 1.2 m spacing gives
            // floor(3.33) = 3 rows of 12 ÷ 4 = 3 m, so 9 m.
            var blockingRowCount = Math.Max(
                1,
                Math.Floor(measurement.LengthMeters / Specification.BlockingSpacingMeters));
            var blockingLinearMeters =
                blockingRowCount * (area / measurement.LengthMeters);
            requirements.Add(Requirement(
                Specification.BlockingMaterialId!.Value,
                MeasurementUnit.LinearMeter,
                blockingLinearMeters,
                AssemblyComponentKind.Structural));
        }

        // Raised floors get joists and blocking from the branch above, plus beams that each run
        // the full length.
        if (Specification.SystemType == FloorSystemType.RaisedFloor)
        {
            requirements.Add(Requirement(
                Specification.BeamMaterialId!.Value,
                MeasurementUnit.LinearMeter,
                Specification.BeamCount * measurement.LengthMeters,
                AssemblyComponentKind.Structural));
        }

        // Concrete volume is area times slab thickness, e.g. 12 m² at 0.1 m is 1.2 m³. Rebar is
        // added by weight only when a rebar material is set.
        if (Specification.SystemType == FloorSystemType.Slab)
        {
            requirements.Add(Requirement(
                Specification.ConcreteMaterialId!.Value,
                MeasurementUnit.CubicMeter,
                area * Specification.SlabThicknessMeters,
                AssemblyComponentKind.Layer));
            if (Specification.RebarMaterialId is { } rebarId)
            {
                requirements.Add(Requirement(
                    rebarId,
                    MeasurementUnit.Kilogram,
                    area * Specification.RebarKilogramsPerSquareMeter,
                    AssemblyComponentKind.Structural));
            }
        }

        // Rows whose TotalQuantity is not above zero, such as fasteners at a zero rate, are
        // dropped. The remaining rows are then merged by material and unit and sorted.
        return requirements
            .Where(requirement => requirement.TotalQuantity > 0)
            .GroupBy(requirement => (requirement.MaterialId, requirement.Unit))
            .Select(group => new MaterialRequirement(
                group.Key.MaterialId,
                group.Key.Unit,
                group.Sum(requirement => requirement.BaseQuantity),
                group.Sum(requirement => requirement.WasteQuantity)))
            .OrderBy(requirement => requirement.MaterialId)
            .ThenBy(requirement => requirement.Unit)
            .ToArray();
    }

    public AssemblyCostBreakdown CalculateFloorCost(double lengthMeters, double widthMeters)
    {
        // Cost is priced from the requirement list, so it follows the rectangular path and the
        // same merging.
        return CalculateCost(CalculateFloorMaterialRequirements(lengthMeters, widthMeters));
    }

    public AssemblyCostBreakdown CalculateFloorCost(PlanarAssemblyMeasurement measurement)
    {
        return CalculateCost(CalculateFloorMaterialRequirements(measurement));
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        return new FloorAssembly(ToDefinition(name), templateReference);
    }

    private MaterialRequirement Requirement(
        Guid materialId,
        MeasurementUnit unit,
        double quantity,
        AssemblyComponentKind kind)
    {
        // The lookup matches the wall's structural rule but works per component kind: the exact
        // material first, then the kind's material-free rule, then zero.
        var materialRule = WasteFactors.FirstOrDefault(rule =>
            rule.ComponentKind == kind && rule.MaterialId == materialId);
        var factor = materialRule?.Factor
            ?? WasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId is null)?.Factor
            ?? 0;
        // Countable items are bought whole, so waste is whatever rounding up the total with waste
        // adds. For example, 10.2 pieces at factor 0.1 gives ceil(11.22) = 12, so the waste is
        // 1.8.
        if (unit == MeasurementUnit.Each)
        {
            var purchasedQuantity = Math.Ceiling(quantity * (1 + factor));
            return new MaterialRequirement(materialId, unit, quantity, purchasedQuantity - quantity);
        }

        return new MaterialRequirement(materialId, unit, quantity, quantity * factor);
    }

    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
