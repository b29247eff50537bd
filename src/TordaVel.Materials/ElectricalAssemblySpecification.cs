/*
 * Holds the four material ids an electrical assembly draws on, plus its hardware count per device
 * and its conductor waste factor. The constructor refuses empty ids, a negative hardware count and
 * a waste factor outside 0 to 1, so every built instance already carries usable numbers. Validate
 * then checks only that the ids exist in a material list supplied by the assembly.
 */
namespace TordaVel.Materials;

public sealed record ElectricalAssemblySpecification
{
    public ElectricalAssemblySpecification(
        Guid conductorMaterialId,
        Guid deviceMaterialId,
        Guid boxMaterialId,
        Guid mountingHardwareMaterialId,
        int mountingHardwarePerDevice = 2,
        double conductorWasteFactor = 0.10)
    {
        if (conductorMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A conductor material is required.", nameof(conductorMaterialId));
        }

        if (deviceMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A device material is required.", nameof(deviceMaterialId));
        }

        if (boxMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A box material is required.", nameof(boxMaterialId));
        }

        if (mountingHardwareMaterialId == Guid.Empty)
        {
            throw new ArgumentException("Mounting hardware is required.", nameof(mountingHardwareMaterialId));
        }

        if (mountingHardwarePerDevice < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(mountingHardwarePerDevice));
        }

        // IsFinite rules out infinities and NaN, which would slip past both comparisons. The
        // bounds are inclusive, so 0 means no conductor waste and 1 makes the waste equal to the
        // whole length.
        if (!double.IsFinite(conductorWasteFactor)
            || conductorWasteFactor < 0
            || conductorWasteFactor > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(conductorWasteFactor));
        }

        ConductorMaterialId = conductorMaterialId;
        DeviceMaterialId = deviceMaterialId;
        BoxMaterialId = boxMaterialId;
        MountingHardwareMaterialId = mountingHardwareMaterialId;
        MountingHardwarePerDevice = mountingHardwarePerDevice;
        ConductorWasteFactor = conductorWasteFactor;
    }

    public Guid ConductorMaterialId { get; }

    public Guid DeviceMaterialId { get; }

    public Guid BoxMaterialId { get; }

    public Guid MountingHardwareMaterialId { get; }

    public int MountingHardwarePerDevice { get; }

    public double ConductorWasteFactor { get; }

    internal void Validate(IReadOnlyList<MaterialDefinition> materials)
    {
        // Duplicate ids in the material list collapse in the set. An empty list makes the
        // conductor id fail first, so the check throws on it before reaching the others.
        var materialIds = materials.Select(material => material.Id).ToHashSet();
        foreach (var materialId in new[]
                 {
                     ConductorMaterialId,
                     DeviceMaterialId,
                     BoxMaterialId,
                     MountingHardwareMaterialId
                 })
        {
            if (!materialIds.Contains(materialId))
            {
                throw new ArgumentException($"Electrical assembly material '{materialId}' is not in the material list.");
            }
        }
    }
}
