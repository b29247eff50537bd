/*
 * Describes one printable sheet and checks it on construction: it checks the required identifiers
 * and text first, then checks viewports, annotations and schedules against the printable area that
 * the margins leave on the sheet size. Optional lists default to empty and are copied into
 * read-only arrays, so the sheet keeps its own snapshot. The title block and print style are held
 * only by identifier, and nothing here checks that they exist.
 */
namespace TordaVel.Reporting.Blueprints;

public sealed record BlueprintSheet
{
    public BlueprintSheet(
        Guid id,
        string number,
        string title,
        SheetSize size,
        SheetMargins margins,
        Guid titleBlockId,
        Guid printStyleId,
        IReadOnlyList<DrawingViewport>? viewports = null,
        IReadOnlyList<RevisionEntry>? revisions = null,
        IReadOnlyList<BlueprintAnnotation>? annotations = null,
        IReadOnlyList<PlacedBlueprintSchedule>? schedules = null)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A sheet identifier is required.", nameof(id));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(size);
        ArgumentNullException.ThrowIfNull(margins);
        if (titleBlockId == Guid.Empty) throw new ArgumentException("A title block is required.", nameof(titleBlockId));
        if (printStyleId == Guid.Empty) throw new ArgumentException("A print style is required.", nameof(printStyleId));

        // The area is computed once from the margins and size and then reused by all three
        // containment checks, so every kind of content is tested against the same rectangle.
        SheetRectangle printableArea = margins.GetPrintableArea(size);
        // A null list becomes an empty array, so a sheet with no viewports is valid, and ToArray
        // copies the caller's list so that later edits to it have no effect.
        var normalizedViewports = (viewports ?? Array.Empty<DrawingViewport>()).ToArray();
        if (normalizedViewports.Any(viewport => !printableArea.Contains(viewport.SheetBounds)))
        {
            throw new ArgumentException("Every viewport must be contained by the printable sheet area.", nameof(viewports));
        }
        // Counting distinct identifiers against the total finds repeats: for example, viewports
        // with ids A, B and A give 2 distinct against 3 entries, so the sheet is rejected.
        if (normalizedViewports.Select(viewport => viewport.Id).Distinct().Count() != normalizedViewports.Length)
        {
            throw new ArgumentException("Viewport identifiers must be unique within a sheet.", nameof(viewports));
        }

        Id = id;
        Number = number.Trim();
        Title = title.Trim();
        Size = size;
        Margins = margins;
        TitleBlockId = titleBlockId;
        PrintStyleId = printStyleId;
        Viewports = Array.AsReadOnly(normalizedViewports);
        // Revisions are copied as given, with no check on their content or order.
        Revisions = Array.AsReadOnly((revisions ?? Array.Empty<RevisionEntry>()).ToArray());

        var normalizedAnnotations = (annotations ?? Array.Empty<BlueprintAnnotation>()).ToArray();
        var normalizedSchedules = (schedules ?? Array.Empty<PlacedBlueprintSchedule>()).ToArray();
        // Annotations and schedules are only checked for containment, with no uniqueness test like
        // the one applied to viewports.
        if (normalizedAnnotations.Any(annotation => !printableArea.Contains(annotation.Bounds)))
        {
            throw new ArgumentException("Every annotation must fit inside the printable area.", nameof(annotations));
        }
        if (normalizedSchedules.Any(schedule => !printableArea.Contains(schedule.Bounds)))
        {
            throw new ArgumentException("Every schedule must fit inside the printable area.", nameof(schedules));
        }
        Annotations = Array.AsReadOnly(normalizedAnnotations);
        Schedules = Array.AsReadOnly(normalizedSchedules);
    }

    public Guid Id { get; }
    public string Number { get; }
    public string Title { get; }
    public SheetSize Size { get; }
    public SheetMargins Margins { get; }
    public Guid TitleBlockId { get; }
    public Guid PrintStyleId { get; }
    public IReadOnlyList<DrawingViewport> Viewports { get; }
    public IReadOnlyList<RevisionEntry> Revisions { get; }
    public IReadOnlyList<BlueprintAnnotation> Annotations { get; }
    public IReadOnlyList<PlacedBlueprintSchedule> Schedules { get; }
}
