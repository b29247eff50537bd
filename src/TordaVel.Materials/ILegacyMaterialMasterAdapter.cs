/*
 * Synchronous contract that maps one MaterialDefinition to a MasterMaterialDefinition.
 */
namespace TordaVel.Materials;

public interface ILegacyMaterialMasterAdapter
{
    MasterMaterialDefinition ToMasterMaterial(MaterialDefinition material);
}
