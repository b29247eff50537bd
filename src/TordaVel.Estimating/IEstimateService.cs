/*
 * Produces an estimate report synchronously from a single estimate request.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

public interface IEstimateService
{
    EstimateReport Generate(EstimateRequest request);
}
