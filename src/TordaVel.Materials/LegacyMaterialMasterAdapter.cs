/*
 * Maps a catalogue MaterialDefinition onto a master material. The id and SKU become the master's
 * id and material number, and the category code and name become its category and sub-category,
 * the reverse of NormalizedMaterialCatalogProjectionService. Price and environmental data have no
 * place in the master catalogue and are dropped.
 */
namespace TordaVel.Materials;

public sealed class LegacyMaterialMasterAdapter : ILegacyMaterialMasterAdapter
{
    public MasterMaterialDefinition ToMasterMaterial(MaterialDefinition material)
    {
        ArgumentNullException.ThrowIfNull(material);

        return new MasterMaterialDefinition(
            material.Id,
            material.Sku,
            material.Category.Code,
            material.Category.Name,
            material.Name,
            material.Description,
            material.Category.Name,
            material.Unit,
            material.Coverage,
            material.DensityKgPerCubicMeter,
            material.WeightKgPerUnit,
            material.WasteFactor,
            material.RValue,
            material.FireRating,
            manufacturer: material.Manufacturer);
    }
}
