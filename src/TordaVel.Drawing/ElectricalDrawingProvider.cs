/*
 * Converts an electrical element into drafting primitives on a given layer, copying the element's
 * display color across component by component. Wires become one line per path segment and devices
 * a filled footprint. Breaker panels get their footprint plus a small yellow square at each
 * connection node from BreakerPanelConnectionLayout. Every primitive gets a fresh id and refers
 * back to the element's id. Element types with no case here produce an empty list rather than an
 * error.
 */
namespace TordaVel.Drawing;

using TordaVel.Geometry;
using TordaVel.BuildingModel;

/// <summary>Creates shared 2D drafting primitives for schematic electrical elements.</summary>
public sealed class ElectricalDrawingProvider
{
    private const double WireStrokeWidth = 0.8;
    private const double BreakerNodeDefaultSizeMeters = 0.045;
    private const double BreakerNodeMinimumSizeMeters = 0.012;
    private const double BreakerNodeSpacingFillFraction = 0.72;
    private static readonly DrawingColor BreakerNodeColor = new(245, 225, 80, 255);

    /// <summary>Creates primitives for one electrical model element and a compatible layer.</summary>
    public IReadOnlyList<DrawingPrimitive> Create(ElectricalElement element, Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("An electrical layer is required.", nameof(layerId));
        }

        var color = new DrawingColor(
            element.DisplayColor.Red,
            element.DisplayColor.Green,
            element.DisplayColor.Blue,
            element.DisplayColor.Alpha);
        // BreakerPanel must come before ElectricalDevice, since a panel also matches the device
        // case and would otherwise be drawn without its nodes.
        return element switch
        {
            ElectricalWire wire => CreateWire(wire, layerId, color),
            BreakerPanel panel => CreateBreakerPanel(panel, layerId, color),
            ElectricalDevice device => CreateDevice(device, layerId, color),
            _ => Array.Empty<DrawingPrimitive>()
        };
    }

    private static IReadOnlyList<DrawingPrimitive> CreateDevice(
        ElectricalDevice device,
        Guid layerId,
        DrawingColor color) =>
        [
            new PolygonDrawingPrimitive(
                Guid.NewGuid(),
                device.Id,
                layerId,
                device.Geometry.Footprint,
                true,
                color,
                1.25)
        ];

    private static IReadOnlyList<DrawingPrimitive> CreateBreakerPanel(
        BreakerPanel panel,
        Guid layerId,
        DrawingColor color)
    {
        // The footprint is listed first, then the node squares. Every node square carries the
        // panel's id, so all of them trace back to the panel.
        var primitives = CreateDevice(panel, layerId, color).ToList();
        var nodeSize = BreakerNodeSize(panel);
        primitives.AddRange(
            BreakerPanelConnectionLayout.GetNodes(panel)
                .Select(node => new PolygonDrawingPrimitive(
                    Guid.NewGuid(),
                    panel.Id,
                    layerId,
                    Square(node.Location, nodeSize),
                    true,
                    BreakerNodeColor,
                    0.5)));
        return primitives;
    }

    private static double BreakerNodeSize(BreakerPanel panel)
    {
        // Node size depends on the number of slot pairs, which is at least one even for zero or
        // one slot.
        var pairCount = Math.Max(1, panel.BreakerSlotCount / 2);
        if (pairCount == 1)
        {
            // With a single pair there is no spacing to fit, so the size is the default capped at
            // 30% of panel width, and the minimum is not applied.
            return Math.Min(
                BreakerNodeDefaultSizeMeters,
                panel.Geometry.WidthMeters * 0.30);
        }
        // Example: width 0.4, depth 0.1 and 12 slots give 6 pairs. Horizontal spacing is 0.4 ×
        // 0.72 / 5 = 0.0576 and vertical is 0.032. The fit is then 0.032 × 0.72 = 0.02304, below
        // the 0.045 default and above the 0.012 floor.
        var horizontal = panel.Geometry.WidthMeters * BreakerNodeSpacingFillFraction
            / (pairCount - 1);
        var vertical = panel.Geometry.DepthMeters * 0.32;
        var fit = Math.Min(horizontal, vertical) * BreakerNodeSpacingFillFraction;
        var size = Math.Min(BreakerNodeDefaultSizeMeters, fit);
        return Math.Max(BreakerNodeMinimumSizeMeters, size);
    }

    private static IReadOnlyList<DrawingPrimitive> CreateWire(
        ElectricalWire wire,
        Guid layerId,
        DrawingColor color)
    {
        // One line is drawn per pair of consecutive points, so a path of n points yields n − 1
        // segments, all stroked at WireStrokeWidth.
        var primitives = new DrawingPrimitive[wire.Geometry.Points.Count - 1];
        for (var index = 0; index < primitives.Length; index++)
        {
            primitives[index] = new LineDrawingPrimitive(
                Guid.NewGuid(),
                wire.Id,
                layerId,
                new LineSegment(wire.Geometry.Points[index], wire.Geometry.Points[index + 1]),
                color,
                WireStrokeWidth);
        }
        return primitives;
    }

    private static Polygon Square(Point2D center, double size)
    {
        var half = size / 2;
        // In a Y-up world the corners run counterclockwise, starting from the minimum corner.
        return new Polygon([
            new Point2D(center.X - half, center.Y - half),
            new Point2D(center.X + half, center.Y - half),
            new Point2D(center.X + half, center.Y + half),
            new Point2D(center.X - half, center.Y + half)
        ]);
    }
}
