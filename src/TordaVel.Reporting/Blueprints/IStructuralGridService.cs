/*
 * Declares the contract for generating a structural grid system from a request.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Reporting.Blueprints;

public interface IStructuralGridService
{
    StructuralGridSystem Generate(StructuralGridGenerationRequest request);
}
