/*
 * Builds foundation elements the same way floors are built, but with a FoundationAssembly. Create
 * validates the definition, forms planar geometry from footprint, base elevation and height, and
 * prices it through the assembly's foundation cost before constructing. The constructor then
 * rejects any assembly that is not a FoundationAssembly. Requirements and cost share one footprint
 * measurement with a second argument of 0. ReplaceConstruction defers to the shared planar
 * routine, and the overrides supply the foundation-specific type check and pricing.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>A base slab or footprint support constructed from a validated foundation assembly.</summary>
public sealed class FoundationElement : PlanarBuildingElement
{
    private FoundationElement(BuildingElementDefinition definition) : base(definition) => ValidateAssembly(definition.ConstructionAssembly);

    /// <summary>
    /// The cast throws InvalidCastException if the stored assembly is not a FoundationAssembly; the
    /// constructor's check ensures that it is one at creation.
    /// </summary>
    public FoundationAssembly ConstructionAssembly => (FoundationAssembly)base.ConstructionAssembly;
    public FoundationAssemblySpecification Specification => ConstructionAssembly.Specification;

    public static FoundationElement Create(FoundationElementDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Validate runs the planar base checks first and then requires a non-null Assembly, so a
        // missing assembly fails before any geometry or cost is computed.
        definition.Validate();
        PlanarElementGeometry geometry = new(definition.Footprint, definition.BaseElevationMeters, definition.HeightMeters, 0d);
        return new FoundationElement(Definition(definition, ElementCategory.Foundation, geometry, CalculateFoundationCost(definition.Assembly, geometry)));
    }

    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements()
        => ConstructionAssembly.CalculateFoundationMaterialRequirements(Measurement(Footprint, 0d));

    public override void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy) => ReplacePlanarConstruction(assembly, modifiedBy);

    protected override void ValidateAssembly(ConstructionAssembly assembly)
    {
        if (assembly is not FoundationAssembly) { throw new ArgumentException("Foundations require a FoundationAssembly.", nameof(assembly)); }
    }

    protected override CostData CalculateCost(ConstructionAssembly assembly, PlanarElementGeometry geometry)
        => CalculateFoundationCost((FoundationAssembly)assembly, geometry);

    private static CostData CalculateFoundationCost(FoundationAssembly assembly, PlanarElementGeometry geometry)
    {
        AssemblyCostBreakdown cost = assembly.CalculateFoundationCost(Measurement(geometry.Footprint, 0d));
        // Only material and labour cost are kept; the other two CostData amounts are always zero,
        // and the currency code passes through from the breakdown unchanged.
        return new CostData(cost.MaterialCost, cost.LaborCost, 0m, 0m, cost.CurrencyCode);
    }
}

public sealed record FoundationElementDefinition : PlanarElementDefinition
{
    public required FoundationAssembly Assembly { get; init; }
    internal override ConstructionAssembly ConstructionAssembly => Assembly;
    internal override void Validate()
    {
        base.Validate();
        // Even with the required modifier, Assembly can be initialized to null, and this check
        // rejects that after the planar base checks pass.
        ArgumentNullException.ThrowIfNull(Assembly);
    }
}
