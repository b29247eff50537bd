/*
 * Produces an estimate report by running a request through four stages in a fixed order. The
 * takeoff service turns the request's elements into a quantity takeoff report. The material
 * resolver checks that report against the request's material catalog. The pricing engine then
 * prices the resolved report against the same catalog for the request's scenario, and the report
 * engine builds the final report. Each stage consumes the previous stage's output, so the order
 * cannot change. The single-argument constructor supplies default resolver, pricing and report
 * implementations.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

/// <summary>
/// Coordinates the canonical estimating workflow.
/// </summary>
public sealed class EstimateService : IEstimateService
{
    private readonly IQuantityTakeoffService takeoffService;
    private readonly IMaterialResolver materialResolver;
    private readonly IPricingEngine pricingEngine;
    private readonly IEstimateReportEngine reportEngine;

    /// <summary>Initializes the service with an existing quantity takeoff service.</summary>
    /// <param name="takeoffService">Existing service that prices quantity takeoff reports.</param>
    public EstimateService(IQuantityTakeoffService takeoffService)
        : this(takeoffService, new ExistingCatalogMaterialResolver(), new PricingEngine(), new EstimateReportEngine())
    {
    }

    /// <summary>Initializes the service with every dependency supplied explicitly.</summary>
    /// <param name="takeoffService">Service that prices existing quantity takeoff reports.</param>
    /// <param name="materialResolver">Resolver that validates catalog references.</param>
    /// <param name="pricingEngine">Engine that applies scenario multipliers.</param>
    /// <param name="reportEngine">Engine that assembles final reports.</param>
    public EstimateService(
        IQuantityTakeoffService takeoffService,
        IMaterialResolver materialResolver,
        IPricingEngine pricingEngine,
        IEstimateReportEngine reportEngine)
    {
        // Rejecting null dependencies here means Generate can call every stage without checking.
        this.takeoffService = takeoffService ?? throw new ArgumentNullException(nameof(takeoffService));
        this.materialResolver = materialResolver ?? throw new ArgumentNullException(nameof(materialResolver));
        this.pricingEngine = pricingEngine ?? throw new ArgumentNullException(nameof(pricingEngine));
        this.reportEngine = reportEngine ?? throw new ArgumentNullException(nameof(reportEngine));
    }

    /// <summary>Generates a complete estimate from a request.</summary>
    /// <param name="request">Request to process.</param>
    /// <returns>Complete estimate report.</returns>
    public EstimateReport Generate(EstimateRequest request)
    {
        // All request parts are validated before any stage runs, so a bad request fails before any
        // takeoff work is done. Rooms is used only through the request handed to the report
        // engine.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Elements);
        ArgumentNullException.ThrowIfNull(request.Rooms);
        ArgumentNullException.ThrowIfNull(request.MaterialCatalog);
        ArgumentNullException.ThrowIfNull(request.Scenario);

        QuantityTakeoffReport takeoff = takeoffService.Generate(request.Elements);
        // Pricing must receive this resolved report rather than the raw takeoff.
        QuantityTakeoffReport resolvedTakeoff = materialResolver.ResolveMaterials(
            takeoff,
            request.MaterialCatalog);
        PricingResult pricing = pricingEngine.Price(
            resolvedTakeoff,
            request.MaterialCatalog,
            request.Scenario);

        // The timestamp is taken in UTC once pricing has finished.
        return reportEngine.CreateReport(request, pricing, DateTimeOffset.UtcNow);
    }
}
