/*
 * View models behind the property dialogs for vertical connectors, walls and windows. Each copies
 * the element's current values into observable properties that the UI edits. ApplyCommand packs
 * those values into an update record and passes it to the caller's apply callback, and no element
 * is modified here. The connector editor validates its input first and reports problems through
 * Status. The wall and window editors delegate structural fields to
 * StructuralPropertyFieldsViewModel and forward its update without further checks.
 */
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using System.Windows.Input;

namespace TordaVel.UI.ViewModels;

/// <summary>Describes changed vertical-connector properties.</summary>
public sealed record VerticalConnectorPropertyUpdate(
    Guid ElementId,
    string Name,
    VerticalConnectorKind ConnectorKind,
    Guid SourceLevelId,
    Guid TargetLevelId);

/// <summary>Observable vertical-connector source/target editor.</summary>
public sealed class VerticalConnectorPropertyEditorViewModel : ObservableObject
{
    private readonly Action<VerticalConnectorPropertyUpdate> apply;
    private string name;
    private VerticalConnectorKind connectorKind;
    private BuildingLevel sourceLevel;
    private BuildingLevel targetLevel;
    private readonly DimensionUnitFormat spanFormat;
    private string status = string.Empty;

    public VerticalConnectorPropertyEditorViewModel(
        VerticalConnectorElement connector,
        IReadOnlyList<BuildingLevel> levels,
        UnitDisplaySystem unitSystem,
        Action<VerticalConnectorPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(connector);
        ArgumentNullException.ThrowIfNull(levels);
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        // With fewer than two levels, no valid pair of distinct source and target levels could be
        // chosen.
        if (levels.Count < 2)
        {
            throw new ArgumentException(
                "Vertical connector editing requires at least two levels.",
                nameof(levels));
        }

        ElementId = connector.Id;
        // Levels are sorted lowest elevation first. The current source and target are then looked
        // up in this sorted copy, so the selected values are the same instances the list exposes.
        Levels = [.. levels.OrderBy(level => level.ElevationMeters)];
        // The constructor throws if the connector refers to a level id missing from the supplied
        // list.
        sourceLevel = Levels.FirstOrDefault(level => level.Id == connector.SourceLevelId)
            ?? throw new ArgumentException("The connector source level is unavailable.", nameof(levels));
        targetLevel = Levels.FirstOrDefault(level => level.Id == connector.TargetLevelId)
            ?? throw new ArgumentException("The connector target level is unavailable.", nameof(levels));
        name = connector.Name;
        connectorKind = connector.ConnectorKind;
        // Only Metric selects metric formatting, and every other display system falls back to
        // architectural.
        spanFormat = unitSystem == UnitDisplaySystem.Metric
            ? new DimensionUnitFormat(DimensionUnitSystem.Metric, 16, false)
            : new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16, false);
        ApplyCommand = new RelayCommand(Apply);
    }

    public Guid ElementId { get; }
    public string Title => "Vertical Connector Properties";
    public IReadOnlyList<BuildingLevel> Levels { get; }
    public IReadOnlyList<VerticalConnectorKind> ConnectorKinds { get; } =
        Enum.GetValues<VerticalConnectorKind>();
    /// <summary>
    /// The absolute difference makes the span independent of direction, so a source at 3.0 m and a
    /// target at 0.5 m both give 2.5 m before formatting.
    /// </summary>
    public string VerticalSpan => spanFormat.Format(
        Math.Abs(TargetLevel.ElevationMeters - SourceLevel.ElevationMeters));
    public ICommand ApplyCommand { get; }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public VerticalConnectorKind ConnectorKind
    {
        get => connectorKind;
        set => SetProperty(ref connectorKind, value);
    }

    public BuildingLevel SourceLevel
    {
        get => sourceLevel;
        set
        {
            // Null is rejected, and VerticalSpan is re-announced only when the level actually
            // changed.
            if (SetProperty(ref sourceLevel, value ?? throw new ArgumentNullException(nameof(value))))
            {
                OnPropertyChanged(nameof(VerticalSpan));
            }
        }
    }

    public BuildingLevel TargetLevel
    {
        get => targetLevel;
        set
        {
            if (SetProperty(ref targetLevel, value ?? throw new ArgumentNullException(nameof(value))))
            {
                OnPropertyChanged(nameof(VerticalSpan));
            }
        }
    }

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    private void Apply()
    {
        // Surrounding whitespace is stripped, so "  Stair A " is saved as "Stair A" and a
        // whitespace-only name fails the check.
        var trimmed = Name.Trim();
        if (trimmed.Length == 0)
        {
            Status = "Name is required.";
            return;
        }

        if (SourceLevel.Id == TargetLevel.Id)
        {
            Status = "Source and target levels must be different.";
            return;
        }

        // Two distinct levels that sit at the same elevation, within 1e-9 m, are rejected as well,
        // since they would give a zero span.
        if (Math.Abs(SourceLevel.ElevationMeters - TargetLevel.ElevationMeters) <= 0.000000001d)
        {
            Status = "Source and target levels must have different elevations.";
            return;
        }

        // A previous error message is cleared before a successful apply.
        Status = string.Empty;
        // The update carries level ids rather than level objects, together with the trimmed name.
        apply(new VerticalConnectorPropertyUpdate(
            ElementId,
            trimmed,
            ConnectorKind,
            SourceLevel.Id,
            TargetLevel.Id));
    }
}

/// <summary>Describes changed wall properties.</summary>
public sealed record WallPropertyUpdate(
    Guid ElementId,
    bool IsExteriorWall,
    StructuralPropertyUpdate Structural);

/// <summary>Observable wall property editor.</summary>
public sealed class WallPropertyEditorViewModel : ObservableObject
{
    private readonly Action<WallPropertyUpdate> apply;
    private bool isExteriorWall;

    public WallPropertyEditorViewModel(
        Wall wall,
        UnitDisplaySystem units,
        Action<WallPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(wall);
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = wall.Id;
        IsExteriorWall = wall.IsExteriorWall;
        Structural = new StructuralPropertyFieldsViewModel(wall, units);
        // CreateUpdate runs each time the command executes, so it captures the structural field
        // values as they are at that moment.
        ApplyCommand = new RelayCommand(() => this.apply(
            new WallPropertyUpdate(ElementId, IsExteriorWall, Structural.CreateUpdate(ElementId))));
    }

    public Guid ElementId { get; }
    public bool IsExteriorWall { get => isExteriorWall; set => SetProperty(ref isExteriorWall, value); }
    public StructuralPropertyFieldsViewModel Structural { get; }
    public ICommand ApplyCommand { get; }
}

/// <summary>Describes changed window properties.</summary>
public sealed record WindowPropertyUpdate(
    Guid ElementId,
    bool IsEgressWindow,
    StructuralPropertyUpdate Structural);

/// <summary>Observable window property editor.</summary>
public sealed class WindowPropertyEditorViewModel : ObservableObject
{
    private readonly Action<WindowPropertyUpdate> apply;
    private bool isEgressWindow;

    public WindowPropertyEditorViewModel(
        Window window,
        UnitDisplaySystem units,
        Action<WindowPropertyUpdate> apply)
    {
        ArgumentNullException.ThrowIfNull(window);
        this.apply = apply ?? throw new ArgumentNullException(nameof(apply));
        ElementId = window.Id;
        Structural = new StructuralPropertyFieldsViewModel(window, units);
        // Egress is true only if the custom property exists, is typed Boolean and its text parses
        // as true. A missing entry, another type or unparseable text such as "yes" all give false.
        IsEgressWindow = window.CustomProperties.TryGetValue(
                "IsEgressWindow", out var value)
        && value.DataType == PropertyDataType.Boolean
        && bool.TryParse(value.Value, out var egress) && egress;
        ApplyCommand = new RelayCommand(() => this.apply(
            new WindowPropertyUpdate(ElementId, IsEgressWindow, Structural.CreateUpdate(ElementId))));
    }

    public Guid ElementId { get; }
    public bool IsEgressWindow { get => isEgressWindow; set => SetProperty(ref isEgressWindow, value); }
    public StructuralPropertyFieldsViewModel Structural { get; }
    public ICommand ApplyCommand { get; }
}
