/*
 * Holds the current publishing state (sheets, project information, structural grid, revisions and
 * drawing issues) as snapshots that any thread may read. Each replace method validates and copies
 * its input outside the lock, swaps the field references under the lock, and raises Changed after
 * releasing it. Input that fails validation throws before anything is swapped, so the previous
 * snapshot stays in place and no event fires.
 */
using TordaVel.Core.Projects;

namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Thread-safe presentation adapter from the editable model to a durable blueprint document.
/// </summary>
public sealed class BlueprintPublishingWorkspace
{
    /// <summary>
    /// Guards only the reference swaps and reads. It is never held while input is validated or
    /// while Changed handlers run.
    /// </summary>
    private readonly object gate = new();
    private IReadOnlyList<BlueprintSheet> sheets = Array.Empty<BlueprintSheet>();
    private ProjectPublishingInformation projectInformation = ProjectPublishingInformation.Empty;
    private StructuralGridSystem structuralGrid = StructuralGridSystem.Empty;
    private IReadOnlyList<BlueprintRevision> revisions = Array.Empty<BlueprintRevision>();
    private IReadOnlyList<BlueprintDrawingIssue> issues = Array.Empty<BlueprintDrawingIssue>();

    /// <summary>Raised after an authoritative publishing snapshot changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Current immutable sheet snapshot supplied by the foundational model.</summary>
    public IReadOnlyList<BlueprintSheet> Sheets
    {
        // Returns the stored read-only wrapper itself. Because replacements swap in a new wrapper
        // instead of editing the old one, a caller's reference keeps showing the snapshot it read.
        get { lock (gate) { return sheets; } }
    }

    /// <summary>Current firm publishing metadata.</summary>
    public ProjectPublishingInformation ProjectInformation
    {
        get { lock (gate) { return projectInformation; } }
    }

    /// <summary>Current authored reference grid.</summary>
    public StructuralGridSystem StructuralGrid
    {
        get { lock (gate) { return structuralGrid; } }
    }

    /// <summary>Current ordered revision ledger snapshot.</summary>
    public IReadOnlyList<BlueprintRevision> Revisions
    {
        get { lock (gate) { return revisions; } }
    }

    /// <summary>Current issue register snapshot.</summary>
    public IReadOnlyList<BlueprintDrawingIssue> Issues
    {
        get { lock (gate) { return issues; } }
    }

    /// <summary>Replaces the current sheet snapshot from the authoritative model mapper.</summary>
    public void ReplaceSheets(IEnumerable<BlueprintSheet> replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        // Copying first means the sequence is enumerated once, and later changes to the caller's
        // collection cannot reach the stored snapshot.
        var items = replacement.ToArray();
        // A duplicate shows up as a shorter distinct count: ids a, b, a give 2 distinct values
        // against 3 items, so the call throws.
        if (items.Select(sheet => sheet.Id).Distinct().Count() != items.Length)
        {
            throw new ArgumentException("Sheet identifiers must be unique.", nameof(replacement));
        }

        // Numbers are compared ignoring case, so "A-101" and "a-101" count as the same sheet
        // number.
        if (items.Select(sheet => sheet.Number).Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() != items.Length)
        {
            throw new ArgumentException("Sheet numbers must be unique.", nameof(replacement));
        }

        lock (gate) { sheets = Array.AsReadOnly(items); }
        // Handlers run synchronously on the caller's thread after the lock is released, so other
        // threads are not blocked on the gate while they run.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Updates the current title-block metadata snapshot.</summary>
    public void SetProjectInformation(ProjectPublishingInformation information)
    {
        ArgumentNullException.ThrowIfNull(information);
        lock (gate) { projectInformation = information; }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Replaces the authored grid snapshot.</summary>
    public void ReplaceStructuralGrid(StructuralGridSystem grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        lock (gate) { structuralGrid = grid; }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Replaces revisions and issues atomically after the validated edit succeeds.</summary>
    public void ReplaceIssueControl(
        IEnumerable<BlueprintRevision> replacementRevisions,
        IEnumerable<BlueprintDrawingIssue> replacementIssues)
    {
        ArgumentNullException.ThrowIfNull(replacementRevisions);
        ArgumentNullException.ThrowIfNull(replacementIssues);
        // Both sequences are copied and fully checked before the lock is taken, so either both
        // lists are replaced or neither is.
        var revisionItems = replacementRevisions.ToArray();
        var issueItems = replacementIssues.ToArray();
        if (revisionItems.Select(revision => revision.Id).Distinct().Count() !=
            revisionItems.Length)
        {
            throw new ArgumentException(
                "Revision identifiers must be unique.",
                nameof(replacementRevisions));
        }

        // Designations must be unique regardless of case. For drawing issues only the ids are
        // checked, not the names.
        if (revisionItems.Select(revision => revision.Designation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() != revisionItems.Length)
        {
            throw new ArgumentException(
                "Revision designations must be unique.",
                nameof(replacementRevisions));
        }

        if (issueItems.Select(issue => issue.Id).Distinct().Count() != issueItems.Length)
        {
            throw new ArgumentException("Issue identifiers must be unique.", nameof(replacementIssues));
        }

        lock (gate)
        {
            revisions = Array.AsReadOnly(revisionItems);
            issues = Array.AsReadOnly(issueItems);
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
