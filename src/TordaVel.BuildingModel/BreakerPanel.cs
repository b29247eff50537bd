/*
 * Breaker panel that adds a displayed slot count to a positioned device. Every count must be even,
 * at least 2 and at most 84. It is checked both when set directly and when restored from a
 * snapshot; a snapshot without a count gets 12.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Electrical distribution panel with configurable double-pole breaker slots.
/// </summary>
public sealed class BreakerPanel : ElectricalDevice
{
    public BreakerPanel(
        BuildingElementDefinition definition,
        ElectricalCircuitData circuit,
        ElectricalPlacementData placement,
        ElectricalDisplayColor? displayColor,
        int breakerSlotCount)
        : base(definition, ElectricalElementKind.BreakerPanel, ElementCategory.BreakerPanel, circuit, placement,
            displayColor ?? ElectricalDisplayColor.PanelGray)
    {
        BreakerSlotCount = ValidateBreakerSlotCount(breakerSlotCount);
    }

    /// <summary>
    /// Gets the displayed horizontal slot count. Each slot supports one double-pole breaker.
    /// </summary>
    public int BreakerSlotCount { get; private set; }

    /// <summary>
    /// Sets the displayed breaker-slot count.
    /// </summary>
    /// <param name="breakerSlotCount">A positive even count of double-pole breaker slots.</param>
    /// <param name="modifiedBy">The actor identifier or name.</param>
    public void SetBreakerSlotCount(int breakerSlotCount, string modifiedBy)
    {
        // The check runs inside the change action passed to ApplyChange, so an invalid count
        // throws from there.
        ApplyChange(() => BreakerSlotCount = ValidateBreakerSlotCount(breakerSlotCount), modifiedBy);
    }

    internal void RestoreBreakerSlotCount(int? breakerSlotCount)
    {
        BreakerSlotCount = ValidateBreakerSlotCount(breakerSlotCount ?? BreakerPanelConnectionLayout.DefaultNodeCount);
    }

    private static int ValidateBreakerSlotCount(int breakerSlotCount)
    {
        // For example, 24 passes, while 13 (odd), 0 and 86 (over 84) throw.
        if (breakerSlotCount <= 0
            || breakerSlotCount % 2 != 0
            || breakerSlotCount > 84)
        {
            throw new ArgumentOutOfRangeException(
                nameof(breakerSlotCount),
                breakerSlotCount,
                "Breaker panel slot count must be a positive even number no greater than 84.");
        }

        return breakerSlotCount;
    }
}
