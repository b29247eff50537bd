/*
 * Holds immutable electrical data for an element: a display color, a state record that bundles
 * circuit, color, placement and an optional breaker slot count, and validated circuit data.
 * Because ElectricalCircuitData checks everything in its constructor, every instance has a trimmed
 * identifier that is not blank, a positive finite voltage, a current and load that are finite and
 * zero or more, and either no panel or a panel id that is not empty.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

/// <summary>
/// sRGB display color requested for an electrical element.
/// </summary>
public readonly record struct ElectricalDisplayColor
{
    /// <summary>
    /// The presets pass no alpha, so they all take the default of 255.
    /// </summary>
    public static ElectricalDisplayColor WireBlue { get; } = new(0x2D, 0x7D, 0xE1);
    public static ElectricalDisplayColor OutletBlue { get; } = new(0x28, 0x69, 0xD2);
    public static ElectricalDisplayColor SwitchYellow { get; } = new(0xF5, 0xCD, 0x37);
    public static ElectricalDisplayColor LightOrange { get; } = new(0xEB, 0x91, 0x2D);
    public static ElectricalDisplayColor FanYellow { get; } = new(0xEB, 0xCD, 0x37);
    public static ElectricalDisplayColor PanelGray { get; } = new(0xBE, 0xC3, 0xCA);

    /// <summary>
    /// System.Text.Json builds instances through this constructor. When alpha is missing from the
    /// JSON, it gets its default of 255.
    /// </summary>
    [System.Text.Json.Serialization.JsonConstructor]
    public ElectricalDisplayColor(byte red, byte green, byte blue, byte alpha = 255)
    {
        Red = red;
        Green = green;
        Blue = blue;
        Alpha = alpha;
    }

    /// <summary>
    /// Being bytes, the channels are always in the range 0 to 255, so no checks are needed.
    /// </summary>
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public byte Alpha { get; }
}

/// <summary>
/// Electrical metadata and display state for wiring, power equipment, lighting, loads, and controls.
/// </summary>
public sealed record ElectricalElementState(
    ElectricalCircuitData Circuit,
    ElectricalDisplayColor DisplayColor,
    ElectricalPlacementData Placement,
    int? BreakerSlotCount = null)
{
    /// <summary>
    /// These are set from the positional parameters. Because they are init-only, with-expressions
    /// can produce changed copies.
    /// </summary>
    public ElectricalCircuitData Circuit { get; init; } = Circuit;
    public ElectricalDisplayColor DisplayColor { get; init; } = DisplayColor;
    public ElectricalPlacementData Placement { get; init; } = Placement;
    /// <summary>
    /// Null when no slot count is given. No range is checked here.
    /// </summary>
    public int? BreakerSlotCount { get; init; } = BreakerSlotCount;
}

/// <summary>
/// Explicit electrical circuit/load data.
/// </summary>
public sealed record ElectricalCircuitData
{
    /// <summary>
    /// Every check runs before any property is assigned, so a half-built instance never exists.
    /// </summary>
    public ElectricalCircuitData(
        string circuitIdentifier,
        double voltage,
        double designCurrentAmperes,
        double connectedLoadVoltAmperes,
        Guid? breakerPanelId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(circuitIdentifier);
        ValidatePositive(voltage, nameof(voltage));
        ValidateNonNegative(designCurrentAmperes, nameof(designCurrentAmperes));
        ValidateNonNegative(connectedLoadVoltAmperes, nameof(connectedLoadVoltAmperes));
        // Null means the circuit has no panel. Only an explicit Guid.Empty is rejected.
        if (breakerPanelId == Guid.Empty)
        {
            throw new ArgumentException(
                "A breaker-panel identifier cannot be empty.",
                nameof(breakerPanelId));
        }

        // Trimming " C-12 " gives "C-12". Whitespace-only identifiers were already rejected, so
        // the stored value is never empty.
        CircuitIdentifier = circuitIdentifier.Trim();
        Voltage = voltage;
        DesignCurrentAmperes = designCurrentAmperes;
        ConnectedLoadVoltAmperes = connectedLoadVoltAmperes;
        BreakerPanelId = breakerPanelId;
    }

    public string CircuitIdentifier { get; }
    public double Voltage { get; }
    public double DesignCurrentAmperes { get; }
    public double ConnectedLoadVoltAmperes { get; }
    public Guid? BreakerPanelId { get; }

    /// <summary>
    /// NaN and infinities fail the IsFinite test, and zero is rejected, so voltage must be above
    /// zero.
    /// </summary>
    private static void ValidatePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// Zero passes, so a circuit with no current or no connected load is valid.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
