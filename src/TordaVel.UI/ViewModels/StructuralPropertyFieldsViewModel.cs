/*
 * Turns one building element's structural data into editable text fields, and packs the edited
 * text back into a StructuralPropertyUpdate. The constructor reads typed analysis values and
 * stored custom properties. It writes plain numbers and angles with the invariant culture, and
 * lengths in the current display unit system. Every setter goes through SetProperty. CreateUpdate
 * copies the raw strings as they stand, while the internal TryParse helpers turn one string at a
 * time back into a number or meters, with a readable error message.
 */
using System.Globalization;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Holds every field as the text the user left, unparsed, so values may be blank, use the current
/// culture or be in display units rather than meters.
/// </summary>
public sealed record StructuralPropertyUpdate(
    Guid ElementId,
    bool IsLoadBearing,
    StructuralMemberRole StructuralRole,
    string BearingDirectionDegrees,
    string SpanDirectionDegrees,
    string DesignLoadKilonewtons,
    string AllowableStressMegapascals,
    string StructuralSystem,
    string MemberSize,
    string MemberSpacing,
    string SpeciesGrade,
    string HeaderSize,
    string SupportType,
    string BearingCapacityKpa,
    string FrostDepth,
    string PierHorizontalSpacing,
    string PierVerticalSpacing);

public sealed class StructuralPropertyFieldsViewModel : ObservableObject
{
    /// <summary>
    /// Keys into the element's CustomProperties. Bearing capacity and frost depth have no
    /// "Structural." prefix, so renaming any of these strings changes which stored entry is read.
    /// </summary>
    public const string MemberSizePropertyName = "Structural.MemberSize";
    public const string MemberSpacingPropertyName = "Structural.MemberSpacingMeters";
    public const string SpeciesGradePropertyName = "Structural.SpeciesGrade";
    public const string HeaderSizePropertyName = "Structural.HeaderSize";
    public const string SupportTypePropertyName = "Structural.SupportType";
    public const string BearingCapacityPropertyName = "BearingCapacityKpa";
    public const string FrostDepthPropertyName = "FrostDepthMeters";
    public const string PierHorizontalSpacingPropertyName = "Structural.PierHorizontalSpacingMeters";
    public const string PierVerticalSpacingPropertyName = "Structural.PierVerticalSpacingMeters";

    private bool isLoadBearing;
    private StructuralMemberRole structuralRole;
    private string bearingDirectionDegrees = string.Empty;
    private string spanDirectionDegrees = string.Empty;
    private string designLoadKilonewtons = string.Empty;
    private string allowableStressMegapascals = string.Empty;
    private string structuralSystem = string.Empty;
    private string memberSize = string.Empty;
    private string memberSpacing = string.Empty;
    private string speciesGrade = string.Empty;
    private string headerSize = string.Empty;
    private string supportType = string.Empty;
    private string bearingCapacityKpa = string.Empty;
    private string frostDepth = string.Empty;
    private string pierHorizontalSpacing = string.Empty;
    private string pierVerticalSpacing = string.Empty;

    /// <summary>
    /// UnitSystem is set before any field because ReadMeasuredProperty and FormatMeasurement read
    /// it to choose the length format. A null element throws before anything is read.
    /// </summary>
    public StructuralPropertyFieldsViewModel(BuildingElement element, UnitDisplaySystem unitSystem)
    {
        ArgumentNullException.ThrowIfNull(element);

        UnitSystem = unitSystem;
        var properties = element.StructuralProperties;
        var analysis = properties.AnalysisData;
        // Header fields show only for WallOpening elements, and the foundation fields are always
        // hidden by this constructor.
        ShowHeaderFields = element is WallOpening;
        ShowFoundationFields = false;
        IsLoadBearing = properties.IsLoadBearing;
        StructuralRole = analysis.MemberRole;
        BearingDirectionDegrees = FormatDegrees(analysis.BearingDirectionRadians);
        SpanDirectionDegrees = FormatDegrees(analysis.SpanDirectionRadians);
        DesignLoadKilonewtons = FormatNumber(properties.DesignLoadKilonewtons);
        AllowableStressMegapascals = FormatNumber(properties.AllowableStressMegapascals);
        StructuralSystem = properties.StructuralSystem ?? string.Empty;
        MemberSize = ReadProperty(element, MemberSizePropertyName);
        SpeciesGrade = ReadProperty(element, SpeciesGradePropertyName);
        HeaderSize = ReadProperty(element, HeaderSizePropertyName);
        SupportType = ReadProperty(element, SupportTypePropertyName);
        BearingCapacityKpa = ReadProperty(element, BearingCapacityPropertyName);
        FrostDepth = ReadMeasuredProperty(element, FrostDepthPropertyName);
        PierHorizontalSpacing = ReadMeasuredProperty(element, PierHorizontalSpacingPropertyName);
        PierVerticalSpacing = ReadMeasuredProperty(element, PierVerticalSpacingPropertyName);
        // The first analysis span with a positive spacing wins, with the stored custom property as
        // the fallback. For example, spans with spacings null, 0 and 0.4 give 0.4. With no usable
        // span and a stored "0", the result is 0, which fails the check below and leaves the field
        // blank.
        var spacing = analysis.Spans.FirstOrDefault(span =>
                span.SpacingMeters is > 0d)?.SpacingMeters
            ?? ReadNumberProperty(element, MemberSpacingPropertyName);
        MemberSpacing = spacing is > 0d ? FormatMeasurement(spacing.Value) : string.Empty;
    }

    public UnitDisplaySystem UnitSystem { get; }
    public bool ShowHeaderFields { get; }
    public bool ShowFoundationFields { get; }

    /// <summary>
    /// Lists every enum value, in declaration order, as the choices for StructuralRole.
    /// </summary>
    public IReadOnlyList<StructuralMemberRole> StructuralRoles { get; } =
        Enum.GetValues<StructuralMemberRole>();

    public bool IsLoadBearing
    {
        get => isLoadBearing;
        set => SetProperty(ref isLoadBearing, value);
    }

    public StructuralMemberRole StructuralRole
    {
        get => structuralRole;
        set => SetProperty(ref structuralRole, value);
    }

    public string BearingDirectionDegrees
    {
        get => bearingDirectionDegrees;
        set => SetProperty(ref bearingDirectionDegrees, value);
    }

    public string SpanDirectionDegrees
    {
        get => spanDirectionDegrees;
        set => SetProperty(ref spanDirectionDegrees, value);
    }

    public string DesignLoadKilonewtons
    {
        get => designLoadKilonewtons;
        set => SetProperty(ref designLoadKilonewtons, value);
    }

    public string AllowableStressMegapascals
    {
        get => allowableStressMegapascals;
        set => SetProperty(ref allowableStressMegapascals, value);
    }

    public string StructuralSystem
    {
        get => structuralSystem;
        set => SetProperty(ref structuralSystem, value);
    }

    public string MemberSize
    {
        get => memberSize;
        set => SetProperty(ref memberSize, value);
    }

    public string MemberSpacing
    {
        get => memberSpacing;
        set => SetProperty(ref memberSpacing, value);
    }

    public string SpeciesGrade
    {
        get => speciesGrade;
        set => SetProperty(ref speciesGrade, value);
    }

    public string HeaderSize
    {
        get => headerSize;
        set => SetProperty(ref headerSize, value);
    }

    public string SupportType
    {
        get => supportType;
        set => SetProperty(ref supportType, value);
    }

    public string BearingCapacityKpa
    {
        get => bearingCapacityKpa;
        set => SetProperty(ref bearingCapacityKpa, value);
    }

    public string FrostDepth
    {
        get => frostDepth;
        set => SetProperty(ref frostDepth, value);
    }

    public string PierHorizontalSpacing
    {
        get => pierHorizontalSpacing;
        set => SetProperty(ref pierHorizontalSpacing, value);
    }

    public string PierVerticalSpacing
    {
        get => pierVerticalSpacing;
        set => SetProperty(ref pierVerticalSpacing, value);
    }

    /// <summary>
    /// The id comes from the caller, not from the element given to the constructor, and no field is
    /// validated here.
    /// </summary>
    public StructuralPropertyUpdate CreateUpdate(Guid elementId) =>
        new(
            elementId,
            IsLoadBearing,
            StructuralRole,
            BearingDirectionDegrees,
            SpanDirectionDegrees,
            DesignLoadKilonewtons,
            AllowableStressMegapascals,
            StructuralSystem,
            MemberSize,
            MemberSpacing,
            SpeciesGrade,
            HeaderSize,
            SupportType,
            BearingCapacityKpa,
            FrostDepth,
            PierHorizontalSpacing,
            PierVerticalSpacing);

    /// <summary>
    /// Blank input succeeds with a null number, meaning "no value". The current culture is tried
    /// first, then the invariant one. In a comma-decimal culture, "2,5" gives 2.5, and "2.5" fails
    /// there but parses as 2.5 by the invariant fallback.
    /// </summary>
    internal bool TryParseOptionalNumber(
        string value,
        string label,
        out double? number,
        out string error)
    {
        number = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (!double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out var parsed) &&
            !double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            error = $"{label} must be a valid number.";
            return false;
        }

        // Zero is accepted here. Negative values are rejected, and so are infinite ones, such as
        // "1e400" when it overflows.
        if (!double.IsFinite(parsed) || parsed < 0d)
        {
            error = $"{label} must be zero or greater.";
            return false;
        }

        number = parsed;
        return true;
    }

    /// <summary>
    /// Unlike TryParseOptionalNumber, zero is rejected, and the input is read in the unit system
    /// shown to the user. Blank input still succeeds with null.
    /// </summary>
    internal bool TryParseOptionalMeasurement(
        string value,
        string label,
        out double? meters,
        out string error)
    {
        meters = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        // Imperial display maps to architectural input, and every other setting maps to metric.
        // This is the same mapping FormatMeasurement uses, so formatted text can be parsed again.
        var system = UnitSystem == UnitDisplaySystem.Imperial
            ? DimensionUnitSystem.Architectural
            : DimensionUnitSystem.Metric;
        if (!MeasurementInputParser.TryParse(value, system, out var parsed) || parsed <= 0d)
        {
            error = $"{label} must be a positive measurement.";
            return false;
        }

        meters = parsed;
        return true;
    }

    /// <summary>
    /// A missing, non-numeric or non-finite entry gives an empty field rather than a formatted
    /// zero.
    /// </summary>
    private string ReadMeasuredProperty(BuildingElement element, string name)
    {
        var value = ReadNumberProperty(element, name);
        return value is null ? string.Empty : FormatMeasurement(value.Value);
    }

    /// <summary>
    /// Returns the stored text whatever its DataType, and an empty string when the key is absent.
    /// </summary>
    private static string ReadProperty(BuildingElement element, string name) =>
        element.CustomProperties.TryGetValue(name, out var property)
            ? property.Value
            : string.Empty;

    /// <summary>
    /// Only entries typed as Number count. Stored text is parsed with the invariant culture only,
    /// unlike user input. For example, a Text entry "0.4", or a Number entry "abc", returns null.
    /// </summary>
    private static double? ReadNumberProperty(BuildingElement element, string name)
    {
        if (!element.CustomProperties.TryGetValue(name, out var property) ||
            property.DataType != PropertyDataType.Number ||
            !double.TryParse(
                property.Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var value) ||
            !double.IsFinite(value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// A new formatter is built on each call from UnitSystem, so output always matches the unit
    /// system given to the constructor.
    /// </summary>
    private string FormatMeasurement(double meters)
    {
        var format = new DimensionUnitFormat(
            UnitSystem == UnitDisplaySystem.Imperial
                ? DimensionUnitSystem.Architectural
                : DimensionUnitSystem.Metric,
            16,
            false);
        return format.Format(meters);
    }

    /// <summary>
    /// Keeps up to three decimals and drops trailing zeros, so 12.5 gives "12.5", 1.23456 gives
    /// "1.235", and null gives an empty string.
    /// </summary>
    private static string FormatNumber(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Converts radians to degrees before rounding. For example, Math.PI / 4 gives "45", and 1
    /// radian (57.29578…) gives "57.296".
    /// </summary>
    private static string FormatDegrees(double? radians) =>
        radians is null
            ? string.Empty
            : (radians.Value * 180d / Math.PI)
                .ToString("0.###", CultureInfo.InvariantCulture);
}
