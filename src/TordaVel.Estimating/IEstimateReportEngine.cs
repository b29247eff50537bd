/*
 * Builds an estimate report from a request and its pricing, stamped with a creation time that the
 * caller supplies.
 */
namespace TordaVel.Estimating;

public interface IEstimateReportEngine
{
    EstimateReport CreateReport(EstimateRequest request, PricingResult pricing, DateTimeOffset createdAt);
}
