/*
 * Takes a takeoff report and a material catalog, and returns a takeoff report with its materials
 * resolved.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public interface IMaterialResolver
{
    QuantityTakeoffReport ResolveMaterials(
        QuantityTakeoffReport report,
        IEnumerable<MaterialDefinition> materialCatalog);
}
