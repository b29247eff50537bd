/*
 * Async contract that lists the material definitions from a normalized catalog projection.
 */
namespace TordaVel.Materials;

public interface INormalizedMaterialCatalogProjectionService
{
    Task<IReadOnlyCollection<MaterialDefinition>> ListMaterialDefinitionsAsync(
        CancellationToken cancellationToken = default);
}
