/*
 * Wraps an assembly definition as an HVAC assembly and converts a duct length and five item counts
 * into material requirements. The constructor pulls the HVAC specification from the base assembly,
 * throws if none is present and has it validate itself against the assembly's materials before any
 * calculation. The calculation checks all inputs first, then adds one requirement per non-zero
 * input in a fixed order: duct, fittings, registers, equipment, controls, supports.
 */
namespace TordaVel.Materials;

public sealed class HvacAssembly : ConstructionAssembly
{
    public HvacAssembly(
        ConstructionAssemblyDefinition definition,
        AssemblyTemplateReference? template = null)
        : base(definition, ConstructionAssemblyType.Hvac, template)
    {
        Specification = HvacSpecification
            ?? throw new ArgumentException("HVAC assemblies require an HVAC specification.", nameof(definition));
        Specification.Validate(Materials);
    }

    public HvacAssemblySpecification Specification { get; }

    public IReadOnlyList<MaterialRequirement> CalculateHvacMaterialRequirements(
        double ductLengthMeters,
        int fittingCount = 0,
        int registerCount = 0,
        int equipmentCount = 0,
        int controlCount = 0,
        int supportCount = 0)
    {
        // All inputs are checked before any requirement is built, so a bad count anywhere throws
        // without returning a partial list.
        if (!double.IsFinite(ductLengthMeters) || ductLengthMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(ductLengthMeters));
        }

        if (fittingCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fittingCount));
        }

        if (registerCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(registerCount));
        }

        if (equipmentCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(equipmentCount));
        }

        if (controlCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(controlCount));
        }

        if (supportCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(supportCount));
        }

        var requirements = new List<MaterialRequirement>();
        // Duct length is multiplied by its waste factor to give the fourth argument, so 20 m at a
        // factor of 0.10 yields 2 m. A zero length contributes no entry.
        if (ductLengthMeters > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.DuctMaterialId,
                MeasurementUnit.LinearMeter,
                ductLengthMeters,
                ductLengthMeters * Specification.DuctWasteFactor));
        }

        if (fittingCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.FittingMaterialId,
                MeasurementUnit.Each,
                fittingCount,
                fittingCount * Specification.FittingWasteFactor));
        }

        if (registerCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.RegisterMaterialId,
                MeasurementUnit.Each,
                registerCount,
                registerCount * Specification.RegisterWasteFactor));
        }

        // Equipment and controls are passed without a waste argument, unlike fittings, registers
        // and supports, each of which is multiplied by its own factor.
        if (equipmentCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.EquipmentMaterialId,
                MeasurementUnit.Each,
                equipmentCount));
        }

        if (controlCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.ControlMaterialId,
                MeasurementUnit.Each,
                controlCount));
        }

        if (supportCount > 0)
        {
            requirements.Add(new MaterialRequirement(
                Specification.SupportMaterialId,
                MeasurementUnit.Each,
                supportCount,
                supportCount * Specification.SupportWasteFactor));
        }

        return requirements;
    }

    /// <summary>
    /// Builds a new HVAC assembly from ToDefinition(name) and the template reference, so the
    /// specification lookup and material check run again for the copy.
    /// </summary>
    internal override ConstructionAssembly Recreate(
        string name,
        AssemblyTemplateReference templateReference)
    {
        return new HvacAssembly(ToDefinition(name), templateReference);
    }
}
