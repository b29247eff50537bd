/*
 * Represents one sanitary fixture element whose geometry must be a PlumbingFixtureGeometry and
 * whose metadata lives in PlumbingFixtureData. Move and Resize build a new footprint and pass it
 * to ReplaceGeometry. That method recomputes the cost of a single installed fixture and applies
 * geometry and cost as one undoable edit. UpdateFixture changes only the metadata. Only the
 * fixture itself changes here; carrying connected pipe ends along is left to
 * PlumbingNetworkEditingService.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// A sanitary fixture element with plan footprint, fixture type, and fixture-specific cost.
/// </summary>
public sealed class PlumbingFixture : PlumbingElement
{
    /// <summary>
    /// Initializes a fixture owned by a document.
    /// </summary>
    /// <param name="definition">Reusable type and fully specified geometry.</param>
    /// <param name="fixture">Installation and fixture-overridden cost data.</param>
    public PlumbingFixture(BuildingElementDefinition definition, PlumbingFixtureData fixture)
        : base(definition, ElementCategory.PlumbingFixture)
    {
        Fixture = fixture ?? throw new ArgumentNullException(nameof(fixture));
        // Checked so that the Geometry property's cast to PlumbingFixtureGeometry cannot fail
        // later.
        if (definition.Geometry is not PlumbingFixtureGeometry)
        {
            throw new ArgumentException("Plumbing fixtures require PlumbingFixtureGeometry.", nameof(definition));
        }
    }

    /// <summary>Immutable fixture metadata; replaced wholly through undoable changes.</summary>
    public PlumbingFixtureData Fixture { get; private set; }

    /// <summary>Exact plan footprint and lifecycle bounds.</summary>
    public new PlumbingFixtureGeometry Geometry => (PlumbingFixtureGeometry)base.Geometry;

    /// <summary>Calculates the installed-fixture requirement for a single fixture.</summary>
    /// <returns>One traceable installed-fixture requirement.</returns>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculatePlumbingMaterialRequirements(
            pipeLengthMeters: 0,
            fittingCount: 0,
            fixtureCount: 1);

    /// <summary>Applies an undoable exact horizontal footprint translation.</summary>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);

    /// <summary>Applies a new rectangular footprint while preserving placement and base elevation.</summary>
    public void Resize(double widthMeters, double depthMeters, double heightMeters, string modifiedBy) =>
        ReplaceGeometry(Geometry.Resize(widthMeters, depthMeters, heightMeters), modifiedBy);

    /// <summary>Applies type/use/cost/drain metadata in one reversible edit.</summary>
    public void UpdateFixture(PlumbingFixtureData fixture, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(fixture);
        // Only the metadata is swapped, in one reversible edit; geometry and the stored cost stay
        // as they are.
        ApplyChange(() => Fixture = fixture, modifiedBy);
    }

    /// <summary>Atomically applies geometry with fixture cost recalculation.</summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        // Any other geometry type is refused before anything changes, so no history entry is made.
        if (geometry is not PlumbingFixtureGeometry fixtureGeometry)
        {
            throw new ArgumentException("Plumbing fixtures require PlumbingFixtureGeometry.", nameof(geometry));
        }

        // The requirement is a fixed count of one fixture with no pipe length or fittings, so the
        // recomputed cost does not depend on the new footprint's size or position; the existing
        // cost code is kept.
        var requirements = CalculateMaterialRequirements();
        var costs = ConstructionAssembly.CalculateCost(requirements);
        UpdateGeometryAndCost(
            fixtureGeometry,
            new CostData(costs.MaterialCost, costs.LaborCost, 0m, 0m, costs.CurrencyCode, Cost.CostCode),
            modifiedBy);
    }

    /// <summary>Captures the fixture metadata.</summary>
    public override PlumbingElementState CreatePlumbingState()
    {
        return new PlumbingElementState(System: null, Fixture);
    }

    /// <summary>Restores fixture-specific data for a compatible existing fixture.</summary>
    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        // A fixture snapshot must carry fixture data and no pipe system data, the mirror of the
        // pipe's rule; a missing plumbing state or fixture throws ArgumentException.
        var state = snapshot.PlumbingState ?? throw new ArgumentException("Plumbing snapshots require plumbing state.", nameof(snapshot));
        Fixture = state.Fixture ?? throw new ArgumentException("Fixture snapshots require fixture data.", nameof(snapshot));
        if (state.System is not null)
        {
            throw new ArgumentException("Fixture snapshots cannot contain pipe system data.", nameof(snapshot));
        }
    }
}
