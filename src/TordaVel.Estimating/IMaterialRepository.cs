/*
 * Lists every material definition asynchronously as a read-only collection, with optional
 * cancellation.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public interface IMaterialRepository
{
    Task<IReadOnlyCollection<MaterialDefinition>> ListAsync(CancellationToken cancellationToken = default);
}
