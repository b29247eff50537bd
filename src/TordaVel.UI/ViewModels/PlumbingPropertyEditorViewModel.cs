/*
 * Edits the properties of a single plumbing element, either a pipe or a fixture, through text and
 * flag fields bound to a view. The constructor copies the element's values into those fields,
 * formatting lengths in the chosen display units and plain numbers in invariant culture. Apply
 * parses and validates the edited text, then hands one PlumbingPropertyUpdate to the supplied
 * callback. It fills either the system and pipe-geometry parts or the fixture data and geometry
 * parts, and passes null for the other pair. Route points, fixture center, base elevation and
 * rotation are not editable here and go back unchanged.
 */
using System.Globalization;
using System.Windows.Input;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

public sealed class PlumbingPropertyEditorViewModel : ObservableObject
{
    /// <summary>
    /// Receives the validated update; this view model only builds the update and reports the
    /// outcome through Status.
    /// </summary>
    private readonly Action<PlumbingPropertyUpdate> apply;
    /// <summary>
    /// Chooses metric or architectural parsing and formatting for every length field.
    /// </summary>
    private readonly UnitDisplaySystem units;
    private PlumbingSystemKind systemKind;
    private PlumbingFixtureKind fixtureKind;
    private bool isSupplySource;
    private bool requiresColdWater;
    private bool requiresHotWater;
    private bool requiresDrain;
    private bool requiresVent;
    /// <summary>
    /// Raw text as typed; values are parsed only when Apply runs, so these may hold invalid input
    /// in between.
    /// </summary>
    private string flow = "", pressure = "", diameter = "", startElevation = "", endElevation = "", width = "", depth = "", height = "",
        supplyFixtureUnits = "", drainageFixtureUnits = "", status = "";

    public PlumbingPropertyEditorViewModel(
        PlumbingElement element,
        UnitDisplaySystem units,
        Action<PlumbingPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(element);
        this.units = units;
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = element.Id;
        Title = element.Name + " Properties";
        // Decided once here; Apply uses IsPipe to pick both the validation branch and which half
        // of the update to build.
        IsPipe = element is PlumbingPipe;
        IsFixture = element is PlumbingFixture;
        if (element is PlumbingPipe pipe)
        {
            systemKind = pipe.System.SystemKind;
            // Flow and pressure are plain numbers in invariant culture, unlike lengths, which go
            // through Format.
            flow = Number(pipe.System.DesignFlowLitersPerSecond);
            pressure = Number(pipe.System.DesignPressureKilopascals);
            isSupplySource = pipe.System.IsSupplySource;
            diameter = Format(pipe.Geometry.NominalDiameterMeters);
            startElevation = Format(pipe.Geometry.StartElevationMeters);
            endElevation = Format(pipe.Geometry.EndElevationMeters);
            // Shown for reference only; the length is not editable and is not part of the update.
            RouteLength = Format(pipe.Geometry.LengthMeters);
            // Copied into a new list, so the points sent back in the update are the route as it
            // stood when the editor opened.
            PipePoints = [.. pipe.Geometry.Points];
        }
        else if (element is PlumbingFixture fixture)
        {
            fixtureKind = fixture.Fixture.FixtureKind;
            supplyFixtureUnits = Number(fixture.Fixture.SupplyFixtureUnits);
            drainageFixtureUnits = Number(fixture.Fixture.DrainageFixtureUnits);
            requiresColdWater = fixture.Fixture.RequiresColdWater;
            requiresHotWater = fixture.Fixture.RequiresHotWater;
            requiresDrain = fixture.Fixture.RequiresDrain;
            requiresVent = fixture.Fixture.RequiresVent;
            width = Format(fixture.Geometry.WidthMeters);
            depth = Format(fixture.Geometry.DepthMeters);
            height = Format(fixture.Geometry.HeightMeters);
            // Kept as-is and passed back unchanged, so applying never moves or rotates the
            // fixture.
            FixtureCenter = fixture.Geometry.Center;
            FixtureBaseElevation = fixture.Geometry.BaseElevationMeters;
            FixtureRotation = fixture.Geometry.RotationDegrees;
        }
        ApplyCommand = new RelayCommand(Apply);
    }
    public Guid ElementId { get; }
    public string Title { get; }
    public bool IsPipe { get; }
    public bool IsFixture { get; }
    public string RouteLength { get; } = "";
    public IReadOnlyList<Point2D> PipePoints { get; } = [];
    public IReadOnlyList<PlumbingSystemKind> SystemKinds { get; } = Enum.GetValues<PlumbingSystemKind>();
    public IReadOnlyList<PlumbingFixtureKind> FixtureKinds { get; } = Enum.GetValues<PlumbingFixtureKind>();
    public Point2D FixtureCenter { get; }
    public double FixtureBaseElevation { get; }
    public double FixtureRotation { get; }
    public ICommand ApplyCommand { get; }
    public PlumbingSystemKind SystemKind { get => systemKind; set => SetProperty(ref systemKind, value); }
    public PlumbingFixtureKind FixtureKind { get => fixtureKind; set => SetProperty(ref fixtureKind, value); }
    public string Flow { get => flow; set => SetProperty(ref flow, value); }
    public string Pressure { get => pressure; set => SetProperty(ref pressure, value); }
    public bool IsSupplySource { get => isSupplySource; set => SetProperty(ref isSupplySource, value); }
    public string Diameter { get => diameter; set => SetProperty(ref diameter, value); }
    public string StartElevation { get => startElevation; set => SetProperty(ref startElevation, value); }
    public string EndElevation { get => endElevation; set => SetProperty(ref endElevation, value); }
    public string Width { get => width; set => SetProperty(ref width, value); }
    public string Depth { get => depth; set => SetProperty(ref depth, value); }
    public string Height { get => height; set => SetProperty(ref height, value); }
    public string SupplyFixtureUnits { get => supplyFixtureUnits; set => SetProperty(ref supplyFixtureUnits, value); }
    public string DrainageFixtureUnits { get => drainageFixtureUnits; set => SetProperty(ref drainageFixtureUnits, value); }
    public bool RequiresColdWater { get => requiresColdWater; set => SetProperty(ref requiresColdWater, value); }
    public bool RequiresHotWater { get => requiresHotWater; set => SetProperty(ref requiresHotWater, value); }
    public bool RequiresDrain { get => requiresDrain; set => SetProperty(ref requiresDrain, value); }
    public bool RequiresVent { get => requiresVent; set => SetProperty(ref requiresVent, value); }
    public string Status { get => status; private set => SetProperty(ref status, value); }

    private void Apply()
    {
        if (IsPipe)
        {
            // The checks short-circuit left to right, so the first bad field stops parsing and one
            // combined message is shown. A diameter of 0 parses but fails the positive test.
            // Elevations use the signed parser, so negative values are accepted.
            if (!TryNonNegative(Flow, out var flowValue) || !TryNonNegative(Pressure, out var pressureValue) ||
                !TryLength(Diameter, out var diameterMeters) || diameterMeters <= 0 ||
                !TrySignedLength(StartElevation, out var start) || !TrySignedLength(EndElevation, out var end))
            { Status = "Flow and pressure cannot be negative; diameter must be positive and elevations must be valid lengths."; return; }
            // With IsSupplySource checked, any system kind other than cold or hot water stops here
            // without calling apply.
            if (IsSupplySource && SystemKind is not PlumbingSystemKind.ColdWater and not PlumbingSystemKind.HotWater)
            { Status = "Only cold-water and hot-water pipes can be supply sources."; return; }
            // Pipe update: system data and pipe geometry are filled, and both fixture parts are
            // null.
            apply(new PlumbingPropertyUpdate(ElementId,
                new PlumbingSystemData(SystemKind, flowValue, pressureValue, IsSupplySource),
                new PlumbingPipeGeometry(PipePoints, start, end, diameterMeters), null, null));
        }
        else
        {
            // Fixture units only need to be non-negative, so 0 is allowed, but width, depth and
            // height must each be greater than zero.
            if (!TryNonNegative(SupplyFixtureUnits, out var supply) || !TryNonNegative(DrainageFixtureUnits, out var drain) ||
                !TryLength(Width, out var width) || width <= 0 || !TryLength(Depth, out var depth) || depth <= 0 ||
                !TryLength(Height, out var height) || height <= 0)
            { Status = "Fixture units cannot be negative and all fixture dimensions must be positive."; return; }
            // Fixture update: the system and pipe parts are null, and the fixture data and
            // geometry are filled.
            apply(new PlumbingPropertyUpdate(ElementId, null, null,
                new PlumbingFixtureData(FixtureKind, supply, drain, RequiresColdWater, RequiresHotWater, RequiresDrain, RequiresVent),
                new PlumbingFixtureGeometry(FixtureCenter, width, depth, FixtureBaseElevation, height, FixtureRotation)));
        }
        // Set only after the callback returns; if the callback throws, the previous status stays.
        Status = "Plumbing properties applied.";
    }

    /// <summary>
    /// Unsigned length parse in the current display units; any unit value other than Metric uses
    /// architectural parsing.
    /// </summary>
    private bool TryLength(string value, out double meters) => MeasurementInputParser.TryParse(value,
        units == UnitDisplaySystem.Metric ? DimensionUnitSystem.Metric : DimensionUnitSystem.Architectural, out meters);
    /// <summary>
    /// Signed variant of TryLength, used only for the pipe elevations.
    /// </summary>
    private bool TrySignedLength(string value, out double meters) => MeasurementInputParser.TryParseSigned(value,
        units == UnitDisplaySystem.Metric ? DimensionUnitSystem.Metric : DimensionUnitSystem.Architectural, out meters);
    /// <summary>
    /// Both unit systems get a denominator of 16; DimensionUnitFormat decides how that affects the
    /// output.
    /// </summary>
    private string Format(double meters) => (units == UnitDisplaySystem.Metric
        ? new DimensionUnitFormat(DimensionUnitSystem.Metric, fractionalInchDenominator: 16) : new DimensionUnitFormat(DimensionUnitSystem.Architectural, fractionalInchDenominator: 16)).Format(meters);
    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 2.5 gives "2.5", 1.23456 gives "1.235",
    /// and 4.0 gives "4".
    /// </summary>
    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// The invariant-culture Float style rejects a comma decimal separator. IsFinite rules out NaN
    /// and infinities, and the final test rules out negatives.
    /// </summary>
    private static bool TryNonNegative(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value) && value >= 0;
}
