/*
 * Contract that turns an assembly id and its construction definition into a material assembly
 * conversion.
 */
namespace TordaVel.Materials;

public interface IConstructionAssemblyMasterMaterialAdapter
{
    MaterialAssemblyConversion Convert(
        Guid assemblyId,
        ConstructionAssemblyDefinition definition);
}
