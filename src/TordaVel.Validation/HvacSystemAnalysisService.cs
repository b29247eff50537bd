/*
 * Validates the HVAC part of a building model and builds a diagnostic report from it. Analyze
 * first runs per-element checks on connections, ducts, devices and zones, adding each problem to
 * one shared issue list. It then groups the elements by their system and builds an airflow summary
 * for each group. Air balance and equipment capacity are checked from those summaries, not from
 * the raw elements. IsEndpointConnected is used by both the duct check and the summary, so both
 * agree on which duct ends are open.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

/// <summary>Validates the modeled logical HVAC routing and equipment relationships.</summary>
public sealed class HvacSystemAnalysisService : IHvacSystemAnalysisService
{
    public HvacSystemAnalysisReport Analyze(BuildingModelDocument document, HvacValidationProfile? profile = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null profile falls back to ResidentialDefault, so every check below always has
        // thresholds to compare against.
        var effectiveProfile = profile ?? HvacValidationProfile.ResidentialDefault;
        // The HVAC elements are collected into an array once, so every pass below walks the same
        // snapshot.
        var hvacElements = document.Elements.OfType<HvacElement>().ToArray();
        var issues = new List<ValidationIssue>();

        foreach (var element in hvacElements)
            ValidateConnections(document, element, issues);
        foreach (var duct in hvacElements.OfType<DuctRun>())
            ValidateDuct(document, duct, effectiveProfile, issues);
        foreach (var device in hvacElements.OfType<HvacDevice>())
            ValidateDevice(device, issues);
        foreach (var zone in hvacElements.OfType<HvacZone>())
            ValidateZone(document, zone, issues);

        // Elements group by the whole (SystemId, Name, Kind) tuple, so two systems sharing a name
        // but not an id get separate summaries. Elements with no System all fall into one
        // "Unassigned" group. Groups are ordered by name, ignoring case.
        var summaries = hvacElements.GroupBy(SystemKey).OrderBy(group => group.Key.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => CreateSummary(group.Key, group.ToArray(), document)).ToArray();
        // These checks read only the summary totals, so they must run after CreateSummary and
        // report issues with no ElementId.
        foreach (var summary in summaries)
        {
            ValidateAirBalance(summary, effectiveProfile, issues);
            ValidateEquipmentCoverage(summary, effectiveProfile, issues);
        }

        // Issues are sorted by descending Severity enum value, then by code with ordinal
        // comparison, then by element id. This gives a stable order for the same input.
        return new HvacSystemAnalysisReport(DateTimeOffset.UtcNow, summaries, issues
            .OrderByDescending(issue => issue.Severity)
            .ThenBy(issue => issue.Code, StringComparer.Ordinal)
            .ThenBy(issue => issue.ElementId)
            .ToArray());
    }

    /// <summary>
    /// The larger of the path's duct total and the total of its registers, so the same air is not
    /// counted twice. For example, a 400 CFM supply duct feeding two 200 CFM registers totals
    /// 400 CFM. Exhaust and fresh air have no registers and give their duct total.
    /// </summary>
    public static double DesignAirflow(IEnumerable<HvacElement> elements, HvacAirPathKind path) => Math.Max(
        elements.OfType<DuctRun>().Where(duct => duct.Duct.AirPath == path).Sum(duct => duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute),
        path switch
        {
            HvacAirPathKind.Supply => elements.OfType<SupplyRegister>().Sum(register => register.Register.Airflow.DesignAirflowCubicFeetPerMinute),
            HvacAirPathKind.Return => elements.OfType<ReturnRegister>().Sum(register => register.Register.Airflow.DesignAirflowCubicFeetPerMinute),
            _ => 0
        });

    private static HvacSystemDiagnosticSummary CreateSummary(
        (Guid? SystemId, string Name, HvacSystemKind? Kind) system,
        IReadOnlyCollection<HvacElement> elements,
        BuildingModelDocument document)
    {
        var ducts = elements.OfType<DuctRun>().ToArray();
        // Terminals are supply and return registers; they are cast to HvacDevice so both kinds fit
        // one array and one count.
        var terminals = elements.OfType<SupplyRegister>().Cast<HvacDevice>()
            .Concat(elements.OfType<ReturnRegister>()).ToArray();
        var equipment = elements.OfType<AirHandler>().Cast<HvacDevice>()
            .Concat(elements.OfType<Condenser>()).ToArray();
        // Each duct adds one for every endpoint that IsEndpointConnected rejects, so a duct with
        // neither end connected adds 2. This uses the same test as ValidateDuct, so the count
        // matches the number of HVAC-DUCT-END-OPEN issues for the group.
        var openEndpoints = ducts.Sum(duct => Enum.GetValues<HvacDuctEndpoint>()
            .Count(endpoint => !IsEndpointConnected(document, duct, endpoint)));
        var supply = DesignAirflow(elements, HvacAirPathKind.Supply);
        var @return = DesignAirflow(elements, HvacAirPathKind.Return);
        // Exhaust and outside air are totalled for the summary only; they take no part in the
        // balance or coverage checks.
        var exhaust = ducts.Where(duct => duct.Duct.AirPath == HvacAirPathKind.Exhaust).Sum(duct => duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute);
        var outside = ducts.Where(duct => duct.Duct.AirPath == HvacAirPathKind.FreshAir).Sum(duct => duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute);
        // Capacity is the sum over every air handler and condenser in the group.
        var capacity = equipment.OfType<AirHandler>().Sum(item => item.Equipment.AirflowCapacityCubicFeetPerMinute)
            + equipment.OfType<Condenser>().Sum(item => item.Equipment.AirflowCapacityCubicFeetPerMinute);
        return new HvacSystemDiagnosticSummary(
            system.Name,
            system.Kind,
            ducts.Length,
            terminals.Length,
            equipment.Length,
            elements.OfType<Thermostat>().Count(),
            elements.OfType<HvacZone>().Count(),
            ducts.Sum(duct => duct.Geometry.LengthMeters),
            supply,
            @return,
            exhaust,
            outside,
            capacity,
            openEndpoints);
    }

    private static void ValidateDuct(
        BuildingModelDocument document,
        DuctRun duct,
        HvacValidationProfile profile,
        ICollection<ValidationIssue> issues)
    {
        // Both endpoint values are checked on their own, so one duct can raise two open-end
        // issues.
        foreach (var endpoint in Enum.GetValues<HvacDuctEndpoint>())
        {
            if (IsEndpointConnected(document, duct, endpoint)) continue;
            issues.Add(new ValidationIssue(
                "HVAC-DUCT-END-OPEN",
                $"{duct.Name} has an open {endpoint.ToString().ToLowerInvariant()} endpoint.",
                ValidationSeverity.Recommendation,
                duct.Id,
                Recommendation: "Connect the endpoint to compatible HVAC equipment, a register, a zone boundary, or another duct."));
        }

        // The comparison is strict, so a pressure equal to the profile maximum passes.
        if (duct.Duct.Airflow.DesignStaticPressurePascals > profile.MaximumDuctStaticPressurePascals)
        {
            issues.Add(new ValidationIssue(
                "HVAC-DUCT-STATIC-PRESSURE",
                $"{duct.Name} design static pressure is {duct.Duct.Airflow.DesignStaticPressurePascals:0.#} Pa; profile maximum is {profile.MaximumDuctStaticPressurePascals:0.#} Pa.",
                ValidationSeverity.Warning,
                duct.Id,
                Recommendation: "Increase duct size, reduce route length/fittings, or split the airflow path."));
        }
    }

    private static void ValidateDevice(HvacDevice device, ICollection<ValidationIssue> issues)
    {
        // Any HvacConnected link counts, whatever its target, so this check never looks the target
        // up in the document.
        if (device.ConnectedElements.Any(connection => connection.Kind == ConnectionKind.HvacConnected)) return;
        // An unconnected thermostat is a Warning; every other kind of device is only a
        // Recommendation.
        var severity = device is Thermostat ? ValidationSeverity.Warning : ValidationSeverity.Recommendation;
        issues.Add(new ValidationIssue(
            "HVAC-DEVICE-UNCONNECTED",
            $"{device.Name} is not connected to an HVAC route, zone, or equipment item.",
            severity,
            device.Id,
            Recommendation: "Connect the device to the HVAC network or document it as intentionally independent."));
    }

    private static void ValidateZone(BuildingModelDocument document, HvacZone zone, ICollection<ValidationIssue> issues)
    {
        // Only links whose targets exist in the document are resolved, so Get is never called with
        // an unknown id. Targets that are not HVAC elements are dropped.
        var connected = zone.ConnectedElements
            .Where(connection => connection.Kind == ConnectionKind.HvacConnected && document.Contains(connection.TargetElementId))
            .Select(connection => document.Get(connection.TargetElementId))
            .OfType<HvacElement>().ToArray();
        // Supply is met by either a supply register or a supply-path duct linked straight to the
        // zone. Elements reached only through another element do not count.
        if (!connected.OfType<SupplyRegister>().Any() && !connected.OfType<DuctRun>().Any(duct => duct.Duct.AirPath == HvacAirPathKind.Supply))
        {
            issues.Add(new ValidationIssue(
                "HVAC-ZONE-SUPPLY-MISSING",
                $"{zone.Zone.Name} has no documented supply terminal or supply duct connection.",
                ValidationSeverity.Warning,
                zone.Id,
                Recommendation: "Connect at least one supply register or supply duct to the zone."));
        }

        // Return follows the same rule as supply but is only a Recommendation.
        if (!connected.OfType<ReturnRegister>().Any() && !connected.OfType<DuctRun>().Any(duct => duct.Duct.AirPath == HvacAirPathKind.Return))
        {
            issues.Add(new ValidationIssue(
                "HVAC-ZONE-RETURN-MISSING",
                $"{zone.Zone.Name} has no documented return terminal or return duct connection.",
                ValidationSeverity.Recommendation,
                zone.Id,
                Recommendation: "Connect a return register/duct or document transfer-air strategy."));
        }

        if (!connected.OfType<Thermostat>().Any())
        {
            issues.Add(new ValidationIssue(
                "HVAC-ZONE-CONTROL-MISSING",
                $"{zone.Zone.Name} has no connected thermostat/control.",
                ValidationSeverity.Recommendation,
                zone.Id,
                Recommendation: "Connect a thermostat to the zone or assign the zone to a shared control system."));
        }
    }

    private static void ValidateConnections(
        BuildingModelDocument document,
        HvacElement element,
        ICollection<ValidationIssue> issues)
    {
        foreach (var connection in element.ConnectedElements.Where(connection => connection.Kind == ConnectionKind.HvacConnected))
        {
            // The Contains check comes first, so Get runs only for ids that exist. A target that
            // exists but is not an HVAC element raises the same Error.
            if (!document.Contains(connection.TargetElementId) || document.Get(connection.TargetElementId) is not HvacElement target)
            {
                issues.Add(new ValidationIssue(
                    "HVAC-CONNECTION-TARGET",
                    $"{element.Name} contains an HVAC connection to a missing or non-HVAC element.",
                    ValidationSeverity.Error,
                    element.Id,
                    Recommendation: "Remove the invalid relationship and reconnect the HVAC element."));
                // Skipping here keeps the air-path test from running on a target that could not be
                // resolved.
                continue;
            }

            if (element is DuctRun source && target is DuctRun targetDuct && source.Duct.AirPath != targetDuct.Duct.AirPath)
            {
                // The issue is raised only from the duct with the lower Guid. A pair linked in
                // both directions is reported once, against the lower id. A link recorded only on
                // the higher-id duct is reported against that duct.
                if (source.Id.CompareTo(targetDuct.Id) < 0
                    || !targetDuct.ConnectedElements.Any(back => back.Kind == ConnectionKind.HvacConnected && back.TargetElementId == source.Id))
                {
                    issues.Add(new ValidationIssue(
                        "HVAC-AIRPATH-MISMATCH",
                        $"{source.Name} is connected to {targetDuct.Name}, but their air paths differ.",
                        ValidationSeverity.Error,
                        source.Id,
                        Recommendation: "Disconnect the ducts or assign both routes to the same air path."));
                }
            }
        }
    }

    private static void ValidateAirBalance(
        HvacSystemDiagnosticSummary summary,
        HvacValidationProfile profile,
        ICollection<ValidationIssue> issues)
    {
        // A system with no supply and no return is skipped. Otherwise the larger value is above
        // 1e-9, so the division below never divides by zero.
        if (summary.SupplyAirflowCfm <= 1e-9 && summary.ReturnAirflowCfm <= 1e-9) return;
        var larger = Math.Max(summary.SupplyAirflowCfm, summary.ReturnAirflowCfm);
        // The imbalance is a fraction of the larger flow. For example, supply 1000 and return 800
        // give 200 / 1000 = 0.2, which fails a maximum of 0.1.
        var difference = Math.Abs(summary.SupplyAirflowCfm - summary.ReturnAirflowCfm) / larger;
        // The 1e-9 margin lets a difference exactly at the maximum pass despite floating-point
        // rounding.
        if (difference <= profile.MaximumSupplyReturnImbalanceFraction + 1e-9) return;

        issues.Add(new ValidationIssue(
            "HVAC-SUPPLY-RETURN-IMBALANCE",
            $"{summary.SystemName} supply/return airflow differs by {difference:P1}; profile maximum is {profile.MaximumSupplyReturnImbalanceFraction:P1}.",
            ValidationSeverity.Warning,
            Recommendation: "Adjust supply/return terminal airflow, add returns, or split the system into separate zones."));
    }

    private static void ValidateEquipmentCoverage(
        HvacSystemDiagnosticSummary summary,
        HvacValidationProfile profile,
        ICollection<ValidationIssue> issues)
    {
        // The load is the larger of supply and return. For example, supply 1200 and return 900
        // give a load of 1200; with a coverage fraction of 0.9 the equipment needs at least 1080
        // CFM.
        var load = Math.Max(summary.SupplyAirflowCfm, summary.ReturnAirflowCfm);
        if (load <= 1e-9) return;
        if (summary.EquipmentAirflowCapacityCfm + 1e-9 >= load * profile.MinimumEquipmentAirflowCoverageFraction) return;
        issues.Add(new ValidationIssue(
            "HVAC-EQUIPMENT-AIRFLOW-COVERAGE",
            $"{summary.SystemName} equipment airflow capacity is {summary.EquipmentAirflowCapacityCfm:0.#} CFM for {load:0.#} CFM assigned airflow.",
            ValidationSeverity.Warning,
            Recommendation: "Assign equipment capacity, add equipment, or reduce connected design airflow."));
    }

    private static bool IsEndpointConnected(BuildingModelDocument document, DuctRun duct, HvacDuctEndpoint endpoint)
    {
        // The Start endpoint uses the first geometry point; the other endpoint uses the last
        // point.
        var point = endpoint == HvacDuctEndpoint.Start ? duct.Geometry.Points[0] : duct.Geometry.Points[^1];
        return duct.ConnectedElements.Any(connection =>
        {
            // Only HvacConnected links to elements in the document can close an endpoint.
            if (connection.Kind != ConnectionKind.HvacConnected || !document.Contains(connection.TargetElementId)) return false;
            // A link whose LocalPort names this endpoint, ignoring case, closes it without any
            // geometry test.
            if (string.Equals(connection.LocalPort, endpoint.ToString(), StringComparison.OrdinalIgnoreCase)) return true;
            var target = document.Get(connection.TargetElementId);
            return target switch
            {
                DuctRun targetDuct => targetDuct.Geometry.Points.Zip(targetDuct.Geometry.Points.Skip(1), (start, end) => new TordaVel.Geometry.LineSegment(start, end))
                    .Any(segment => segment.Contains(point, 1e-9)),
                HvacDevice device => device.Geometry.Footprint.Contains(point, 1e-9),
                HvacZone targetZone => targetZone.Geometry.Footprint.Contains(point, 1e-9),
                _ => false
            };
        });
    }

    /// <summary>
    /// The key tuple is what GroupBy uses in Analyze, and its Name is what the summary reports as
    /// the system name.
    /// </summary>
    private static (Guid? SystemId, string Name, HvacSystemKind? Kind) SystemKey(HvacElement element) =>
        element.System is null ? (null, "Unassigned", null) : (element.System.SystemId, element.System.Name, element.System.Kind);
}
