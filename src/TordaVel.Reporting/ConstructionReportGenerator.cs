/*
 * Turns one construction report request into a titled, timestamped workbook of report tables.
 * Generate copies the request's elements and rooms once and builds a per-level cost breakdown and
 * the HVAC tables. It then hands those shared inputs to a row of private static builders, one per
 * table. Each builder sorts its source records, projects them into rows and converts lengths,
 * areas, volumes and takeoff quantities through the shared unit helpers at the bottom. Costs are
 * never scaled by a unit factor. The helpers keep no state, so the builders can run in any order
 * and only the list order fixes the table order.
 */
using TordaVel.BuildingModel;
using TordaVel.Estimating;
using TordaVel.Materials;
using TordaVel.Validation;

namespace TordaVel.Reporting;

public sealed partial class ConstructionReportGenerator : IConstructionReportGenerator
{
    /// <summary>
    /// Requires a non-null request and returns a new workbook on every call; table order in the
    /// workbook is exactly the order they are added below.
    /// </summary>
    public ReportWorkbook Generate(ConstructionReportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Element and room sequences are copied to arrays once because almost every table builder
        // enumerates them again, often several times.
        var elements = request.Elements.ToArray();
        var rooms = request.Rooms.ToArray();
        // A null level list is replaced by an empty one here and in the calls below, so the
        // breakdown, HVAC tables and story summary get no level rows instead of failing.
        var levelBreakdown = new LevelCostBreakdownService().Create(
            request.Levels ?? [],
            elements,
            request.QuantityTakeoff,
            request.Estimate);
        // Only the tables of the HVAC result are kept; they are spliced in after the cabinet
        // summary rather than built in the list initializer.
        var hvacReports = new HvacSystemReportGenerator().Generate(new HvacSystemReportRequest(
            elements,
            request.Levels ?? [],
            request.UnitSystem)).Tables;
        // Without an explicit material catalog, the bill of materials falls back to the materials
        // carried by the elements themselves, which can repeat the same SKU many times;
        // BillOfMaterials tolerates that by keeping the first definition per SKU.
        var tables = new List<ReportTable>
        {
            StorySummary(elements, rooms, request.Levels ?? [], request.UnitSystem),
            BillOfMaterials(
                request.QuantityTakeoff,
                request.MaterialCatalog ?? elements.SelectMany(element => element.Materials),
                request.UnitSystem),
            QuantityTakeoff(request.QuantityTakeoff, request.UnitSystem),
            RoomSchedule(rooms, request.UnitSystem),
            DoorSchedule(elements.OfType<Door>(), request.UnitSystem),
            WindowSchedule(elements.OfType<Window>(), request.UnitSystem),
            CostEstimate(request.Estimate),
            FoundationReport(
                request.QuantityTakeoff,
                elements.OfType<FoundationElement>().Select(element => element.Id).ToHashSet(),
                request.UnitSystem),
            RoofReport(
                request.QuantityTakeoff,
                elements.OfType<RoofElement>().Select(element => element.Id).ToHashSet(),
                request.UnitSystem),
            FloorReport(
                request.QuantityTakeoff,
                elements.OfType<FloorElement>().Select(element => element.Id).ToHashSet(),
                request.UnitSystem),
            PlumbingSystemReport(elements.OfType<PlumbingPipe>(), request.UnitSystem),
            PlumbingFixtureSchedule(elements.OfType<PlumbingFixture>(), request.UnitSystem),
            PlumbingMaterialReport(
                request.QuantityTakeoff,
                elements.OfType<PlumbingElement>().Select(element => element.Id).ToHashSet(),
                request.UnitSystem),
            LevelQuantityTakeoff(levelBreakdown, request.UnitSystem),
            LevelCostSummary(levelBreakdown),
            PrefabCabinetCostSummary(request.CabinetCost, request.UnitSystem)
        };
        // The HVAC tables go after the prefab cabinet summary, and the validation and material
        // summary tables always close the workbook.
        tables.AddRange(hvacReports);
        tables.Add(ModelValidation(request.Validation));
        tables.Add(MaterialSummary(request.QuantityTakeoff, request.UnitSystem));

        // The timestamp is taken from the current UTC clock, so two runs on identical input differ
        // in their generation time.
        return new ReportWorkbook("TordaVel Construction Reports", DateTimeOffset.UtcNow, tables);
    }

    /// <summary>
    /// Builds one row per level plus an optional "Unassigned" row, counting each element under its
    /// effective level rather than only its own LevelId.
    /// </summary>
    private static ReportTable StorySummary(
        IReadOnlyCollection<BuildingElement> elements,
        IReadOnlyCollection<Room> rooms,
        IEnumerable<BuildingLevel> levels,
        ReportUnitSystem unitSystem)
    {
        // Levels are ordered by display order, ties broken by elevation and then by name without
        // regard to case.
        var orderedLevels = levels
            .OrderBy(level => level.DisplayOrder)
            .ThenBy(level => level.ElevationMeters)
            .ThenBy(level => level.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // ToDictionary throws if two elements share an Id, so element ids must be unique for this
        // table to build.
        var elementMap = elements.ToDictionary(element => element.Id);
        // Each element is paired with its resolved level once, so the per-level filters below do
        // not resolve hosts again for every level.
        var itemsByEffectiveLevel = elements
            .Select(element => (Element: element, LevelId: EffectiveLevelId(element, elementMap)))
            .ToArray();
        var rows = new List<ReportRow>();
        foreach (var level in orderedLevels)
        {
            rows.Add(StorySummaryRow(
                level.Name,
                level.LevelType.ToString(),
                Length(level.ElevationMeters, unitSystem),
                Length(level.FloorToFloorHeightMeters, unitSystem),
                Length(level.DefaultWallHeightMeters, unitSystem),
                itemsByEffectiveLevel.Where(item => item.LevelId == level.Id).Select(item => item.Element).ToArray(),
                rooms.Where(room => room.LevelId == level.Id).ToArray(),
                unitSystem));
        }

        // Elements whose level cannot be resolved even through a host wall land here.
        var unassignedElements = itemsByEffectiveLevel
            .Where(item => !item.LevelId.HasValue)
            .Select(item => item.Element)
            .ToArray();
        var unassignedRooms = rooms.Where(room => !room.LevelId.HasValue).ToArray();
        // The Unassigned row is added only when something actually lacks a level, so a fully
        // assigned model has exactly one row per level.
        if (unassignedElements.Length > 0 || unassignedRooms.Length > 0)
        {
            // Null elevation and heights leave those cells empty for the Unassigned row.
            rows.Add(StorySummaryRow("Unassigned", "Unassigned", null, null, null,
                unassignedElements, unassignedRooms, unitSystem));
        }

        return new ReportTable("Story Summary",
            [
                "Level", "Type", $"Elevation ({LengthLabel(unitSystem)})",
                $"Floor-To-Floor ({LengthLabel(unitSystem)})",
                $"Default Wall Height ({LengthLabel(unitSystem)})", "Rooms",
                $"Room Area ({AreaLabel(unitSystem)})", "Elements", "Walls", "Doors", "Windows",
                "Electrical", "Plumbing", "Vertical Connectors"
            ],
            rows);
    }

    /// <summary>
    /// Room areas are summed in square meters first and then converted, so the imperial figure is
    /// the converted total, not a sum of rounded parts.
    /// </summary>
    private static ReportRow StorySummaryRow(
        string levelName,
        string levelType,
        double? elevation,
        double? floorToFloor,
        double? wallHeight,
        IReadOnlyCollection<BuildingElement> elements,
        IReadOnlyCollection<Room> rooms,
        ReportUnitSystem unitSystem)
        => ReportRow.FromValues(
            levelName,
            levelType,
            elevation,
            floorToFloor,
            wallHeight,
            rooms.Count,
            Area(rooms.Sum(room => room.Area), unitSystem),
            elements.Count,
            elements.OfType<Wall>().Count(),
            elements.OfType<Door>().Count(),
            elements.OfType<Window>().Count(),
            elements.OfType<ElectricalElement>().Count(),
            elements.OfType<PlumbingElement>().Count(),
            elements.OfType<VerticalConnectorElement>().Count());

    /// <summary>
    /// Resolves the level an element belongs to: its own LevelId wins, otherwise a door or window
    /// takes its host wall's level and a wall-mounted electrical device takes its placement's host
    /// wall level. For example, a window with no LevelId hosted on a wall on level A reports level
    /// A. The lookup goes only one step, so a host wall without a level yields null.
    /// </summary>
    private static Guid? EffectiveLevelId(
        BuildingElement element,
        IReadOnlyDictionary<Guid, BuildingElement> elements)
    {
        if (element.LevelId is { } levelId)
        {
            return levelId;
        }

        // A host wall id missing from the element map falls through to the next checks and finally
        // to null.
        if (element is WallOpening opening
            && elements.TryGetValue(opening.HostWallId, out var host))
        {
            return host.LevelId;
        }

        // Placement may be null and HostWallId may be unset; either case skips this branch.
        if (element is ElectricalDevice electricalDevice
            && electricalDevice.Placement?.HostWallId is { } hostWallId
            && elements.TryGetValue(hostWallId, out var electricalHost))
        {
            return electricalHost.LevelId;
        }

        return null;
    }

    /// <summary>
    /// Converts the takeoff quantities per level into the chosen unit system, while material cost
    /// is passed through unchanged because a unit factor must not scale money.
    /// </summary>
    private static ReportTable LevelQuantityTakeoff(
        LevelCostBreakdownReport breakdown,
        ReportUnitSystem unitSystem)
        => new("Level Quantity Takeoff",
            ["Level", "Category", "SKU", "Description", "Unit", "Base Quantity", "Waste", "Total", "Material Cost"],
            breakdown.Quantities.Select(line =>
            {
                // The same factor is applied to base, waste and total so that total still equals
                // base plus waste after conversion.
                var (unit, factor) = Convert(line.Unit, unitSystem);
                return ReportRow.FromValues(
                    line.LevelName,
                    line.Category,
                    line.MaterialSku,
                    line.Description,
                    unit,
                    line.BaseQuantity * factor,
                    line.WasteQuantity * factor,
                    line.TotalQuantity * factor,
                    line.MaterialCost);
            }).ToArray());

    /// <summary>
    /// Lists each level's cost totals as given by the breakdown; every row carries the breakdown's
    /// single currency code.
    /// </summary>
    private static ReportTable LevelCostSummary(LevelCostBreakdownReport breakdown)
        => new("Level Cost Summary",
            ["Level", "Elements", "Material", "Labor", "Equipment", "Sales Tax", "Markup", "Profit", "Total", "Currency"],
            breakdown.Estimates.Select(level => ReportRow.FromValues(
                level.LevelName,
                level.ElementCount,
                level.Total.MaterialCost,
                level.Total.LaborCost,
                level.Total.EquipmentCost,
                level.Total.SalesTax,
                level.Total.Markup,
                level.Total.Profit,
                level.Total.Total,
                breakdown.CurrencyCode)).ToArray());

    /// <summary>
    /// With a null report this still returns one row, the total row, with an empty supplier name
    /// and an empty total cell.
    /// </summary>
    private static ReportTable PrefabCabinetCostSummary(
        CabinetCostReport? report,
        ReportUnitSystem unitSystem)
        => new("Prefab Cabinet Cost Summary",
        [
            "Supplier", "Cabinet", "Type", $"Width ({LengthLabel(unitSystem)})",
            $"Depth ({LengthLabel(unitSystem)})", $"Height ({LengthLabel(unitSystem)})", "Supplier SKU",
            "Supplier Description", "Unit Cost", "Total", "Status"
        ],
        (report?.Lines ?? [])
            .OrderBy(line => line.CabinetType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(line => line.CabinetName, StringComparer.OrdinalIgnoreCase)
            .Select(line => ReportRow.FromValues(
                report?.SupplierName ?? string.Empty,
                line.CabinetName,
                line.CabinetType,
                Length(line.WidthMeters, unitSystem),
                Length(line.DepthMeters, unitSystem),
                Length(line.HeightMeters, unitSystem),
                line.SupplierSku,
                line.SupplierDescription,
                line.UnitCost,
                line.TotalCost,
                line.MatchStatus))
            .Append(ReportRow.FromValues(
                report?.SupplierName ?? string.Empty,
                "Cabinet Total",
                string.Empty,
                null,
                null,
                null,
                string.Empty,
                string.Empty,
                null,
                report?.Total,
                string.Empty))
            .ToArray());

    /// <summary>
    /// A null validation report produces a table with headers and no rows.
    /// </summary>
    private static ReportTable ModelValidation(ValidationReport? validation)
        => new("Model Validation",
            ["Level", "Severity", "Code", "Message", "Recommendation", "Element ID", "Rule", "Profile"],
            (validation?.Issues ?? [])
                .OrderBy(issue => issue.LevelName, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(issue => issue.Severity)
                .ThenBy(issue => issue.Code, StringComparer.OrdinalIgnoreCase)
                .Select(issue => ReportRow.FromValues(
                    issue.LevelName ?? "Project",
                    issue.Severity,
                    issue.Code,
                    issue.Message,
                    issue.Recommendation ?? string.Empty,
                    issue.ElementId?.ToString() ?? string.Empty,
                    issue.RuleId ?? string.Empty,
                    issue.ProfileId ?? validation?.ProfileId ?? string.Empty))
                .ToArray());

    /// <summary>
    /// Produces one row per SKU, matched case-insensitively, with the catalog supplying
    /// description, manufacturer and category when it knows the SKU and the takeoff line filling in
    /// otherwise.
    /// </summary>
    private static ReportTable BillOfMaterials(
        QuantityTakeoffReport takeoff,
        IEnumerable<MaterialDefinition> catalog,
        ReportUnitSystem unitSystem)
    {
        // Duplicate SKUs in the catalog are allowed; the first definition met for each SKU is the
        // one used.
        var bySku = catalog
            .GroupBy(material => material.Sku, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Takeoff lines that share a SKU in any letter case collapse into one row; their total
        // quantities are summed, which assumes they share the same unit.
        var rows = takeoff.Lines
            .GroupBy(line => line.MaterialSku, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Unit, unit cost, currency and the fallback description come from the first line
                // of the group only.
                var line = group.First();
                // When the SKU is not in the catalog, material stays null and every catalog-based
                // cell falls back to the takeoff line.
                bySku.TryGetValue(line.MaterialSku, out var material);
                var (unit, factor) = Convert(line.Unit, unitSystem);
                return ReportRow.FromValues(
                    line.MaterialSku,
                    material?.Description ?? line.Description,
                    material?.Manufacturer ?? string.Empty,
                    material?.Category.Name ?? line.Category.ToString(),
                    unit,
                    group.Sum(item => item.TotalQuantity) * factor,
                    line.UnitCost,
                    line.CurrencyCode,
                    string.Join(", ", group.SelectMany(item => item.Sources).Select(source => source.ElementName).Distinct(StringComparer.OrdinalIgnoreCase)));
            })
            .ToArray();

        return new ReportTable("Bill of Materials",
            ["SKU", "Description", "Manufacturer", "Category", "Unit", "Required Quantity", "Unit Cost", "Currency", "Used By"],
            rows);
    }

    /// <summary>
    /// Unlike the bill of materials, every takeoff line keeps its own row here, sorted by category
    /// and then SKU.
    /// </summary>
    private static ReportTable QuantityTakeoff(
        QuantityTakeoffReport takeoff,
        ReportUnitSystem unitSystem)
        => new("Quantity Takeoff",
            ["Category", "SKU", "Description", "Unit", "Base Quantity", "Waste Quantity", "Total Quantity", "Source Count"],
            takeoff.Lines.OrderBy(line => line.Category)
                .ThenBy(line => line.MaterialSku, StringComparer.OrdinalIgnoreCase)
                .Select(line =>
                {
                    // For example, 12 SquareMeter under the imperial system becomes about 129.17
                    // SquareFoot.
                    var (unit, factor) = Convert(line.Unit, unitSystem);
                    return ReportRow.FromValues(
                        line.Category,
                        line.MaterialSku,
                        line.Description,
                        unit,
                        line.BaseQuantity * factor,
                        line.WasteQuantity * factor,
                        line.TotalQuantity * factor,
                        line.Sources.Count);
                })
                .ToArray());

    /// <summary>
    /// Rooms without a level number use int.MinValue as their key, so they come before every
    /// numbered level.
    /// </summary>
    private static ReportTable RoomSchedule(IEnumerable<Room> rooms, ReportUnitSystem unitSystem)
        => new("Room Schedule",
            [
                "Level", "Number", "Name", $"Area ({AreaLabel(unitSystem)})", $"Perimeter ({LengthLabel(unitSystem)})",
                $"Wall Area ({AreaLabel(unitSystem)})", $"Floor Area ({AreaLabel(unitSystem)})",
                $"Ceiling Area ({AreaLabel(unitSystem)})", $"Volume ({VolumeLabel(unitSystem)})"
            ],
            rooms.OrderBy(room => room.LevelNumber ?? int.MinValue)
                .ThenBy(room => room.Number, StringComparer.OrdinalIgnoreCase)
                .ThenBy(room => room.Name, StringComparer.OrdinalIgnoreCase)
                .Select(room => ReportRow.FromValues(
                    room.LevelName,
                    room.Number,
                    room.Name,
                    Area(room.Area, unitSystem),
                    Length(room.Perimeter, unitSystem),
                    Area(room.WallArea, unitSystem),
                    Area(room.FloorArea, unitSystem),
                    Area(room.CeilingArea, unitSystem),
                    Volume(room.Volume, unitSystem)))
                .ToArray());

    /// <summary>
    /// Doors are listed by name only; the host wall is shown as its raw id and the fire rating as
    /// its classification.
    /// </summary>
    private static ReportTable DoorSchedule(IEnumerable<Door> doors, ReportUnitSystem unitSystem)
        => new("Door Schedule",
            [
                "Name", "Host Wall ID", $"Width ({LengthLabel(unitSystem)})", $"Height ({LengthLabel(unitSystem)})",
                $"Sill Height ({LengthLabel(unitSystem)})", $"Distance From Wall Start ({LengthLabel(unitSystem)})", "Fire Rating"
            ],
            doors.OrderBy(door => door.Name, StringComparer.OrdinalIgnoreCase)
                .Select(door => ReportRow.FromValues(
                    door.Name,
                    door.HostWallId,
                    Length(door.Width, unitSystem),
                    Length(door.Height, unitSystem),
                    Length(door.SillHeight, unitSystem),
                    Length(door.DistanceFromWallStart, unitSystem),
                    door.FireRating.Classification))
                .ToArray());

    /// <summary>
    /// Built the same way as the door schedule, so any column change here should usually be
    /// mirrored there.
    /// </summary>
    private static ReportTable WindowSchedule(IEnumerable<Window> windows, ReportUnitSystem unitSystem)
        => new("Window Schedule",
            [
                "Name", "Host Wall ID", $"Width ({LengthLabel(unitSystem)})", $"Height ({LengthLabel(unitSystem)})",
                $"Sill Height ({LengthLabel(unitSystem)})", $"Distance From Wall Start ({LengthLabel(unitSystem)})", "Fire Rating"
            ],
            windows.OrderBy(window => window.Name, StringComparer.OrdinalIgnoreCase)
                .Select(window => ReportRow.FromValues(
                    window.Name,
                    window.HostWallId,
                    Length(window.Width, unitSystem),
                    Length(window.Height, unitSystem),
                    Length(window.SillHeight, unitSystem),
                    Length(window.DistanceFromWallStart, unitSystem),
                    window.FireRating.Classification))
                .ToArray());

    /// <summary>
    /// Trade rows are ordered by trade name ignoring case, and the project total row is appended
    /// from the estimate's own project total rather than summed from the trade rows.
    /// </summary>
    private static ReportTable CostEstimate(EstimateReport estimate)
        => new("Cost Estimate",
            ["Trade", "Material Cost", "Labor Cost", "Equipment Cost", "Sales Tax", "Markup", "Profit", "Total"],
            estimate.TradeTotals.OrderBy(total => total.Trade, StringComparer.OrdinalIgnoreCase)
                .Select(total => ReportRow.FromValues(
                    total.Trade,
                    total.Total.MaterialCost,
                    total.Total.LaborCost,
                    total.Total.EquipmentCost,
                    total.Total.SalesTax,
                    total.Total.Markup,
                    total.Total.Profit,
                    total.Total.Total))
                .Append(ReportRow.FromValues(
                    "Project Total",
                    estimate.ProjectTotal.MaterialCost,
                    estimate.ProjectTotal.LaborCost,
                    estimate.ProjectTotal.EquipmentCost,
                    estimate.ProjectTotal.SalesTax,
                    estimate.ProjectTotal.Markup,
                    estimate.ProjectTotal.Profit,
                    estimate.ProjectTotal.Total))
                .ToArray());

    /// <summary>
    /// Pipe diameter, length and elevations are converted, but slope is passed through unchanged
    /// and flow and pressure stay in L/s and kPa under either unit system, as their headers state.
    /// </summary>
    private static ReportTable PlumbingSystemReport(
        IEnumerable<PlumbingPipe> pipes,
        ReportUnitSystem unitSystem)
        => new("Plumbing System Report",
        [
            "System", "Name", $"Diameter ({LengthLabel(unitSystem)})", $"Route Length ({LengthLabel(unitSystem)})",
            $"Start Elevation ({LengthLabel(unitSystem)})", $"End Elevation ({LengthLabel(unitSystem)})",
            "Slope", "Design Flow (L/s)", "Design Pressure (kPa)"
        ],
        pipes.OrderBy(pipe => pipe.System.SystemKind)
            .ThenBy(pipe => pipe.Name, StringComparer.OrdinalIgnoreCase)
            .Select(pipe => ReportRow.FromValues(
                pipe.System.SystemKind, pipe.Name, Length(pipe.Geometry.NominalDiameterMeters, unitSystem),
                Length(pipe.Geometry.LengthMeters, unitSystem),
                Length(pipe.Geometry.StartElevationMeters, unitSystem),
                Length(pipe.Geometry.EndElevationMeters, unitSystem), pipe.Geometry.Slope,
                pipe.System.DesignFlowLitersPerSecond, pipe.System.DesignPressureKilopascals))
            .ToArray());

    /// <summary>
    /// Fixture geometry is converted like other lengths, while fixture units and the four service
    /// flags are copied as they are.
    /// </summary>
    private static ReportTable PlumbingFixtureSchedule(
        IEnumerable<PlumbingFixture> fixtures,
        ReportUnitSystem unitSystem)
        => new("Plumbing Fixture Schedule",
        [
            "Name", "Fixture Type", $"Width ({LengthLabel(unitSystem)})", $"Depth ({LengthLabel(unitSystem)})",
            $"Height ({LengthLabel(unitSystem)})", $"Base Elevation ({LengthLabel(unitSystem)})",
            "Supply Fixture Units", "Drainage Fixture Units", "Cold Water", "Hot Water", "Drain", "Vent"
        ],
        fixtures.OrderBy(item => item.Fixture.FixtureKind)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Select(fixture => ReportRow.FromValues(
                fixture.Name, fixture.Fixture.FixtureKind,
                Length(fixture.Geometry.WidthMeters, unitSystem),
                Length(fixture.Geometry.DepthMeters, unitSystem),
                Length(fixture.Geometry.HeightMeters, unitSystem),
                Length(fixture.Geometry.BaseElevationMeters, unitSystem),
                fixture.Fixture.SupplyFixtureUnits, fixture.Fixture.DrainageFixtureUnits,
                fixture.Fixture.RequiresColdWater, fixture.Fixture.RequiresHotWater,
                fixture.Fixture.RequiresDrain, fixture.Fixture.RequiresVent))
            .ToArray());

    /// <summary>
    /// Groups lines by SKU, description and unit together, so one SKU measured in two units or with
    /// two descriptions yields two rows. The SKU here is compared with the default, case-sensitive
    /// rule.
    /// </summary>
    private static ReportTable MaterialSummary(QuantityTakeoffReport takeoff, ReportUnitSystem unitSystem)
        => new("Material Summary",
            ["SKU", "Description", "Unit", "Total Quantity", "Waste Quantity", "Estimated Cost"],
            takeoff.Lines.GroupBy(line => new { line.MaterialSku, line.Description, line.Unit })
                .OrderBy(group => group.Key.MaterialSku, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // The group key holds the unit, so one factor is correct for every line summed
                    // in the group.
                    var (unit, factor) = Convert(group.Key.Unit, unitSystem);
                    return ReportRow.FromValues(
                        group.Key.MaterialSku,
                        group.Key.Description,
                        unit,
                        group.Sum(line => line.TotalQuantity) * factor,
                        group.Sum(line => line.WasteQuantity) * factor,
                        group.Any(line => line.TotalCost is null) ? (decimal?)null : group.Sum(line => line.TotalCost!.Value));
                })
                .ToArray());

    /// <summary>
    /// Narrows the takeoff to the given categories and element ids. A line is kept when at least
    /// one of its sources belongs to the set, and its quantities are then rebuilt from those
    /// matching sources alone.
    /// </summary>
    private static ReportTable CategoryReport(
        string name,
        QuantityTakeoffReport takeoff,
        IReadOnlySet<Guid> elementIds,
        ReportUnitSystem unitSystem,
        IReadOnlyCollection<QuantityTakeoffCategory> categories)
        => new(name,
            ["Category", "SKU", "Description", "Unit", "Total Quantity", "Waste Quantity", "Estimated Cost"],
            takeoff.Lines
                .Where(line => categories.Contains(line.Category) && line.Sources.Any(source => elementIds.Contains(source.ElementId)))
                .OrderBy(line => line.Category).ThenBy(line => line.MaterialSku, StringComparer.OrdinalIgnoreCase)
                .Select(line =>
                {
                    // The unit factor is applied only to the displayed quantities; the cost below
                    // is computed from the unconverted total.
                    var (unit, factor) = Convert(line.Unit, unitSystem);
                    // Only sources from the chosen elements count, so a line shared with other
                    // elements reports just this subset.
                    var sources = line.Sources.Where(source => elementIds.Contains(source.ElementId)).ToArray();
                    var baseQuantity = sources.Sum(source => source.BaseQuantity);
                    var wasteQuantity = sources.Sum(source => source.WasteQuantity);
                    // Total is rebuilt as base plus waste of the matching sources. For example,
                    // sources of 10 base and 1 waste in the set, plus another of 5 outside it,
                    // give a total of 11, not the line's 16.
                    var total = baseQuantity + wasteQuantity;
                    // Cost is the recomputed total times the unit cost, and stays empty when the
                    // line has no unit cost.
                    var cost = line.UnitCost is null ? (decimal?)null : (decimal)total * line.UnitCost.Value;
                    return ReportRow.FromValues(line.Category, line.MaterialSku, line.Description, unit,
                        total * factor, wasteQuantity * factor, cost);
                })
                .ToArray());

    /// <summary>
    /// Under the Metric system every unit keeps its name and a factor of 1. Otherwise the mapped
    /// metric units become their imperial counterparts, and any other unit, such as a count, keeps
    /// its name with a factor of 1. For example, 2 LinearMeter becomes about 6.56 LinearFoot.
    /// </summary>
    private static (string Unit, double Factor) Convert(MeasurementUnit unit, ReportUnitSystem system)
        => system == ReportUnitSystem.Metric ? (unit.ToString(), 1.0)
            : unit switch
            {
                MeasurementUnit.LinearMeter => ("LinearFoot", 3.280839895),
                MeasurementUnit.SquareMeter => ("SquareFoot", 10.763910417),
                MeasurementUnit.CubicMeter => ("CubicFoot", 35.314666721),
                MeasurementUnit.Kilogram => ("Pound", 2.204622622),
                _ => (unit.ToString(), 1.0)
            };

    /// <summary>
    /// The same mapping for material units; the first four mapped entries use the same factors as
    /// the measurement-unit overload.
    /// </summary>
    private static (string Unit, double Factor) Convert(MaterialUnit unit, ReportUnitSystem system)
        => system == ReportUnitSystem.Metric ? (unit.ToString(), 1.0)
            : unit switch
            {
                MaterialUnit.LinearMeter => ("LinearFoot", 3.280839895),
                MaterialUnit.SquareMeter => ("SquareFoot", 10.763910417),
                MaterialUnit.CubicMeter => ("CubicFoot", 35.314666721),
                MaterialUnit.Kilogram => ("Pound", 2.204622622),
                MaterialUnit.Liter => ("USGallon", 0.264172052),
                _ => (unit.ToString(), 1.0)
            };

    /// <summary>
    /// Any unit system other than Imperial returns the meters unchanged; this and the helpers below
    /// share that rule.
    /// </summary>
    private static double Length(double meters, ReportUnitSystem system) => system != ReportUnitSystem.Imperial ? meters : meters * 3.280839895;
    /// <summary>
    /// Square meters times about 10.76, so 10 m^2 shows as about 107.64 ft^2.
    /// </summary>
    private static double Area(double squareMeters, ReportUnitSystem system) => system != ReportUnitSystem.Imperial ? squareMeters : squareMeters * 10.763910417;
    /// <summary>
    /// Cubic meters times about 35.31, so 2 m^3 shows as about 70.63 ft^3.
    /// </summary>
    private static double Volume(double cubicMeters, ReportUnitSystem system) => system != ReportUnitSystem.Imperial ? cubicMeters : cubicMeters * 35.314666721;
    /// <summary>
    /// Labels follow the same Imperial test as the converters above, so header units always match
    /// the converted values in Length, Area and Volume.
    /// </summary>
    private static string LengthLabel(ReportUnitSystem system) => system != ReportUnitSystem.Imperial ? "m" : "ft";
    private static string AreaLabel(ReportUnitSystem system) => system != ReportUnitSystem.Imperial ? "m^2" : "ft^2";
    private static string VolumeLabel(ReportUnitSystem system) => system != ReportUnitSystem.Imperial ? "m^3" : "ft^3";
}
