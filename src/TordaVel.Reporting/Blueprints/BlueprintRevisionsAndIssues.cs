/*
 * Holds immutable records of a drawing revision and of a drawing issue. Each constructor checks
 * its required values first. It then trims text, drops duplicate identifiers and stores the
 * results behind read-only wrappers, so an instance cannot change after it is built.
 */
using System.Collections.ObjectModel;

namespace TordaVel.Reporting.Blueprints;

public sealed record BlueprintRevision
{
    public BlueprintRevision(Guid id, string designation, DateOnly date, string description, string author, string issuedBy, DrawingIssueStatus status, IReadOnlyCollection<Guid> affectedSheetIds, IReadOnlyCollection<Guid>? revisionCloudAnnotationIds = null)
    {
        // Duplicates are removed before the sheet count is checked, so sheet ids {a, a} give one
        // affected sheet, while an empty collection throws. The date and status are taken as
        // given, without checks.
        if (id == Guid.Empty) throw new ArgumentException("A revision identifier is required.", nameof(id)); ArgumentException.ThrowIfNullOrWhiteSpace(designation); ArgumentException.ThrowIfNullOrWhiteSpace(description); ArgumentException.ThrowIfNullOrWhiteSpace(author); ArgumentException.ThrowIfNullOrWhiteSpace(issuedBy); ArgumentNullException.ThrowIfNull(affectedSheetIds); var sheets = affectedSheetIds.Distinct().ToArray(); if (sheets.Length == 0) throw new ArgumentException("A revision must affect at least one sheet.", nameof(affectedSheetIds));
        // When no revision cloud list is passed, the record holds an empty collection rather than
        // null, and duplicate annotation ids are dropped.
        Id = id; Designation = designation.Trim(); Date = date; Description = description.Trim(); Author = author.Trim(); IssuedBy = issuedBy.Trim(); Status = status; AffectedSheetIds = Array.AsReadOnly(sheets); RevisionCloudAnnotationIds = Array.AsReadOnly((revisionCloudAnnotationIds ?? []).Distinct().ToArray());
    }
    public Guid Id { get; } public string Designation { get; } public DateOnly Date { get; } public string Description { get; } public string Author { get; } public string IssuedBy { get; } public DrawingIssueStatus Status { get; } public IReadOnlyCollection<Guid> AffectedSheetIds { get; } public IReadOnlyCollection<Guid> RevisionCloudAnnotationIds { get; }
}

public sealed record BlueprintDrawingIssue
{
    public BlueprintDrawingIssue(Guid id, string name, DateOnly issueDate, DrawingIssueStatus status, string issuedBy, IReadOnlyCollection<Guid> sheetIds, IReadOnlyCollection<Guid> revisionIds, string referenceNumber = "")
    {
        if (id == Guid.Empty) throw new ArgumentException("An issue identifier is required.", nameof(id)); ArgumentException.ThrowIfNullOrWhiteSpace(name); ArgumentException.ThrowIfNullOrWhiteSpace(issuedBy); ArgumentNullException.ThrowIfNull(sheetIds); ArgumentNullException.ThrowIfNull(revisionIds);
        // As with revisions, deduplication comes first, and an issue needs at least one distinct
        // sheet.
        var sheets = sheetIds.Distinct().ToArray(); if (sheets.Length == 0) throw new ArgumentException("An issue must contain sheets.", nameof(sheetIds));
        // Revision ids may be empty, unlike sheets; duplicates are dropped, keeping first-seen
        // order. The reference number is optional, defaults to empty and is only trimmed.
        Id = id; Name = name.Trim(); IssueDate = issueDate; Status = status; IssuedBy = issuedBy.Trim(); SheetIds = new ReadOnlyCollection<Guid>(sheets); RevisionIds = new ReadOnlyCollection<Guid>(revisionIds.Distinct().ToArray()); ReferenceNumber = referenceNumber.Trim();
    }
    public Guid Id { get; }
    public string Name { get; }
    public DateOnly IssueDate { get; }
    public DrawingIssueStatus Status { get; }
    public string IssuedBy { get; }
    public IReadOnlyCollection<Guid> SheetIds { get; }
    public IReadOnlyCollection<Guid> RevisionIds { get; }
    public string ReferenceNumber { get; }
}
