/*
 * Finds the construction assembly for a building element, and the nullable result allows an
 * element to have none.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public interface IAssemblyResolver
{
    Task<ConstructionAssembly?> ResolveAsync(BuildingElement element, CancellationToken cancellationToken = default);
}
