/*
 * Holds the six material choices for an HVAC assembly and the waste allowances for four of them.
 * The constructor rejects bad values before it sets anything, so every instance it builds is
 * consistent. It checks that each id is non-empty and that each waste factor lies between 0 and 1.
 * Validate later checks the ids against a supplied material list. Equipment and control materials
 * carry no waste factor.
 */
namespace TordaVel.Materials;

public sealed record HvacAssemblySpecification
{
    public HvacAssemblySpecification(
        Guid ductMaterialId,
        Guid fittingMaterialId,
        Guid registerMaterialId,
        Guid equipmentMaterialId,
        Guid controlMaterialId,
        Guid supportMaterialId,
        double ductWasteFactor = 0.10,
        double fittingWasteFactor = 0.05,
        double registerWasteFactor = 0.02,
        double supportWasteFactor = 0.05)
    {
        // Each check throws before any property is assigned. When several ids are empty, the first
        // in parameter order is the one reported.
        if (ductMaterialId == Guid.Empty)
            throw new ArgumentException("A duct material is required.", nameof(ductMaterialId));
        if (fittingMaterialId == Guid.Empty)
            throw new ArgumentException("A fitting material is required.", nameof(fittingMaterialId));
        if (registerMaterialId == Guid.Empty)
            throw new ArgumentException("A register material is required.", nameof(registerMaterialId));
        if (equipmentMaterialId == Guid.Empty)
            throw new ArgumentException("An equipment material is required.", nameof(equipmentMaterialId));
        if (controlMaterialId == Guid.Empty)
            throw new ArgumentException("A control material is required.", nameof(controlMaterialId));
        if (supportMaterialId == Guid.Empty)
            throw new ArgumentException("A support material is required.", nameof(supportMaterialId));

        // A factor is accepted from 0 to 1 inclusive, so the default 0.10 passes, while 1.5, -0.01
        // or NaN throw with the offending parameter's name.
        ValidateWasteFactor(ductWasteFactor, nameof(ductWasteFactor));
        ValidateWasteFactor(fittingWasteFactor, nameof(fittingWasteFactor));
        ValidateWasteFactor(registerWasteFactor, nameof(registerWasteFactor));
        ValidateWasteFactor(supportWasteFactor, nameof(supportWasteFactor));

        DuctMaterialId = ductMaterialId;
        FittingMaterialId = fittingMaterialId;
        RegisterMaterialId = registerMaterialId;
        EquipmentMaterialId = equipmentMaterialId;
        ControlMaterialId = controlMaterialId;
        SupportMaterialId = supportMaterialId;
        DuctWasteFactor = ductWasteFactor;
        FittingWasteFactor = fittingWasteFactor;
        RegisterWasteFactor = registerWasteFactor;
        SupportWasteFactor = supportWasteFactor;
    }

    public Guid DuctMaterialId { get; }
    public Guid FittingMaterialId { get; }
    public Guid RegisterMaterialId { get; }
    public Guid EquipmentMaterialId { get; }
    public Guid ControlMaterialId { get; }
    public Guid SupportMaterialId { get; }
    public double DuctWasteFactor { get; }
    public double FittingWasteFactor { get; }
    public double RegisterWasteFactor { get; }
    public double SupportWasteFactor { get; }

    /// <summary>
    /// The constructor never sees the material list, so membership is checked here instead. It
    /// throws on the first id not found, in the order duct, fitting, register, equipment, control,
    /// support.
    /// </summary>
    internal void Validate(IReadOnlyList<MaterialDefinition> materials)
    {
        // A hash set keeps each of the six lookups cheap, and duplicate ids in the list simply
        // collapse into one entry.
        var materialIds = materials.Select(material => material.Id).ToHashSet();
        foreach (var materialId in new[]
                 {
                     DuctMaterialId, FittingMaterialId, RegisterMaterialId,
                     EquipmentMaterialId, ControlMaterialId, SupportMaterialId
                 })
        {
            if (!materialIds.Contains(materialId))
                throw new ArgumentException($"HVAC assembly material '{materialId}' is not in the material list.");
        }
    }

    private static void ValidateWasteFactor(double value, string parameterName)
    {
        // IsFinite must come first because NaN fails both range comparisons and would otherwise
        // slip through as valid.
        if (!double.IsFinite(value) || value < 0 || value > 1)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
