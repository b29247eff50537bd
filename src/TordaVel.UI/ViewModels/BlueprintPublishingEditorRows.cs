using System.Globalization;
using TordaVel.BuildingModel;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Editable presentation row for one immutable blueprint revision. Conversion deliberately parses a
/// strict ISO date and delegates domain policy to <see cref="RevisionEntry"/> construction.
/// </summary>
public sealed class RevisionEditorRow
{
    public RevisionEditorRow(RevisionEntry revision)
        : this(
            revision.Designation,
            revision.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            revision.Description,
            revision.Author)
    {
    }

    public RevisionEditorRow(string designation, string date, string description, string author)
    {
        Designation = designation;
        Date = date;
        Description = description;
        Author = author;
    }

    public string Designation { get; set; }
    public string Date { get; set; }
    public string Description { get; set; }
    public string Author { get; set; }

    /// <summary>
    /// Only the date is validated here; designation, description and author pass through unchanged,
    /// and the RevisionEntry constructor accepts or rejects them.
    /// </summary>
    public RevisionEntry ToDomain()
    {
        // Exact parse with DateTimeStyles.None: a different separator or field order fails, and so
        // does leading or trailing whitespace.
        if (!DateOnly.TryParseExact(
                Date,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDate))
        {
            // This is an ArgumentException, whereas the viewport and grid-axis rows throw
            // FormatException, so a caller that catches only one type will miss the other.
            throw new ArgumentException("Revision dates must use YYYY-MM-DD format.");
        }

        return new RevisionEntry(Designation, parsedDate, Description, Author);
    }
}

/// <summary>Stable, immutable list display over the existing annotation hierarchy.</summary>
public sealed class AnnotationEditorItem
{
    /// <summary>
    /// Null is rejected before the switch, so Display is always built from a real annotation.
    /// </summary>
    public AnnotationEditorItem(BlueprintAnnotation domain)
    {
        Domain = domain ?? throw new ArgumentNullException(nameof(domain));
        // The label is fixed at construction and the first matching case wins. If one listed type
        // derives from another listed earlier, the earlier label is used. Unlisted types fall back
        // to the runtime class name. Scale-bar and hatch values show at most two decimals, so
        // 1.234 shows as 1.23. Interpolation uses the current culture, so the decimal separator
        // may differ from the invariant text used elsewhere.
        Display = domain switch
        {
            TextNoteAnnotation text => $"Note: {text.Text}",
            LeaderAnnotation leader => $"Leader: {leader.Text}",
            KeynoteAnnotation keynote => $"Keynote {keynote.Key}: {keynote.Text}",
            ElementTagAnnotation tag => $"Tag: {tag.Tag}",
            ViewReferenceAnnotation reference => $"{reference.Kind}: {reference.Label} / {reference.TargetSheetNumber}",
            ScaleBarAnnotation scaleBar => $"Scale bar: {scaleBar.RepresentedMeters:0.##} m",
            MaterialHatchAnnotation hatch => $"Hatch: {hatch.SpacingMillimeters:0.##} mm",
            RevisionCloudAnnotation cloud => $"Revision cloud: {cloud.RevisionDesignation}",
            _ => domain.GetType().Name,
        };
    }

    /// <summary>
    /// Holds the same annotation instance that was passed in, so a list selection leads straight
    /// back to it.
    /// </summary>
    public BlueprintAnnotation Domain { get; }
    public string Display { get; }
}

/// <summary>
/// Row-local viewport presentation draft. Every edit preserves the original viewport identity;
/// invalid text is rejected at <see cref="ToDomain"/>.
/// </summary>
public sealed class ViewportEditorRow
{
    /// <summary>
    /// Bounds and rotation become invariant text with at most three decimals. For example, 12.34567
    /// becomes "12.346", so an untouched row rebuilds a rounded value.
    /// </summary>
    public ViewportEditorRow(
        DrawingViewport viewport,
        IReadOnlyList<TordaVel.BuildingModel.BuildingLevel>? levels = null)
    {
        Source = viewport;
        Title = viewport.Title;
        X = viewport.SheetBounds.XMillimeters.ToString("0.###", CultureInfo.InvariantCulture);
        Y = viewport.SheetBounds.YMillimeters.ToString("0.###", CultureInfo.InvariantCulture);
        Width = viewport.SheetBounds.WidthMillimeters.ToString("0.###", CultureInfo.InvariantCulture);
        Height = viewport.SheetBounds.HeightMillimeters.ToString("0.###", CultureInfo.InvariantCulture);
        CropMinimumX = viewport.ModelBounds.MinimumX.ToString("0.###", CultureInfo.InvariantCulture);
        CropMinimumY = viewport.ModelBounds.MinimumY.ToString("0.###", CultureInfo.InvariantCulture);
        CropMaximumX = viewport.ModelBounds.MaximumX.ToString("0.###", CultureInfo.InvariantCulture);
        CropMaximumY = viewport.ModelBounds.MaximumY.ToString("0.###", CultureInfo.InvariantCulture);
        RotationDegrees = viewport.RotationDegrees.ToString("0.###", CultureInfo.InvariantCulture);
        Scale = viewport.Scale;
        ShowWalls =
            Visible(viewport, "Walls") &&
            Visible(viewport, "Doors") &&
            Visible(viewport, "Windows");
        ShowFloors = Visible(viewport, "Floors");
        ShowRoofs = Visible(viewport, "Roofs");
        ShowFoundations = Visible(viewport, "Foundations");
        ShowVerticalConnectors = Visible(viewport, "Vertical Connectors");
        ShowElectrical = Visible(viewport, "Electrical");
        ShowPlumbingColdWater = Visible(viewport, "Plumbing - Cold Water");
        ShowPlumbingHotWater = Visible(viewport, "Plumbing - Hot Water");
        ShowPlumbingDrainWaste = Visible(viewport, "Plumbing - Drain Waste");
        ShowPlumbingVent = Visible(viewport, "Plumbing - Vent");
        ShowPlumbingFixtures = Visible(viewport, "Plumbing Fixtures");
        ShowNorthArrow = viewport.ShowNorthArrow;
        ShowViewportTitle = viewport.ShowViewportTitle;
        ShowDimensions = viewport.ShowDimensions;
        ShowGridAxes = viewport.ShowGridAxes;
        ViewDirection = viewport.OrthographicSettings?.Direction
            ?? OrthographicViewDirection.North;
        CutPositionMeters = viewport.OrthographicSettings?.CutPositionMeters?.ToString(
                "0.###",
                CultureInfo.InvariantCulture)
            ?? "";
        Levels = levels ?? System.Array.Empty<TordaVel.BuildingModel.BuildingLevel>();
        var levelId = viewport.LevelId;
        // Resolves the level by id against the supplied list. With no list, no match or no
        // LevelId, Level stays null.
        Level = levelId is { } concreteLevelId
            ? Levels.FirstOrDefault(candidate => candidate.Id == concreteLevelId)
            : null;
    }

    public DrawingViewport Source { get; }
    /// <summary>
    /// The id and view kind are read through Source and cannot be edited.
    /// </summary>
    public Guid Id => Source.Id;
    public BlueprintViewKind ViewKind => Source.ViewKind;

    public string Title { get; set; }
    public string X { get; set; }
    public string Y { get; set; }
    public string Width { get; set; }
    public string Height { get; set; }
    public string CropMinimumX { get; set; }
    public string CropMinimumY { get; set; }
    public string CropMaximumX { get; set; }
    public string CropMaximumY { get; set; }
    public string RotationDegrees { get; set; }
    public ViewportScale Scale { get; set; }

    public bool ShowWalls { get; set; }
    public bool ShowFloors { get; set; }
    public bool ShowRoofs { get; set; }
    public bool ShowFoundations { get; set; }
    public bool ShowVerticalConnectors { get; set; }
    public bool ShowElectrical { get; set; }
    public bool ShowPlumbingColdWater { get; set; }
    public bool ShowPlumbingHotWater { get; set; }
    public bool ShowPlumbingDrainWaste { get; set; }
    public bool ShowPlumbingVent { get; set; }
    public bool ShowPlumbingFixtures { get; set; }
    public bool ShowNorthArrow { get; set; }
    public bool ShowViewportTitle { get; set; }
    public bool ShowDimensions { get; set; }
    public bool ShowGridAxes { get; set; }
    public OrthographicViewDirection ViewDirection { get; set; }
    public string CutPositionMeters { get; set; }
    public IReadOnlyList<TordaVel.BuildingModel.BuildingLevel> Levels { get; }
    public TordaVel.BuildingModel.BuildingLevel? Level { get; set; }
    /// <summary>
    /// Each row gets its own array of every direction value for the picker.
    /// </summary>
    public IReadOnlyList<OrthographicViewDirection> ViewDirections { get; } =
        Enum.GetValues<OrthographicViewDirection>();

    /// <summary>
    /// Parses in a fixed order: crop bounds, sheet bounds, rotation, then the section cut. The
    /// first bad field raises the error. Any limits on the parsed numbers are left to the domain
    /// constructors.
    /// </summary>
    public DrawingViewport ToDomain()
    {
        var modelBounds = new ModelViewBounds(
            Parse(CropMinimumX, "crop minimum X"),
            Parse(CropMinimumY, "crop minimum Y"),
            Parse(CropMaximumX, "crop maximum X"),
            Parse(CropMaximumY, "crop maximum Y"));
        var sheetBounds = new SheetRectangle(
            Parse(X, "X"),
            Parse(Y, "Y"),
            Parse(Width, "width"),
            Parse(Height, "height"));
        var rotation = Parse(RotationDegrees, "rotation");
        // Rebuilt from the toggles alone and matched case-insensitively. Any other layer keys on
        // the source viewport are not carried over.
        var layers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["Walls"] = ShowWalls,
            ["Doors"] = ShowWalls,
            ["Windows"] = ShowWalls,
            ["Floors"] = ShowFloors,
            ["Roofs"] = ShowRoofs,
            ["Foundations"] = ShowFoundations,
            ["Vertical Connectors"] = ShowVerticalConnectors,
            ["Electrical"] = ShowElectrical,
            ["Plumbing - Cold Water"] = ShowPlumbingColdWater,
            ["Plumbing - Hot Water"] = ShowPlumbingHotWater,
            ["Plumbing - Drain Waste"] = ShowPlumbingDrainWaste,
            ["Plumbing - Vent"] = ShowPlumbingVent,
            ["Plumbing Fixtures"] = ShowPlumbingFixtures,
        };

        OrthographicViewSettings? settings;
        // Settings exist only if the source had them. The direction can change, the cut position
        // is kept only for section views and is null otherwise, and the target element ids are
        // reused from the source.
        if (Source.OrthographicSettings is null)
        {
            settings = null;
        }
        else
        {
            settings = new OrthographicViewSettings(
                ViewDirection,
                Source.ViewKind == BlueprintViewKind.Section
                    ? Parse(CutPositionMeters, "section cut position")
                    : null,
                Source.OrthographicSettings.TargetElementIds);
        }

        // For the level id, a selected level wins. With no selection, the result is null when the
        // source level is in Levels, because the picker could show it and the selection was
        // cleared. Otherwise the source id is kept. For example, a source level missing from
        // Levels loads as Level = null and is returned unchanged.
        return new DrawingViewport(
            Source.Id,
            Title,
            Source.ViewKind,
            modelBounds,
            sheetBounds,
            Scale,
            rotation,
            layers,
            ShowNorthArrow,
            ShowViewportTitle,
            ShowDimensions,
            ShowGridAxes,
            settings,
            Level?.Id ?? (Levels.Any(candidate => candidate.Id == Source.LevelId) ? null : Source.LevelId));
    }

    /// <summary>
    /// Uses the invariant culture with NumberStyles.Float, so "1.5" and " -2e3 " parse, while "1,5"
    /// and an empty string throw a FormatException that names the field.
    /// </summary>
    private static double Parse(string text, string name)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException($"Viewport {name} must be a number.");
        }

        return value;
    }

    private static bool Visible(DrawingViewport viewport, string layer)
    {
        // A layer with no entry counts as visible; only an explicit false hides it.
        return !viewport.LayerVisibility.TryGetValue(layer, out var visible) || visible;
    }
}
