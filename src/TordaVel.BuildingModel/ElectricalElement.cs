/*
 * Base for every classified electrical element: the constructor requires an electrical assembly
 * and one exact category, then stores circuit metadata and display color. Derived types add
 * placement (devices) or a slot count (panels). Both are captured by CreateElectricalState through
 * type tests and written back by RestoreAdditionalSnapshotState. RestorePlacement is the hook that
 * decides whether a snapshot may carry placement: here it must be absent, and devices override it
 * to require it. Circuit and color change only through UpdateElectricalProperties or a snapshot
 * restore.
 */
using System.Text.Json;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Type-safe base class for classified electrical building elements.
/// </summary>
public abstract class ElectricalElement : BuildingElement
{
    /// <summary>
    /// Initializes a classified electrical element.
    /// </summary>
    /// <param name="definition">The complete electrical element definition.</param>
    /// <param name="kind">The electrical discriminator serialized in snapshots.</param>
    /// <param name="expectedCategory">The exact category required by the derived type.</param>
    /// <param name="circuit">The electrical circuit data.</param>
    /// <param name="displayColor">The element display color.</param>
    protected ElectricalElement(
        BuildingElementDefinition definition,
        ElectricalElementKind kind,
        ElementCategory expectedCategory,
        ElectricalCircuitData circuit,
        ElectricalDisplayColor displayColor)
        : base(definition)
    {
        ArgumentNullException.ThrowIfNull(circuit);
        // Checking this here lets the ConstructionAssembly property below cast without a type
        // test.
        if (definition.ConstructionAssembly is not ElectricalAssembly)
        {
            throw new ArgumentException("Electrical elements require an ElectricalAssembly.", nameof(definition));
        }

        // Each derived type passes exactly one category, so a definition built for another
        // electrical kind is rejected even though its assembly is electrical.
        if (definition.Category != expectedCategory)
        {
            throw new ArgumentException(
                $"Electrical element category must be '{expectedCategory.Code}'.",
                nameof(definition));
        }

        Kind = kind;
        Circuit = circuit;
        DisplayColor = displayColor;
    }

    /// <summary>
    /// Gets the concrete electrical kind.
    /// </summary>
    public ElectricalElementKind Kind { get; }

    /// <summary>
    /// Gets circuit metadata.
    /// </summary>
    public ElectricalCircuitData Circuit { get; private set; }

    /// <summary>
    /// Gets the display color.
    /// </summary>
    public ElectricalDisplayColor DisplayColor { get; private set; }

    /// <summary>
    /// Gets the concrete electrical assembly.
    /// </summary>
    public new ElectricalAssembly ConstructionAssembly => (ElectricalAssembly)base.ConstructionAssembly;

    /// <summary>
    /// Replaces circuit identity and display metadata while refreshing provenance.
    /// </summary>
    /// <param name="circuit">The complete circuit metadata.</param>
    /// <param name="displayColor">The display color.</param>
    /// <param name="modifiedBy">The actor identifier or name.</param>
    public void UpdateElectricalProperties(
        ElectricalCircuitData circuit,
        ElectricalDisplayColor displayColor,
        string modifiedBy)
    {
        // The null check runs before ApplyChange, so a null circuit throws without starting a
        // change.
        ArgumentNullException.ThrowIfNull(circuit);
        ApplyChange(() =>
        {
            Circuit = circuit;
            DisplayColor = displayColor;
        }, modifiedBy);
    }

    /// <summary>
    /// Creates immutable state consumed by the snapshot layer.
    /// </summary>
    /// <returns>The electrical state for serialization.</returns>
    public ElectricalElementState CreateElectricalState()
    {
        // Placement is filled only for ElectricalDevice instances and the slot count only for
        // BreakerPanel; for a wire both are null.
        return new ElectricalElementState(
            Circuit,
            DisplayColor,
            (this as ElectricalDevice)?.Placement,
            (this as BreakerPanel)?.BreakerSlotCount);
    }

    /// <inheritdoc />
    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        // The snapshot must carry electrical state, or restoring throws before any field is
        // changed.
        var electrical = snapshot.ElectricalState ?? throw new ArgumentException(
            "Electrical snapshots require electrical state.",
            nameof(snapshot));
        Circuit = electrical.Circuit;
        DisplayColor = electrical.DisplayColor;
        // Placement is restored before the slot count; a panel is also a device, so its override
        // requires placement here.
        RestorePlacement(electrical.Placement);
        if (this is BreakerPanel panel)
        {
            panel.RestoreBreakerSlotCount(electrical.BreakerSlotCount);
        }
    }

    /// <summary>
    /// Restores concrete placement state.
    /// </summary>
    /// <param name="placement">The optional placement state.</param>
    protected virtual void RestorePlacement(ElectricalPlacementData? placement)
    {
        // Elements that do not override this (wires) accept only a null placement, so a device
        // snapshot cannot be restored onto a wire.
        if (placement is not null)
        {
            throw new ArgumentException("Wire snapshots cannot contain device placement.", nameof(placement));
        }
    }
}
