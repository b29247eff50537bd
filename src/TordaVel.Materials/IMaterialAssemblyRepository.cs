/*
 * Persistence contract for material assemblies and their components. It finds an assembly by id,
 * upserts an assembly together with a component list in one call, searches by an optional text
 * query, and lists one assembly's components separately.
 */
namespace TordaVel.Materials;

public interface IMaterialAssemblyRepository
{
    Task<MaterialAssemblyDefinition> FindAsync(
        Guid assemblyId,
        CancellationToken cancellationToken = default);

    Task UpsertAsync(
        MaterialAssemblyDefinition assembly,
        IReadOnlyList<MaterialAssemblyComponent> components,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MaterialAssemblyDefinition>> SearchAsync(
        string? query = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MaterialAssemblyComponent>> ListComponentsAsync(
        Guid assemblyId,
        CancellationToken cancellationToken = default);
}
