/*
 * Wraps an assembly definition as a plumbing assembly and converts a pipe length and fitting and
 * fixture counts into material requirements. The constructor reads the plumbing specification from
 * the base assembly, throws when it is absent and validates its material ids, so the calculation
 * can use them freely. Recreate returns a fresh instance through that same constructor.
 */
namespace TordaVel.Materials;

public sealed class PlumbingAssembly : ConstructionAssembly
{
    public PlumbingAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Plumbing, template)
    {
        Specification = PlumbingSpecification
            ?? throw new ArgumentException("Plumbing assemblies require a plumbing specification.", nameof(definition));
        Specification.Validate(Materials);
    }

    public PlumbingAssemblySpecification Specification { get; }

    public IReadOnlyList<MaterialRequirement> CalculatePlumbingMaterialRequirements(
        double pipeLengthMeters,
        int fittingCount = 0,
        int fixtureCount = 0)
    {
        // NaN and infinities are refused as well as negative lengths; zero is allowed and simply
        // yields no pipe entry.
        if (!double.IsFinite(pipeLengthMeters) || pipeLengthMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pipeLengthMeters));
        }

        if (fittingCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fittingCount));
        }

        if (fixtureCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fixtureCount));
        }

        var requirements = new List<MaterialRequirement>();
        if (pipeLengthMeters > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.PipeMaterialId,
                MeasurementUnit.LinearMeter,
                pipeLengthMeters,
                pipeLengthMeters * Specification.PipeWasteFactor));
        }

        // Fittings carry their own waste, so 10 fittings at 0.05 give a waste of 0.5.
        if (fittingCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.FittingMaterialId,
                MeasurementUnit.Each,
                fittingCount,
                fittingCount * Specification.FittingWasteFactor));
        }

        // A fixture is listed without waste, but its connections are multiplied out and then given
        // waste: 4 fixtures at 2 connections and 0.05 give 8 connections and a waste of 0.4.
        if (fixtureCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.FixtureMaterialId,
                MeasurementUnit.Each,
                fixtureCount));
            requirements.Add(new MaterialRequirement(
                Specification.ConnectionMaterialId,
                MeasurementUnit.Each,
                fixtureCount * Specification.ConnectionsPerFixture,
                fixtureCount * Specification.ConnectionsPerFixture * Specification.ConnectionWasteFactor));
        }

        return requirements;
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        return new PlumbingAssembly(ToDefinition(name), templateReference);
    }
}
