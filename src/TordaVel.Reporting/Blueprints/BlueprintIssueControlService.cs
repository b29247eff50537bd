/*
 * Checks a requested drawing issue against the sheets and revisions of the active document. Only
 * when every check passes does it build a new issue with a fresh identifier. Requested ids are
 * de-duplicated first and then checked for membership in the available collections. Finally, each
 * revision must touch at least one requested sheet. The first check that fails throws an
 * ArgumentException naming the offending parameter.
 */
namespace TordaVel.Reporting.Blueprints;

public sealed class BlueprintIssueControlService : IBlueprintIssueControlService
{
    public BlueprintDrawingIssue CreateIssue(
        string name,
        DateOnly issueDate,
        DrawingIssueStatus status,
        string issuedBy,
        IEnumerable<Guid> sheetIds,
        IEnumerable<Guid> revisionIds,
        IReadOnlyCollection<BlueprintSheet> availableSheets,
        IReadOnlyCollection<BlueprintRevision> availableRevisions,
        string referenceNumber = "")
    {
        ArgumentNullException.ThrowIfNull(sheetIds);
        ArgumentNullException.ThrowIfNull(revisionIds);
        ArgumentNullException.ThrowIfNull(availableSheets);
        ArgumentNullException.ThrowIfNull(availableRevisions);

        // Duplicates are dropped and first-seen order is kept, so the stored issue lists each
        // sheet and revision once.
        Guid[] sheets = sheetIds.Distinct().ToArray();
        Guid[] revisions = revisionIds.Distinct().ToArray();
        HashSet<Guid> knownSheets = availableSheets.Select(static sheet => sheet.Id).ToHashSet();
        HashSet<Guid> knownRevisions = availableRevisions.Select(static revision => revision.Id).ToHashSet();
        if (sheets.Any(id => !knownSheets.Contains(id)))
        {
            throw new ArgumentException("The issue references a sheet outside the active document.", nameof(sheetIds));
        }

        if (revisions.Any(id => !knownRevisions.Contains(id)))
        {
            throw new ArgumentException("The issue references an unknown revision.", nameof(revisionIds));
        }

        // Single throws if two available revisions share an Id. An empty sheet list makes every
        // revision fail this check, so an issue that includes revisions must also include sheets,
        // while an issue with neither passes.
        if (revisions.Any(revisionId => availableRevisions.Single(revision => revision.Id == revisionId)
            .AffectedSheetIds.All(sheetId => !sheets.Contains(sheetId))))
        {
            throw new ArgumentException("Every included revision must affect at least one included sheet.", nameof(revisionIds));
        }

        return new BlueprintDrawingIssue(
            Guid.NewGuid(),
            name,
            issueDate,
            status,
            issuedBy,
            sheets,
            revisions,
            referenceNumber);
    }
}
