/*
 * Builds floor elements from a definition that must carry a FloorAssembly. Create validates the
 * definition, derives planar geometry from footprint, base elevation and height, prices that
 * geometry through the assembly, and hands everything to the base constructor. The private
 * constructor then applies the floor type check. Material needs and cost are both measured from
 * the footprint with a second argument of 0, so the two results rest on the same measurement.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>A horizontal support plane constructed from a validated floor assembly.</summary>
public sealed class FloorElement : PlanarBuildingElement
{
    private FloorElement(BuildingElementDefinition definition) : base(definition) => ValidateAssembly(definition.ConstructionAssembly);

    /// <summary>
    /// The cast throws InvalidCastException if the stored assembly is not a FloorAssembly; the
    /// constructor's check ensures that it is one at creation.
    /// </summary>
    public FloorAssembly ConstructionAssembly => (FloorAssembly)base.ConstructionAssembly;
    public FloorAssemblySpecification Specification => ConstructionAssembly.Specification;

    public static FloorElement Create(FloorElementDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();
        PlanarElementGeometry geometry = new(definition.Footprint, definition.BaseElevationMeters, definition.HeightMeters, 0d);
        // The cost is computed before the element exists, from the definition's assembly and the
        // geometry just built.
        return new FloorElement(Definition(definition, ElementCategory.Floor, geometry, CalculateFloorCost(definition.Assembly, geometry)));
    }

    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements()
        => ConstructionAssembly.CalculateFloorMaterialRequirements(Measurement(Footprint, 0d));

    public override void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy) => ReplacePlanarConstruction(assembly, modifiedBy);

    protected override void ValidateAssembly(ConstructionAssembly assembly)
    {
        if (assembly is not FloorAssembly) { throw new ArgumentException("Floors require a FloorAssembly.", nameof(assembly)); }
    }

    protected override CostData CalculateCost(ConstructionAssembly assembly, PlanarElementGeometry geometry)
        => CalculateFloorCost((FloorAssembly)assembly, geometry);

    private static CostData CalculateFloorCost(FloorAssembly assembly, PlanarElementGeometry geometry)
    {
        AssemblyCostBreakdown cost = assembly.CalculateFloorCost(Measurement(geometry.Footprint, 0d));
        // Only material and labour cost carry over; the two remaining CostData amounts are always
        // zero, and the currency comes from the assembly's breakdown.
        return new CostData(cost.MaterialCost, cost.LaborCost, 0m, 0m, cost.CurrencyCode);
    }
}

public sealed record FloorElementDefinition : PlanarElementDefinition
{
    public required FloorAssembly Assembly { get; init; }
    internal override ConstructionAssembly ConstructionAssembly => Assembly;
    internal override void Validate()
    {
        base.Validate();
        // The required modifier forces Assembly to be set at initialization, but it can still be
        // null, which this check catches after the planar checks.
        ArgumentNullException.ThrowIfNull(Assembly);
    }
}
