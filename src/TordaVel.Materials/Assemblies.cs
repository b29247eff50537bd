/*
 * Turns plan dimensions into per-material quantity lists, and from those into cost breakdowns, for
 * roof, foundation, cabinet and imported-symbol assemblies. Each specialised assembly checks its
 * specification against the shared assembly materials when it is built. It then derives geometric
 * quantities from a measurement and maps each quantity to a material through a private Requirement
 * helper, which adds waste from the inherited WasteFactors. Requirements that share a material and
 * unit are merged and sorted before the list goes to the inherited CalculateCost. Recreate
 * rebuilds any assembly through its constructor, so a renamed copy is validated again.
 */
namespace TordaVel.Materials;

/// <summary>
/// Roof assembly that prices a roof from either raw length, width and overhang or a prepared planar
/// measurement. Both inputs take the same core path, and the raw-dimension path switches on the
/// branches keyed by legacyOverhangMeters.
/// </summary>
public sealed class RoofAssembly : ConstructionAssembly
{
    /// <summary>
    /// Ridge lengths at or below this value count as zero, so a square hip plan gets no common
    /// rafters even when floating-point subtraction leaves a tiny remainder.
    /// </summary>
    private const double RidgeLengthTolerance = 1e-9;

    /// <summary>
    /// Rejects a definition without a roof specification, and rejects a specification that names a
    /// material id missing from the assembly's Materials, so later lookups by id cannot point at an
    /// unknown material.
    /// </summary>
    public RoofAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Roof, template)
    {
        Specification = definition.RoofSpecification
            ?? throw new ArgumentException("Roof assemblies require a roof specification.", nameof(definition));

        // A set is built so that each specification id is checked in constant time rather than by
        // rescanning Materials.
        var materials = Materials.Select(material => material.Id).ToHashSet();
        if (Specification.MaterialIds.Any(id => !materials.Contains(id)))
            throw new ArgumentException("Every roof specification component must reference an assembly material.");
    }

    public RoofAssemblySpecification Specification { get; }

    /// <summary>
    /// Grows the plan by the overhang on every side before computing quantities. For 10 by 6 with
    /// 0.5 overhang the effective plan is 11 by 7, which gives an area of 77, a perimeter of 36,
    /// and an edge band area of 77 − 60 = 17.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateRoofMaterialRequirements(
        double lengthMeters,
        double widthMeters,
        double overhangMeters = 0)
    {
        // Length and width must be finite and strictly positive, while the overhang may be zero,
        // which makes the effective and plan dimensions equal and the edge band area zero.
        ValidatePositive(lengthMeters, nameof(lengthMeters));
        ValidatePositive(widthMeters, nameof(widthMeters));
        if (!double.IsFinite(overhangMeters) || overhangMeters < 0)
            throw new ArgumentOutOfRangeException(nameof(overhangMeters));

        var effectiveLength = lengthMeters + 2 * overhangMeters;
        var effectiveWidth = widthMeters + 2 * overhangMeters;
        // Passing the overhang rather than null sends the core into its per-rafter counting, its
        // eave-plus-rake edge formula and its overhang-based soffit branches. The band area placed
        // in the measurement is then not read.
        return CalculateRoofMaterialRequirementsCore(
            new(
                effectiveLength * effectiveWidth,
                2 * (effectiveLength + effectiveWidth),
                effectiveLength,
                effectiveWidth,
                Math.Max(0, effectiveLength * effectiveWidth - lengthMeters * widthMeters)),
            overhangMeters);
    }

    /// <summary>
    /// A measurement supplied by the caller is taken as already including any overhang, so the core
    /// reads its area, perimeter and EdgeBandAreaSquareMeters directly.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateRoofMaterialRequirements(
        PlanarAssemblyMeasurement measurement) =>
        CalculateRoofMaterialRequirementsCore(measurement, null);

    /// <summary>
    /// Computes one raw requirement per roof component, drops those whose TotalQuantity is not
    /// positive, and merges the rest by material and unit. Components that share a material, such
    /// as flashing and fascia, therefore come out as a single line.
    /// </summary>
    private IReadOnlyList<MaterialRequirement> CalculateRoofMaterialRequirementsCore(
        PlanarAssemblyMeasurement measurement,
        double? legacyOverhangMeters)
    {
        ArgumentNullException.ThrowIfNull(measurement);
        // Sloped surface area is the plan area times the slope factor, times 1.06 for hip roofs
        // only. For example, 77 × 1.2 = 92.4 on a gable roof.
        var surfaceArea = measurement.AreaSquareMeters
            * Specification.SlopeFactor
            * AreaComplexityFactor();
        // Rafter run is the full width on flat roofs and half the width times the slope on gable
        // and hip roofs. For a width of 7 and a slope factor of 1.2, that gives 7 or 4.2. The shed
        // override below uses the full width times the slope, which gives 8.4.
        var rafterRun = Specification.SystemType == RoofSystemType.Flat
            ? measurement.WidthMeters
            : measurement.WidthMeters / 2 * Specification.SlopeFactor;
        if (Specification.SystemType == RoofSystemType.Shed)
            rafterRun = measurement.WidthMeters * Specification.SlopeFactor;
        // Without an overhang the rafter length is estimated from area: area / spacing × slope,
        // with an extra × 1.06 for hip. For example, 77 / 0.6 × 1.2 = 154.
        var rafterLinearMeters = legacyOverhangMeters is null
            ? measurement.AreaSquareMeters
                / Specification.RafterSpacingMeters
                * Specification.SlopeFactor
                * (Specification.SystemType == RoofSystemType.Hip ? 1.06 : 1)
            : CalculateLegacyRoofRafterLinearMeters(measurement, rafterRun);
        double edgeLinearMeters;
        // Without an overhang the edge length is the measurement perimeter. With one, it is two
        // eaves along the length plus rake edges that depend on the roof type.
        if (legacyOverhangMeters is null)
        {
            edgeLinearMeters = measurement.PerimeterMeters;
        }
        else
        {
            var eave = 2 * measurement.LengthMeters;
            // Gable adds two rafter runs, hip adds four, and shed and flat add two widths. For an
            // 11 by 7 gable with a run of 4.2, that gives 22 + 8.4 = 30.4.
            var rakeOrEdge = Specification.SystemType switch
            {
                RoofSystemType.Gable => 2 * rafterRun,
                RoofSystemType.Hip => 4 * rafterRun,
                RoofSystemType.Shed => 2 * measurement.WidthMeters,
                RoofSystemType.Flat => 2 * measurement.WidthMeters,
                _ => throw new ArgumentOutOfRangeException(nameof(Specification.SystemType))
            };
            edgeLinearMeters = eave + rakeOrEdge;
        }

        // The rafter quantity is never less than a single rafter run, because of the Math.Max. The
        // soffit quantity is the edge band area, or the edge length times the overhang when an
        // overhang was given. Ventilation and fasteners scale with the sloped surface area.
        var requirements = new[]
        {
            Requirement(
                Specification.RafterMaterialId,
                MeasurementUnit.LinearMeter,
                Math.Max(rafterRun, rafterLinearMeters),
                AssemblyComponentKind.Structural),
            Requirement(Specification.SheathingMaterialId, MeasurementUnit.SquareMeter, surfaceArea, AssemblyComponentKind.Layer),
            Requirement(Specification.UnderlaymentMaterialId, MeasurementUnit.SquareMeter, surfaceArea, AssemblyComponentKind.Layer),
            Requirement(Specification.PrimaryRoofingMaterialId, MeasurementUnit.SquareMeter, surfaceArea, AssemblyComponentKind.Finish),
            Requirement(Specification.FlashingMaterialId, MeasurementUnit.LinearMeter, edgeLinearMeters, AssemblyComponentKind.Finish),
            Requirement(Specification.FasciaMaterialId, MeasurementUnit.LinearMeter, edgeLinearMeters, AssemblyComponentKind.Finish),
            Requirement(
                Specification.SoffitMaterialId,
                MeasurementUnit.SquareMeter,
                legacyOverhangMeters is null
                    ? measurement.EdgeBandAreaSquareMeters
                    : edgeLinearMeters * legacyOverhangMeters.Value,
                AssemblyComponentKind.Finish),
            Requirement(
                Specification.VentilationMaterialId,
                MeasurementUnit.Each,
                surfaceArea * Specification.VentilationUnitsPerSquareMeter,
                AssemblyComponentKind.Finish),
            Requirement(
                Specification.FastenerMaterialId,
                MeasurementUnit.Each,
                surfaceArea * Specification.FastenersPerSquareMeter,
                AssemblyComponentKind.Fastener)
        }.Where(requirement => requirement.TotalQuantity > 0).ToList();

        // Grouping on the (MaterialId, Unit) pair keeps different units of one material apart.
        // Sorting by id, then unit, gives a stable order for the same input.
        return requirements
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

    /// <summary>
    /// A shortcut that prices the requirement list through the inherited CalculateCost, so it
    /// applies the same validation and overhang handling as the requirement method.
    /// </summary>
    public AssemblyCostBreakdown CalculateRoofCost(double lengthMeters, double widthMeters, double overhangMeters = 0) =>
        CalculateCost(CalculateRoofMaterialRequirements(lengthMeters, widthMeters, overhangMeters));

    public AssemblyCostBreakdown CalculateRoofCost(PlanarAssemblyMeasurement measurement) =>
        CalculateCost(CalculateRoofMaterialRequirements(measurement));

    /// <summary>
    /// Rebuilds a roof from this assembly's definition under a new name, rerunning every
    /// constructor check.
    /// </summary>
    internal override ConstructionAssembly Recreate(string name, AssemblyTemplateReference? templateReference)
        => new RoofAssembly(ToDefinition(name), templateReference);

    /// <summary>
    /// Any system type outside the four listed throws, both here and wherever the same switch is
    /// repeated.
    /// </summary>
    private double AreaComplexityFactor() => Specification.SystemType switch
    {
        RoofSystemType.Gable => 1.0,
        RoofSystemType.Shed => 1.0,
        RoofSystemType.Flat => 1.0,
        RoofSystemType.Hip => 1.06,
        _ => throw new ArgumentOutOfRangeException(nameof(Specification.SystemType))
    };

    /// <summary>
    /// The multiplier on the per-rafter count: 2.0 for gable, 2.2 for hip, and 1.0 for shed and
    /// flat.
    /// </summary>
    private double RafterComplexityFactor() => Specification.SystemType switch
    {
        RoofSystemType.Gable => 2.0,
        RoofSystemType.Hip => 2.2,
        RoofSystemType.Shed => 1.0,
        RoofSystemType.Flat => 1.0,
        _ => throw new ArgumentOutOfRangeException(nameof(Specification.SystemType))
    };

    private double CalculateLegacyRoofRafterLinearMeters(PlanarAssemblyMeasurement measurement, double rafterRun)
    {
        if (Specification.SystemType != RoofSystemType.Hip)
        {
            // Rafters are counted along the length with one extra rafter closing the far end, then
            // multiplied by run and factor. For length 11, spacing 0.6, gable run 4.2:
            // (ceil(18.33) + 1) = 20, and 20 × 4.2 × 2.0 = 168.
            return (Math.Ceiling(measurement.LengthMeters / Specification.RafterSpacingMeters) + 1)
                * rafterRun
                * RafterComplexityFactor();
        }

        // Hip roofs bypass the per-length count and use the rectangular hip geometry below.
        return CalculateRectangularHipRafterLinearMeters(measurement);
    }

    /// <summary>
    /// Adds common rafters along the ridge, four hip diagonals and the gosset members, then scales
    /// the sum by 1.08. The result does not depend on which side is called length.
    /// </summary>
    private double CalculateRectangularHipRafterLinearMeters(PlanarAssemblyMeasurement measurement)
    {
        var longerSpan = Math.Max(measurement.LengthMeters, measurement.WidthMeters);
        var shorterSpan = Math.Min(measurement.LengthMeters, measurement.WidthMeters);
        // Common rafters span half the shorter side. For 11 by 7 the run is 3.5 and the ridge is
        // 11 − 7 = 4.
        var commonRun = shorterSpan / 2;
        var commonLength = commonRun * Specification.SlopeFactor;
        var ridgeLength = Math.Max(0, longerSpan - shorterSpan);
        // With a ridge of 4 and spacing 0.6, each side gets ceil(6.67) + 1 = 8 common rafters,
        // counted twice for the two long faces. A square plan has no ridge and so no common
        // rafters.
        var commonLinearMeters = (ridgeLength <= RidgeLengthTolerance
                ? 0
                : Math.Ceiling(ridgeLength / Specification.RafterSpacingMeters) + 1)
            * commonLength
            * 2;
        // A hip rafter spans a run-by-run square diagonal while rising rise-per-run × run, so its
        // length is run × √(2 + r²). With r = 0.5 and a run of 3.5: 3.5 × 1.5 = 5.25, and four
        // hips make 21.
        var diagonalRun = commonRun * Math.Sqrt(
            2 + Specification.SlopeRisePerRun * Specification.SlopeRisePerRun);
        var hipLinearMeters = diagonalRun * 4;
        // At least one gosset is always counted. A run of 3.5 at spacing 0.6 gives ceil(5.83) − 1
        // = 5, each half a common rafter long, on four sides.
        var gossetCount = Math.Max(1, Math.Ceiling(commonRun / Specification.RafterSpacingMeters) - 1);
        var gossetLinearMeters = gossetCount * (commonLength / 2) * 4;

        return (commonLinearMeters + hipLinearMeters + gossetLinearMeters) * 1.08;
    }

    /// <summary>
    /// Turns a raw quantity into a requirement whose waste comes from the first rule matching both
    /// kind and material. It falls back to the first kind-wide rule with no material, and then to
    /// zero waste.
    /// </summary>
    private MaterialRequirement Requirement(
        Guid materialId,
        MeasurementUnit unit,
        double quantity,
        AssemblyComponentKind kind)
    {
        var wasteRule = WasteFactors.FirstOrDefault(
            rule => rule.ComponentKind == kind && rule.MaterialId == materialId);
        var wasteFactor = wasteRule?.Factor
            ?? WasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId is null)?.Factor
            ?? 0;

        // Counted items are rounded up after waste, and the rounding is folded into the waste part
        // while the base keeps the fractional quantity. For 10.2 with a factor of 0.1: ceil(11.22)
        // = 12, so the waste is 1.8.
        if (unit == MeasurementUnit.Each)
        {
            var purchasedCount = Math.Ceiling(quantity * (1 + wasteFactor));
            return new MaterialRequirement(materialId, unit, quantity, purchasedCount - quantity);
        }

        // Measured units keep fractional waste. For example, 20 m² with a factor of 0.1 gives a
        // waste of 2.
        return new MaterialRequirement(materialId, unit, quantity, quantity * wasteFactor);
    }

    /// <summary>
    /// NaN, infinities, zero and negatives all throw, with the offending parameter's name.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}

/// <summary>
/// Foundation assembly that derives concrete, rebar, gravel, excavation, fill, anchor and vapor
/// barrier quantities from a plan's area and perimeter. Every formula depends on the
/// specification's foundation system type.
/// </summary>
public sealed class FoundationAssembly : ConstructionAssembly
{
    /// <summary>
    /// Requires a foundation specification whose every material id exists in the assembly's
    /// Materials, otherwise it throws ArgumentException.
    /// </summary>
    public FoundationAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Foundation, template)
    {
        Specification = definition.FoundationSpecification
            ?? throw new ArgumentException("Foundation assemblies require a foundation specification.", nameof(definition));

        var materials = Materials.Select(material => material.Id).ToHashSet();
        if (Specification.MaterialIds.Any(id => !materials.Contains(id)))
            throw new ArgumentException("Every foundation specification component must reference an assembly material.");
    }

    public FoundationAssemblySpecification Specification { get; }

    /// <summary>
    /// Builds a measurement from length and width with a zero edge band. For 10 by 6 the area is 60
    /// and the perimeter is 32.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateFoundationMaterialRequirements(
        double lengthMeters,
        double widthMeters) =>
        CalculateFoundationMaterialRequirements(
            new(
                lengthMeters * widthMeters,
                2 * (lengthMeters + widthMeters),
                lengthMeters,
                widthMeters,
                0));

    /// <summary>
    /// The volumes must be computed in this order, because excavation may depend on the concrete
    /// and gravel volumes and fill depends on all three.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateFoundationMaterialRequirements(
        PlanarAssemblyMeasurement measurement)
    {
        ArgumentNullException.ThrowIfNull(measurement);
        var area = measurement.AreaSquareMeters;
        var perimeter = measurement.PerimeterMeters;
        var concreteVolume = ConcreteVolume(area, perimeter);
        var gravelVolume = area * Specification.GravelThicknessMeters;
        var excavationVolume = ExcavationVolume(area, perimeter, concreteVolume, gravelVolume);
        // Fill is whatever excavation is left after concrete and gravel, never negative. For a 60
        // m² slab with a 0.4 dig, 0.1 slab and 0.15 gravel: 24 − 6 − 9 = 9.
        var fillVolume = Math.Max(0, excavationVolume - concreteVolume - gravelVolume);
        var anchorCount = AnchorBoltCount(perimeter);

        // Rebar is derived from the concrete volume in kilograms per cubic meter. The vapor
        // barrier always covers the full plan area, whatever the system type.
        var requirements = new[]
        {
            Requirement(
                Specification.ConcreteMaterialId,
                MeasurementUnit.CubicMeter,
                concreteVolume,
                AssemblyComponentKind.Layer),
            Requirement(
                Specification.RebarMaterialId,
                MeasurementUnit.Kilogram,
                concreteVolume * Specification.RebarKilogramsPerCubicMeter,
                AssemblyComponentKind.Structural),
            Requirement(
                Specification.GravelMaterialId,
                MeasurementUnit.CubicMeter,
                gravelVolume,
                AssemblyComponentKind.Layer),
            Requirement(
                Specification.ExcavationMaterialId,
                MeasurementUnit.CubicMeter,
                excavationVolume,
                AssemblyComponentKind.Structural),
            Requirement(
                Specification.FillMaterialId,
                MeasurementUnit.CubicMeter,
                fillVolume,
                AssemblyComponentKind.Layer),
            Requirement(
                Specification.AnchorBoltMaterialId,
                MeasurementUnit.Each,
                anchorCount,
                AssemblyComponentKind.Fastener),
            Requirement(
                Specification.VaporBarrierMaterialId,
                MeasurementUnit.SquareMeter,
                area,
                AssemblyComponentKind.Finish)
        }.Where(requirement => requirement.TotalQuantity > 0).ToList();

        // Merges components that share a material and unit, then sorts by material id and unit.
        // Zero-total components were already dropped above.
        return requirements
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

    /// <summary>
    /// Prices the requirements derived from raw length and width through the inherited
    /// CalculateCost.
    /// </summary>
    public AssemblyCostBreakdown CalculateFoundationCost(double lengthMeters, double widthMeters) =>
        CalculateCost(CalculateFoundationMaterialRequirements(lengthMeters, widthMeters));

    public AssemblyCostBreakdown CalculateFoundationCost(PlanarAssemblyMeasurement measurement) =>
        CalculateCost(CalculateFoundationMaterialRequirements(measurement));

    /// <summary>
    /// Rebuilds a foundation under a new name through the constructor, so the specification checks
    /// run again.
    /// </summary>
    internal override ConstructionAssembly Recreate(string name, AssemblyTemplateReference? templateReference)
        => new FoundationAssembly(ToDefinition(name), templateReference);

    /// <summary>
    /// A slab is area × thickness. A basement adds perimeter footings and walls to the slab.
    /// Crawlspace and stem wall use only footings and walls. Piers are cylinders: count × π ×
    /// (d/2)² × depth.
    /// </summary>
    private double ConcreteVolume(double area, double perimeter) => Specification.SystemType switch
    {
        FoundationSystemType.Slab => area * Specification.SlabThicknessMeters,
        FoundationSystemType.Basement =>
            area * Specification.SlabThicknessMeters
            + (perimeter * Specification.FootingWidthMeters * Specification.FootingDepthMeters)
            + (perimeter * Specification.WallThicknessMeters * Specification.WallHeightMeters),
        FoundationSystemType.Crawlspace or FoundationSystemType.StemWall =>
            (perimeter * Specification.FootingWidthMeters * Specification.FootingDepthMeters)
            + (perimeter * Specification.WallThicknessMeters * Specification.WallHeightMeters),
        FoundationSystemType.Pier => PierCount(perimeter) * Math.PI * Math.Pow(Specification.PierDiameterMeters / 2, 2)
            * Specification.PierDepthMeters,
        _ => throw new ArgumentOutOfRangeException(nameof(Specification.SystemType))
    };

    /// <summary>
    /// Pier excavation takes the larger of 1.25 × the concrete volume and the gravel volume plus
    /// holes widened to 1.25 × the pier diameter. A crawlspace digs footing trenches plus a gravel
    /// layer over the area.
    /// </summary>
    private double ExcavationVolume(double area, double perimeter, double concreteVolume, double gravelVolume) =>
        Specification.SystemType switch
        {
            FoundationSystemType.Slab => area * Specification.ExcavationDepthMeters,
            FoundationSystemType.Basement =>
                area * (Specification.WallHeightMeters + Specification.FootingDepthMeters),
            FoundationSystemType.Crawlspace => perimeter * Specification.FootingWidthMeters
                * Specification.ExcavationDepthMeters
                + (area * Specification.GravelThicknessMeters),
            FoundationSystemType.StemWall =>
                perimeter * Specification.FootingWidthMeters
                * (Specification.FootingDepthMeters + Specification.WallHeightMeters),
            FoundationSystemType.Pier =>
                Math.Max(
                    concreteVolume * 1.25,
                    gravelVolume + (PierCount(perimeter) * Math.PI
                        * Math.Pow(Specification.PierDiameterMeters * 1.25 / 2, 2)
                        * Specification.PierDepthMeters)),
            _ => throw new ArgumentOutOfRangeException(nameof(Specification.SystemType))
        };

    /// <summary>
    /// Pier foundations get one anchor per pier. Other foundations get ceil(perimeter / spacing),
    /// so 32 / 1.8 rounds up to 18.
    /// </summary>
    private double AnchorBoltCount(double perimeter) => Specification.SystemType == FoundationSystemType.Pier
        ? PierCount(perimeter)
        : Math.Ceiling(perimeter / Specification.AnchorBoltSpacingMeters);

    /// <summary>
    /// Piers are spaced by the tighter of the two spacings, and at least one is always counted. For
    /// a perimeter of 32 with spacings of 2.5 and 3: ceil(32 / 2.5) = 13.
    /// </summary>
    private double PierCount(double perimeter) => Math.Max(
        1,
        Math.Ceiling(
            perimeter / Math.Min(Specification.PierHorizontalSpacingMeters, Specification.PierVerticalSpacingMeters)));

    /// <summary>
    /// Applies the same waste lookup and rounding of counted items as the roof helper. For example,
    /// 18 anchors with a factor of 0.05 give ceil(18.9) = 19, so the waste is 1.
    /// </summary>
    private MaterialRequirement Requirement(
        Guid materialId,
        MeasurementUnit unit,
        double quantity,
        AssemblyComponentKind kind)
    {
        var wasteRule = WasteFactors.FirstOrDefault(
            rule => rule.ComponentKind == kind && rule.MaterialId == materialId);
        var wasteFactor = wasteRule?.Factor
            ?? WasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId is null)?.Factor
            ?? 0;

        if (unit == MeasurementUnit.Each)
        {
            var purchasedCount = Math.Ceiling(quantity * (1 + wasteFactor));
            return new MaterialRequirement(materialId, unit, quantity, purchasedCount - quantity);
        }

        return new MaterialRequirement(materialId, unit, quantity, quantity * wasteFactor);
    }

    /// <summary>
    /// Throws for NaN, infinite, zero or negative values.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}

/// <summary>
/// Ceiling assembly with no extra checks or formulas. Its quantities and costs come entirely from
/// the base assembly.
/// </summary>
public sealed class CeilingAssembly : ConstructionAssembly
{
    public CeilingAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Ceiling, template)
    {
    }

    /// <summary>
    /// Recreates the ceiling under a new name from this assembly's definition.
    /// </summary>
    internal override ConstructionAssembly Recreate(string name, AssemblyTemplateReference? templateReference)
        => new CeilingAssembly(ToDefinition(name), templateReference);
}

/// <summary>
/// Assembly for an imported symbol whose requirements scale with a count of placed symbols rather
/// than with dimensions.
/// </summary>
public sealed class ImportedSymbolAssembly : ConstructionAssembly
{
    public ImportedSymbolAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.ImportedSymbol, template)
    {
    }

    public IReadOnlyList<MaterialRequirement> CalculateSymbolRequirements(double count = 1)
    {
        // A count must be finite and positive, but it need not be whole, so 2.5 is accepted.
        if (!double.IsFinite(count) || count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        // Only the fourth measurement value carries the count, and the other three are zero,
        // before the base calculation runs.
        return CalculateMaterialRequirements(new AssemblyMeasurement(0, 0, 0, count));
    }

    /// <summary>
    /// Recreates the symbol assembly under a new name.
    /// </summary>
    internal override ConstructionAssembly Recreate(string name, AssemblyTemplateReference? templateReference)
        => new ImportedSymbolAssembly(ToDefinition(name), templateReference);
}

/// <summary>
/// Cabinet assembly that sizes the casework, hardware and an optional countertop from one cabinet's
/// width, depth and height.
/// </summary>
public sealed class CabinetAssembly : ConstructionAssembly
{
    public CabinetAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Cabinet, template)
    {
        // The specification is read from the inherited CabinetSpecification rather than directly
        // from the definition, and it is then checked against the assembly's Materials.
        Specification = CabinetSpecification
            ?? throw new ArgumentException("Cabinet assemblies require a cabinet specification.", nameof(definition));
        Specification.Validate(Materials);
    }

    public CabinetAssemblySpecification Specification { get; }

    /// <summary>
    /// Every dimension must be finite and positive. Unlike the roof and foundation paths,
    /// zero-quantity lines are not filtered out here.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateCabinetMaterialRequirements(
        double widthMeters,
        double depthMeters,
        double heightMeters)
    {
        ValidatePositive(widthMeters, nameof(widthMeters));
        ValidatePositive(depthMeters, nameof(depthMeters));
        ValidatePositive(heightMeters, nameof(heightMeters));

        var topArea = widthMeters * depthMeters;
        // Casework covers front and back, both sides, and the top. For 0.6 wide, 0.5 deep and 0.9
        // high: 1.08 + 0.9 + 0.3 = 2.28 m².
        var caseworkArea = (widthMeters * heightMeters * 2)
            + (depthMeters * heightMeters * 2)
            + topArea;
        // Hardware is a fixed count per cabinet, independent of size, and rounds up with its waste
        // as a counted item.
        var requirements = new List<MaterialRequirement>
        {
            Requirement(
                Specification.CaseworkMaterialId,
                MeasurementUnit.SquareMeter,
                caseworkArea,
                AssemblyComponentKind.Structural),
            Requirement(
                Specification.HardwareMaterialId,
                MeasurementUnit.Each,
                Specification.HardwareCountPerCabinet,
                AssemblyComponentKind.Fastener)
        };

        // The countertop line is added only when a countertop material is set, and it covers the
        // top area.
        if (Specification.CountertopMaterialId is { } countertopMaterialId)
        {
            requirements.Add(Requirement(
                countertopMaterialId,
                MeasurementUnit.SquareMeter,
                topArea,
                AssemblyComponentKind.Finish));
        }

        // If the countertop uses the casework material, the two square-meter lines merge into one.
        return requirements
            .GroupBy(requirement => (requirement.MaterialId, requirement.Unit))
            .Select(group => new MaterialRequirement(
                group.Key.MaterialId,
                group.Key.Unit,
                group.Sum(item => item.BaseQuantity),
                group.Sum(item => item.WasteQuantity)))
            .OrderBy(requirement => requirement.MaterialId)
            .ThenBy(requirement => requirement.Unit)
            .ToArray();
    }

    /// <summary>
    /// Prices a single cabinet of the given size through the inherited CalculateCost.
    /// </summary>
    public AssemblyCostBreakdown CalculateCabinetCost(double widthMeters, double depthMeters, double heightMeters) =>
        CalculateCost(CalculateCabinetMaterialRequirements(widthMeters, depthMeters, heightMeters));

    internal override ConstructionAssembly Recreate(string name, AssemblyTemplateReference? templateReference)
        => new CabinetAssembly(ToDefinition(name), templateReference);

    /// <summary>
    /// Looks up waste the same way as the other assemblies: a rule for this material, then one for
    /// the kind only, then zero.
    /// </summary>
    private MaterialRequirement Requirement(
        Guid materialId,
        MeasurementUnit unit,
        double quantity,
        AssemblyComponentKind kind)
    {
        var wasteRule = WasteFactors.FirstOrDefault(
            rule => rule.ComponentKind == kind && rule.MaterialId == materialId);
        var wasteFactor = wasteRule?.Factor
            ?? WasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId is null)?.Factor
            ?? 0;

        // Hardware counts are rounded up after waste. For example, 6 handles with a factor of 0.1
        // give ceil(6.6) = 7, so the waste is 1.
        if (unit == MeasurementUnit.Each)
        {
            var purchasedCount = Math.Ceiling(quantity * (1 + wasteFactor));
            return new MaterialRequirement(materialId, unit, quantity, purchasedCount - quantity);
        }

        return new MaterialRequirement(materialId, unit, quantity, quantity * wasteFactor);
    }

    /// <summary>
    /// Throws for NaN, infinite, zero or negative dimensions.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
