/*
 * Represents one supply, drain or vent pipe element whose geometry must be a PlumbingPipeGeometry
 * and whose system data must agree with that route's slope. Every geometry change goes through
 * ReplaceGeometry or ReplaceSystemAndGeometry. These check the slope, recompute material
 * requirements from 3D length and fitting count, and hand geometry and recalculated cost to the
 * base class as one undoable edit. System-only edits go through ApplyChange after the same slope
 * check. Snapshot restore reads the system data back from PlumbingElementState and refuses fixture
 * data.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// An owned, BOQ-relevant supply, drain, or vent pipe route.
/// </summary>
public sealed class PlumbingPipe : PlumbingElement
{
    /// <summary>
    /// Initializes a pressurized or drain pipe.
    /// </summary>
    /// <param name="definition">Reusable type and exact polyline geometry.</param>
    /// <param name="system">Installation system metadata.</param>
    public PlumbingPipe(BuildingElementDefinition definition, PlumbingSystemData system)
        : base(definition, ElementCategory.PlumbingPipe)
    {
        System = system ?? throw new ArgumentNullException(nameof(system));
        // The type check must come before ValidateSystemGeometry, because the Geometry property
        // casts base.Geometry to PlumbingPipeGeometry and would otherwise fail with an
        // InvalidCastException instead of this ArgumentException.
        if (definition.Geometry is not PlumbingPipeGeometry)
        {
            throw new ArgumentException("Plumbing pipes require PlumbingPipeGeometry.", nameof(definition));
        }

        // A pipe can never be constructed with a slope its system kind forbids, e.g. a cold-water
        // route running from elevation 1.00 to 0.98.
        ValidateSystemGeometry(System, Geometry);
    }

    /// <summary>Immutable installation system metadata; replaced wholly through undoable changes.</summary>
    public PlumbingSystemData System { get; private set; }

    /// <summary>Exact pipe polyline and elevations.</summary>
    public new PlumbingPipeGeometry Geometry => (PlumbingPipeGeometry)base.Geometry;

    /// <summary>Calculates straight-pipe, fitting, and support requirements from the owned route data.</summary>
    /// <returns>Deterministic, fully traceable material requirements.</returns>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculatePlumbingMaterialRequirements(Geometry.LengthMeters, FittingCount(Geometry), fixtureCount: 0);

    /// <summary>Applies an undoable horizontal translation while preserving elevations.</summary>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);

    /// <summary>Applies a new system type and cost data without changing route geometry.</summary>
    /// <param name="system">Validated installation metadata.</param>
    /// <param name="modifiedBy">Caller identity.</param>
    public void UpdateSystem(PlumbingSystemData system, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(system);
        // Validation runs before ApplyChange, so an invalid system leaves no history entry; only
        // System is assigned, and geometry and cost are not recalculated here.
        ValidateSystemGeometry(system, Geometry);
        ApplyChange(() => System = system, modifiedBy);
    }

    /// <summary>Atomically applies a system type and its same-kind exact route.</summary>
    /// <param name="system">Validated target installation metadata.</param>
    /// <param name="geometry">Same-kind endpoint-corrected route; sloped pressurized routes are rejected.</param>
    /// <param name="modifiedBy">Caller identity.</param>
    public void ReplaceSystemAndGeometry(PlumbingSystemData system, PlumbingPipeGeometry geometry, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(geometry);
        // System and geometry are validated as a pair against each other, not against the current
        // System, and both are then applied in a single edit.
        ValidateSystemGeometry(system, geometry);

        // Cost comes from the new route: requirements use its 3D length and its fitting count
        // (interior vertices plus qualifying connections), then are priced; the fitting count
        // still reads this pipe's current connections.
        var requirements = ConstructionAssembly.CalculatePlumbingMaterialRequirements(
            geometry.LengthMeters,
            FittingCount(geometry),
            fixtureCount: 0);
        var costs = ConstructionAssembly.CalculateCost(requirements);
        // The System assignment is passed as an action so UpdateGeometryAndCost applies it in the
        // same edit as geometry and cost; the two zero amounts are passed as shown and the
        // existing cost code is kept.
        UpdateGeometryAndCost(
            geometry,
            new CostData(costs.MaterialCost, costs.LaborCost, 0m, 0m, costs.CurrencyCode, Cost.CostCode),
            () => System = system,
            modifiedBy);
    }

    /// <summary>Routes validate the complete pipe polyline.</summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not PlumbingPipeGeometry pipeGeometry)
        {
            throw new ArgumentException("Plumbing pipes require PlumbingPipeGeometry.", nameof(geometry));
        }

        // Checked against the current System, so a sloped route is refused for a cold- or
        // hot-water pipe; a caller changing both must use ReplaceSystemAndGeometry.
        ValidateSystemGeometry(System, pipeGeometry);
        var requirements = ConstructionAssembly.CalculatePlumbingMaterialRequirements(
            pipeGeometry.LengthMeters,
            FittingCount(pipeGeometry),
            fixtureCount: 0);
        var costs = ConstructionAssembly.CalculateCost(requirements);
        UpdateGeometryAndCost(pipeGeometry, new CostData(costs.MaterialCost, costs.LaborCost, 0m, 0m, costs.CurrencyCode, Cost.CostCode), modifiedBy);
    }

    /// <summary>Captures the pipe system data.</summary>
    public override PlumbingElementState CreatePlumbingState()
    {
        return new PlumbingElementState(System, Fixture: null);
    }

    /// <summary>Restores pipe-specific system data for a compatible existing pipe.</summary>
    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        // ValidateSnapshot has already checked the state, so the system is present here.
        System = snapshot.PlumbingState!.System!;
    }

    protected override void ValidateSnapshot(BuildingElementSnapshot snapshot)
    {
        base.ValidateSnapshot(snapshot);
        // A pipe snapshot must carry system data and no fixture data, and the system is checked
        // against the snapshot's own route before anything is assigned, so a mismatched pair
        // throws and leaves the pipe untouched.
        var state = snapshot.PlumbingState ?? throw new ArgumentException("Plumbing snapshots require plumbing state.", nameof(snapshot));
        var system = state.System ?? throw new ArgumentException("Pipe snapshots require system data.", nameof(snapshot));
        if (state.Fixture is not null)
        {
            throw new ArgumentException("Pipe snapshots cannot contain fixture data.", nameof(snapshot));
        }

        ValidateSystemGeometry(system, (PlumbingPipeGeometry)snapshot.Geometry);
    }

    private static void ValidateSystemGeometry(PlumbingSystemData system, PlumbingPipeGeometry geometry)
    {
        // Slope tolerance is 1e-9. Supply pipes must be level, so a route from 1.00 m to 1.02 m
        // over 4 m of plan (slope 0.005) is refused. Drain-waste may be level or falling but never
        // rising; other system kinds are not checked here.
        if (system.SystemKind is PlumbingSystemKind.ColdWater or PlumbingSystemKind.HotWater && Math.Abs(geometry.Slope) > 1e-9)
        {
            throw new ArgumentException("Pressurized supply pipe endpoints must use the same design elevation.");
        }

        if (system.SystemKind == PlumbingSystemKind.DrainWaste && geometry.Slope > 1e-9)
        {
            throw new ArgumentException("Drain-waste pipes cannot rise from start to end.");
        }
    }

    private int FittingCount(PlumbingPipeGeometry geometry)
    {
        // A two-point route has no intermediate vertices; four points give two.
        var intermediateVertices = Math.Max(0, geometry.Points.Count - 2);
        // A plumbing connection counts as one fitting when this pipe's own port is Branch in any
        // case, or when the remote port exactly matches one of the four names; e.g. a four-point
        // route with one such connection gives 3.
        var branchConnections = ConnectedElements.Count(connection =>
            connection.Kind == ConnectionKind.PlumbingConnected
            && (string.Equals(connection.LocalPort, "Branch", StringComparison.OrdinalIgnoreCase)
                || connection.RemotePort is "ColdWater" or "HotWater" or "Drain" or "Vent"));
        return intermediateVertices + branchConnections;
    }
}
