/*
 * Fetches one construction assembly by its id, and the nullable result allows for no match.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public interface IAssemblyRepository
{
    Task<ConstructionAssembly?> FindByIdAsync(Guid assemblyId, CancellationToken cancellationToken = default);
}
