/*
 * Wraps an assembly definition as an electrical assembly and turns a conductor run and a device
 * count into material requirements. The constructor takes the electrical specification from the
 * base assembly, fails if it is missing and checks its materials against the assembly's material
 * list before any calculation. Recreate rebuilds the assembly through the same constructor, which
 * repeats those checks.
 */
namespace TordaVel.Materials;

public sealed class ElectricalAssembly : ConstructionAssembly
{
    public ElectricalAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Electrical, template)
    {
        Specification = ElectricalSpecification
            ?? throw new ArgumentException("Electrical assemblies require an electrical specification.", nameof(definition));
        Specification.Validate(Materials);
    }

    public ElectricalAssemblySpecification Specification { get; }

    public IReadOnlyList<MaterialRequirement> CalculateElectricalMaterialRequirements(
        double conductorLengthMeters,
        int deviceCount = 0)
    {
        if (!double.IsFinite(conductorLengthMeters) || conductorLengthMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(conductorLengthMeters));
        }

        if (deviceCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(deviceCount));
        }

        var requirements = new List<MaterialRequirement>();
        // A zero length adds no conductor entry, and with both inputs zero the list comes back
        // empty. The fourth argument is length times the waste factor, so 50 m at 0.10 gives 5 m.
        if (conductorLengthMeters > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.ConductorMaterialId,
                MeasurementUnit.LinearMeter,
                conductorLengthMeters,
                conductorLengthMeters * Specification.ConductorWasteFactor));
        }

        // Each device draws one device, one box and MountingHardwarePerDevice hardware pieces,
        // none with a waste argument; 3 devices at 2 per device give 3, 3 and 6.
        if (deviceCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.DeviceMaterialId,
                MeasurementUnit.Each,
                deviceCount));
            requirements.Add(new MaterialRequirement(
                Specification.BoxMaterialId,
                MeasurementUnit.Each,
                deviceCount));
            requirements.Add(new MaterialRequirement(
                Specification.MountingHardwareMaterialId,
                MeasurementUnit.Each,
                deviceCount * Specification.MountingHardwarePerDevice));
        }

        return requirements;
    }

    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        return new ElectricalAssembly(ToDefinition(name), templateReference);
    }
}
