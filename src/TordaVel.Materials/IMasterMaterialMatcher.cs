/*
 * Async contract that finds the master material corresponding to a supplier's material definition,
 * or null when none corresponds.
 */
namespace TordaVel.Materials;

public interface IMasterMaterialMatcher
{
    Task<MasterMaterialDefinition?> MatchAsync(
        MaterialDefinition supplierMaterial,
        CancellationToken cancellationToken = default);
}
