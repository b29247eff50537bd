/*
 * Validates an assembly definition, keeps a read-only snapshot of it, and turns a measured area
 * into per-material quantities and a price. The constructor checks the type, name and currency,
 * copies every collection, and only then checks material references and rule uniqueness, because
 * those checks read the copied fields. CalculateMaterialRequirements builds raw quantities for
 * each component kind, adds waste from the waste rules and merges lines by material and unit.
 * CalculateCost then prices those lines from the cost rules. Subclasses pass their expected type,
 * read the type-specific specifications, and rebuild themselves through ToDefinition and Recreate.
 */
namespace TordaVel.Materials;

public abstract class ConstructionAssembly
{
    private readonly IReadOnlyList<MaterialDefinition> materials;
    private readonly IReadOnlyList<MaterialLayer> layers;
    private readonly IReadOnlyList<StructuralComponent> structuralComponents;
    private readonly IReadOnlyList<FinishComponent> finishes;
    private readonly IReadOnlyList<InsulationComponent> insulation;
    private readonly IReadOnlyList<FastenerDefinition> fasteners;
    private readonly IReadOnlyList<WasteFactorRule> wasteFactors;
    private readonly IReadOnlyList<AssemblyCostRule> costRules;

    /// <summary>
    /// Throws ArgumentException when the definition's type differs from expectedType. Materials and
    /// layers must be non-empty; the other collections may be empty but must not be null or hold
    /// null entries.
    /// </summary>
    protected ConstructionAssembly(
        ConstructionAssemblyDefinition definition,
        ConstructionAssemblyType expectedType,
        AssemblyTemplateReference? template = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (definition.Type != expectedType)
        {
            throw new ArgumentException($"Expected an assembly definition of type '{expectedType}'.", nameof(definition));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(definition.Name);
        ValidateCurrency(definition.CurrencyCode);

        Type = expectedType;
        Name = definition.Name.Trim();
        materials = CopyRequired(definition.Materials, nameof(definition.Materials));
        layers = CopyRequired(definition.Layers, nameof(definition.Layers));
        structuralComponents = Copy(definition.StructuralComponents, nameof(definition.StructuralComponents));
        finishes = Copy(definition.Finishes, nameof(definition.Finishes));
        insulation = Copy(definition.Insulation, nameof(definition.Insulation));
        fasteners = Copy(definition.Fasteners, nameof(definition.Fasteners));
        wasteFactors = Copy(definition.WasteFactors, nameof(definition.WasteFactors));
        costRules = Copy(definition.CostRules, nameof(definition.CostRules));
        // ValidateCurrency checks only the trimmed shape, so the stored code is trimmed and
        // upper-cased here: " nok " is stored as "NOK".
        CurrencyCode = definition.CurrencyCode.Trim().ToUpperInvariant();
        Template = template;
        WallSpecification = definition.WallSpecification;
        FloorSpecification = definition.FloorSpecification;
        RoofSpecification = definition.RoofSpecification;
        FoundationSpecification = definition.FoundationSpecification;
        DoorSpecification = definition.DoorSpecification;
        WindowSpecification = definition.WindowSpecification;
        ElectricalSpecification = definition.ElectricalSpecification;
        PlumbingSpecification = definition.PlumbingSpecification;
        HvacSpecification = definition.HvacSpecification;
        CabinetSpecification = definition.CabinetSpecification;

        ValidateMaterials();
        ValidateRules();
    }

    public ConstructionAssemblyType Type { get; }
    public string Name { get; }
    public IReadOnlyList<MaterialDefinition> Materials => materials;
    public IReadOnlyList<MaterialLayer> Layers => layers;
    public IReadOnlyList<StructuralComponent> StructuralComponents => structuralComponents;
    public IReadOnlyList<FinishComponent> Finishes => finishes;
    public IReadOnlyList<InsulationComponent> Insulation => insulation;
    public IReadOnlyList<FastenerDefinition> Fasteners => fasteners;
    public IReadOnlyList<WasteFactorRule> WasteFactors => wasteFactors;
    public IReadOnlyList<AssemblyCostRule> CostRules => costRules;
    public string CurrencyCode { get; }
    public AssemblyTemplateReference? Template { get; }

    protected WallAssemblySpecification? WallSpecification { get; }
    protected FloorAssemblySpecification? FloorSpecification { get; }
    protected RoofAssemblySpecification? RoofSpecification { get; }
    protected FoundationAssemblySpecification? FoundationSpecification { get; }
    protected DoorAssemblySpecification? DoorSpecification { get; }
    protected WindowAssemblySpecification? WindowSpecification { get; }
    protected ElectricalAssemblySpecification? ElectricalSpecification { get; }
    protected PlumbingAssemblySpecification? PlumbingSpecification { get; }
    protected HvacAssemblySpecification? HvacSpecification { get; }
    protected CabinetAssemblySpecification? CabinetSpecification { get; }

    /// <summary>
    /// Only layers and insulation have thickness; structural, finish and fastener components add
    /// nothing. For example, a 0.012 m layer plus 0.1 m of insulation gives 0.112.
    /// </summary>
    public double TotalThicknessMeters =>
        layers.Sum(static layer => layer.ThicknessMeters)
        + insulation.Sum(static item => item.ThicknessMeters);

    /// <summary>
    /// Layers and insulation become volumes of NetArea times thickness, so 20 m² with a 0.1 m layer
    /// needs 2 m³. Structural, finish and fastener components are scaled from whichever measurement
    /// their basis selects.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements(AssemblyMeasurement measurement)
    {
        ArgumentNullException.ThrowIfNull(measurement);

        List<RequirementPart> baseRequirements = [];
        baseRequirements.AddRange(layers.Select(layer => new RequirementPart(
            layer.MaterialId,
            MeasurementUnit.CubicMeter,
            measurement.NetArea * layer.ThicknessMeters,
            AssemblyComponentKind.Layer)));
        baseRequirements.AddRange(structuralComponents.Select(component => FromMeasured(component, measurement, AssemblyComponentKind.Structural)));
        baseRequirements.AddRange(finishes.Select(component => FromMeasured(component, measurement, AssemblyComponentKind.Finish)));
        baseRequirements.AddRange(insulation.Select(item => new RequirementPart(
            item.MaterialId,
            MeasurementUnit.CubicMeter,
            measurement.NetArea * item.ThicknessMeters,
            AssemblyComponentKind.Insulation)));
        baseRequirements.AddRange(fasteners.Select(component => FromMeasured(component, measurement, AssemblyComponentKind.Fastener)));

        // Lines with zero or negative quantity are dropped before waste is applied, so they never
        // gain waste or appear in the result. Parts with the same material and unit are then
        // summed across component kinds, while one material in two units stays as two lines.
        // Sorting by material and unit keeps the output order stable.
        return baseRequirements
            .Where(static requirement => requirement.Quantity > 0)
            .Select(requirement =>
            {
                // The factor is a fraction of the base quantity; 0.1 adds ten percent.
                double factor = ResolveWasteFactor(requirement.Kind, requirement.MaterialId);
                double waste = requirement.Quantity * factor;
                if (requirement.Unit == MeasurementUnit.Each)
                {
                    // Countable items are rounded up on the total, not the waste alone. With 10
                    // studs and a factor of 0.15, the waste is 1.5, Ceiling(11.5) is 12, so the
                    // waste becomes 2. Each part's total is whole, so merged totals of counted
                    // items stay whole too.
                    waste = Math.Ceiling(requirement.Quantity + waste) - requirement.Quantity;
                }

                return new MaterialRequirement(requirement.MaterialId, requirement.Unit, requirement.Quantity, waste);
            })
            .GroupBy(static requirement => (requirement.MaterialId, requirement.Unit))
            .Select(static group => new MaterialRequirement(
                group.Key.MaterialId,
                group.Key.Unit,
                group.Sum(static item => item.BaseQuantity),
                group.Sum(static item => item.WasteQuantity)))
            .OrderBy(static requirement => requirement.MaterialId)
            .ThenBy(static requirement => requirement.Unit)
            .ToArray();
    }

    /// <summary>
    /// Each requirement's TotalQuantity is priced separately for material and labour. A requirement
    /// that matches no rule adds nothing to either sum. The cast from double to decimal throws
    /// OverflowException for NaN, infinity or values beyond the decimal range.
    /// </summary>
    public AssemblyCostBreakdown CalculateCost(IEnumerable<MaterialRequirement> requirements)
    {
        ArgumentNullException.ThrowIfNull(requirements);

        decimal material = 0;
        decimal labor = 0;
        foreach (MaterialRequirement requirement in requirements)
        {
            // A rule for this exact material and unit wins over a generic rule whose MaterialId is
            // null for the same unit. ValidateRules allows at most one rule per pair, so
            // FirstOrDefault cannot pick between duplicates.
            AssemblyCostRule? rule = costRules
                .FirstOrDefault(candidate => candidate.MaterialId == requirement.MaterialId && candidate.Unit == requirement.Unit)
                ?? costRules.FirstOrDefault(candidate => candidate.MaterialId is null && candidate.Unit == requirement.Unit);
            if (rule is null)
            {
                continue;
            }

            decimal quantity = (decimal)requirement.TotalQuantity;
            material += quantity * rule.MaterialUnitCost;
            labor += quantity * rule.LaborUnitCost;
        }

        return new AssemblyCostBreakdown(material, labor, CurrencyCode);
    }

    /// <summary>
    /// Hands over the stored read-only lists as they are. A new assembly built from this definition
    /// copies them again, and the template is not part of the definition.
    /// </summary>
    internal ConstructionAssemblyDefinition ToDefinition(string? name = null)
    {
        return new ConstructionAssemblyDefinition
        {
            Type = Type,
            Name = name ?? Name,
            Materials = materials,
            Layers = layers,
            StructuralComponents = structuralComponents,
            Finishes = finishes,
            Insulation = insulation,
            Fasteners = fasteners,
            WasteFactors = wasteFactors,
            CostRules = costRules,
            CurrencyCode = CurrencyCode,
            WallSpecification = WallSpecification,
            FloorSpecification = FloorSpecification,
            RoofSpecification = RoofSpecification,
            FoundationSpecification = FoundationSpecification,
            DoorSpecification = DoorSpecification,
            WindowSpecification = WindowSpecification,
            ElectricalSpecification = ElectricalSpecification,
            PlumbingSpecification = PlumbingSpecification,
            HvacSpecification = HvacSpecification,
            CabinetSpecification = CabinetSpecification
        };
    }

    /// <summary>
    /// Each concrete assembly rebuilds itself under a new name and template. ToDefinition gives a
    /// definition of the same type that the base constructor accepts.
    /// </summary>
    internal abstract ConstructionAssembly Recreate(string name, AssemblyTemplateReference? templateReference);

    /// <summary>
    /// For example, a basis that resolves to 12 with 0.5 per unit yields 6 in the component's own
    /// unit.
    /// </summary>
    private static RequirementPart FromMeasured(
        MeasuredComponent component,
        AssemblyMeasurement measurement,
        AssemblyComponentKind kind) =>
        new(component.MaterialId, component.Unit, measurement.Resolve(component.Basis) * component.QuantityPerUnit, kind);

    /// <summary>
    /// A rule for this kind and material beats a broad rule for the kind. With neither, the factor
    /// is 0, so no waste is added.
    /// </summary>
    private double ResolveWasteFactor(AssemblyComponentKind kind, Guid materialId)
    {
        WasteFactorRule? materialSpecific = wasteFactors.FirstOrDefault(rule =>
            rule.ComponentKind == kind && rule.MaterialId == materialId);
        if (materialSpecific is not null)
        {
            return materialSpecific.Factor;
        }

        WasteFactorRule? broad = wasteFactors.FirstOrDefault(rule => rule.ComponentKind == kind && rule.MaterialId is null);
        return broad?.Factor ?? 0;
    }

    private void ValidateMaterials()
    {
        // Duplicate ids would make later requirement lines ambiguous, so they are rejected
        // outright.
        if (materials.Select(material => material.Id).Distinct().Count() != materials.Count)
        {
            throw new ArgumentException("Assembly material identifiers must be unique.");
        }

        HashSet<Guid> known = materials.Select(material => material.Id).ToHashSet();
        // Every component must point at a stored material, but a stored material that no component
        // uses is allowed.
        Guid[] referenced = layers.Select(layer => layer.MaterialId)
            .Concat(structuralComponents.Select(item => item.MaterialId))
            .Concat(finishes.Select(item => item.MaterialId))
            .Concat(insulation.Select(item => item.MaterialId))
            .Concat(fasteners.Select(item => item.MaterialId))
            .Distinct()
            .Where(id => !known.Contains(id))
            .ToArray();
        if (referenced.Length > 0)
        {
            throw new ArgumentException("Every assembly component must reference a material stored by the assembly.");
        }
    }

    private void ValidateRules()
    {
        // The key includes a null MaterialId, so each component kind can have only one broad rule.
        if (wasteFactors.GroupBy(rule => new { rule.ComponentKind, rule.MaterialId }).Any(group => group.Count() > 1))
        {
            throw new ArgumentException("Waste factor rules must be unique.");
        }

        // Same idea for cost: one specific rule per material and unit, and one generic rule per
        // unit.
        if (costRules.GroupBy(rule => new { rule.Unit, rule.MaterialId }).Any(group => group.Count() > 1))
        {
            throw new ArgumentException("Cost rules must be unique.");
        }
    }

    /// <summary>
    /// Takes a snapshot with ToArray, so later changes to the caller's source cannot reach the
    /// assembly. Array.AsReadOnly keeps callers from casting the list back to a writable array.
    /// </summary>
    private static IReadOnlyList<T> Copy<T>(IEnumerable<T> source, string parameterName) where T : class
    {
        ArgumentNullException.ThrowIfNull(source, parameterName);
        T[] values = source.ToArray();
        if (values.Any(static item => item is null))
        {
            throw new ArgumentException("Collections cannot contain null entries.", parameterName);
        }

        return Array.AsReadOnly(values);
    }

    /// <summary>
    /// Same as Copy, but an empty result is rejected as well.
    /// </summary>
    private static IReadOnlyList<T> CopyRequired<T>(IEnumerable<T> source, string parameterName) where T : class
    {
        IReadOnlyList<T> values = Copy(source, parameterName);
        if (values.Count == 0)
        {
            throw new ArgumentException("Collection cannot be empty.", parameterName);
        }

        return values;
    }

    /// <summary>
    /// Checks only that the trimmed code is three ASCII letters, not that the code exists; " usd "
    /// passes.
    /// </summary>
    private static void ValidateCurrency(string currencyCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currencyCode);
        string normalized = currencyCode.Trim();
        if (normalized.Length != 3 || normalized.Any(static character => !char.IsAsciiLetter(character)))
        {
            throw new ArgumentException("Currency must be a three-letter ISO 4217 code.", nameof(currencyCode));
        }
    }

    /// <summary>
    /// Carries the component kind only so the waste lookup can use it; the kind is dropped once the
    /// part becomes a MaterialRequirement.
    /// </summary>
    private sealed record RequirementPart(
        Guid MaterialId,
        MeasurementUnit Unit,
        double Quantity,
        AssemblyComponentKind Kind);
}
