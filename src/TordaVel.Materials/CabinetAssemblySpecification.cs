/*
 * Holds the material choices for a cabinet assembly and checks them in two stages. The constructor
 * rejects empty ids and a negative hardware count, and Validate later confirms that every chosen
 * id appears in a given material list. The countertop is optional, so both checks skip a null
 * countertop, but an empty one is refused.
 */
namespace TordaVel.Materials;

public sealed record CabinetAssemblySpecification
{
    public CabinetAssemblySpecification(
        Guid caseworkMaterialId,
        Guid hardwareMaterialId,
        Guid? countertopMaterialId = null,
        int hardwareCountPerCabinet = 4)
    {
        if (caseworkMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A casework material is required.", nameof(caseworkMaterialId));
        }

        if (hardwareMaterialId == Guid.Empty)
        {
            throw new ArgumentException("A hardware material is required.", nameof(hardwareMaterialId));
        }

        // A null countertop passes this test because a null Guid? does not equal Guid.Empty; only
        // an explicitly empty countertop id is rejected.
        if (countertopMaterialId == Guid.Empty)
        {
            throw new ArgumentException("Countertop material cannot be empty.", nameof(countertopMaterialId));
        }

        if (hardwareCountPerCabinet < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hardwareCountPerCabinet));
        }

        CaseworkMaterialId = caseworkMaterialId;
        HardwareMaterialId = hardwareMaterialId;
        CountertopMaterialId = countertopMaterialId;
        HardwareCountPerCabinet = hardwareCountPerCabinet;
    }

    public Guid CaseworkMaterialId { get; }

    public Guid HardwareMaterialId { get; }

    public Guid? CountertopMaterialId { get; }

    public int HardwareCountPerCabinet { get; }

    internal void Validate(IReadOnlyList<MaterialDefinition> materials)
    {
        var materialIds = materials.Select(material => material.Id).ToHashSet();
        // The countertop id joins the casework and hardware ids only when it has a value, so a
        // cabinet with no countertop never fails on it.
        foreach (var materialId in new[] { CaseworkMaterialId, HardwareMaterialId }.Concat(CountertopMaterialId is { } countertopMaterialId ? [countertopMaterialId] : []))
        {
            if (!materialIds.Contains(materialId))
            {
                throw new ArgumentException($"Cabinet assembly material '{materialId}' is not in the material list.");
            }
        }
    }
}
