/*
 * Checks a blueprint document's references when it is built and then holds it as a read-only
 * record. The constructor first checks the required arguments and that identifiers are unique. It
 * then confirms that every sheet's title block and print style exists, and copies each list into a
 * read-only array. Last, it confirms that revisions and issues point only at sheets in the
 * document, so any dangling reference throws ArgumentException.
 */
using TordaVel.Geometry;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Record equality compares the list properties by reference, so two documents built from identical
/// data are not equal.
/// </summary>
public sealed record BlueprintDocument
{
    public BlueprintDocument(
        Guid id, string name, IReadOnlyList<BlueprintSheet> sheets, IReadOnlyList<TitleBlockDefinition> titleBlocks,
        IReadOnlyList<PrintStyle> printStyles, StructuralGridSystem? structuralGrid = null,
        IReadOnlyList<BlueprintRevision>? revisions = null, IReadOnlyList<BlueprintDrawingIssue>? issues = null)
    {
        if (id == Guid.Empty) throw new ArgumentException("A document identifier is required.", nameof(id));
        ArgumentException.ThrowIfNullOrWhiteSpace(name); ArgumentNullException.ThrowIfNull(sheets);
        ArgumentNullException.ThrowIfNull(titleBlocks); ArgumentNullException.ThrowIfNull(printStyles);
        // Each sheet must name an existing title block and print style, so requiring one sheet
        // also rules out empty title-block and print-style lists.
        if (sheets.Count == 0) throw new ArgumentException("A blueprint document requires at least one sheet.", nameof(sheets));
        EnsureUnique(sheets.Select(sheet => sheet.Id), "Sheet identifiers", nameof(sheets));
        // Numbers are compared case-insensitively but not trimmed, so "A-101" and "a-101" collide
        // while " A-101" does not.
        if (sheets.Select(sheet => sheet.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count() != sheets.Count)
            throw new ArgumentException("Sheet numbers must be unique.", nameof(sheets));
        EnsureUnique(titleBlocks.Select(block => block.Id), "Title-block identifiers", nameof(titleBlocks));
        EnsureUnique(printStyles.Select(style => style.Id), "Print-style identifiers", nameof(printStyles));
        HashSet<Guid> titleBlockIds = titleBlocks.Select(block => block.Id).ToHashSet();
        HashSet<Guid> printStyleIds = printStyles.Select(style => style.Id).ToHashSet();
        if (sheets.Any(sheet => !titleBlockIds.Contains(sheet.TitleBlockId)))
            throw new ArgumentException("Every sheet must reference a title block in the document.", nameof(sheets));
        if (sheets.Any(sheet => !printStyleIds.Contains(sheet.PrintStyleId)))
            throw new ArgumentException("Every sheet must reference a print style in the document.", nameof(sheets));
        // Copying into arrays keeps later changes to the caller's lists from reaching the
        // document.
        Id = id; Name = name.Trim(); Sheets = Array.AsReadOnly(sheets.ToArray());
        TitleBlocks = Array.AsReadOnly(titleBlocks.ToArray()); PrintStyles = Array.AsReadOnly(printStyles.ToArray());
        // A missing grid falls back to StructuralGridSystem.Empty.
        StructuralGrid = structuralGrid ?? StructuralGridSystem.Empty;
        Revisions = Array.AsReadOnly((revisions ?? []).ToArray());
        Issues = Array.AsReadOnly((issues ?? []).ToArray());
        // Checked against the stored sheets, so a revision naming the same sheet twice passes, but
        // an unknown id fails.
        HashSet<Guid> sheetIds = Sheets.Select(sheet => sheet.Id).ToHashSet();
        if (Revisions.SelectMany(revision => revision.AffectedSheetIds).Any(sheetId => !sheetIds.Contains(sheetId)))
            throw new ArgumentException("A revision references a sheet outside the document.", nameof(revisions));
        if (Issues.SelectMany(issue => issue.SheetIds).Any(sheetId => !sheetIds.Contains(sheetId)))
            throw new ArgumentException("An issue references a sheet outside the document.", nameof(issues));
    }

    public Guid Id { get; }
    public string Name { get; }
    public IReadOnlyList<BlueprintSheet> Sheets { get; }
    public IReadOnlyList<TitleBlockDefinition> TitleBlocks { get; }
    public IReadOnlyList<PrintStyle> PrintStyles { get; }
    public StructuralGridSystem StructuralGrid { get; }
    public IReadOnlyList<BlueprintRevision> Revisions { get; }
    public IReadOnlyList<BlueprintDrawingIssue> Issues { get; }

    private static void EnsureUnique(IEnumerable<Guid> values, string label, string parameter)
    {
        Guid[] identifiers = values.ToArray();
        // Rejects Guid.Empty and duplicates with one message, so [a, a] gives 1 distinct of 2 and
        // throws.
        if (identifiers.Any(value => value == Guid.Empty) || identifiers.Distinct().Count() != identifiers.Length)
            throw new ArgumentException(label + " must be non-empty and unique.", parameter);
    }
}

/// <summary>
/// The byte arrays are kept as passed and compared by reference.
/// </summary>
public sealed record BlueprintRasterImage(byte[] JpegData, int PixelWidth, int PixelHeight);
public sealed record BlueprintPdfFont(byte[] TrueTypeData, string PostScriptName);
