/*
 * Read-only contract for assembly templates. It fetches one template by id, or lists templates
 * with an optional assembly-type filter that defaults to null.
 */
namespace TordaVel.Materials;

public interface IConstructionAssemblyTemplateRepository
{
    Task<ConstructionAssemblyTemplate> FindAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ConstructionAssemblyTemplate>> ListAsync(
        ConstructionAssemblyType? assemblyType = null,
        CancellationToken cancellationToken = default);
}
