/*
 * Contract for analysing a model's plumbing network, with an optional profile.
 */
namespace TordaVel.Validation;

using TordaVel.BuildingModel;

public interface IPlumbingNetworkAnalysisService
{
    PlumbingNetworkReport Analyze(BuildingModelDocument document, PlumbingValidationProfile? profile = null);
}
