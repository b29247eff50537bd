/*
 * A building element that links two distinct levels, built through Create from a
 * VerticalConnectorDefinition. Create validates the definition, builds planar geometry from the
 * footprint, base elevation and height, and prices it from the assembly's material requirements.
 * It also mirrors the connector kind and both level ids into custom properties. The level span is
 * therefore held twice, in typed properties and in those custom properties. UpdateLevelSpan writes
 * both copies, and RestoreAdditionalSnapshotState reads the properties back into the typed state.
 * A VerticalConnectorAssembly is required on every path, which the ConstructionAssembly cast
 * relies on.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed class VerticalConnectorElement : PlanarBuildingElement
{
    private VerticalConnectorElement(
        BuildingElementDefinition definition,
        VerticalConnectorKind connectorKind,
        Guid sourceLevelId,
        Guid targetLevelId)
        : base(definition)
    {
        // Re-checked here even though Create has already validated the definition. The assembly
        // type must hold for the ConstructionAssembly cast, and the two levels must be non-empty
        // and distinct.
        if (definition.ConstructionAssembly is not VerticalConnectorAssembly)
        {
            throw new ArgumentException("Vertical connectors require a VerticalConnectorAssembly.",
                nameof(definition));
        }

        if (sourceLevelId == Guid.Empty)
        {
            throw new ArgumentException("A source level is required.", nameof(sourceLevelId));
        }

        if (targetLevelId == Guid.Empty)
        {
            throw new ArgumentException("A target level is required.", nameof(targetLevelId));
        }

        if (sourceLevelId == targetLevelId)
        {
            throw new ArgumentException("A vertical connector must span two different levels.",
                nameof(targetLevelId));
        }

        ConnectorKind = connectorKind;
        SourceLevelId = sourceLevelId;
        TargetLevelId = targetLevelId;
    }

    /// <summary>
    /// Hides the base property with the narrower type; the cast throws InvalidCastException if the
    /// base assembly is ever of another type.
    /// </summary>
    public new VerticalConnectorAssembly ConstructionAssembly =>
        (VerticalConnectorAssembly)base.ConstructionAssembly;

    public VerticalConnectorKind ConnectorKind { get; private set; }

    public Guid SourceLevelId { get; private set; }

    public Guid TargetLevelId { get; private set; }

    public static VerticalConnectorElement Create(VerticalConnectorDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();

        var geometry = new PlanarElementGeometry(
            definition.Footprint,
            definition.BaseElevationMeters,
            definition.HeightMeters,
            0);
        // Requirements are computed from the built geometry, so the area and height used for
        // pricing are the same values the element exposes.
        var requirements = definition.Assembly.CalculateVerticalConnectorRequirements(
            geometry.AreaSquareMeters,
            geometry.HeightMeters);
        var cost = definition.Assembly.CalculateCost(requirements);
        // The element is filed under the source level. Its cost keeps the assembly's material and
        // labor amounts and currency, sets the other two amounts to zero, and takes the fixed code
        // 14-VERTICAL, which the CalculateCost override carries forward on later updates. Any
        // caller-supplied VerticalConnectorKind, SourceLevelId or TargetLevelId property is
        // dropped and re-added from the typed values, so each name appears once and matches the
        // definition.
        var elementDefinition = new BuildingElementDefinition
        {
            Id = definition.Id,
            LevelId = definition.SourceLevelId,
            Name = definition.Name,
            Category = ElementCategory.VerticalConnector,
            Geometry = geometry,
            ConstructionAssembly = definition.Assembly,
            Cost = new CostData(cost.MaterialCost, cost.LaborCost, 0m, 0m, cost.CurrencyCode, "14-VERTICAL"),
            StructuralProperties = definition.StructuralProperties,
            ThermalProperties = definition.ThermalProperties,
            FireRating = definition.FireRating,
            CustomProperties = [.. definition.CustomProperties
                .Where(property => property.Name is not ("VerticalConnectorKind"
                    or "SourceLevelId" or "TargetLevelId"))
                .Append(Property("VerticalConnectorKind", definition.ConnectorKind.ToString()))
                .Append(Property("SourceLevelId", definition.SourceLevelId.ToString("D")))
                .Append(Property("TargetLevelId", definition.TargetLevelId.ToString("D")))],
            UserMetadata = definition.UserMetadata,
            BimCompatibility = definition.BimCompatibility
        };

        return new VerticalConnectorElement(
            elementDefinition,
            definition.ConnectorKind,
            definition.SourceLevelId,
            definition.TargetLevelId);
    }

    /// <summary>
    /// Recomputed on every call from the current area and height, so the result reflects the latest
    /// UpdateLevelSpan.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateVerticalConnectorRequirements(AreaSquareMeters, HeightMeters);

    public void UpdateLevelSpan(
        VerticalConnectorKind connectorKind,
        Guid sourceLevelId,
        Guid targetLevelId,
        double baseElevationMeters,
        double heightMeters,
        string modifiedBy)
    {
        // All three level checks run before anything is changed, so invalid input leaves the
        // geometry, cost and level state as they were.
        if (sourceLevelId == Guid.Empty)
        {
            throw new ArgumentException("A source level is required.", nameof(sourceLevelId));
        }

        if (targetLevelId == Guid.Empty)
        {
            throw new ArgumentException("A target level is required.", nameof(targetLevelId));
        }

        if (sourceLevelId == targetLevelId)
        {
            throw new ArgumentException("A vertical connector must span two different levels.",
                nameof(targetLevelId));
        }

        // Cost is priced against the resized geometry before UpdateGeometryAndCost applies both.
        // The typed kind and level fields are set inside the callback passed along with them.
        var updatedGeometry = Geometry.ResizeVerticalExtent(baseElevationMeters, heightMeters);
        UpdateGeometryAndCost(
            updatedGeometry,
            CalculateCost(ConstructionAssembly, updatedGeometry),
            () =>
            {
                ConnectorKind = connectorKind;
                SourceLevelId = sourceLevelId;
                TargetLevelId = targetLevelId;
            },
            modifiedBy);

        // The custom properties are rewritten after the geometry update so that a later snapshot
        // carries the new kind and levels for RestoreAdditionalSnapshotState to read.
        SetCustomProperty(Property("VerticalConnectorKind", connectorKind.ToString()), modifiedBy);
        SetCustomProperty(Property("SourceLevelId", sourceLevelId.ToString("D")), modifiedBy);
        SetCustomProperty(Property("TargetLevelId", targetLevelId.ToString("D")), modifiedBy);
    }

    public override void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy)
    {
        ReplacePlanarConstruction(assembly, modifiedBy);
    }

    protected override void ValidateAssembly(ConstructionAssembly assembly)
    {
        // Rejects any assembly that is not a VerticalConnectorAssembly, the type that both the
        // ConstructionAssembly cast and CalculateCost depend on.
        if (assembly is not VerticalConnectorAssembly)
        {
            throw new ArgumentException("Vertical connectors require a VerticalConnectorAssembly.",
                nameof(assembly));
        }
    }

    protected override CostData CalculateCost(ConstructionAssembly assembly, PlanarElementGeometry geometry)
    {
        var connectorAssembly = (VerticalConnectorAssembly)assembly;
        var requirements = connectorAssembly.CalculateVerticalConnectorRequirements(
            geometry.AreaSquareMeters,
            geometry.HeightMeters);
        var cost = connectorAssembly.CalculateCost(requirements);
        // Keeps the element's current cost code rather than the 14-VERTICAL literal used in
        // Create, so a code set after creation survives a resize.
        return new CostData(cost.MaterialCost, cost.LaborCost, 0m, 0m, cost.CurrencyCode, Cost.CostCode);
    }

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        // Each value is restored only when its property exists and parses. A missing or malformed
        // entry leaves the current value; for example, a SourceLevelId of "abc" keeps the old
        // source level.
        var kind = snapshot.CustomProperties.FirstOrDefault(property => property.Name == "VerticalConnectorKind");
        if (kind is not null && Enum.TryParse<VerticalConnectorKind>(kind.Value, out var connectorKind))
        {
            ConnectorKind = connectorKind;
        }

        var sourceLevel = snapshot.CustomProperties.FirstOrDefault(property => property.Name == "SourceLevelId");
        if (sourceLevel is not null && Guid.TryParse(sourceLevel.Value, out var sourceLevelId))
        {
            SourceLevelId = sourceLevelId;
        }

        var targetLevel = snapshot.CustomProperties.FirstOrDefault(property => property.Name == "TargetLevelId");
        if (targetLevel is not null && Guid.TryParse(targetLevel.Value, out var targetLevelId))
        {
            TargetLevelId = targetLevelId;
        }
    }

    /// <summary>
    /// All three mirrored properties are stored as text in the Pset_VerticalConnectorCommon set.
    /// Level ids use the "D" format, which is 32 hex digits with hyphens.
    /// </summary>
    private static CustomProperty Property(string name, string value) =>
        new(name, value, PropertyDataType.Text, null, "Pset_VerticalConnectorCommon");
}
