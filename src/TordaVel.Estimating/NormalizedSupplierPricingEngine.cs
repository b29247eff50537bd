/*
 * Prices a takeoff by first running the catalog-based PricingEngine on every line, then deciding
 * each line again in takeoff order. A scenario override keeps the fallback's priced line. Without
 * one, the cheapest unit-compatible supplier mapping for the line's master material wins.
 * Otherwise the line's fallback result is reused, priced or unpriced. Fallback results are matched
 * back to takeoff lines by a text signature, in takeoff order. Repository calls are asynchronous,
 * but this engine blocks on them once per line.
 */
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed class NormalizedSupplierPricingEngine : IPricingEngine
{
    private readonly IMasterMaterialRepository _masterMaterialRepository;
    private readonly ISupplierMaterialMappingRepository _supplierMappingRepository;
    private readonly PricingEngine _fallbackPricingEngine;

    public NormalizedSupplierPricingEngine(
        IMasterMaterialRepository masterMaterialRepository,
        ISupplierMaterialMappingRepository supplierMappingRepository)
    {
        _masterMaterialRepository = masterMaterialRepository;
        _supplierMappingRepository = supplierMappingRepository;
        _fallbackPricingEngine = new PricingEngine();
    }

    public PricingResult Price(QuantityTakeoffReport takeoff, IEnumerable<MaterialDefinition> materialCatalog, PricingScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(takeoff);
        ArgumentNullException.ThrowIfNull(materialCatalog);
        ArgumentNullException.ThrowIfNull(scenario);

        // The fallback runs even when supplier prices will replace it, so its currency check
        // applies and a mismatch throws before any supplier lookup.
        var fallbackResult = _fallbackPricingEngine.Price(takeoff, materialCatalog, scenario);
        // With no lines there is nothing to re-price, so the fallback result is returned as is.
        if (takeoff.Lines.Count == 0)
        {
            return fallbackResult;
        }

        // Several lines may share a signature; each takeoff line takes the next fallback line of
        // its signature, so it keeps its own quantity.
        var pricedLinesBySignature = fallbackResult.Lines
            .GroupBy(LineSignature)
            .ToDictionary(group => group.Key, group => new Queue<EstimateLine>(group));
        var unpricedLinesBySignature = fallbackResult.UnpricedLines
            .GroupBy(LineSignature)
            .ToDictionary(group => group.Key, group => new Queue<QuantityTakeoffLine>(group));

        var pricedLines = new List<EstimateLine>();
        var unpricedLines = new List<QuantityTakeoffLine>();

        foreach (var line in takeoff.Lines)
        {
            var signature = LineSignature(line);
            var fallbackPricedLine = NextLine(pricedLinesBySignature, signature);
            var fallbackUnpricedLine = NextLine(unpricedLinesBySignature, signature);

            // Preserve an explicit scenario override when it exists (this remains the highest precedence UnitCost source).
            var scenarioOverride = scenario.ResolveMaterialOverride(line.MaterialId, line.MaterialSku, line.Unit);
            // The fallback checks overrides first and prices every line that has one, so this
            // lookup finds the override-priced line.
            if (scenarioOverride.HasValue && fallbackPricedLine is not null)
            {
                pricedLines.Add(fallbackPricedLine);
                continue;
            }

            // Normalized supplier mapping is evaluated before the fallback material catalog.
            var supplierPrice = ResolveSupplierPrice(line, scenario.SupplierId);
            if (supplierPrice is not null)
            {
                pricedLines.Add(CreateEstimateLine(line, supplierPrice, scenario));
                continue;
            }

            if (fallbackPricedLine is not null)
            {
                pricedLines.Add(fallbackPricedLine);
                continue;
            }

            if (fallbackUnpricedLine is not null)
            {
                unpricedLines.Add(fallbackUnpricedLine);
                continue;
            }

            // Reached only when neither fallback list holds the signature; the raw takeoff line is
            // then reported as unpriced.
            unpricedLines.Add(line);
        }

        return new PricingResult(pricedLines, unpricedLines);
    }

    private static T? NextLine<T>(Dictionary<string, Queue<T>> linesBySignature, string signature)
        where T : class =>
        linesBySignature.TryGetValue(signature, out var lines) && lines.TryDequeue(out var next) ? next : null;

    private SupplierUnitPrice? ResolveSupplierPrice(QuantityTakeoffLine line, Guid? supplierId)
    {
        var masterMaterial = ResolveMasterMaterial(line);
        if (masterMaterial is null)
        {
            return null;
        }

        // Mappings are filtered to the scenario's supplier and to units compatible with the line,
        // then ranked by per-unit cost. Equal costs are ordered by supplier SKU, ignoring case, so
        // the choice is repeatable. The result is null when no mapping survives.
        var mappings = _supplierMappingRepository.ListByMasterMaterialAsync(masterMaterial.MaterialId).GetAwaiter().GetResult();
        return mappings
            .Where(mapping => !supplierId.HasValue || mapping.SupplierId == supplierId.Value)
            .Select(mapping => TryConvertMappingPrice(mapping, line.Unit))
            .Where(price => price is not null)
            .Cast<SupplierUnitPrice>()
            .OrderBy(price => price.UnitCost)
            .ThenBy(price => price.Mapping.SupplierSku, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }

    /// <summary>
    /// Lookup by MaterialId comes first. The SKU is then tried as a material number, and it is also
    /// used when the id is set but not found.
    /// </summary>
    private MasterMaterialDefinition? ResolveMasterMaterial(QuantityTakeoffLine line)
    {
        if (line.MaterialId is { } materialId)
        {
            var byId = _masterMaterialRepository.FindByIdAsync(materialId).GetAwaiter().GetResult();
            if (byId is not null)
            {
                return byId;
            }
        }

        if (!string.IsNullOrWhiteSpace(line.MaterialSku))
        {
            return _masterMaterialRepository.FindByMaterialNumberAsync(line.MaterialSku).GetAwaiter().GetResult();
        }

        return null;
    }

    private static SupplierUnitPrice? TryConvertMappingPrice(SupplierMaterialMapping mapping, MeasurementUnit unit)
    {
        if (!MeasurementUnitCompatibility.Matches(mapping.PackageUnit, unit))
        {
            return null;
        }

        // Converts a package price to a per-unit price, e.g. 45.00 for a package of 10 gives 4.50.
        var unitCost = mapping.UnitPrice / (decimal)mapping.PackageQuantity;
        return new SupplierUnitPrice(mapping, unitCost);
    }

    /// <summary>
    /// Uses the same labor, equipment and waste arithmetic as PricingEngine. The SKU is replaced by
    /// the supplier SKU, and a missing MaterialId is filled from the mapping's master material.
    /// </summary>
    private static EstimateLine CreateEstimateLine(QuantityTakeoffLine line, SupplierUnitPrice supplierPrice, PricingScenario scenario)
    {
        var laborUnitCost = scenario.ResolveLaborUnitCost(line.Category, line.Unit) ?? 0m;
        var equipmentUnitCost = scenario.ResolveEquipmentUnitCost(line.Category, line.Unit) ?? 0m;
        var additionalWasteQuantity = line.BaseQuantity * scenario.ResolveAdditionalWasteFactor(line.Category);
        var wasteQuantity = line.WasteQuantity + additionalWasteQuantity;
        var quantity = line.BaseQuantity + wasteQuantity;

        return new EstimateLine(
            line.Category,
            EstimateTradeClassifier.ResolveTrade(line.Category),
            line.MaterialId ?? supplierPrice.Mapping.MasterMaterialId,
            supplierPrice.Mapping.SupplierSku,
            line.Description,
            line.Unit,
            quantity,
            wasteQuantity,
            supplierPrice.UnitCost,
            laborUnitCost,
            equipmentUnitCost,
            (decimal)quantity * supplierPrice.UnitCost,
            (decimal)quantity * laborUnitCost,
            (decimal)quantity * equipmentUnitCost,
            line.Sources);
    }

    /// <summary>
    /// Both overloads build the identical format, so a fallback EstimateLine and its source takeoff
    /// line produce the same key.
    /// </summary>
    private static string LineSignature(EstimateLine line)
        => $"{line.Category}|{line.MaterialId}|{line.MaterialSku}|{line.Description}|{line.Unit}";

    private static string LineSignature(QuantityTakeoffLine line)
        => $"{line.Category}|{line.MaterialId}|{line.MaterialSku}|{line.Description}|{line.Unit}";

    private sealed record SupplierUnitPrice(SupplierMaterialMapping Mapping, decimal UnitCost);
}
