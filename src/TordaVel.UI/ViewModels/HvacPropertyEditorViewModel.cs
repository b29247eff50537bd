/*
 * Builds an editable, text-based view of one HVAC element for a property panel. The constructor
 * reads the element once: it sets kind flags and fills only the fields that element's type
 * carries, formatting lengths in the chosen unit system and other quantities as plain invariant
 * numbers. Bound properties then hold the user's text until ApplyCommand runs Apply. Apply parses
 * and validates by category and builds one HvacPropertyUpdate in which only that category's parts
 * are non-null. It hands the update to the callback and reports the outcome in Status. Duct
 * points, zone footprint and device center are not editable here and are passed back as loaded.
 */
using System.Globalization;
using System.Security.Cryptography;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

public sealed class HvacPropertyEditorViewModel : ObservableObject
{
    /// <summary>
    /// Receives each validated update. The element given to the constructor is only read, so
    /// changes reach the model only through this callback.
    /// </summary>
    private readonly Action<HvacPropertyUpdate> apply;
    /// <summary>
    /// Picks architectural versus metric for all length parsing and formatting, and square feet
    /// versus square metres for area text.
    /// </summary>
    private readonly UnitDisplaySystem units;
    /// <summary>
    /// The default name is kept when the element has no system, so the field is already filled if
    /// the user turns HasSystem on.
    /// </summary>
    private string systemName = "System 1";
    private HvacSystemKind systemKind;
    private HvacAirPathKind airPath;
    private HvacDuctShape ductShape;
    private bool hasSystem;
    private bool isInsulated;

    /// <summary>
    /// Fields stay empty unless the constructor loads them for this element type; Apply validates
    /// only the fields its branch needs, so the empty ones are never parsed.
    /// </summary>
    private string airflow = "";
    private string staticPressure = "";
    private string ductWidth = "";
    private string ductHeight = "";
    private string ductDiameter = "";
    private string startElevation = "";
    private string endElevation = "";
    private string deviceWidth = "";
    private string deviceDepth = "";
    private string deviceHeight = "";
    private string baseElevation = "";
    private string rotation = "";
    private string capacity = "";
    private string voltage = "";
    private string amperage = "";
    private string supplierSku = "";
    private string zoneName = "";
    private string coolingTemperature = "";
    private string heatingTemperature = "";
    private string status = "";

    /// <summary>
    /// Throws if element or apply is null; units is an enum value and is not checked.
    /// </summary>
    public HvacPropertyEditorViewModel(
        HvacElement element,
        UnitDisplaySystem units,
        Action<HvacPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(element);

        this.units = units;
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = element.Id;
        Title = $"{element.Name} HVAC Properties";
        Kind = element.Kind;
        IsDuct = element is DuctRun;
        IsRegister = element is SupplyRegister or ReturnRegister;
        IsEquipment = element is AirHandler or Condenser;
        IsThermostat = element is Thermostat;
        IsZone = element is HvacZone;
        // With no system, HasSystem starts false and the kind falls back to ForcedAir, so turning
        // the checkbox on offers a usable default.
        hasSystem = element.System is not null;
        systemName = element.System?.Name ?? "System 1";
        systemKind = element.System?.Kind ?? HvacSystemKind.ForcedAir;

        // An element of none of these types leaves every field empty; Apply then reaches the zone
        // branch and fails because ZoneFootprint is null.
        switch (element)
        {
            case DuctRun duct:
                airPath = duct.Duct.AirPath;
                ductShape = duct.Duct.Shape;
                // Airflow and pressure are stored in cubic feet per minute and pascals, so they
                // are shown as plain numbers rather than unit-formatted lengths.
                airflow = Number(duct.Duct.Airflow.DesignAirflowCubicFeetPerMinute);
                staticPressure = Number(duct.Duct.Airflow.DesignStaticPressurePascals);
                isInsulated = duct.Duct.IsInsulated;
                ductWidth = Format(duct.Geometry.WidthMeters);
                ductHeight = Format(duct.Geometry.HeightMeters);
                // A diameter of zero or less is shown blank, which is what rectangular ducts
                // display.
                ductDiameter = duct.Geometry.DiameterMeters > 0 ? Format(duct.Geometry.DiameterMeters) : "";
                startElevation = Format(duct.Geometry.StartElevationMeters);
                endElevation = Format(duct.Geometry.EndElevationMeters);
                RouteLength = Format(duct.Geometry.LengthMeters);
                // The points are copied into an array and sent back unchanged in the duct geometry
                // on apply.
                DuctPoints = duct.Geometry.Points.ToArray();
                break;
            case SupplyRegister supply:
                LoadRegister(supply.Register, supply.Geometry);
                break;
            case ReturnRegister returnRegister:
                LoadRegister(returnRegister.Register, returnRegister.Geometry);
                break;
            case AirHandler airHandler:
                LoadEquipment(airHandler.Equipment, airHandler.Geometry);
                break;
            case Condenser condenser:
                LoadEquipment(condenser.Equipment, condenser.Geometry);
                break;
            case Thermostat thermostat:
                LoadDevice(thermostat.Geometry);
                break;
            case HvacZone zone:
                zoneName = zone.Zone.Name;
                coolingTemperature = Number(zone.Zone.TargetCoolingTemperatureCelsius);
                heatingTemperature = Number(zone.Zone.TargetHeatingTemperatureCelsius);
                baseElevation = Format(zone.Geometry.BaseElevationMeters);
                // A zone reuses the device height and base elevation fields, so DeviceHeight and
                // BaseElevation also edit the zone's height and elevation.
                deviceHeight = Format(zone.Geometry.HeightMeters);
                ZoneFootprint = zone.Geometry.Footprint;
                ZoneArea = FormatArea(zone.Geometry.AreaSquareMeters);
                break;
        }

        ApplyCommand = new RelayCommand(Apply);
    }

    public Guid ElementId { get; }
    public string Title { get; }
    public HvacElementKind Kind { get; }
    public bool IsDuct { get; }
    public bool IsRegister { get; }
    public bool IsEquipment { get; }
    public bool IsThermostat { get; }
    /// <summary>
    /// Registers, equipment and thermostats share the device geometry editor and the device branch
    /// of Apply.
    /// </summary>
    public bool IsDevice => IsRegister || IsEquipment || IsThermostat;
    public bool IsZone { get; }
    public string RouteLength { get; } = "";
    public string ZoneArea { get; } = "";
    public IReadOnlyList<Point2D> DuctPoints { get; } = Array.Empty<Point2D>();
    public Polygon? ZoneFootprint { get; }
    public Point2D DeviceCenter { get; private set; }
    public IReadOnlyList<HvacSystemKind> SystemKinds { get; } = Enum.GetValues<HvacSystemKind>();
    public IReadOnlyList<HvacAirPathKind> AirPathKinds { get; } = Enum.GetValues<HvacAirPathKind>();
    public IReadOnlyList<HvacDuctShape> DuctShapes { get; } = Enum.GetValues<HvacDuctShape>();
    public ICommand ApplyCommand { get; }
    public bool HasSystem { get => hasSystem; set => SetProperty(ref hasSystem, value); }
    public string SystemName { get => systemName; set => SetProperty(ref systemName, value); }
    public HvacSystemKind SystemKind { get => systemKind; set => SetProperty(ref systemKind, value); }
    public HvacAirPathKind AirPath { get => airPath; set => SetProperty(ref airPath, value); }
    public HvacDuctShape DuctShape { get => ductShape; set => SetProperty(ref ductShape, value); }
    public bool IsInsulated { get => isInsulated; set => SetProperty(ref isInsulated, value); }
    public string Airflow { get => airflow; set => SetProperty(ref airflow, value); }
    public string StaticPressure { get => staticPressure; set => SetProperty(ref staticPressure, value); }
    public string DuctWidth { get => ductWidth; set => SetProperty(ref ductWidth, value); }
    public string DuctHeight { get => ductHeight; set => SetProperty(ref ductHeight, value); }
    public string DuctDiameter { get => ductDiameter; set => SetProperty(ref ductDiameter, value); }
    public string StartElevation { get => startElevation; set => SetProperty(ref startElevation, value); }
    public string EndElevation { get => endElevation; set => SetProperty(ref endElevation, value); }
    public string DeviceWidth { get => deviceWidth; set => SetProperty(ref deviceWidth, value); }
    public string DeviceDepth { get => deviceDepth; set => SetProperty(ref deviceDepth, value); }
    public string DeviceHeight { get => deviceHeight; set => SetProperty(ref deviceHeight, value); }
    public string BaseElevation { get => baseElevation; set => SetProperty(ref baseElevation, value); }
    public string Rotation { get => rotation; set => SetProperty(ref rotation, value); }
    public string Capacity { get => capacity; set => SetProperty(ref capacity, value); }
    public string Voltage { get => voltage; set => SetProperty(ref voltage, value); }
    public string Amperage { get => amperage; set => SetProperty(ref amperage, value); }
    public string SupplierSku { get => supplierSku; set => SetProperty(ref supplierSku, value); }
    public string ZoneName { get => zoneName; set => SetProperty(ref zoneName, value); }
    public string CoolingTemperature { get => coolingTemperature; set => SetProperty(ref coolingTemperature, value); }
    public string HeatingTemperature { get => heatingTemperature; set => SetProperty(ref heatingTemperature, value); }
    /// <summary>
    /// Only Apply writes Status, setting one message per call: the first failed check or the
    /// success text.
    /// </summary>
    public string Status { get => status; private set => SetProperty(ref status, value); }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns before the callback is invoked, so
    /// a rejected edit never sends a partial update.
    /// </summary>
    private void Apply()
    {
        // Airflow is checked before any branch, but only for ducts, registers and equipment,
        // which store it.
        var flow = 0d;
        // Thermostats and zones skip this check, so flow stays 0 for them.
        if ((IsDuct || IsRegister || IsEquipment) && !TryNonNegative(Airflow, out flow))
        {
            Status = "Airflow must be a non-negative number.";
            return;
        }

        // Only ducts and registers set a pressure; the later "pressure ?? 0" covers every other
        // kind.
        double? pressure = null;
        if (IsDuct || IsRegister)
        {
            if (!TryNonNegative(StaticPressure, out var value))
            {
                Status = "Static pressure must be a non-negative number.";
                return;
            }

            pressure = value;
        }

        HvacSystemReference? system = null;
        if (HasSystem)
        {
            if (string.IsNullOrWhiteSpace(SystemName))
            {
                Status = "System name is required when system assignment is enabled.";
                return;
            }

            // The id comes from the kind and the normalized name, so typing the same name with the
            // same kind on another element yields the same system id, while the name itself is
            // stored as typed.
            system = new HvacSystemReference(StableSystemId(SystemName, SystemKind), SystemName, SystemKind);
        }

        if (IsDuct)
        {
            // Width and height must be positive for every duct shape; elevations use signed
            // parsing, so values below zero are allowed.
            if (!TryLength(DuctWidth, out var width) || width <= 0 ||
                !TryLength(DuctHeight, out var height) || height <= 0 ||
                !TrySignedLength(StartElevation, out var start) ||
                !TrySignedLength(EndElevation, out var end))
            {
                Status = "Duct dimensions must be positive lengths and elevations must be valid.";
                return;
            }

            var diameter = 0d;
            // Only round and flex ducts need a diameter. For other shapes diameter stays 0
            // whatever the field holds.
            if (DuctShape is HvacDuctShape.Round or HvacDuctShape.Flex &&
                (!TryLength(DuctDiameter, out diameter) || diameter <= 0))
            {
                Status = "Round and flex ducts require a positive diameter.";
                return;
            }

            // Only duct data and duct geometry are filled; the register, equipment, thermostat,
            // zone and both other geometry slots are null.
            apply(new HvacPropertyUpdate(
                ElementId,
                system,
                new HvacDuctData(AirPath, DuctShape, new HvacAirflowData(flow, pressure ?? 0), IsInsulated),
                new HvacDuctGeometry(DuctPoints, start, end, DuctShape, width, height, diameter),
                null, null, null, null, null, null));
            Status = "HVAC duct properties applied.";
            return;
        }

        if (IsDevice)
        {
            // Rotation is any finite number of degrees; it is not limited to a range.
            if (!TryLength(DeviceWidth, out var width) || width <= 0 ||
                !TryLength(DeviceDepth, out var depth) || depth <= 0 ||
                !TryLength(DeviceHeight, out var height) || height <= 0 ||
                !TrySignedLength(BaseElevation, out var elevation) ||
                !TryDegrees(Rotation, out var degrees))
            {
                Status = "Device dimensions, base elevation, and rotation must be valid.";
                return;
            }

            HvacRegisterData? register = null;
            HvacEquipmentData? equipment = null;
            HvacThermostatData? thermostat = null;
            if (IsRegister)
            {
                // Return registers are written as return; every other register as supply.
                var registerKind = Kind == HvacElementKind.ReturnRegister
                    ? HvacRegisterKind.Return
                    : HvacRegisterKind.Supply;
                register = new HvacRegisterData(
                    registerKind,
                    new HvacAirflowData(flow, pressure ?? 0));
            }
            else if (IsEquipment)
            {
                // Zero is accepted for capacity, voltage and amperage; negatives, NaN and
                // infinities are rejected.
                if (!TryNonNegative(Capacity, out var capacityValue) ||
                    !TryNonNegative(Voltage, out var voltageValue) ||
                    !TryNonNegative(Amperage, out var amperageValue))
                {
                    Status = "Equipment capacity, voltage, and amperage must be non-negative numbers.";
                    return;
                }

                // Condensers stay condensers; every other equipment becomes an air handler.
                var equipmentKind = Kind == HvacElementKind.Condenser
                    ? HvacEquipmentKind.Condenser
                    : HvacEquipmentKind.AirHandler;
                equipment = new HvacEquipmentData(
                    equipmentKind, capacityValue, flow, voltageValue, amperageValue, SupplierSku);
            }
            else
            {
                // The thermostat's second value is the assigned system's id, or null when
                // HasSystem is off.
                thermostat = new HvacThermostatData(null, system?.SystemId);
            }

            // DeviceCenter is passed back as loaded, so this editor never moves a device.
            apply(new HvacPropertyUpdate(
                ElementId,
                system,
                null,
                null,
                register,
                equipment,
                thermostat,
                null,
                new HvacDeviceGeometry(DeviceCenter, width, depth, elevation, height, degrees),
                null));
            Status = "HVAC device properties applied.";
            return;
        }

        // Any element that is neither duct nor device ends up here. The footprint captured at
        // construction is required, and both temperatures may be negative.
        if (!TrySignedLength(BaseElevation, out var zoneElevation) ||
            !TryLength(DeviceHeight, out var zoneHeight) || zoneHeight <= 0 ||
            !TrySignedNumber(CoolingTemperature, out var cooling) ||
            !TrySignedNumber(HeatingTemperature, out var heating) ||
            string.IsNullOrWhiteSpace(ZoneName) || ZoneFootprint is null)
        {
            Status = "Zone name, temperatures, base elevation, and height must be valid.";
            return;
        }

        apply(new HvacPropertyUpdate(
            ElementId,
            system,
            null,
            null,
            null,
            null,
            null,
            new HvacZoneData(ZoneName, cooling, heating),
            null,
            new HvacZoneGeometry(ZoneFootprint, zoneElevation, zoneHeight)));
        Status = "HVAC zone properties applied.";
    }

    /// <summary>
    /// Fills the register's airflow texts and then the shared device geometry.
    /// </summary>
    private void LoadRegister(HvacRegisterData register, HvacDeviceGeometry geometry)
    {
        airflow = Number(register.Airflow.DesignAirflowCubicFeetPerMinute);
        staticPressure = Number(register.Airflow.DesignStaticPressurePascals);
        LoadDevice(geometry);
    }

    /// <summary>
    /// Equipment has no static pressure, so that field stays empty; a null supplier SKU becomes an
    /// empty string.
    /// </summary>
    private void LoadEquipment(HvacEquipmentData equipment, HvacDeviceGeometry geometry)
    {
        airflow = Number(equipment.AirflowCapacityCubicFeetPerMinute);
        capacity = Number(equipment.CapacityBtuPerHour);
        voltage = Number(equipment.Voltage);
        amperage = Number(equipment.Amperage);
        supplierSku = equipment.SupplierSku ?? "";
        LoadDevice(geometry);
    }

    private void LoadDevice(HvacDeviceGeometry geometry)
    {
        // The center is kept only as a value, not as text, because no field edits it.
        DeviceCenter = geometry.Center;
        deviceWidth = Format(geometry.WidthMeters);
        deviceDepth = Format(geometry.DepthMeters);
        deviceHeight = Format(geometry.HeightMeters);
        baseElevation = Format(geometry.BaseElevationMeters);
        rotation = Number(geometry.RotationDegrees);
    }

    /// <summary>
    /// Imperial display maps to architectural parsing; callers add their own checks that the result
    /// is above zero.
    /// </summary>
    private bool TryLength(string value, out double meters) =>
        MeasurementInputParser.TryParse(
            value,
            units == UnitDisplaySystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric,
            out meters);

    private bool TrySignedLength(string value, out double meters) =>
        MeasurementInputParser.TryParseSigned(
            value,
            units == UnitDisplaySystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric,
            out meters);

    /// <summary>
    /// Uses the same unit choice as TryLength and TrySignedLength.
    /// </summary>
    private string Format(double meters) =>
        new DimensionUnitFormat(
            units == UnitDisplaySystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric,
            16,
            false).Format(meters);

    private string FormatArea(double squareMeters)
    {
        if (units != UnitDisplaySystem.Imperial)
        {
            return $"{squareMeters:0.###} m²";
        }

        // One square foot is 0.09290304 m², so 10 m² becomes "107.64 sq ft"; metric keeps up to
        // three decimals, such as "10 m²".
        return $"{squareMeters / 0.09290304:0.##} sq ft";
    }

    /// <summary>
    /// Invariant culture with up to three decimals, so 1234.5678 becomes "1234.568" and 2.5 stays
    /// "2.5".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses with the invariant culture, so a comma decimal separator is not read as one.
    /// </summary>
    private static bool TryNonNegative(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
        double.IsFinite(value) && value >= 0;
    private static bool TrySignedNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    /// <summary>
    /// Parses exactly like TrySignedNumber.
    /// </summary>
    private static bool TryDegrees(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// Hashes "kind:NAME" with SHA-256 and keeps the first 16 bytes as the Guid. For example, "
    /// main " with ForcedAir hashes "ForcedAir:MAIN", the same as "Main", so case and surrounding
    /// spaces do not change the id.
    /// </summary>
    private static Guid StableSystemId(string name, HvacSystemKind kind)
    {
        var bytes = SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{kind}:{name.Trim().ToUpperInvariant()}"));
        Span<byte> id = stackalloc byte[16];
        bytes.AsSpan(0, 16).CopyTo(id);
        return new Guid(id);
    }
}
