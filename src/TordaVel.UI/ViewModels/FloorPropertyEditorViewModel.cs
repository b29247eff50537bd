/*
 * Three editor view models for floors, roofs and foundations share one pattern. The constructor
 * copies an element's current values into string-backed bindable properties through the base
 * class's LoadCommon and Format. CreateUpdate then validates those strings. On bad input it sets
 * Status and returns null; otherwise it returns a typed update record that carries the common
 * name, elevation and height from TryReadCommon plus Structural.CreateUpdate. The foundation
 * editor first copies its spacing, bearing and frost strings into Structural, so the nested
 * structural update reflects the current edits. PierWidthOption supplies the fixed pier widths
 * offered for selection.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Materials;

namespace TordaVel.UI.ViewModels;

public sealed class FloorPropertyEditorViewModel : PlanarElementPropertyEditorViewModel
{
    private FloorSystemType systemType;
    private string joistSpacing = string.Empty;

    public FloorPropertyEditorViewModel(
        FloorElement floor,
        UnitDisplaySystem units,
        Action<PlanarElementPropertyUpdate> apply)
        : base(floor.Id, "Floor Properties", apply)
    {
        LoadCommon(floor, units);
        SystemType = floor.Specification.SystemType;
        // Slab floors show a fixed 0.4064 m instead of their stored spacing. This keeps the field
        // filled with a positive value that passes the spacing check in CreateUpdate.
        JoistSpacing = Format(floor.Specification.SystemType == FloorSystemType.Slab
            ? 0.4064
            : floor.Specification.JoistSpacingMeters);
    }

    public IReadOnlyList<FloorSystemType> SystemTypes { get; } = Enum.GetValues<FloorSystemType>();
    public FloorSystemType SystemType { get => systemType; set => SetProperty(ref systemType, value); }
    public string JoistSpacing { get => joistSpacing; set => SetProperty(ref joistSpacing, value); }

    protected override PlanarElementPropertyUpdate? CreateUpdate()
    {
        if (!TryReadCommon(out var name, out var elevationMeters, out var heightMeters))
            return null;
        // Spacing is required for every system type, slab included. A blank or zero entry blocks
        // the whole update.
        if (!TryParse(JoistSpacing, out var spacing) || spacing <= 0)
        {
            Status = "Joist spacing must be greater than zero.";
            return null;
        }

        return new FloorPropertyUpdate(
            ElementId,
            name,
            elevationMeters,
            heightMeters,
            Structural.CreateUpdate(ElementId),
            SystemType,
            spacing);
    }
}

public sealed class RoofPropertyEditorViewModel : PlanarElementPropertyEditorViewModel
{
    private RoofSystemType systemType;
    private string pitchRisePerTwelve = string.Empty;
    private string overhang = string.Empty;
    private string rafterSpacing = string.Empty;
    private readonly Action<Guid> pickSupportingWalls;

    public RoofPropertyEditorViewModel(
        RoofElement roof,
        UnitDisplaySystem units,
        Action<PlanarElementPropertyUpdate> apply,
        Action<Guid> pickSupportingWalls)
        : base(roof.Id, "Roof Properties", apply)
    {
        // The null check runs before any loading, so a missing callback fails construction instead
        // of failing later when the command runs.
        this.pickSupportingWalls = pickSupportingWalls
            ?? throw new ArgumentNullException(nameof(pickSupportingWalls));
        LoadCommon(roof, units);
        SystemType = roof.Specification.SystemType;
        // The model stores slope as rise per unit run, but the field shows rise per 12 to at most
        // three decimals. For example, 0.5 is shown as "6".
        PitchRisePerTwelve = (roof.Specification.SlopeRisePerRun * 12.0).ToString("0.###");
        Overhang = Format(roof.OverhangMeters);
        RafterSpacing = Format(roof.Specification.RafterSpacingMeters);
        // The count is taken once, when the editor is built. It does not change if connections are
        // edited while the editor is open.
        SupportingWallCount = roof.ConnectedElements.Count(
            connection => connection.Kind == ConnectionKind.SupportedBy);
        PickSupportingWallsCommand = new RelayCommand(() => this.pickSupportingWalls(ElementId));
    }

    public IReadOnlyList<RoofSystemType> SystemTypes { get; } = Enum.GetValues<RoofSystemType>();
    public int SupportingWallCount { get; }
    public System.Windows.Input.ICommand PickSupportingWallsCommand { get; }
    public RoofSystemType SystemType { get => systemType; set => SetProperty(ref systemType, value); }
    public string PitchRisePerTwelve
    {
        get => pitchRisePerTwelve;
        set => SetProperty(ref pitchRisePerTwelve, value);
    }

    public string Overhang { get => overhang; set => SetProperty(ref overhang, value); }
    public string RafterSpacing { get => rafterSpacing; set => SetProperty(ref rafterSpacing, value); }

    protected override PlanarElementPropertyUpdate? CreateUpdate()
    {
        if (!TryReadCommon(out var name, out var elevationMeters, out var heightMeters))
            return null;
        // This parse uses double.TryParse directly rather than the base TryParse, so the pitch is
        // read as a plain number with no unit conversion. Flat roofs accept 0, but any other
        // system type with "0" is rejected.
        if (!double.TryParse(PitchRisePerTwelve, out var rise)
            || rise < 0
            || SystemType != RoofSystemType.Flat && rise <= 0)
        {
            Status = "Pitch must be a non-negative rise per 12; sloped roofs require a positive rise.";
            return null;
        }
        if (!TryParse(Overhang, out var overhangMeters)
            || overhangMeters < 0
            || !TryParse(RafterSpacing, out var rafterSpacingMeters)
            || rafterSpacingMeters <= 0)
        {
            Status = "Overhang must be non-negative and rafter spacing must be greater than zero.";
            return null;
        }

        // This turns rise per 12 back into rise per run. For example, "6" becomes 0.5.
        return new RoofPropertyUpdate(
            ElementId,
            name,
            elevationMeters,
            heightMeters,
            Structural.CreateUpdate(ElementId),
            SystemType,
            rise / 12.0,
            overhangMeters,
            rafterSpacingMeters);
    }
}

public sealed class FoundationPropertyEditorViewModel : PlanarElementPropertyEditorViewModel
{
    private FoundationSystemType systemType;
    private string horizontalSpacing = string.Empty;
    private string verticalSpacing = string.Empty;
    private PierWidthOption selectedPierWidth = PierWidthOption.TwelveInch;
    private string bearingCapacityKpa = string.Empty;
    private string frostDepth = string.Empty;

    public FoundationPropertyEditorViewModel(
        FoundationElement foundation,
        UnitDisplaySystem units,
        Action<PlanarElementPropertyUpdate> apply)
        : base(foundation.Id, "Foundation Properties", apply)
    {
        LoadCommon(foundation, units);
        SystemType = foundation.Specification.SystemType;
        // Pier foundations show their separate horizontal and vertical pier spacings. Every other
        // system shows the anchor bolt spacing in both fields.
        HorizontalSpacing = Format(foundation.Specification.SystemType == FoundationSystemType.Pier
            ? foundation.Specification.PierHorizontalSpacingMeters
            : foundation.Specification.AnchorBoltSpacingMeters);
        VerticalSpacing = Format(foundation.Specification.SystemType == FoundationSystemType.Pier
            ? foundation.Specification.PierVerticalSpacingMeters
            : foundation.Specification.AnchorBoltSpacingMeters);
        // This picks the listed width closest to the stored diameter. For example, 0.33 m is
        // 0.0252 from 12 in and 0.0256 from 14 in, so 12 in is chosen. On a tie, the stable
        // OrderBy keeps the earlier entry.
        SelectedPierWidth = PierWidths
            .OrderBy(option => Math.Abs(option.WidthMeters - foundation.Specification.PierDiameterMeters))
            .First();
        BearingCapacityKpa = PropertyNumber(foundation, "BearingCapacityKpa");
        var frostValue = PropertyNumber(foundation, "FrostDepthMeters");
        // The stored frost depth text is parsed with the invariant culture as meters and then
        // passed through Format for display. Text that does not parse that way throws here.
        FrostDepth = frostValue is { Length: > 0 }
            ? Format(double.Parse(frostValue, System.Globalization.CultureInfo.InvariantCulture))
            : string.Empty;
    }

    public IReadOnlyList<FoundationSystemType> SystemTypes { get; } = Enum.GetValues<FoundationSystemType>();
    public IReadOnlyList<PierWidthOption> PierWidths { get; } =
    [
        PierWidthOption.TwelveInch,
        PierWidthOption.FourteenInch,
    ];
    public FoundationSystemType SystemType { get => systemType; set => SetProperty(ref systemType, value); }
    public string HorizontalSpacing { get => horizontalSpacing; set => SetProperty(ref horizontalSpacing, value); }
    public string VerticalSpacing { get => verticalSpacing; set => SetProperty(ref verticalSpacing, value); }
    public PierWidthOption SelectedPierWidth
    {
        get => selectedPierWidth;
        // A null from the binding falls back to the 12 in option, so SelectedPierWidth.WidthMeters
        // can be read in CreateUpdate without a null check.
        set => SetProperty(ref selectedPierWidth, value ?? PierWidthOption.TwelveInch);
    }

    public string BearingCapacityKpa { get => bearingCapacityKpa; set => SetProperty(ref bearingCapacityKpa, value); }
    public string FrostDepth { get => frostDepth; set => SetProperty(ref frostDepth, value); }

    protected override PlanarElementPropertyUpdate? CreateUpdate()
    {
        if (!TryReadCommon(out var name, out var elevationMeters, out var heightMeters))
            return null;
        if (!TryParse(HorizontalSpacing, out var horizontal)
            || horizontal <= 0
            || !TryParse(VerticalSpacing, out var vertical)
            || vertical <= 0)
        {
            Status = "Pier or anchor horizontal and vertical spacing must be greater than zero.";
            return null;
        }

        double? bearingCapacity = null;
        // A blank capacity is allowed and leaves bearingCapacity null. Non-blank text must parse
        // to a finite value above zero.
        if (!string.IsNullOrWhiteSpace(BearingCapacityKpa)
            && (!TryParsePositiveNumber(BearingCapacityKpa, out var parsedCapacity)
                || parsedCapacity <= 0))
        {
            Status = "Soil bearing capacity must be a positive number in kPa.";
            return null;
        }
        if (!string.IsNullOrWhiteSpace(BearingCapacityKpa))
        {
            // The text was already checked above, so this second parse succeeds and only retrieves
            // the value.
            TryParsePositiveNumber(BearingCapacityKpa, out var capacity);
            bearingCapacity = capacity;
        }

        double? frostDepthMeters = null;
        // A blank frost depth leaves frostDepthMeters null. Otherwise it is read with the base
        // TryParse, like the spacings.
        if (!string.IsNullOrWhiteSpace(FrostDepth))
        {
            if (!TryParse(FrostDepth, out var depth) || depth <= 0)
            {
                Status = "Frost depth must be a positive measurement.";
                return null;
            }
            frostDepthMeters = depth;
        }

        // These raw strings are copied into Structural only after all checks pass, and before
        // Structural.CreateUpdate runs. A rejected edit therefore leaves Structural unchanged.
        Structural.BearingCapacityKpa = BearingCapacityKpa;
        Structural.FrostDepth = FrostDepth;
        Structural.PierHorizontalSpacing = HorizontalSpacing;
        Structural.PierVerticalSpacing = VerticalSpacing;

        // The smaller of the two spacings is passed first. For example, 1.8 and 2.4 give 1.8,
        // followed by both spacings unchanged.
        return new FoundationPropertyUpdate(
            ElementId,
            name,
            elevationMeters,
            heightMeters,
            Structural.CreateUpdate(ElementId),
            SystemType,
            Math.Min(horizontal, vertical),
            horizontal,
            vertical,
            SelectedPierWidth.WidthMeters,
            bearingCapacity,
            frostDepthMeters);
    }

    /// <summary>
    /// Returns the raw text of a custom property only when it exists and is typed as a number.
    /// Otherwise it returns an empty string, which callers treat as "no value".
    /// </summary>
    private static string PropertyNumber(BuildingElement element, string name)
    {
        if (!element.CustomProperties.TryGetValue(name, out var property) || property.DataType != PropertyDataType.Number)
            return string.Empty;
        return property.Value;
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture, so "2.5" is still accepted
    /// where the comma is the decimal separator. NaN and infinities are rejected, and the result is
    /// true only for values above zero.
    /// </summary>
    private static bool TryParsePositiveNumber(string value, out double number)
    {
        if ((double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out number)
                || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
            && double.IsFinite(number))
        {
            return number > 0;
        }
        return false;
    }
}

/// <summary>
/// As a record, two options with the same label and width compare equal. ToString returns the label
/// so list controls display it.
/// </summary>
public sealed record PierWidthOption(string DisplayName, double WidthMeters)
{
    public static PierWidthOption TwelveInch { get; } = new("12 in", 0.3048);
    public static PierWidthOption FourteenInch { get; } = new("14 in", 0.3556);
    public override string ToString() => DisplayName;
}
