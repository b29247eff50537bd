/*
 * Specialises the assembly base for vertical connectors. It fixes the assembly type, turns a
 * footprint and height into a measurement for the inherited requirement calculation, and rebuilds
 * itself under a new name.
 */
namespace TordaVel.Materials;

public sealed class VerticalConnectorAssembly : ConstructionAssembly
{
    public VerticalConnectorAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.VerticalConnector, template)
    {
    }

    public IReadOnlyList<MaterialRequirement> CalculateVerticalConnectorRequirements(
        double footprintAreaSquareMeters,
        double heightMeters)
    {
        // Both inputs must be finite and strictly positive, so zero, negatives, NaN and infinity
        // throw before any calculation.
        if (!double.IsFinite(footprintAreaSquareMeters) || footprintAreaSquareMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(footprintAreaSquareMeters));
        if (!double.IsFinite(heightMeters) || heightMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(heightMeters));

        // Footprint and height fill the first and third measurement slots, and the other two are
        // fixed at 0 and 1.
        return CalculateMaterialRequirements(new AssemblyMeasurement(
            footprintAreaSquareMeters, 0, heightMeters, 1));
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference? templateReference)
    {
        return new VerticalConnectorAssembly(ToDefinition(name), templateReference);
    }
}
