/*
 * Edits an electrical element as text and integer fields, then checks them and sends one update
 * record to a callback supplied by the caller. The constructor copies the element into fields.
 * Lengths are formatted in the app's unit system and circuit numbers in invariant culture. The Is*
 * flags record the element's kind, which decides the checks Apply runs. Apply checks the circuit
 * fields, then the device dimensions, then the slot count, and stops at the first failure with a
 * Status message. The callback runs only when every applicable check passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// The single edit surface for an electrical element: circuit/voltage fields apply to device, panel, or
/// conductor; size/mounting and a range-limited breaker-slot count apply to a device and a panel
/// respectively. All fields are validated together and sent back as one update, so a half-edited
/// element is never applied.
/// </summary>
public sealed class ElectricalPropertyEditorViewModel : ObservableObject
{
    private readonly Action<ElectricalPropertyUpdate> apply;
    private readonly UnitDisplaySystem units;
    private string circuitIdentifier;
    private string voltage;
    private string designCurrent;
    private string connectedLoad;
    private BreakerPanel? selectedPanel;
    private int red;
    private int green;
    private int blue;
    private int alpha;
    /// <summary>
    /// Non-devices keep these empty strings; Apply reads them only when IsDevice is true, so they
    /// are never parsed for other elements.
    /// </summary>
    private string width = "";
    private string depth = "";
    private string height = "";
    private string mountingHeight = "";
    /// <summary>
    /// Non-panels keep this default of 12, but Apply sends a slot count only when IsBreakerPanel is
    /// true, so the default never leaves the editor.
    /// </summary>
    private int breakerSlotCount = 12;
    private string status = "";

    /// <summary>The slot counts a panel offers.</summary>
    public IReadOnlyList<int> BreakerSlotCountOptions { get; } =
        [2, 4, 6, 8, 12, 16, 20, 24, 30, 32, 40, 42, 54, 60, 84];

    public ElectricalPropertyEditorViewModel(
        ElectricalElement element,
        UnitDisplaySystem units,
        IEnumerable<BreakerPanel> panels,
        Action<ElectricalPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(panels);
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        this.units = units;
        ElementId = element.Id; Title = element.Name + " Properties"; IsDevice = element is ElectricalDevice;
        IsWire = element is ElectricalWire; IsBreakerPanel = element is BreakerPanel;
        // RouteLength is display-only and is not part of the update; it is empty for anything that
        // is not a wire.
        RouteLength = element is ElectricalWire wire ? Format(wire.Geometry.LengthMeters) : "";
        circuitIdentifier = element.Circuit.CircuitIdentifier;
        // The "0.###" format rounds to three decimals, so 230.12345 shows as "230.123"; applying
        // without editing sends the rounded value.
        voltage = element.Circuit.Voltage.ToString("0.###", CultureInfo.InvariantCulture);
        designCurrent = element.Circuit.DesignCurrentAmperes.ToString("0.###", CultureInfo.InvariantCulture);
        connectedLoad = element.Circuit.ConnectedLoadVoltAmperes.ToString("0.###", CultureInfo.InvariantCulture);
        // Never offer a panel as its own feeding panel — that would be a one-node loop.
        Panels = panels.Where(panel => panel.Id != element.Id).OrderBy(panel => panel.Name).ToArray();
        // If the circuit's panel is not in Panels, for example because it is the element itself,
        // the selection starts as null.
        selectedPanel = Panels.FirstOrDefault(panel =>
            panel.Id == element.Circuit.BreakerPanelId);
        red = element.DisplayColor.Red;
        green = element.DisplayColor.Green;
        blue = element.DisplayColor.Blue;
        alpha = element.DisplayColor.Alpha;
        if (element is ElectricalDevice device)
        {
            width = Format(device.Placement.WidthMeters);
            depth = Format(device.Placement.DepthMeters);
            height = Format(device.Placement.HeightMeters);
            mountingHeight = Format(device.Placement.MountingHeightMeters);
        }
        if (element is BreakerPanel breakerPanel)
            breakerSlotCount = breakerPanel.BreakerSlotCount;
        ApplyCommand = new RelayCommand(Apply);
        // Clearing the selection sends a null BreakerPanelId in the next update.
        ClearPanelCommand = new RelayCommand(() => SelectedPanel = null);
    }

    public Guid ElementId { get; }
    public string Title { get; }
    public bool IsDevice { get; }
    public bool IsWire { get; }
    public bool IsBreakerPanel { get; }
    public string RouteLength { get; }
    public IReadOnlyList<BreakerPanel> Panels { get; }
    public ICommand ApplyCommand { get; }
    public ICommand ClearPanelCommand { get; }
    public string CircuitIdentifier { get => circuitIdentifier; set => SetProperty(ref circuitIdentifier, value); }
    public string Voltage { get => voltage; set => SetProperty(ref voltage, value); }
    public string DesignCurrent { get => designCurrent; set => SetProperty(ref designCurrent, value); }
    public string ConnectedLoad { get => connectedLoad; set => SetProperty(ref connectedLoad, value); }
    public BreakerPanel? SelectedPanel { get => selectedPanel; set => SetProperty(ref selectedPanel, value); }
    public string Width { get => width; set => SetProperty(ref width, value); }
    public string Depth { get => depth; set => SetProperty(ref depth, value); }
    public string Height { get => height; set => SetProperty(ref height, value); }
    public string MountingHeight { get => mountingHeight; set => SetProperty(ref mountingHeight, value); }
    public int BreakerSlotCount { get => breakerSlotCount; set => SetProperty(ref breakerSlotCount, value); }
    /// <summary>
    /// Clamping keeps each channel in 0–255, so the byte casts in Apply cannot wrap; an entry of
    /// 300 is stored as 255.
    /// </summary>
    public int Red { get => red; set => SetProperty(ref red, Math.Clamp(value, 0, 255)); }
    public int Green { get => green; set => SetProperty(ref green, Math.Clamp(value, 0, 255)); }
    public int Blue { get => blue; set => SetProperty(ref blue, Math.Clamp(value, 0, 255)); }
    public int Alpha { get => alpha; set => SetProperty(ref alpha, Math.Clamp(value, 0, 255)); }
    public string Status { get => status; private set => SetProperty(ref status, value); }

    private void Apply()
    {
        // Voltage must parse as finite and above zero, while current and load may be zero; an
        // entry of "-1" for current fails here before any other field is checked.
        if (string.IsNullOrWhiteSpace(CircuitIdentifier) || !TryNonNegative(DesignCurrent, out var amps)
            || !TryNonNegative(ConnectedLoad, out var load)
            || !double.TryParse(Voltage, NumberStyles.Float, CultureInfo.InvariantCulture, out var volts)
            || !double.IsFinite(volts) || volts <= 0)
        { Status = "Circuit is required; voltage must be positive and current/load cannot be negative."; return; }
        // Fields that do not apply to this element kind stay null in the update, so the receiver
        // can tell "not applicable" from a value.
        double? w = null, d = null, h = null, mounting = null; int? slots = null;
        if (IsDevice)
        {
            // Mounting height may be zero, for example for a floor-mounted device, but width,
            // depth and height must be strictly positive.
            if (!TryLength(Width, out var dw) || dw <= 0 || !TryLength(Depth, out var dd) || dd <= 0
                || !TryLength(Height, out var dh) || dh <= 0 || !TryLength(MountingHeight, out var dm) || dm < 0)
            { Status = "Device width, depth, and height must be positive; mounting height cannot be negative."; return; }
            w = dw; d = dd; h = dh; mounting = dm;
        }
        if (IsBreakerPanel)
        {
            // Every entry in BreakerSlotCountOptions passes this check. Other values are still
            // checked: 10 passes even though it is not offered, while 86 and 7 fail.
            if (BreakerSlotCount <= 0 || BreakerSlotCount % 2 != 0 || BreakerSlotCount > 84)
            { Status = "Breaker panel slots must be a positive even number no greater than 84."; return; }
            slots = BreakerSlotCount;
        }
        // Status reports success only after the callback returns; if the callback throws, Status
        // keeps its earlier text.
        apply(new ElectricalPropertyUpdate(ElementId,
            new ElectricalCircuitData(CircuitIdentifier, volts, amps, load, SelectedPanel?.Id),
            new ElectricalDisplayColor((byte)Red, (byte)Green, (byte)Blue, (byte)Alpha), w, d, h, mounting, slots));
        Status = "Electrical properties applied.";
    }

    /// <summary>
    /// Any unit system other than Metric is parsed as Architectural input, and the result is in
    /// meters.
    /// </summary>
    private bool TryLength(string? value, out double meters) =>
        MeasurementInputParser.TryParse(value, units == UnitDisplaySystem.Metric
            ? DimensionUnitSystem.Metric : DimensionUnitSystem.Architectural, out meters);
    /// <summary>
    /// This uses the same Metric-or-Architectural mapping as TryLength, so values are shown in the
    /// same system the user types them in.
    /// </summary>
    private string Format(double meters) =>
        (units == UnitDisplaySystem.Metric ? new DimensionUnitFormat(DimensionUnitSystem.Metric, 16, false)
            : new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16, false)).Format(meters);
    /// <summary>
    /// Non-finite results such as NaN or infinity are rejected, and zero is accepted.
    /// </summary>
    private static bool TryNonNegative(string? text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value >= 0;
}

/// <summary>The neutral update shape sent back by the electrical editor.</summary>
public sealed record ElectricalPropertyUpdate(
    Guid ElementId, ElectricalCircuitData Circuit, ElectricalDisplayColor Color,
    double? WidthMeters, double? DepthMeters, double? HeightMeters, double? MountingHeightMeters,
    int? BreakerSlotCount);
