/*
 * Contract for analysing a model's heating and ventilation network, with an optional profile.
 */
namespace TordaVel.Validation;

using TordaVel.BuildingModel;

public interface IHvacSystemAnalysisService
{
    HvacSystemAnalysisReport Analyze(BuildingModelDocument document, HvacValidationProfile? profile = null);
}
