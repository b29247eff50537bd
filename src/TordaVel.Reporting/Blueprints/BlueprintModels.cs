/*
 * Holds immutable sheet models whose constructors check every argument and normalise it before
 * storing it. Text is trimmed, rotations are wrapped into the range 0 to 360 degrees, and the
 * caller's collections are copied into read-only, case-insensitive lookups or arrays, so later
 * changes by the caller do not reach the model. A title block takes field definitions that are
 * already built, and it needs their keys to be unique and their rectangles to lie inside its own
 * bounds.
 */
using System.Collections.ObjectModel;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// A viewport that places one model view on a sheet, with its scale, rotation, level, layer
/// switches and display flags.
/// </summary>
public sealed record DrawingViewport
{
    public DrawingViewport(
        Guid id,
        string title,
        BlueprintViewKind viewKind,
        ModelViewBounds modelBounds,
        SheetRectangle sheetBounds,
        ViewportScale scale,
        double rotationDegrees = 0,
        IReadOnlyDictionary<string, bool>? layerVisibility = null,
        bool showNorthArrow = true,
        bool showViewportTitle = true,
        bool showDimensions = true,
        bool showGridAxes = true,
        OrthographicViewSettings? orthographicSettings = null,
        Guid? levelId = null)
    {
        // The empty Guid is rejected, so every viewport has a real identifier.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A viewport identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(modelBounds);
        ArgumentNullException.ThrowIfNull(sheetBounds);
        ArgumentNullException.ThrowIfNull(scale);
        if (!double.IsFinite(rotationDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(rotationDegrees));
        }

        Id = id;
        Title = title.Trim();
        ViewKind = viewKind;
        ModelBounds = modelBounds;
        SheetBounds = sheetBounds;
        Scale = scale;
        // The first remainder keeps the sign of the input, so adding 360 makes it positive before
        // the second remainder. For example, -90 becomes -90, then 270, then 270; 450 becomes 90,
        // then 450, then 90. The stored value is therefore always at least 0 and less than 360.
        RotationDegrees = rotationDegrees % 360 + 360;
        RotationDegrees %= 360;
        ShowNorthArrow = showNorthArrow;
        ShowViewportTitle = showViewportTitle;
        ShowDimensions = showDimensions;
        ShowGridAxes = showGridAxes;
        OrthographicSettings = orthographicSettings;
        // A null level is allowed and means no level. Only the empty Guid is refused.
        if (levelId == Guid.Empty)
        {
            throw new ArgumentException("A viewport level identifier cannot be empty.", nameof(levelId));
        }

        LevelId = levelId;
        // The pattern binds tighter than &&, so this requires settings only for the elevation,
        // section and detail kinds. Other kinds may leave them null.
        if (viewKind is BlueprintViewKind.Elevation or BlueprintViewKind.Section or
                BlueprintViewKind.Detail &&
            orthographicSettings is null)
        {
            throw new ArgumentException(
                "Orthographic viewports require projection settings.",
                nameof(orthographicSettings));
        }

        // The map is copied into a new dictionary with case-insensitive keys. ToDictionary throws
        // if two names differ only by case, such as "Walls" and "WALLS". Null input gives an empty
        // map.
        LayerVisibility = new ReadOnlyDictionary<string, bool>(
            (layerVisibility ?? new Dictionary<string, bool>())
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase));
    }

    public Guid Id { get; }
    public string Title { get; }
    public BlueprintViewKind ViewKind { get; }
    public ModelViewBounds ModelBounds { get; }
    public SheetRectangle SheetBounds { get; }
    public ViewportScale Scale { get; }
    public double RotationDegrees { get; }
    public bool ShowNorthArrow { get; }
    public bool ShowViewportTitle { get; }
    public bool ShowDimensions { get; }
    public bool ShowGridAxes { get; }
    public OrthographicViewSettings? OrthographicSettings { get; }
    public Guid? LevelId { get; }
    public IReadOnlyDictionary<string, bool> LayerVisibility { get; }
}

/// <summary>
/// One row of a revision history. The text fields must not be blank and are trimmed; the date is
/// stored as given.
/// </summary>
public sealed record RevisionEntry
{
    public RevisionEntry(string designation, DateOnly date, string description, string author)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(designation);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentException.ThrowIfNullOrWhiteSpace(author);

        Designation = designation.Trim();
        Date = date;
        Description = description.Trim();
        Author = author.Trim();
    }

    public string Designation { get; }
    public DateOnly Date { get; }
    public string Description { get; }
    public string Author { get; }
}

/// <summary>
/// A single labelled field in a title block, with its rectangle on the sheet and its text settings.
/// </summary>
public sealed record TitleBlockFieldDefinition
{
    public TitleBlockFieldDefinition(
        string key,
        string label,
        string binding,
        SheetRectangle bounds,
        double textHeightMillimeters = 2.5,
        bool allowMultipleLines = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentException.ThrowIfNullOrWhiteSpace(binding);
        ArgumentNullException.ThrowIfNull(bounds);
        // The height must be finite and greater than zero. NaN, infinity, 0 and negative values
        // all throw.
        if (!double.IsFinite(textHeightMillimeters) || textHeightMillimeters <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(textHeightMillimeters));
        }

        Key = key.Trim();
        Label = label.Trim();
        Binding = binding.Trim();
        Bounds = bounds;
        TextHeightMillimeters = textHeightMillimeters;
        AllowMultipleLines = allowMultipleLines;
    }

    public string Key { get; }
    public string Label { get; }
    public string Binding { get; }
    public SheetRectangle Bounds { get; }
    public double TextHeightMillimeters { get; }
    public bool AllowMultipleLines { get; }
}

/// <summary>
/// A title block layout that owns its field definitions and a map of field bindings.
/// </summary>
public sealed record TitleBlockDefinition
{
    public TitleBlockDefinition(
        Guid id,
        string name,
        SheetRectangle bounds,
        SheetRectangle approvalStampRegion,
        IReadOnlyDictionary<string, string>? fieldBindings = null,
        IReadOnlyList<TitleBlockFieldDefinition>? fields = null)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A title-block identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(bounds);
        ArgumentNullException.ThrowIfNull(approvalStampRegion);

        Id = id;
        Name = name.Trim();
        Bounds = bounds;
        ApprovalStampRegion = approvalStampRegion;
        // The fields are copied into a private array once. Both checks below and the exposed list
        // then use this copy. Null input gives no fields.
        var fieldArray = fields?.ToArray() ?? [];
        // Keys are compared without regard to case, so the fields "Sheet" and "SHEET" count as a
        // duplicate and are rejected.
        if (fieldArray.Select(field => field.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != fieldArray.Length)
        {
            throw new ArgumentException("Title-block field keys must be unique.", nameof(fields));
        }

        // The check relies on SheetRectangle.Contains. A field whose rectangle is not contained by
        // the block bounds makes the whole block fail.
        if (fieldArray.Any(field => !bounds.Contains(field.Bounds)))
        {
            throw new ArgumentException(
                "Every title-block field must be contained by the title-block bounds.",
                nameof(fields));
        }

        // The bindings are copied like the viewport layers: keys are case-insensitive, keys that
        // differ only by case throw, and null gives an empty map.
        FieldBindings = new ReadOnlyDictionary<string, string>(
            (fieldBindings ?? new Dictionary<string, string>())
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase));
        // The read-only wrapper sits over the private copy, so callers cannot add, remove or
        // replace fields.
        Fields = Array.AsReadOnly(fieldArray);
    }

    public Guid Id { get; }
    public string Name { get; }
    public SheetRectangle Bounds { get; }
    public SheetRectangle ApprovalStampRegion { get; }
    public IReadOnlyDictionary<string, string> FieldBindings { get; }
    public IReadOnlyList<TitleBlockFieldDefinition> Fields { get; }
}
