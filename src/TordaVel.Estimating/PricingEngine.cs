/*
 * PricingEngine turns each takeoff line into an estimate line. It takes the unit cost from a
 * scenario override, the catalog by id, the catalog by SKU, or the line's own cost, in that order,
 * and adds scenario labor, equipment and extra waste. Lines with no cost go to an unpriced list.
 * EstimateReportEngine then totals the priced lines per trade, per room and overall. For room
 * totals, each line is cut down to the sources in that room and its amounts are prorated.
 */
using TordaVel.BuildingModel;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed class PricingEngine : IPricingEngine
{
    public PricingResult Price(
        QuantityTakeoffReport takeoff,
        IEnumerable<MaterialDefinition> materialCatalog,
        PricingScenario scenario)
    {
        ArgumentNullException.ThrowIfNull(takeoff);
        ArgumentNullException.ThrowIfNull(materialCatalog);
        ArgumentNullException.ThrowIfNull(scenario);

        // Currencies are compared ignoring case; any mismatch stops pricing before any line is
        // processed.
        EnsureCurrency(takeoff.CurrencyCode, scenario.CurrencyCode);

        var materials = materialCatalog.ToArray();
        // Catalog ids must be unique or building this dictionary throws. Duplicate SKUs differing
        // only in case keep the first material.
        var materialById = materials.ToDictionary(material => material.Id);
        var materialBySku = materials.GroupBy(material => material.Sku, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var lines = new List<EstimateLine>();
        var unpriced = new List<QuantityTakeoffLine>();
        foreach (var line in takeoff.Lines)
        {
            if (!TryResolveMaterialUnitCost(line, materialById, materialBySku, scenario, out var unitCost))
            {
                unpriced.Add(line);
                continue;
            }

            // Categories without a labor or equipment rate cost nothing for that component rather
            // than leaving the line unpriced.
            var laborUnitCost = scenario.ResolveLaborUnitCost(line.Category, line.Unit) ?? 0m;
            var equipmentUnitCost = scenario.ResolveEquipmentUnitCost(line.Category, line.Unit) ?? 0m;
            // Example: base 100, takeoff waste 5 and scenario factor 0.1 give extra waste 10,
            // total waste 15 and quantity 115.
            var additionalWasteQuantity = line.BaseQuantity * scenario.ResolveAdditionalWasteFactor(line.Category);
            var wasteQuantity = line.WasteQuantity + additionalWasteQuantity;
            var quantity = line.BaseQuantity + wasteQuantity;
            // Each cost is the full quantity, waste included, times its unit rate; e.g. 115 at
            // 4.50 gives material cost 517.50.
            lines.Add(new EstimateLine(
                line.Category,
                EstimateTradeClassifier.ResolveTrade(line.Category),
                line.MaterialId,
                line.MaterialSku,
                line.Description,
                line.Unit,
                quantity,
                wasteQuantity,
                unitCost,
                laborUnitCost,
                equipmentUnitCost,
                (decimal)quantity * unitCost,
                (decimal)quantity * laborUnitCost,
                (decimal)quantity * equipmentUnitCost,
                line.Sources));
        }

        return new PricingResult(lines, unpriced);
    }

    /// <summary>
    /// Returns true with the first cost found in this order: scenario override, catalog by id,
    /// catalog by SKU, the line's own UnitCost. A catalog entry whose unit cannot be converted
    /// falls through to the next source instead of failing.
    /// </summary>
    private static bool TryResolveMaterialUnitCost(
        QuantityTakeoffLine line,
        IReadOnlyDictionary<Guid, MaterialDefinition> materialById,
        IReadOnlyDictionary<string, MaterialDefinition> materialBySku,
        PricingScenario scenario,
        out decimal unitCost)
    {
        unitCost = default;
        var scenarioOverrideUnitCost = scenario.ResolveMaterialOverride(line.MaterialId, line.MaterialSku, line.Unit);
        if (scenarioOverrideUnitCost.HasValue)
        {
            unitCost = scenarioOverrideUnitCost.Value;
            return true;
        }

        // An id that is present but whose material has an unconvertible unit still lets the SKU
        // lookup try.
        if (line.MaterialId is not null
            && materialById.TryGetValue(line.MaterialId.Value, out var material)
            && TryConvertMaterialCost(material, line.Unit, out unitCost))
        {
            return true;
        }

        if (materialBySku.TryGetValue(line.MaterialSku, out var skuMaterial)
            && TryConvertMaterialCost(skuMaterial, line.Unit, out unitCost))
        {
            return true;
        }

        // The takeoff line's own cost is used only when no override or catalog entry applies.
        if (line.UnitCost is not null)
        {
            unitCost = line.UnitCost.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A compatible unit uses the catalog cost directly. Otherwise a coverage in exactly the line's
    /// unit divides the price by the covered quantity; e.g. 30.00 per bag covering 5 square metres
    /// gives 6.00 per square metre.
    /// </summary>
    private static bool TryConvertMaterialCost(MaterialDefinition material, MeasurementUnit unit, out decimal unitCost)
    {
        unitCost = default;
        if (MeasurementUnitCompatibility.Matches(material.Unit, unit))
        {
            unitCost = material.UnitCost;
            return true;
        }

        if (material.Coverage is not null && material.Coverage.Unit == unit)
        {
            unitCost = material.UnitCost / (decimal)material.Coverage.Quantity;
            return true;
        }

        return false;
    }

    private static void EnsureCurrency(string takeoffCurrency, string scenarioCurrency)
    {
        if (!string.Equals(takeoffCurrency, scenarioCurrency, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Estimate scenario currency must match takeoff currency.");
        }
    }
}

/// <summary>
/// Builds the report from priced lines only; unpriced lines are passed through untotalled.
/// </summary>
public sealed class EstimateReportEngine : IEstimateReportEngine
{
    public EstimateReport CreateReport(EstimateRequest request, PricingResult pricing, DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(pricing);

        var elements = request.Elements.ToArray();
        var rooms = request.Rooms.ToArray();
        var scenario = request.Scenario;

        var lines = pricing.Lines.ToArray();
        // Trades are grouped and sorted ignoring case; each group is named by the first spelling
        // met.
        var tradeTotals = lines
            .GroupBy(line => line.Trade, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new EstimateTradeTotal(group.Key, EstimateTotals.Calculate(group, scenario)))
            .ToArray();
        var roomTotals = CalculateRoomTotals(lines, rooms, elements, scenario);

        return new EstimateReport(
            scenario.Name,
            scenario.CurrencyCode,
            createdAt,
            lines,
            tradeTotals,
            roomTotals,
            EstimateTotals.Calculate(lines, scenario),
            pricing.UnpricedLines);
    }

    /// <summary>
    /// Returns one total per room, ordered by number then name. Rooms with no matching sources
    /// still get a total, computed over an empty line set.
    /// </summary>
    private static EstimateRoomTotal[] CalculateRoomTotals(
        IReadOnlyCollection<EstimateLine> lines,
        IReadOnlyCollection<Room> rooms,
        IReadOnlyCollection<BuildingModel.BuildingElement> elements,
        PricingScenario scenario)
    {
        // Openings carry their host wall in HostWallId; a source on an opening
        // is attributed to a room through that host wall.
        var hostedOpeningToWall = elements
            .OfType<WallOpening>()
            .ToDictionary(opening => opening.Id, opening => opening.HostWallId);

        // A floor is attributed to a room only when the walls it was derived
        // from (its DerivedFrom dependencies) exactly match the room's
        // boundary walls.
        var roomDerivedFloorWalls = elements
            .OfType<FloorElement>()
            .ToDictionary(
                floor => floor.Id,
                floor => floor.Dependencies
                    .Where(dependency => dependency.Kind == DependencyKind.DerivedFrom)
                    .Select(dependency => dependency.TargetElementId)
                    .ToHashSet());

        return rooms
            .OrderBy(room => room.Number, StringComparer.OrdinalIgnoreCase)
            .ThenBy(room => room.Name, StringComparer.OrdinalIgnoreCase)
            .Select(room =>
            {
                // A wall bounding two rooms appears in both sets, so its lines count toward both
                // rooms.
                var boundaryIds = room.Boundaries.Select(boundary => boundary.WallId).ToHashSet();
                var roomLines = lines
                    .Select(line =>
                    {
                        // Keeps only the line's sources that lie in this room: boundary walls,
                        // openings hosted on them, or floors derived from exactly these walls.
                        var roomSources = line.Sources.Where(source =>
                        {
                            if (boundaryIds.Contains(source.ElementId))
                            {
                                return true;
                            }

                            if (hostedOpeningToWall.TryGetValue(source.ElementId, out var hostWallId)
                                && boundaryIds.Contains(hostWallId))
                            {
                                return true;
                            }

                            return roomDerivedFloorWalls.TryGetValue(source.ElementId, out var sourceWalls)
                                && sourceWalls.SetEquals(boundaryIds);
                        }).ToArray();
                        // Lines with no source in this room are dropped from the room's totals.
                        if (roomSources.Length == 0)
                        {
                            return null;
                        }

                        // A line can aggregate sources across multiple rooms when
                        // material is shared. Prorate quantity, material, labor, and
                        // equipment cost by the room's share of the source quantity.
                        var totalSourceQuantity = line.Sources.Sum(source => source.BaseQuantity + source.WasteQuantity);
                        var roomSourceQuantity = roomSources.Sum(source => source.BaseQuantity + source.WasteQuantity);
                        // Example: sources of 60 and 40 with the room owning 40 give fraction 0.4,
                        // so quantity 115 becomes 46 and material cost 517.50 becomes 207.00. A
                        // zero source total assigns the whole line to the room.
                        var sourceFraction = totalSourceQuantity > 0 ? roomSourceQuantity / totalSourceQuantity : 1;
                        return line with
                        {
                            Quantity = line.Quantity * sourceFraction,
                            WasteQuantity = line.WasteQuantity * sourceFraction,
                            MaterialCost = line.MaterialCost * (decimal)sourceFraction,
                            LaborCost = line.LaborCost * (decimal)sourceFraction,
                            EquipmentCost = line.EquipmentCost * (decimal)sourceFraction,
                            Sources = roomSources
                        };
                    })
                    .Where(line => line is not null)
                    .Cast<EstimateLine>()
                    .ToArray();

                // The scenario is passed so room totals are computed the same way as trade and
                // overall totals.
                return new EstimateRoomTotal(
                    room.Id,
                    room.Name,
                    EstimateTotals.Calculate(roomLines, scenario));
            })
            .ToArray();
    }
}
