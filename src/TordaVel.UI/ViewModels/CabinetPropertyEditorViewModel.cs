/*
 * Lets a user edit one cabinet's properties as text. The constructor formats the cabinet's metric
 * values into the project's display units, bindings change the strings, and the apply command
 * parses them back to meters and radians. Parsing and formatting both use the architectural format
 * when the project is imperial and metric otherwise, so the text shown is read back in the same
 * unit system. Validation stops at the first failing group, writes a message to Status and calls
 * nothing; only when every field parses is a single CabinetPropertyUpdate handed to the apply
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Drawing;
using CoreUnitSystem = TordaVel.Core.Configuration.UnitDisplaySystem;
using DimensionUnitSystem = TordaVel.Drawing.DimensionUnitSystem;

namespace TordaVel.UI.ViewModels;

public sealed class CabinetPropertyEditorViewModel : ObservableObject
{
    private readonly CoreUnitSystem unitSystem;
    private readonly Action<CabinetPropertyUpdate> apply;

    private CabinetType cabinetType;
    private string name = string.Empty;
    private string width = string.Empty;
    private string depth = string.Empty;
    private string height = string.Empty;
    private string insertionX = string.Empty;
    private string insertionY = string.Empty;
    private string rotationDegrees = string.Empty;
    private string doorCount = string.Empty;
    private string drawerCount = string.Empty;
    private string supplierCabinetSku = string.Empty;
    private string countertopOverhang = string.Empty;
    private string toeKickHeight = string.Empty;
    private string toeKickDepth = string.Empty;
    private string status = string.Empty;

    public CabinetPropertyEditorViewModel(
        CabinetElement cabinet,
        CoreUnitSystem unitSystem,
        Action<CabinetPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(cabinet);
        this.unitSystem = unitSystem;
        // The callback is the only way edits leave this view model, so a null one is rejected at
        // construction rather than failing on the first Apply.
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = cabinet.Id;
        Name = cabinet.Name;
        CabinetType = cabinet.Parameters.Type;
        Width = Format(cabinet.Parameters.WidthMeters);
        Depth = Format(cabinet.Parameters.DepthMeters);
        Height = Format(cabinet.Parameters.HeightMeters);
        InsertionX = Format(cabinet.Geometry.InsertionPoint.X);
        InsertionY = Format(cabinet.Geometry.InsertionPoint.Y);
        // Rotation is stored in radians but edited in degrees with up to three decimals, for
        // example π/2 radians shows as "90"; it bypasses the unit formatter because it is an
        // angle, not a length.
        RotationDegrees = (cabinet.Geometry.RotationRadians * 180d / Math.PI)
            .ToString("0.###", CultureInfo.InvariantCulture);
        DoorCount = cabinet.Parameters.DoorCount.ToString(CultureInfo.InvariantCulture);
        DrawerCount = cabinet.Parameters.DrawerCount.ToString(CultureInfo.InvariantCulture);
        // The SKU is kept in the custom properties rather than the parameters; a cabinet without
        // that key shows an empty field.
        SupplierCabinetSku = cabinet.CustomProperties.TryGetValue("SupplierCabinetSku", out var customProperty)
            ? customProperty.Value
            : string.Empty;
        CountertopOverhang = Format(cabinet.Parameters.CountertopOverhangMeters);
        ToeKickHeight = Format(cabinet.Parameters.ToeKickHeightMeters);
        ToeKickDepth = Format(cabinet.Parameters.ToeKickDepthMeters);
        ApplyCommand = new RelayCommand(Apply);
    }

    public Guid ElementId { get; }
    /// <summary>
    /// Every value of the enum is offered, for a picker bound to CabinetType.
    /// </summary>
    public IReadOnlyList<CabinetType> CabinetTypes { get; } = Enum.GetValues<CabinetType>();
    public ICommand ApplyCommand { get; }

    public string Name { get => name; set => SetProperty(ref name, value); }
    public CabinetType CabinetType { get => cabinetType; set => SetProperty(ref cabinetType, value); }
    public string Width { get => width; set => SetProperty(ref width, value); }
    public string Depth { get => depth; set => SetProperty(ref depth, value); }
    public string Height { get => height; set => SetProperty(ref height, value); }
    public string InsertionX { get => insertionX; set => SetProperty(ref insertionX, value); }
    public string InsertionY { get => insertionY; set => SetProperty(ref insertionY, value); }
    public string RotationDegrees { get => rotationDegrees; set => SetProperty(ref rotationDegrees, value); }
    public string DoorCount { get => doorCount; set => SetProperty(ref doorCount, value); }
    public string DrawerCount { get => drawerCount; set => SetProperty(ref drawerCount, value); }
    public string SupplierCabinetSku { get => supplierCabinetSku; set => SetProperty(ref supplierCabinetSku, value); }
    public string CountertopOverhang { get => countertopOverhang; set => SetProperty(ref countertopOverhang, value); }
    public string ToeKickHeight { get => toeKickHeight; set => SetProperty(ref toeKickHeight, value); }
    public string ToeKickDepth { get => toeKickDepth; set => SetProperty(ref toeKickDepth, value); }
    /// <summary>
    /// Bindings can only read this; Apply writes it with the message of the first check that fails.
    /// </summary>
    public string Status { get => status; private set => SetProperty(ref status, value); }

    private void Apply()
    {
        // Trimming before the check means a whitespace-only name is rejected, and the trimmed form
        // is what gets applied.
        var trimmedName = Name.Trim();
        if (trimmedName.Length == 0)
        {
            Status = "Name is required.";
            return;
        }

        // Width, depth and height must be strictly positive, while overhang and toe-kick sizes may
        // be zero but not negative. The chain short-circuits, so any failure returns before a
        // later out value is used.
        if (!TryParse(Width, out var width)
            || width <= 0d
            || !TryParse(Depth, out var depth)
            || depth <= 0d
            || !TryParse(Height, out var height)
            || height <= 0d
            || !TryParse(CountertopOverhang, out var countertopOverhang)
            || countertopOverhang < 0d
            || !TryParse(ToeKickHeight, out var toeKickHeight)
            || toeKickHeight < 0d
            || !TryParse(ToeKickDepth, out var toeKickDepth)
            || toeKickDepth < 0d)
        {
            Status = "Cabinet dimensions must use the active project unit format; sizes must be positive.";
            return;
        }

        // Insertion coordinates use the signed parser because positions may be negative; rotation
        // is a plain number in degrees, not a unit-formatted length.
        if (!TryParseSigned(InsertionX, out var x)
            || !TryParseSigned(InsertionY, out var y)
            || !TryParseDouble(RotationDegrees, out var rotationDegrees))
        {
            Status = "Insertion coordinates and rotation are invalid.";
            return;
        }

        if (!TryParseNonNegativeInt(DoorCount, out var doors)
            || !TryParseNonNegativeInt(DrawerCount, out var drawers))
        {
            Status = "Door and drawer counts must be whole numbers zero or greater.";
            return;
        }

        // Degrees go back to radians here, for example "45" becomes π/4 ≈ 0.785; the SKU is
        // trimmed and may be empty.
        apply(new CabinetPropertyUpdate(
            ElementId,
            trimmedName,
            SupplierCabinetSku.Trim(),
            new CabinetParameters(
                CabinetType,
                width,
                depth,
                height,
                doors,
                drawers,
                countertopOverhang,
                toeKickHeight,
                toeKickDepth),
            new TordaVel.Geometry.Point2D(x, y),
            rotationDegrees * Math.PI / 180d));
    }

    /// <summary>
    /// Converts text in the project's display format to meters; negative input goes through
    /// TryParseSigned instead.
    /// </summary>
    private bool TryParse(string value, out double meters) =>
        MeasurementInputParser.TryParse(
            value,
            unitSystem == CoreUnitSystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric,
            out meters);

    private bool TryParseSigned(string value, out double meters) =>
        MeasurementInputParser.TryParseSigned(
            value,
            unitSystem == CoreUnitSystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric,
            out meters);

    /// <summary>
    /// Invariant culture is tried first so "1.5" works everywhere; the current-culture fallback
    /// accepts a local decimal comma, such as "1,5" meaning 1.5 under a comma-decimal culture.
    /// </summary>
    private static bool TryParseDouble(string value, out double result) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
        || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out result);

    private static bool TryParseNonNegativeInt(string value, out int result)
    {
        // A null value makes both parses fail. A negative number that parses in invariant culture
        // skips the second parse and is then refused by the range test.
        if ((int.TryParse(
                    value?.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out result)
                || int.TryParse(
                    value?.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.CurrentCulture,
                    out result))
            && result >= 0)
        {
            return true;
        }

        // A parsed negative could still sit in result, so it is reset so that a failed call never
        // hands one out.
        result = 0;
        return false;
    }

    /// <summary>
    /// Uses the same unit-system mapping as the parsers, so the text a field starts with is in the
    /// format Apply expects.
    /// </summary>
    private string Format(double meters) =>
        new DimensionUnitFormat(
            unitSystem == CoreUnitSystem.Imperial ? DimensionUnitSystem.Architectural : DimensionUnitSystem.Metric,
            16,
            false).Format(meters);
}
