/*
 * Holds the property edits for planar building elements (floors, roofs and foundations) and the
 * base view model that edits their shared fields. A subclass first calls LoadCommon, which sets
 * the unit system and fills the text fields from an element. On ApplyCommand, the subclass's
 * CreateUpdate usually uses TryReadCommon to validate the text. A non-null record is then handed
 * to the callback given at construction. All lengths in the records are in meters.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Shared values of every update. Each derived record adds the settings of one system type and
/// passes the shared ones through unchanged.
/// </summary>
public abstract record PlanarElementPropertyUpdate(
    Guid ElementId,
    string Name,
    double BaseElevationMeters,
    double HeightMeters,
    StructuralPropertyUpdate Structural);

public sealed record FloorPropertyUpdate(
    Guid ElementId,
    string Name,
    double BaseElevationMeters,
    double HeightMeters,
    StructuralPropertyUpdate Structural,
    TordaVel.Materials.FloorSystemType SystemType,
    double JoistSpacingMeters)
    : PlanarElementPropertyUpdate(ElementId, Name, BaseElevationMeters, HeightMeters, Structural);

public sealed record RoofPropertyUpdate(
    Guid ElementId,
    string Name,
    double BaseElevationMeters,
    double HeightMeters,
    StructuralPropertyUpdate Structural,
    TordaVel.Materials.RoofSystemType SystemType,
    double PitchRisePerRun,
    double OverhangMeters,
    double RafterSpacingMeters)
    : PlanarElementPropertyUpdate(ElementId, Name, BaseElevationMeters, HeightMeters, Structural);

/// <summary>
/// The two nullable values let an update carry no bearing capacity or frost depth at all.
/// </summary>
public sealed record FoundationPropertyUpdate(
    Guid ElementId,
    string Name,
    double BaseElevationMeters,
    double HeightMeters,
    StructuralPropertyUpdate Structural,
    TordaVel.Materials.FoundationSystemType SystemType,
    double PrimarySpacingMeters,
    double PierHorizontalSpacingMeters,
    double PierVerticalSpacingMeters,
    double PierDiameterMeters,
    double? BearingCapacityKpa,
    double? FrostDepthMeters)
    : PlanarElementPropertyUpdate(ElementId, Name, BaseElevationMeters, HeightMeters, Structural);

public abstract class PlanarElementPropertyEditorViewModel : ObservableObject
{
    /// <summary>
    /// Receives each update that CreateUpdate produces. The constructor rejects null here, so Apply
    /// can call it without a check.
    /// </summary>
    private readonly Action<PlanarElementPropertyUpdate> apply;
    private string name = string.Empty;
    private string baseElevation = string.Empty;
    private string height = string.Empty;
    private string status = string.Empty;

    protected PlanarElementPropertyEditorViewModel(
        Guid elementId,
        string title,
        Action<PlanarElementPropertyUpdate> apply)
    {
        ElementId = elementId;
        Title = title;
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ApplyCommand = new RelayCommand(Apply);
    }

    public Guid ElementId { get; }
    public string Title { get; }
    public UnitDisplaySystem UnitSystem { get; private set; }
    public System.Windows.Input.ICommand ApplyCommand { get; }
    /// <summary>
    /// Stays null until LoadCommon runs.
    /// </summary>
    public StructuralPropertyFieldsViewModel? Structural { get; private set; }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string BaseElevation
    {
        get => baseElevation;
        set => SetProperty(ref baseElevation, value);
    }

    public string Height
    {
        get => height;
        set => SetProperty(ref height, value);
    }

    public string Status
    {
        get => status;
        protected set => SetProperty(ref status, value);
    }

    /// <summary>
    /// UnitSystem is set before the Format calls because Format reads it. Until this runs, parsing
    /// and formatting use the enum's default value.
    /// </summary>
    protected void LoadCommon(PlanarBuildingElement element, UnitDisplaySystem unitSystem)
    {
        UnitSystem = unitSystem;
        Structural = new StructuralPropertyFieldsViewModel(element, unitSystem);
        Name = element.Name;
        BaseElevation = Format(element.BaseElevationMeters);
        Height = Format(element.HeightMeters);
        Status = string.Empty;
    }

    /// <summary>
    /// The name is trimmed even when validation fails, so "  Slab " yields "Slab". Elevation may be
    /// zero or negative. Height must parse and be positive, so a height of "0" fails.
    /// </summary>
    protected bool TryReadCommon(
        out string normalizedName,
        out double elevationMeters,
        out double heightMeters)
    {
        normalizedName = Name.Trim();
        elevationMeters = 0;
        heightMeters = 0;

        if (normalizedName.Length == 0)
        {
            Status = "Name is required.";
            return false;
        }

        // Evaluation short-circuits, so if elevation fails to parse, Height is not parsed and
        // heightMeters keeps the 0 assigned above.
        if (!TryParseSigned(BaseElevation, out elevationMeters) ||
            !TryParse(Height, out heightMeters) ||
            heightMeters <= 0)
        {
            Status = "Elevation must be valid and vertical extent must be greater than zero.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every unit system other than Metric is read as Architectural.
    /// </summary>
    protected bool TryParse(string value, out double meters) =>
        Drawing.MeasurementInputParser.TryParse(
            value,
            UnitSystem == UnitDisplaySystem.Metric
                ? Drawing.DimensionUnitSystem.Metric
                : Drawing.DimensionUnitSystem.Architectural,
            out meters);

    /// <summary>Like TryParse, but zero and negative lengths are accepted.</summary>
    protected bool TryParseSigned(string value, out double meters) =>
        Drawing.MeasurementInputParser.TryParseSigned(
            value,
            UnitSystem == UnitDisplaySystem.Metric
                ? Drawing.DimensionUnitSystem.Metric
                : Drawing.DimensionUnitSystem.Architectural,
            out meters);

    /// <summary>
    /// This uses the same Metric/Architectural mapping as parsing, so text written by LoadCommon
    /// reads back in the same system.
    /// </summary>
    protected string Format(double meters) =>
        new Drawing.DimensionUnitFormat(
            UnitSystem == UnitDisplaySystem.Metric
                ? Drawing.DimensionUnitSystem.Metric
                : Drawing.DimensionUnitSystem.Architectural).Format(meters);

    /// <summary>
    /// A null update skips the callback, so nothing reaches apply unless CreateUpdate returns a
    /// record.
    /// </summary>
    private void Apply()
    {
        var update = CreateUpdate();
        if (update is not null)
        {
            apply(update);
        }
    }

    /// <summary>
    /// Returns the element-specific record, or null to stop Apply from calling the callback.
    /// </summary>
    protected abstract PlanarElementPropertyUpdate? CreateUpdate();
}
