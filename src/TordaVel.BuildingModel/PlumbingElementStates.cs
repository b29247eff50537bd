/*
 * Immutable plumbing design records that are validated on construction: system flow and pressure,
 * and fixture units with required services. A state record pairs a system with an optional
 * fixture. An abstract base element checks that its definition has a plumbing assembly and the
 * exact expected category, and leaves creating the plumbing state to subclasses.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record PlumbingSystemData
{
    /// <summary>
    /// NaN, infinity and negative values are rejected. The default pressure of 0 passes only for
    /// kinds other than cold or hot water, which need more than 0. For example, HotWater at 0 kPa
    /// throws. Only cold or hot water may be a supply source.
    /// </summary>
    public PlumbingSystemData(PlumbingSystemKind systemKind, double designFlowLitersPerSecond,
        double designPressureKilopascals = 0, bool isSupplySource = false)
    {
        if (!double.IsFinite(designFlowLitersPerSecond) || designFlowLitersPerSecond < 0)
            throw new ArgumentOutOfRangeException(nameof(designFlowLitersPerSecond));
        if (!double.IsFinite(designPressureKilopascals) || designPressureKilopascals < 0)
            throw new ArgumentOutOfRangeException(nameof(designPressureKilopascals));
        if (systemKind is PlumbingSystemKind.ColdWater or PlumbingSystemKind.HotWater &&
            designPressureKilopascals <= 0)
            throw new ArgumentOutOfRangeException(nameof(designPressureKilopascals), "Supply systems require positive design pressure.");
        if (isSupplySource && systemKind is not PlumbingSystemKind.ColdWater and not PlumbingSystemKind.HotWater)
            throw new ArgumentException("Only cold-water or hot-water pipes can be designated as supply sources.", nameof(isSupplySource));
        SystemKind = systemKind;
        DesignFlowLitersPerSecond = designFlowLitersPerSecond;
        DesignPressureKilopascals = designPressureKilopascals;
        IsSupplySource = isSupplySource;
    }

    /// <summary>
    /// The properties are get-only, so a with expression cannot set them past the constructor's
    /// checks.
    /// </summary>
    public PlumbingSystemKind SystemKind { get; }
    public double DesignFlowLitersPerSecond { get; }
    public double DesignPressureKilopascals { get; }
    public bool IsSupplySource { get; }
}

public sealed record PlumbingFixtureData
{
    /// <summary>
    /// Zero fixture units are allowed. A fixture needing none of the four services throws.
    /// </summary>
    public PlumbingFixtureData(PlumbingFixtureKind fixtureKind, double supplyFixtureUnits, double drainageFixtureUnits,
        bool requiresColdWater, bool requiresHotWater, bool requiresDrain, bool requiresVent)
    {
        ValidateNonNegative(supplyFixtureUnits, nameof(supplyFixtureUnits));
        ValidateNonNegative(drainageFixtureUnits, nameof(drainageFixtureUnits));
        if (!requiresColdWater && !requiresHotWater && !requiresDrain && !requiresVent)
            throw new ArgumentException("A plumbing fixture must require at least one service connection.");
        FixtureKind = fixtureKind;
        SupplyFixtureUnits = supplyFixtureUnits;
        DrainageFixtureUnits = drainageFixtureUnits;
        RequiresColdWater = requiresColdWater;
        RequiresHotWater = requiresHotWater;
        RequiresDrain = requiresDrain;
        RequiresVent = requiresVent;
    }

    public PlumbingFixtureKind FixtureKind { get; }
    public double SupplyFixtureUnits { get; }
    public double DrainageFixtureUnits { get; }
    public bool RequiresColdWater { get; }
    public bool RequiresHotWater { get; }
    public bool RequiresDrain { get; }
    public bool RequiresVent { get; }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(parameterName);
    }
}

/// <summary>
/// Fixture defaults to null, so a state can carry system data alone.
/// </summary>
public sealed record PlumbingElementState(PlumbingSystemData System, PlumbingFixtureData? Fixture = null);

public abstract class PlumbingElement : BuildingElement
{
    /// <summary>
    /// The base constructor runs before these checks. Both checks throw ArgumentException naming
    /// the definition.
    /// </summary>
    protected PlumbingElement(BuildingElementDefinition definition, ElementCategory expectedCategory) : base(definition)
    {
        if (definition.ConstructionAssembly is not PlumbingAssembly)
            throw new ArgumentException("Plumbing elements require a PlumbingAssembly.", nameof(definition));
        if (definition.Category != expectedCategory)
            throw new ArgumentException($"Plumbing element category must be '{expectedCategory.Code}'.", nameof(definition));
    }

    /// <summary>
    /// Hides the base property. The cast relies on the constructor's PlumbingAssembly check.
    /// </summary>
    public new PlumbingAssembly ConstructionAssembly => (PlumbingAssembly)base.ConstructionAssembly;

    /// <summary>
    /// Each concrete element builds its own state from its data.
    /// </summary>
    public abstract PlumbingElementState CreatePlumbingState();
}
