/*
 * Validates the plumbing in a building model and estimates supply-side pressures. Analyze first
 * checks fixtures for required service ports. It then checks each pipe for open ends, drain slope,
 * sizing and connection targets, and computes a per-pipe Hazen-Williams friction loss for cold and
 * hot water pipes. Those per-pipe losses feed a least-loss route search from each supply pipe to
 * the fixtures it reaches, which gives each fixture its best residual pressure. Residuals below
 * the profile minimum become warnings, and the report bundles per-system summaries, both hydraulic
 * result sets and the issues in a fixed sort order.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

public sealed class PlumbingNetworkAnalysisService : IPlumbingNetworkAnalysisService
{
    /// <summary>
    /// One node of the route search: the pipe reached, how many pipes the route has used including
    /// the supply pipe, and the developed length and pressure loss summed along the route.
    /// </summary>
    private sealed record PathState(
        Guid PipeId,
        int PipeCount,
        double DevelopedLengthMeters,
        double PressureLossKilopascals);

    public PlumbingNetworkReport Analyze(
        BuildingModelDocument document,
        PlumbingValidationProfile? profile = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null profile falls back to ResidentialDefault, so every later check always has
        // thresholds.
        var activeProfile = profile ?? PlumbingValidationProfile.ResidentialDefault;
        // Both sequences are materialized because they are enumerated several times below.
        var pipes = document.Elements.OfType<PlumbingPipe>().ToArray();
        var fixtures = document.Elements.OfType<PlumbingFixture>().ToArray();
        var issues = new List<ValidationIssue>();

        foreach (var fixture in fixtures)
        {
            ValidateFixtureServices(document, fixture, issues);
        }

        foreach (var pipe in pipes)
        {
            ValidatePipe(document, pipe, activeProfile, issues);
            ValidateConnections(document, pipe, issues);
        }

        // Only cold and hot water pipes get a hydraulic result. CalculateFixtureHydraulics looks
        // results up by pipe id, so it must only ever visit pipes of these two kinds.
        var hydraulics = pipes
            .Where(pipe => pipe.System.SystemKind is PlumbingSystemKind.ColdWater or PlumbingSystemKind.HotWater)
            .Select(pipe => CalculateHydraulics(pipe, activeProfile))
            .ToArray();
        var fixtureHydraulics = CalculateFixtureHydraulics(document, pipes, hydraulics);

        // The 1e-9 margin keeps a residual that equals the minimum up to floating-point rounding
        // from raising a warning.
        foreach (var result in hydraulics.Where(result =>
                     result.ResidualPressureKilopascals + 1e-9 <
                     activeProfile.MinimumResidualPressureKilopascals))
        {
            issues.Add(new ValidationIssue(
                "PLUMB-SUPPLY-RESIDUAL-PRESSURE",
                $"{result.PipeName} estimated residual pressure is {result.ResidualPressureKilopascals:0.#} kPa; profile minimum is {activeProfile.MinimumResidualPressureKilopascals:0.#} kPa.",
                ValidationSeverity.Warning,
                result.PipeId,
                "Increase pipe diameter, shorten the developed route, reduce assigned flow, or confirm a higher available pressure."));
        }

        foreach (var result in fixtureHydraulics.Where(result =>
                     result.ResidualPressureKilopascals + 1e-9 <
                     activeProfile.MinimumResidualPressureKilopascals))
        {
            issues.Add(new ValidationIssue(
                "PLUMB-FIXTURE-RESIDUAL-PRESSURE",
                $"{result.FixtureName} estimated {result.System} residual pressure is {result.ResidualPressureKilopascals:0.#} kPa across {result.PipeCount} pipe segment(s); profile minimum is {activeProfile.MinimumResidualPressureKilopascals:0.#} kPa.",
                ValidationSeverity.Warning,
                result.FixtureId,
                "Increase route diameter, reduce developed length or assigned flow, or confirm higher source pressure."));
        }

        // One summary is built for every system kind, including kinds with no pipes, which report
        // zero counts and sums.
        var summaries = Enum.GetValues<PlumbingSystemKind>().Select(system =>
        {
            var systemPipes = pipes.Where(pipe => pipe.System.SystemKind == system).ToArray();
            // A fixture joined to several pipes of the same system counts once. Connection kind is
            // not filtered here, unlike in the hydraulic search.
            var connectedFixtureCount = systemPipes
                .SelectMany(pipe => pipe.ConnectedElements)
                .Where(connection => document.Contains(connection.TargetElementId) &&
                    document.Get(connection.TargetElementId) is PlumbingFixture)
                .Select(connection => connection.TargetElementId)
                .Distinct()
                .Count();
            return new PlumbingSystemSummary(
                system,
                systemPipes.Length,
                connectedFixtureCount,
                systemPipes.Sum(pipe => pipe.Geometry.LengthMeters),
                systemPipes.Sum(pipe => pipe.System.DesignFlowLitersPerSecond),
                systemPipes.Sum(pipe => Enum.GetValues<PlumbingPipeEndpoint>()
                    .Count(endpoint => !IsEndpointConnected(document, pipe, endpoint))));
        }).ToArray();

        // The issues are sorted by severity descending, then ordinal code, then element id, so
        // identical input always yields the same issue order.
        return new PlumbingNetworkReport(
            DateTimeOffset.UtcNow,
            summaries,
            hydraulics,
            fixtureHydraulics,
            issues
                .OrderByDescending(issue => issue.Severity)
                .ThenBy(issue => issue.Code, StringComparer.Ordinal)
                .ThenBy(issue => issue.ElementId)
                .ToArray());
    }

    /// <summary>
    /// For each supply system, runs a Dijkstra-style search from every supply pipe with priority
    /// equal to the accumulated pressure loss. Each fixture keeps the route that leaves it the
    /// highest residual pressure.
    /// </summary>
    private static IReadOnlyList<PlumbingFixtureHydraulicResult> CalculateFixtureHydraulics(
        BuildingModelDocument document,
        IReadOnlyCollection<PlumbingPipe> pipes,
        IReadOnlyCollection<PlumbingHydraulicResult> hydraulics)
    {
        // ToDictionary throws if two hydraulic results share a pipe id, so pipe ids must be
        // unique.
        var hydraulicsByPipe = hydraulics.ToDictionary(result => result.PipeId);
        var results = new List<PlumbingFixtureHydraulicResult>();
        foreach (var system in new[] { PlumbingSystemKind.ColdWater, PlumbingSystemKind.HotWater })
        {
            var systemPipes = pipes.Where(pipe => pipe.System.SystemKind == system).ToArray();
            var systemPipesById = systemPipes.ToDictionary(pipe => pipe.Id);
            var supplyPipes = systemPipes.Where(pipe => pipe.System.IsSupplySource).ToArray();
            if (supplyPipes.Length == 0)
            {
                // If no pipe is flagged as a supply source, any pipe with an open endpoint is
                // treated as one.
                supplyPipes = systemPipes.Where(pipe => Enum.GetValues<PlumbingPipeEndpoint>()
                        .Any(endpoint => !IsEndpointConnected(document, pipe, endpoint)))
                    .ToArray();
            }

            // A system with no usable source yields no fixture results at all, so its fixtures get
            // no residual-pressure check.
            if (supplyPipes.Length == 0)
            {
                continue;
            }

            var bestByFixture = new Dictionary<Guid, PlumbingFixtureHydraulicResult>();
            foreach (var supplyPipe in supplyPipes)
            {
                // Settled costs are kept per supply pipe, so routes from different sources never
                // block one another.
                var visitedWithCost = new Dictionary<Guid, double>();
                var queue = new PriorityQueue<PathState, double>();
                // The start state already includes the supply pipe's own length and loss, with a
                // PipeCount of 1.
                var supplyResult = hydraulicsByPipe[supplyPipe.Id];
                queue.Enqueue(
                    new PathState(
                        supplyPipe.Id,
                        1,
                        supplyResult.DevelopedLengthMeters,
                        supplyResult.PressureLossKilopascals),
                    supplyResult.PressureLossKilopascals);

                while (queue.TryDequeue(out var state, out var priority))
                {
                    // A pipe can be queued more than once before it is settled. The cheapest entry
                    // is dequeued first, and any later entry with an equal or higher cost is
                    // skipped.
                    if (visitedWithCost.TryGetValue(state.PipeId, out var visitedPriority) &&
                        priority >= visitedPriority - 1e-9)
                    {
                        continue;
                    }

                    visitedWithCost[state.PipeId] = priority;
                    // Every state pipe belongs to systemPipesById, because the search only starts
                    // from and moves into pipes of the current system.
                    var currentPipe = systemPipesById[state.PipeId];
                    foreach (var connection in currentPipe.ConnectedElements.Where(connection =>
                                 connection.Kind == ConnectionKind.PlumbingConnected &&
                                 document.Contains(connection.TargetElementId)))
                    {
                        switch (document.Get(connection.TargetElementId))
                        {
                            case PlumbingFixture fixture:
                                // The residual uses the supply pipe's design pressure minus the
                                // route loss, floored at zero. For example, 300 kPa minus losses
                                // of 20 and 35 kPa gives 245 kPa.
                                var residualPressure = Math.Max(
                                    0d,
                                    supplyPipe.System.DesignPressureKilopascals - state.PressureLossKilopascals);
                                var candidate = new PlumbingFixtureHydraulicResult(
                                    fixture.Id,
                                    fixture.Name,
                                    system,
                                    supplyPipe.Id,
                                    state.PipeCount,
                                    state.DevelopedLengthMeters,
                                    state.PressureLossKilopascals,
                                    residualPressure);
                                // A higher residual replaces the stored one, and ties within 1e-9
                                // keep the earlier result. A route from a higher-pressure source
                                // can therefore win even when it has more loss.
                                if (!bestByFixture.TryGetValue(fixture.Id, out var current) ||
                                    candidate.ResidualPressureKilopascals >
                                    current.ResidualPressureKilopascals + 1e-9)
                                {
                                    bestByFixture[fixture.Id] = candidate;
                                }
                                break;

                            // Pipes of another system are never traversed. Links to
                            // already-settled pipes are not queued again.
                            case PlumbingPipe downstream when
                                downstream.System.SystemKind == system &&
                                !visitedWithCost.ContainsKey(downstream.Id):
                                var downstreamResult = hydraulicsByPipe[downstream.Id];
                                var nextState = new PathState(
                                    downstream.Id,
                                    state.PipeCount + 1,
                                    state.DevelopedLengthMeters + downstreamResult.DevelopedLengthMeters,
                                    state.PressureLossKilopascals + downstreamResult.PressureLossKilopascals);
                                // The accumulated loss is the queue priority, so the route with
                                // the least loss to a pipe settles first.
                                queue.Enqueue(nextState, nextState.PressureLossKilopascals);
                                break;
                        }
                    }
                }
            }

            results.AddRange(bestByFixture.Values);
        }

        // Results are ordered by system, then ordinal fixture name, then id, which makes the
        // output deterministic.
        return results
            .OrderBy(result => result.System)
            .ThenBy(result => result.FixtureName, StringComparer.Ordinal)
            .ThenBy(result => result.FixtureId)
            .ToArray();
    }

    private static PlumbingHydraulicResult CalculateHydraulics(
        PlumbingPipe pipe,
        PlumbingValidationProfile profile)
    {
        // Interior polyline vertices count as bends and every plumbing connection counts as a
        // fitting. For example, 4 points and 2 connections give 4 fittings; at 30 diameters each
        // on a 0.02 m pipe, that adds 2.4 m of developed length.
        var fittings = Math.Max(0, pipe.Geometry.Points.Count - 2) +
            pipe.ConnectedElements.Count(connection => connection.Kind == ConnectionKind.PlumbingConnected);
        var developedLength = pipe.Geometry.LengthMeters +
            fittings * profile.FittingEquivalentLengthDiameters * pipe.Geometry.NominalDiameterMeters;
        // Flow is converted from L/s to m³/s for the SI formula.
        var flowCubicMetersPerSecond = pipe.System.DesignFlowLitersPerSecond / 1_000d;
        var area = Math.PI * Math.Pow(pipe.Geometry.NominalDiameterMeters, 2) / 4d;
        var velocity = flowCubicMetersPerSecond / area;
        // This is the SI Hazen-Williams head loss in metres: 10.67·L·Q^1.852 / (C^1.852·D^4.87).
        // Zero or negative flow gives no loss.
        var lossMeters = flowCubicMetersPerSecond <= 0
            ? 0
            : 10.67 * developedLength * Math.Pow(flowCubicMetersPerSecond, 1.852) /
              (Math.Pow(profile.HazenWilliamsCoefficient, 1.852) *
               Math.Pow(pipe.Geometry.NominalDiameterMeters, 4.87));
        // Metres of water head become kPa at standard gravity, assuming a water density of 1000
        // kg/m³. For example, 2 m of head gives about 19.6 kPa.
        var lossKilopascals = lossMeters * 9.80665;
        // This residual uses only this pipe's own loss against its design pressure, floored at
        // zero. The fixture residuals instead accumulate loss along the whole route.
        return new PlumbingHydraulicResult(
            pipe.Id,
            pipe.Name,
            developedLength,
            velocity,
            lossKilopascals,
            Math.Max(0, pipe.System.DesignPressureKilopascals - lossKilopascals));
    }

    private static void ValidateFixtureServices(
        BuildingModelDocument document,
        PlumbingFixture fixture,
        ICollection<ValidationIssue> issues)
    {
        // Only plumbing links to existing pipes supply a port name. A null port becomes an empty
        // string, which never matches a required name, and names compare case-insensitively.
        var connectedPorts = fixture.ConnectedElements
            .Where(connection => connection.Kind == ConnectionKind.PlumbingConnected &&
                               document.Contains(connection.TargetElementId) &&
                               document.Get(connection.TargetElementId) is PlumbingPipe)
            .Select(connection => connection.LocalPort ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        void RequirePort(string port, bool required)
        {
            if (!required || connectedPorts.Contains(port))
            {
                return;
            }

            issues.Add(new ValidationIssue(
                "PLUMB-FIXTURE-SERVICE-MISSING",
                $"{fixture.Name} requires an unconnected {port} service.",
                ValidationSeverity.Warning,
                fixture.Id,
                $"Connect the fixture's {port} port to a compatible plumbing system."));
        }

        // Port names must match these literals. Only the port name is checked, not the system kind
        // of the connected pipe.
        RequirePort("ColdWater", fixture.Fixture.RequiresColdWater);
        RequirePort("HotWater", fixture.Fixture.RequiresHotWater);
        RequirePort("Drain", fixture.Fixture.RequiresDrain);
        RequirePort("Vent", fixture.Fixture.RequiresVent);
    }

    private static void ValidatePipe(
        BuildingModelDocument document,
        PlumbingPipe pipe,
        PlumbingValidationProfile profile,
        ICollection<ValidationIssue> issues)
    {
        // Each open endpoint yields its own Recommendation, so a fully loose pipe gets two.
        foreach (var endpoint in Enum.GetValues<PlumbingPipeEndpoint>())
        {
            if (!IsEndpointConnected(document, pipe, endpoint))
            {
                issues.Add(new ValidationIssue(
                    "PLUMB-PIPE-END-OPEN",
                    pipe.Name + " has an open " + endpoint.ToString().ToLowerInvariant() + " endpoint.",
                    ValidationSeverity.Recommendation,
                    pipe.Id,
                    "Connect the endpoint, identify it as a service stub, or terminate it with an appropriate fitting."));
            }
        }

        if (pipe.System.SystemKind == PlumbingSystemKind.DrainWaste)
        {
            // The slope is negated before comparison. For example, a Slope of -0.02 becomes 0.02
            // and passes a 0.01 minimum.
            var slope = -pipe.Geometry.Slope;
            if (slope + 1e-9 < profile.MinimumDrainSlope)
            {
                issues.Add(new ValidationIssue(
                    "PLUMB-DRAIN-SLOPE",
                    $"{pipe.Name} slope is {slope:P2}; profile minimum is {profile.MinimumDrainSlope:P2}.",
                    slope <= 0 ? ValidationSeverity.Error : ValidationSeverity.Warning,
                    pipe.Id,
                    "Lower the route end elevation or shorten the horizontal run."));
            }
        }

        switch (pipe.System.SystemKind)
        {
            case PlumbingSystemKind.ColdWater or PlumbingSystemKind.HotWater:
                // Unlike the diameter checks, this comparison has no tolerance.
                if (pipe.System.DesignPressureKilopascals <
                    profile.MinimumSupplyPressureKilopascals)
                {
                    issues.Add(new ValidationIssue(
                        "PLUMB-SUPPLY-PRESSURE",
                        $"{pipe.Name} design pressure is {pipe.System.DesignPressureKilopascals:0.###} kPa; profile minimum is {profile.MinimumSupplyPressureKilopascals:0.###} kPa.",
                        ValidationSeverity.Warning,
                        pipe.Id,
                        "Confirm available pressure or revise the pressure-loss design."));
                }

                // For example, 0.3 L/s at a maximum of 1.5 m/s needs about 16.0 mm. The larger of
                // this figure and the profile minimum is enforced.
                var requiredDiameter = RequiredSupplyDiameter(
                    pipe.System.DesignFlowLitersPerSecond,
                    profile.MaximumSupplyVelocityMetersPerSecond);
                var requiredMinimum = Math.Max(profile.MinimumSupplyDiameterMeters, requiredDiameter);
                if (pipe.Geometry.NominalDiameterMeters + 1e-9 < requiredMinimum)
                {
                    issues.Add(new ValidationIssue(
                        "PLUMB-SUPPLY-DIAMETER",
                        $"{pipe.Name} diameter is {pipe.Geometry.NominalDiameterMeters * 1_000:0.#} mm; at least {requiredMinimum * 1_000:0.#} mm is required by the active flow/velocity profile.",
                        ValidationSeverity.Warning,
                        pipe.Id,
                        "Increase nominal pipe diameter or reduce assigned design flow."));
                }
                break;

            default:
                // Every kind that is not a supply or drain kind is checked against the vent
                // minimum.
                var minimumDiameter = pipe.System.SystemKind == PlumbingSystemKind.DrainWaste
                    ? profile.MinimumDrainDiameterMeters
                    : profile.MinimumVentDiameterMeters;
                if (pipe.Geometry.NominalDiameterMeters + 1e-9 < minimumDiameter)
                {
                    issues.Add(new ValidationIssue(
                        "PLUMB-GRAVITY-DIAMETER",
                        $"{pipe.Name} diameter is {pipe.Geometry.NominalDiameterMeters * 1_000:0.#} mm; profile minimum is {minimumDiameter * 1_000:0.#} mm.",
                        ValidationSeverity.Warning,
                        pipe.Id,
                        "Increase the nominal diameter or select a different plumbing profile."));
                }
                break;
        }
    }

    /// <summary>
    /// Validates pipe relationships. A system mismatch between two pipes is reported once, on the pipe with the lower identifier.
    /// </summary>
    private static void ValidateConnections(
        BuildingModelDocument document,
        PlumbingPipe pipe,
        ICollection<ValidationIssue> issues)
    {
        // Only PlumbingConnected links are checked; links of other kinds are ignored.
        foreach (var connection in pipe.ConnectedElements.Where(connection =>
                     connection.Kind == ConnectionKind.PlumbingConnected))
        {
            // A missing target and a non-plumbing target raise the same Error, and the link is not
            // examined further.
            if (!document.Contains(connection.TargetElementId) ||
                document.Get(connection.TargetElementId) is not PlumbingElement target)
            {
                issues.Add(new ValidationIssue(
                    "PLUMB-CONNECTION-TARGET",
                    pipe.Name + " contains a plumbing connection to a missing or non-plumbing element.",
                    ValidationSeverity.Error,
                    pipe.Id,
                    "Remove the invalid relationship and reconnect the pipe."));
                continue;
            }

            // Fixture targets pass without any system comparison. Only pipe-to-pipe links are
            // tested for mismatch.
            if (target is PlumbingPipe otherPipe &&
                otherPipe.System.SystemKind != pipe.System.SystemKind &&
                pipe.Id.CompareTo(otherPipe.Id) < 0)
            {
                issues.Add(new ValidationIssue(
                    "PLUMB-SYSTEM-MISMATCH",
                    pipe.Name + " is connected to " + otherPipe.Name + ", but their systems differ.",
                    ValidationSeverity.Error,
                    pipe.Id,
                    "Disconnect the routes or assign both pipes to the same plumbing system."));
            }
        }
    }

    /// <summary>
    /// An endpoint counts as connected when a plumbing link names it as its LocalPort. Failing
    /// that, it counts when the end point lies within 1e-9 of another pipe's route or inside a
    /// fixture footprint. The geometry must have at least one point.
    /// </summary>
    private static bool IsEndpointConnected(
        BuildingModelDocument document,
        PlumbingPipe pipe,
        PlumbingPipeEndpoint endpoint)
    {
        var point = endpoint == PlumbingPipeEndpoint.Start
            ? pipe.Geometry.Points[0]
            : pipe.Geometry.Points[^1];

        return pipe.ConnectedElements.Any(connection =>
        {
            if (connection.Kind != ConnectionKind.PlumbingConnected ||
                !document.Contains(connection.TargetElementId))
            {
                return false;
            }

            // A link whose LocalPort names the other endpoint is not rejected here; it falls
            // through to the geometric test.
            if (string.Equals(connection.LocalPort, endpoint.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Consecutive route points are paired into segments, so a target pipe with a single
            // point has no segments and never matches.
            return document.Get(connection.TargetElementId) switch
            {
                PlumbingPipe otherPipe => otherPipe.Geometry.Points
                    .Zip(otherPipe.Geometry.Points.Skip(1), static (start, end) => new Geometry.LineSegment(start, end))
                    .Any(segment => segment.Contains(point, 1e-9)),
                PlumbingFixture fixture => fixture.Geometry.Footprint.Contains(point, 1e-9),
                _ => false,
            };
        });
    }

    /// <summary>
    /// Solves Q = v·π·d²/4 for d, giving the smallest diameter that keeps velocity at or below the
    /// maximum. Zero or negative flow returns 0, which leaves only the profile minimum in force.
    /// </summary>
    private static double RequiredSupplyDiameter(
        double flowLitersPerSecond,
        double maximumVelocity)
    {
        if (flowLitersPerSecond <= 0)
        {
            return 0;
        }

        var flow = flowLitersPerSecond / 1_000d;
        return Math.Sqrt(4d * flow / (Math.PI * maximumVelocity));
    }
}
