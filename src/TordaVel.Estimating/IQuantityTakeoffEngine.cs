/*
 * Builds a quantity takeoff report from a request asynchronously, and supports cancellation.
 */
namespace TordaVel.Estimating;

public interface IQuantityTakeoffEngine
{
    Task<QuantityTakeoffReport> GenerateAsync(
        QuantityTakeoffRequest request,
        CancellationToken cancellationToken = default);
}
