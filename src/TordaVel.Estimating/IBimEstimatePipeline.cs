/*
 * Turns an estimate request into a finished estimate report in one asynchronous call.
 */
namespace TordaVel.Estimating;

public interface IBimEstimatePipeline
{
    Task<EstimateReport> GenerateAsync(EstimateRequest request, CancellationToken cancellationToken = default);
}
