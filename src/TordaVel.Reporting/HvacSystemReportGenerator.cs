/*
 * Turns a building-model request into a five-table HVAC workbook: a per-system summary, duct,
 * device and zone schedules, and a list of element connections. Generate filters the request's
 * elements once, sorts them, and hands the same array, or typed slices of it, to each table
 * builder. Those builders then re-sort their rows. Shared helpers resolve system and level names,
 * using "Unassigned" as the fallback, and convert metric model values only when imperial output is
 * requested. Airflow, pressure, capacity and electrical columns are always reported unconverted.
 * The class holds no state, so calls are independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaVel.BuildingModel;
using TordaVel.Validation;

namespace TordaVel.Reporting;

public sealed class HvacSystemReportGenerator : IHvacSystemReportGenerator
{
    /// <summary>
    /// The workbook is stamped with the current UTC time. The tables always appear in the order
    /// built below, even when a table has no rows.
    /// </summary>
    public ReportWorkbook Generate(HvacSystemReportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // ToDictionary throws if two levels share an Id. The map is only used to turn a level Id
        // into a display name.
        Dictionary<Guid, BuildingLevel> levels = request.Levels.ToDictionary(static level => level.Id);
        // With ActiveLevelOnly set and an ActiveLevelId given, only elements on that level are
        // kept. In every other case, every HVAC element is kept. Non-HVAC elements are always
        // dropped. The order set here carries into the tables only where their own sorts tie,
        // because LINQ ordering is stable.
        HvacElement[] elements = request.Elements
            .OfType<HvacElement>()
            .Where(element => !request.ActiveLevelOnly || request.ActiveLevelId is null || element.LevelId == request.ActiveLevelId)
            .OrderBy(static element => SystemName(element.System), StringComparer.OrdinalIgnoreCase)
            .ThenBy(static element => element.Kind)
            .ThenBy(static element => element.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new ReportWorkbook(
            "TordaVel HVAC System Report",
            DateTimeOffset.UtcNow,
            [
                SystemSummary(elements, request.UnitSystem),
                DuctSchedule(elements.OfType<DuctRun>(), levels, request.UnitSystem),
                TerminalAndEquipmentSchedule(elements.OfType<HvacDevice>(), levels, request.UnitSystem),
                ZoneSchedule(elements.OfType<HvacZone>(), levels, request.UnitSystem),
                ConnectivitySchedule(elements)
            ]);
    }

    /// <summary>
    /// Builds one row per distinct system, with "Unassigned" for elements that have no system. Each
    /// row holds counts and airflow totals for the filtered elements of that system.
    /// </summary>
    private static ReportTable SystemSummary(
        IReadOnlyCollection<HvacElement> elements,
        ReportUnitSystem unitSystem)
    {
        return new ReportTable(
            "HVAC System Summary",
            [
                "System",
                "Type",
                "Ducts",
                $"Duct Length ({LengthLabel(unitSystem)})",
                "Supply CFM",
                "Return CFM",
                "Exhaust CFM",
                "Fresh Air CFM",
                "Registers",
                "Equipment",
                "Thermostats",
                "Zones",
                "Connected Pairs"
            ],
            elements
                .GroupBy(static element => SystemKey(element.System))
                .OrderBy(static group => group.Key.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // The group is materialised once because it is scanned many times by type
                    // below.
                    HvacElement[] groupElements = group.ToArray();
                    DuctRun[] ducts = groupElements.OfType<DuctRun>().ToArray();
                    // The register count includes both supply and return registers. The equipment
                    // count is air handlers plus condensers. Thermostats and zones are counted on
                    // their own.
                    int registers = groupElements.OfType<SupplyRegister>().Count() + groupElements.OfType<ReturnRegister>().Count();
                    // Supply and return CFM come from the analysis's DesignAirflow, so the same air is
                    // not counted twice. Exhaust and fresh air come from ducts only. Connected Pairs halves
                    // the number of HvacConnected links, so two elements that each list the other
                    // give 2 / 2 = 1. A link seen from only one side within the group, such as one
                    // whose other end is in another system or was filtered out, adds 0.5.
                    return ReportRow.FromValues(
                        group.Key.Name,
                        group.Key.Kind,
                        ducts.Length,
                        Length(ducts.Sum(static duct => duct.Geometry.LengthMeters), unitSystem),
                        HvacSystemAnalysisService.DesignAirflow(groupElements, HvacAirPathKind.Supply),
                        HvacSystemAnalysisService.DesignAirflow(groupElements, HvacAirPathKind.Return),
                        ducts.Where(static duct => duct.Duct.AirPath == HvacAirPathKind.Exhaust).Sum(static duct => duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute),
                        ducts.Where(static duct => duct.Duct.AirPath == HvacAirPathKind.FreshAir).Sum(static duct => duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute),
                        registers,
                        groupElements.OfType<AirHandler>().Count() + groupElements.OfType<Condenser>().Count(),
                        groupElements.OfType<Thermostat>().Count(),
                        groupElements.OfType<HvacZone>().Count(),
                        groupElements.Sum(static element => element.ConnectedElements.Count(static connection => connection.Kind == ConnectionKind.HvacConnected)) / 2d);
                })
                .ToArray());
    }

    /// <summary>
    /// One row per duct, sorted by system name, then air path, then name. Every length and
    /// elevation is converted to the chosen unit. CFM and static pressure are always left in their
    /// source units.
    /// </summary>
    private static ReportTable DuctSchedule(
        IEnumerable<DuctRun> ducts,
        IReadOnlyDictionary<Guid, BuildingLevel> levels,
        ReportUnitSystem unitSystem)
    {
        return new ReportTable(
            "HVAC Duct Schedule",
            [
                "System",
                "Level",
                "Name",
                "Air Path",
                "Shape",
                $"Plan Length ({LengthLabel(unitSystem)})",
                $"True Length ({LengthLabel(unitSystem)})",
                $"Start Elev. ({LengthLabel(unitSystem)})",
                $"End Elev. ({LengthLabel(unitSystem)})",
                $"Width ({LengthLabel(unitSystem)})",
                $"Height ({LengthLabel(unitSystem)})",
                $"Diameter ({LengthLabel(unitSystem)})",
                "CFM",
                "Static Pa",
                "Insulated",
                "Connections"
            ],
            ducts
                .OrderBy(static duct => SystemName(duct.System), StringComparer.OrdinalIgnoreCase)
                .ThenBy(static duct => duct.Duct.AirPath)
                .ThenBy(static duct => duct.Name, StringComparer.OrdinalIgnoreCase)
                .Select(duct => ReportRow.FromValues(
                    SystemName(duct.System),
                    LevelName(duct.LevelId, levels),
                    duct.Name,
                    duct.Duct.AirPath,
                    duct.Geometry.Shape,
                    Length(duct.Geometry.PlanLengthMeters, unitSystem),
                    Length(duct.Geometry.LengthMeters, unitSystem),
                    Length(duct.Geometry.StartElevationMeters, unitSystem),
                    Length(duct.Geometry.EndElevationMeters, unitSystem),
                    Length(duct.Geometry.WidthMeters, unitSystem),
                    Length(duct.Geometry.HeightMeters, unitSystem),
                    duct.Geometry.DiameterMeters <= 0 ? null : Length(duct.Geometry.DiameterMeters, unitSystem),
                    duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute,
                    duct.Duct.Airflow.DesignStaticPressurePascals,
                    duct.Duct.IsInsulated,
                    duct.ConnectedElements.Count(static connection => connection.Kind == ConnectionKind.HvacConnected)))
                .ToArray());
    }

    /// <summary>
    /// Covers every device subtype in one table. Columns that only apply to registers or equipment
    /// are null for other devices.
    /// </summary>
    private static ReportTable TerminalAndEquipmentSchedule(
        IEnumerable<HvacDevice> devices,
        IReadOnlyDictionary<Guid, BuildingLevel> levels,
        ReportUnitSystem unitSystem)
    {
        return new ReportTable(
            "HVAC Terminal and Equipment Schedule",
            [
                "System",
                "Level",
                "Name",
                "Kind",
                $"Width ({LengthLabel(unitSystem)})",
                $"Depth ({LengthLabel(unitSystem)})",
                $"Base Elev. ({LengthLabel(unitSystem)})",
                $"Height ({LengthLabel(unitSystem)})",
                "Rotation",
                "CFM",
                "Capacity BTU/h",
                "Voltage",
                "Amperage",
                "Supplier SKU",
                "Connections"
            ],
            devices
                .OrderBy(static device => SystemName(device.System), StringComparer.OrdinalIgnoreCase)
                .ThenBy(static device => device.Kind)
                .ThenBy(static device => device.Name, StringComparer.OrdinalIgnoreCase)
                .Select(device =>
                {
                    // Only supply and return registers supply register data, and only air handlers
                    // and condensers supply equipment data. Any other device gets null for both.
                    HvacRegisterData? register = (device as SupplyRegister)?.Register ?? (device as ReturnRegister)?.Register;
                    HvacEquipmentData? equipment = (device as AirHandler)?.Equipment ?? (device as Condenser)?.Equipment;
                    // A device's CFM is its register design airflow, falling back to the equipment
                    // airflow capacity, and is null when it has neither. Capacity, voltage and
                    // amperage come only from equipment. A missing SKU becomes an empty string
                    // rather than null.
                    return ReportRow.FromValues(
                        SystemName(device.System),
                        LevelName(device.LevelId, levels),
                        device.Name,
                        device.Kind,
                        Length(device.Geometry.WidthMeters, unitSystem),
                        Length(device.Geometry.DepthMeters, unitSystem),
                        Length(device.Geometry.BaseElevationMeters, unitSystem),
                        Length(device.Geometry.HeightMeters, unitSystem),
                        device.Geometry.RotationDegrees,
                        register?.Airflow.DesignAirflowCubicFeetPerMinute ?? equipment?.AirflowCapacityCubicFeetPerMinute,
                        equipment?.CapacityBtuPerHour,
                        equipment?.Voltage,
                        equipment?.Amperage,
                        equipment?.SupplierSku ?? string.Empty,
                        device.ConnectedElements.Count(static connection => connection.Kind == ConnectionKind.HvacConnected));
                })
                .ToArray());
    }

    /// <summary>
    /// Zone rows are sorted by the zone's own name within each system. Area, volume, elevations and
    /// both target temperatures are converted for imperial output.
    /// </summary>
    private static ReportTable ZoneSchedule(
        IEnumerable<HvacZone> zones,
        IReadOnlyDictionary<Guid, BuildingLevel> levels,
        ReportUnitSystem unitSystem)
    {
        return new ReportTable(
            "HVAC Zone Schedule",
            [
                "System",
                "Level",
                "Name",
                $"Area ({AreaLabel(unitSystem)})",
                $"Volume ({VolumeLabel(unitSystem)})",
                $"Base Elev. ({LengthLabel(unitSystem)})",
                $"Height ({LengthLabel(unitSystem)})",
                $"Cooling ({TemperatureLabel(unitSystem)})",
                $"Heating ({TemperatureLabel(unitSystem)})",
                "Connections"
            ],
            zones
                .OrderBy(static zone => SystemName(zone.System), StringComparer.OrdinalIgnoreCase)
                .ThenBy(static zone => zone.Zone.Name, StringComparer.OrdinalIgnoreCase)
                .Select(zone => ReportRow.FromValues(
                    SystemName(zone.System),
                    LevelName(zone.LevelId, levels),
                    zone.Zone.Name,
                    Area(zone.Geometry.AreaSquareMeters, unitSystem),
                    Volume(zone.Geometry.VolumeCubicMeters, unitSystem),
                    Length(zone.Geometry.BaseElevationMeters, unitSystem),
                    Length(zone.Geometry.HeightMeters, unitSystem),
                    Temperature(zone.Zone.TargetCoolingTemperatureCelsius, unitSystem),
                    Temperature(zone.Zone.TargetHeatingTemperatureCelsius, unitSystem),
                    zone.ConnectedElements.Count(static connection => connection.Kind == ConnectionKind.HvacConnected)))
                .ToArray());
    }

    /// <summary>
    /// Lists each HvacConnected link once, under the element that holds it, using the element and
    /// port names from both ends.
    /// </summary>
    private static ReportTable ConnectivitySchedule(IEnumerable<HvacElement> elements)
    {
        // The lookup holds only the filtered elements. ToDictionary throws if two elements share
        // an Id.
        Dictionary<Guid, HvacElement> elementMap = elements.ToDictionary(static element => element.Id);
        // A link is kept only when the holder's Id, written as 32 hex digits without hyphens,
        // sorts ordinally before the target's, or when the target is outside the filtered set or
        // holds no HvacConnected link back. A link stored on both ends therefore prints once, and
        // a link stored only on the higher-sorting end is still listed under its holder.
        return new ReportTable(
            "HVAC Connectivity",
            ["Element", "Port", "Connected Element", "Connected Port", "Kind"],
            elements
                .OrderBy(static element => element.Name, StringComparer.OrdinalIgnoreCase)
                .SelectMany(element => element.ConnectedElements
                    .Where(static connection => connection.Kind == ConnectionKind.HvacConnected)
                    .Where(connection => string.CompareOrdinal(element.Id.ToString("N"), connection.TargetElementId.ToString("N")) < 0
                        || !elementMap.TryGetValue(connection.TargetElementId, out HvacElement? other)
                        || !other.ConnectedElements.Any(back => back.Kind == ConnectionKind.HvacConnected && back.TargetElementId == element.Id))
                    .Select(connection =>
                    {
                        // The target may be outside the filtered set, for example on another level
                        // when only the active level is shown.
                        HvacElement? target = elementMap.TryGetValue(connection.TargetElementId, out HvacElement? foundTarget)
                            ? foundTarget
                            : null;
                        // An unresolved target is shown by its Guid in the default hyphenated
                        // form. Missing port names print as empty strings.
                        return ReportRow.FromValues(element.Name, connection.LocalPort ?? string.Empty, target?.Name ?? connection.TargetElementId.ToString(), connection.RemotePort ?? string.Empty, connection.Kind.Code);
                    }))
                .ToArray());
    }

    /// <summary>
    /// Groups by name and kind together, so two systems with the same name but different kinds give
    /// separate summary rows. Rows that tie on name keep the order in which each group first
    /// appears.
    /// </summary>
    private static (string Name, string Kind) SystemKey(HvacSystemReference? system)
    {
        return system is null ? ("Unassigned", "Unassigned") : (system.Name, system.Kind.ToString());
    }

    /// <summary>
    /// Used for sorting and display. Unlike SystemKey, it ignores the system kind.
    /// </summary>
    private static string SystemName(HvacSystemReference? system)
    {
        return system?.Name ?? "Unassigned";
    }

    /// <summary>
    /// A null level Id and an Id with no matching level both show as "Unassigned".
    /// </summary>
    private static string LevelName(Guid? levelId, IReadOnlyDictionary<Guid, BuildingLevel> levels)
    {
        return levelId is { } id && levels.TryGetValue(id, out BuildingLevel? level) ? level.Name : "Unassigned";
    }

    /// <summary>
    /// Converts metres to feet at 3.280839895 ft/m, so 10 m becomes about 32.81 ft. Negative
    /// elevations keep their sign.
    /// </summary>
    private static double Length(double meters, ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? meters * 3.280839895d : meters;

    /// <summary>
    /// The square-metre factor is the foot factor squared, so 2 m² becomes about 21.53 ft².
    /// </summary>
    private static double Area(double squareMeters, ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? squareMeters * 10.763910417d : squareMeters;

    /// <summary>
    /// The cubic-metre factor is the foot factor cubed, so 1 m³ becomes about 35.31 ft³.
    /// </summary>
    private static double Volume(double cubicMeters, ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? cubicMeters * 35.314666721d : cubicMeters;

    /// <summary>
    /// Converts Celsius to Fahrenheit as C × 9/5 + 32, so 20 °C becomes 68 °F and 0 °C becomes 32
    /// °F.
    /// </summary>
    private static double Temperature(double celsius, ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? celsius * 9d / 5d + 32d : celsius;

    /// <summary>
    /// These labels go into column headers, so they must match the unit chosen by the converter
    /// above.
    /// </summary>
    private static string LengthLabel(ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? "ft" : "m";

    private static string AreaLabel(ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? "ft²" : "m²";

    private static string VolumeLabel(ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? "ft³" : "m³";

    private static string TemperatureLabel(ReportUnitSystem unitSystem) => unitSystem == ReportUnitSystem.Imperial ? "°F" : "°C";
}
