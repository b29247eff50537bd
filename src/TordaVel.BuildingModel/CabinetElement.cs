/*
 * Wraps a cabinet as a building element whose geometry must be CabinetGeometry and whose assembly
 * must be a CabinetAssembly. Create validates a CabinetElementDefinition, builds the placed
 * geometry, prices it through the assembly, and passes everything to the base element constructor.
 * Every later change goes through ReplaceGeometry, whether it is a move, a rotation or new
 * parameters. ReplaceGeometry builds new immutable geometry and recomputes cost from the same
 * assembly before handing both to UpdateGeometryAndCost. Snapshot validation repeats the type
 * checks so that restored state keeps the same pairing of geometry and assembly.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>Building element for a cabinet.</summary>
public sealed class CabinetElement : BuildingElement
{
    /// <summary>
    /// Private so that instances come only from Create, which sets the cabinet category and
    /// computes the initial cost. The type checks below also reject a null assembly, which the
    /// casts in the ConstructionAssembly and Geometry properties depend on.
    /// </summary>
    private CabinetElement(BuildingElementDefinition definition)
        : base(definition)
    {
        if (definition.ConstructionAssembly is not CabinetAssembly)
            throw new ArgumentException(
                "Cabinets require a CabinetAssembly.",
                nameof(definition));

        if (definition.Geometry is not CabinetGeometry)
            throw new ArgumentException(
                "Cabinets require CabinetGeometry.",
                nameof(definition));
    }

    /// <summary>Gets the cabinet assembly and construction rules.</summary>
    public new CabinetAssembly ConstructionAssembly =>
        (CabinetAssembly)base.ConstructionAssembly!;

    /// <summary>Gets the parametric footprint and dimensions.</summary>
    public new CabinetGeometry Geometry => (CabinetGeometry)base.Geometry;

    /// <summary>Gets the semantic cabinet dimensions and features.</summary>
    public CabinetParameters Parameters => Geometry.Parameters;

    /// <summary>Gets the overall cabinet width in meters.</summary>
    public double WidthMeters => Parameters.WidthMeters;

    /// <summary>Gets the overall cabinet depth in meters.</summary>
    public double DepthMeters => Parameters.DepthMeters;

    /// <summary>Gets the cabinet-body height in meters.</summary>
    public double HeightMeters => Parameters.HeightMeters;

    /// <summary>Creates an immutable cabinet element from a complete definition.</summary>
    public static CabinetElement Create(CabinetElementDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Validate runs before any geometry is built. A bad identifier, a blank name or a
        // non-finite rotation is therefore reported against the definition rather than from the
        // geometry constructor.
        definition.Validate();

        CabinetGeometry geometry = new(
            definition.Parameters,
            definition.InsertionPoint,
            definition.RotationRadians);

        // Cost is computed here from the freshly built geometry, so a new element already carries
        // a price that matches its dimensions.
        BuildingElementDefinition bimDefinition = new()
        {
            Id = definition.Id,
            LevelId = definition.LevelId,
            Name = definition.Name,
            Category = ElementCategory.Cabinet,
            Geometry = geometry,
            ConstructionAssembly = definition.Assembly,
            Cost = CalculateCost(definition.Assembly, geometry),
            StructuralProperties = definition.StructuralProperties,
            ThermalProperties = definition.ThermalProperties,
            FireRating = definition.FireRating,
            CustomProperties = definition.CustomProperties,
            UserMetadata = definition.UserMetadata,
            Dependencies = definition.Dependencies,
            Connections = definition.Connections,
            BimCompatibility = definition.BimCompatibility
        };

        return new CabinetElement(bimDefinition);
    }

    /// <summary>Replaces geometry and recalculates the cost.</summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        // Move, Rotate and ReplaceParameters all end here, so even a pure move recomputes cost.
        // Rotate passes an absolute angle that replaces the current rotation rather than adding to
        // it.
        if (geometry is not CabinetGeometry cabinetGeometry)
        {
            throw new ArgumentException(
                "Cabinet geometry must be CabinetGeometry.",
                nameof(geometry));
        }

        // Cost is priced against the element's current assembly and the incoming geometry. Both
        // are then handed over in a single call, so the new geometry and its matching cost arrive
        // together.
        UpdateGeometryAndCost(
            cabinetGeometry,
            CalculateCost(ConstructionAssembly, cabinetGeometry),
            modifiedBy);
    }

    /// <summary>Moves the cabinet insertion point without changing intrinsic construction data.</summary>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.Move(displacement), modifiedBy);

    /// <summary>Replaces intrinsic cabinet parameters while preserving insertion point and rotation.</summary>
    public void ReplaceParameters(
        CabinetParameters parameters,
        string modifiedBy) =>
        ReplaceGeometry(Geometry.ReplaceParameters(parameters), modifiedBy);

    /// <summary>Changes the cabinet rotation while preserving its intrinsic parameters.</summary>
    public void Rotate(double rotationRadians, string modifiedBy) =>
        ReplaceGeometry(Geometry.Rotate(rotationRadians), modifiedBy);

    /// <summary>Calculates assembly-based material requirements for the current parameters.</summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateCabinetMaterialRequirements(
            WidthMeters,
            DepthMeters,
            HeightMeters);

    /// <inheritdoc />
    protected override void ValidateSnapshot(BuildingElementSnapshot snapshot)
    {
        // Base rules run first. The two checks after them hold a restored snapshot to the same
        // geometry and assembly types the constructor requires, which the casting properties rely
        // on.
        base.ValidateSnapshot(snapshot);

        if (snapshot.Geometry is not CabinetGeometry)
        {
            throw new ArgumentException(
                "Cabinet snapshots require CabinetGeometry.",
                nameof(snapshot));
        }

        if (snapshot.ConstructionAssembly is not CabinetAssembly)
        {
            throw new ArgumentException(
                "Cabinet snapshots require a CabinetAssembly.",
                nameof(snapshot));
        }
    }

    private static CostData CalculateCost(
        CabinetAssembly assembly,
        CabinetGeometry geometry)
    {
        // Only width, depth and body height reach the assembly. Cabinet type, door and drawer
        // counts, overhang and toe-kick settings therefore do not change the price.
        AssemblyCostBreakdown costBreakdown = assembly.CalculateCabinetCost(
            geometry.Parameters.WidthMeters,
            geometry.Parameters.DepthMeters,
            geometry.Parameters.HeightMeters);

        // Material and labor come from the assembly's breakdown, and so does the currency code.
        // The two middle cost components are fixed at zero.
        return new CostData(
            costBreakdown.MaterialCost,
            costBreakdown.LaborCost,
            0m,
            0m,
            costBreakdown.CurrencyCode);
    }
}
