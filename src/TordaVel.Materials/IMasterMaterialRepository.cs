/*
 * Async persistence contract for master materials. Lookups by id or material number return
 * nullable results, add and update take a whole definition, delete returns a bool, and search
 * takes a criteria object. Every member accepts an optional cancellation token.
 */
namespace TordaVel.Materials;

public interface IMasterMaterialRepository
{
    Task<MasterMaterialDefinition?> FindByIdAsync(
        Guid materialId,
        CancellationToken cancellationToken = default);

    Task<MasterMaterialDefinition?> FindByMaterialNumberAsync(
        string materialNumber,
        CancellationToken cancellationToken = default);

    Task AddAsync(
        MasterMaterialDefinition material,
        CancellationToken cancellationToken = default);

    Task UpdateAsync(
        MasterMaterialDefinition material,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        Guid materialId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MasterMaterialDefinition>> SearchAsync(
        MasterMaterialSearchCriteria criteria,
        CancellationToken cancellationToken = default);
}
