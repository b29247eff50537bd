/*
 * A wire is an electrical element whose cost depends only on its routed length. Each geometry
 * change goes through ReplaceGeometry, which accepts only wire geometry, recalculates materials
 * for that length with zero devices, and stores the new geometry and cost together. Move is a
 * translation fed into the same path.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Electrical conductor route with wire-specific geometry and material calculation.
/// </summary>
public sealed class ElectricalWire : ElectricalElement
{
    public ElectricalWire(
        BuildingElementDefinition definition,
        ElectricalCircuitData circuit,
        ElectricalDisplayColor? displayColor = null)
        : base(definition, ElectricalElementKind.Wire, ElementCategory.ElectricalWire, circuit,
            displayColor ?? ElectricalDisplayColor.WireBlue)
    {
        if (definition.Geometry is not ElectricalWireGeometry)
        {
            throw new ArgumentException("Electrical wires require ElectricalWireGeometry.", nameof(definition));
        }
    }

    /// <summary>
    /// Gets the routed geometry.
    /// </summary>
    public new ElectricalWireGeometry Geometry => (ElectricalWireGeometry)base.Geometry;

    /// <summary>
    /// Calculates conductor and tie material requirements.
    /// </summary>
    /// <returns>Generic material quantities.</returns>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements()
    {
        // The device count is zero, so only length-based quantities come from the assembly.
        return ConstructionAssembly.CalculateElectricalMaterialRequirements(
            Geometry.LengthMeters,
            deviceCount: 0);
    }

    /// <summary>
    /// Moves the route while preserving identity and metadata.
    /// </summary>
    /// <param name="displacement">The translation vector.</param>
    /// <param name="modifiedBy">The actor identifier or name.</param>
    public void Move(Vector2D displacement, string modifiedBy)
    {
        ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);
    }

    /// <inheritdoc />
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        // A geometry of any other type is rejected before the cost is recalculated.
        if (geometry is not ElectricalWireGeometry wireGeometry)
        {
            throw new ArgumentException("Electrical wires require ElectricalWireGeometry.", nameof(geometry));
        }

        var materials = ConstructionAssembly.CalculateElectricalMaterialRequirements(wireGeometry.LengthMeters, 0);
        var costBreakdown = ConstructionAssembly.CalculateCost(materials);
        // Material and labor come from the new breakdown, the two other amounts are set to zero,
        // and the current cost code is carried over.
        UpdateGeometryAndCost(
            wireGeometry,
            new CostData(
                costBreakdown.MaterialCost,
                costBreakdown.LaborCost,
                decimal.Zero,
                decimal.Zero,
                costBreakdown.CurrencyCode,
                Cost.CostCode),
            modifiedBy);
    }
}
