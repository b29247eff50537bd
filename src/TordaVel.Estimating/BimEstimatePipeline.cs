/*
 * Builds an estimate in a fixed order: quantity takeoff from the request's elements, then material
 * matching against the catalog, then pricing under the request's scenario, then a report stamped
 * with the current UTC time. Each stage is an injected interface. The classes here provide a
 * background takeoff, an assembly resolver that reuses the element's own assembly, and a catalog
 * resolver that hands off to a static helper.
 */
namespace TordaVel.Estimating;

public sealed class QuantityTakeoffEngine : IQuantityTakeoffEngine
{
    public Task<QuantityTakeoffReport> GenerateAsync(
        QuantityTakeoffRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Runs the synchronous takeoff on the thread pool. The token can stop it only before the
        // work begins, because Generate itself gets no token.
        return Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A new service is built per call from the request's profile, so concurrent calls
                // never share an instance.
                var service = new QuantityTakeoffService(request.Profile);
                return service.Generate(request.Elements);
            },
            cancellationToken);
    }
}

public sealed class EmbeddedAssemblyResolver : IAssemblyResolver
{
    public Task<TordaVel.Materials.ConstructionAssembly> ResolveAsync(
        TordaVel.BuildingModel.BuildingElement element,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(element);
        cancellationToken.ThrowIfCancellationRequested();
        // No lookup is made: the element's own assembly comes back as an already completed task.
        return Task.FromResult(element.ConstructionAssembly);
    }
}

public sealed class ExistingCatalogMaterialResolver : IMaterialResolver
{
    public QuantityTakeoffReport ResolveMaterials(
        QuantityTakeoffReport report,
        IEnumerable<TordaVel.Materials.MaterialDefinition> materialCatalog) =>
        MaterialCatalogTakeoffResolver.Resolve(report, materialCatalog);
}

public sealed class BimEstimatePipeline : IBimEstimatePipeline
{
    private readonly IQuantityTakeoffEngine takeoffEngine;
    private readonly IMaterialResolver materialResolver;
    private readonly IPricingEngine pricingEngine;
    private readonly IEstimateReportEngine reportEngine;

    public BimEstimatePipeline(
        IQuantityTakeoffEngine takeoffEngine,
        IMaterialResolver materialResolver,
        IPricingEngine pricingEngine,
        IEstimateReportEngine reportEngine)
    {
        this.takeoffEngine = takeoffEngine ?? throw new ArgumentNullException(nameof(takeoffEngine));
        this.materialResolver = materialResolver ?? throw new ArgumentNullException(nameof(materialResolver));
        this.pricingEngine = pricingEngine ?? throw new ArgumentNullException(nameof(pricingEngine));
        this.reportEngine = reportEngine ?? throw new ArgumentNullException(nameof(reportEngine));
    }

    public async Task<EstimateReport> GenerateAsync(
        EstimateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var takeoffRequest = new QuantityTakeoffRequest(request.Elements);
        var report = await takeoffEngine
            .GenerateAsync(takeoffRequest, cancellationToken)
            .ConfigureAwait(false);
        // Pricing takes the report after material matching, not the raw takeoff, together with the
        // same catalog used for matching.
        var withMaterials = materialResolver.ResolveMaterials(report, request.MaterialCatalog);
        var pricing = pricingEngine.Price(
            withMaterials,
            request.MaterialCatalog,
            request.Scenario);
        return reportEngine.CreateReport(request, pricing, DateTimeOffset.UtcNow);
    }
}
