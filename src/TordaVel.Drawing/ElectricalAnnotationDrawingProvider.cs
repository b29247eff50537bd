/*
 * Builds one text label per electrical element for the annotation layer. A wire shows its
 * formatted length and circuit voltage, a breaker panel its voltage and design current, and any
 * other device its name and voltage. A wire's label is anchored at its path midpoint, nudged
 * sideways; a device's label sits just above its bounds. The label's width is estimated from its
 * character count.
 */
namespace TordaVel.Drawing;

using System.Globalization;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

/// <summary>Creates drafted electrical tag text for an annotation layer.</summary>
public sealed class ElectricalAnnotationDrawingProvider
{
    /// <summary>Creates a text primitive for one electrical element.</summary>
    /// <param name="element">Electrical model element.</param>
    /// <param name="layerId">Electrical annotation layer identifier.</param>
    /// <param name="useImperialLength">True for architectural feet and inches.</param>
    public TextDrawingPrimitive Create(
        ElectricalElement element,
        Guid layerId,
        bool useImperialLength)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (layerId == Guid.Empty)
        {
            throw new ArgumentException("A layer identifier is required.", nameof(layerId));
        }

        // BreakerPanel is matched before ElectricalDevice so panels get the voltage-and-current
        // label rather than the device one. Any other element type throws.
        var label = element switch
        {
            ElectricalWire wire =>
                $"{FormatLength(
                    wire.Geometry.LengthMeters,
                    useImperialLength)} | {FormatNumber(wire.Circuit.Voltage)} V",
            BreakerPanel panel =>
                $"{FormatNumber(panel.Circuit.Voltage)} V | {FormatNumber(
                    panel.Circuit.DesignCurrentAmperes)} A",
            ElectricalDevice device =>
                $"{device.Name} | {FormatNumber(device.Circuit.Voltage)} V",
            _ => throw new ArgumentOutOfRangeException(nameof(element))
        };
        // Panels have no case of their own here, so they fall to the ElectricalDevice anchor, 0.15
        // above the top of their bounds.
        var anchor = element switch
        {
            ElectricalWire wire => WireMidpoint(wire.Geometry),
            ElectricalDevice device =>
                new Point2D(device.Geometry.Center.X, device.Geometry.Bounds.Maximum.Y + 0.15),
            _ => default
        };
        // The width estimate is 0.075 per character with a floor of 1.2. A 20-character label gets
        // 1.5; a 10-character label gets 1.2.
        return new TextDrawingPrimitive(
            Guid.NewGuid(),
            element.Id,
            layerId,
            anchor,
            label,
            Math.Max(1.2, label.Length * 0.075),
            0.22);
    }

    private static string FormatLength(double meters, bool imperial) =>
        imperial
            ? new DimensionUnitFormat(DimensionUnitSystem.Architectural).Format(meters)
            : new DimensionUnitFormat(DimensionUnitSystem.Metric).Format(meters);

    /// <summary>
    /// Uses the invariant culture with up to three decimals: 230 prints as "230", 15.5 as "15.5"
    /// and 1.23456 as "1.235".
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    private static Point2D WireMidpoint(ElectricalWireGeometry geometry)
    {
        // Walks the polyline until the cumulative length reaches half of LengthMeters, then
        // interpolates within that segment. Example: points (0,0), (4,0), (4,2) with length 6 give
        // a target of 3. That is reached in the first segment at fraction 0.75, giving (3, 0)
        // before the offset.
        var target = geometry.LengthMeters / 2;
        var traveled = 0d;
        for (var index = 1; index < geometry.Points.Count; index++)
        {
            var start = geometry.Points[index - 1];
            var end = geometry.Points[index];
            var length = start.DistanceTo(end);
            if (traveled + length >= target)
            {
                // A segment shorter than 1e-9 takes fraction 0, so there is no division by its
                // length.
                var fraction = length <= 1e-9
                    ? 0
                    : (target - traveled) / length;
                var midpoint = start + (end - start) * fraction;
                // The label is pushed 0.12 to the left of the direction of travel so it does not
                // sit on the drawn line.
                return midpoint + (end - start).Normalize()
                    .PerpendicularCounterClockwise() * 0.12;
            }
            traveled += length;
        }
        // Reached when no segment reaches the target, for example with fewer than two points. The
        // label then sits on the last point.
        return geometry.Points[^1];
    }
}
