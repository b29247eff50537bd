/*
 * Places breaker connection nodes on a panel's plan footprint. Half of the nodes go on each side
 * of the center line, spaced along the panel's rotated width. The count defaults to the panel's
 * slot count and must be a positive even number; no upper limit is applied here. Indices run from
 * 1, first along one side and then along the other, and PortName turns each index into a label.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// Geometry-derived electrical connection node on a breaker panel face.
/// </summary>
public sealed record BreakerPanelConnectionNode(
    string Port,
    int Index,
    Point2D Location);

/// <summary>
/// Deterministic connection points for a configurable double-pole breaker panel.
/// </summary>
public static class BreakerPanelConnectionLayout
{
    /// <summary>
    /// Gets the default node count.
    /// </summary>
    public const int DefaultNodeCount = 12;

    /// <summary>
    /// Gets the port-label prefix.
    /// </summary>
    public const string PortPrefix = "Breaker";

    /// <summary>
    /// Gets connection nodes across both displayed sides of a panel.
    /// </summary>
    /// <param name="panel">The breaker panel.</param>
    /// <param name="nodeCount">
    /// The total node count. Null uses the panel's configured breaker-slot count.
    /// </param>
    /// <returns>A stable, centered node sequence running from left to right on both sides.</returns>
    public static IReadOnlyList<BreakerPanelConnectionNode> GetNodes(
        BreakerPanel panel,
        int? nodeCount = null)
    {
        ArgumentNullException.ThrowIfNull(panel);
        // An explicit count overrides the panel's count; when the panel's own count is used, its
        // range is already enforced.
        var count = nodeCount ?? panel.BreakerSlotCount;
        if (count <= 0 || count % 2 != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(nodeCount),
                count,
                "Breaker node count must be a positive even number.");
        }

        var geometry = panel.Geometry;
        // Example with width 1.0, depth 0.2 and count 6: 3 slots per side.
        var slotsPerSide = count / 2;
        // The unit vector runs along the panel width, and sideUnit is that vector turned 90
        // degrees counter-clockwise, pointing across the depth.
        var unit = UnitVector(geometry.RotationDegrees);
        var sideUnit = new Vector2D(-unit.Y, unit.X);
        // 72% of the width gives 0.72 in the example; the floor keeps the width above zero for
        // very small panels.
        var occupiedWidth = Math.Max(
            geometry.WidthMeters * 0.72,
            1e-9 * slotsPerSide * 2);
        var start = slotsPerSide == 1 ? 0 : -occupiedWidth / 2;
        // Example spacing is 0.72 / 2 = 0.36, so the offsets are -0.36, 0 and 0.36. A single slot
        // per side uses a spacing of zero so that nothing is divided by zero.
        var spacing = slotsPerSide == 1 ? 0 : occupiedWidth / (slotsPerSide - 1);
        // Example offset is 0.2 × 0.38 = 0.076 from the center line to each side.
        var sideOffset = geometry.DepthMeters * 0.38;
        var nodes = new List<BreakerPanelConnectionNode>(count);

        for (var side = 0; side < 2; side++)
        {
            var depthSign = side == 0 ? sideOffset : -sideOffset;
            for (var slot = 0; slot < slotsPerSide; slot++)
            {
                // Side 0 (+0.076) gets indices 1 to 3 and side 1 (-0.076) gets 4 to 6, each side
                // ordered along the unit direction.
                var index = side * slotsPerSide + slot + 1;
                var location = geometry.Center
                    + unit * (start + spacing * slot)
                    + sideUnit * depthSign;
                nodes.Add(new BreakerPanelConnectionNode(PortName(index), index, location));
            }
        }

        return nodes;
    }

    /// <summary>
    /// Gets the stable port name for a one-based index.
    /// </summary>
    public static string PortName(int oneBasedIndex)
    {
        if (oneBasedIndex <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(oneBasedIndex));
        }

        // The "00" format pads to at least two digits: 7 gives Breaker07 and 100 gives Breaker100.
        return $"{PortPrefix}{oneBasedIndex:00}";
    }

    private static Vector2D UnitVector(double degrees)
    {
        // Turns degrees into a plan direction; 0 gives (1, 0) and 90 gives about (0, 1).
        var radians = degrees * Math.PI / 180.0;
        return new Vector2D(Math.Cos(radians), Math.Sin(radians));
    }
}
