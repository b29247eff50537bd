using System.Globalization;
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Row-local mutable draft. Every write preserves axis identity and relies on
/// <see cref="GridAxis"/> for its invariants.
/// </summary>
public sealed class GridAxisEditorRow
{
    public GridAxisEditorRow(GridAxis axis)
    {
        Id = axis.Id;
        Designation = axis.Designation;
        Direction = axis.Direction;
        PositionMeters = axis.PositionMeters.ToString("0.###", CultureInfo.InvariantCulture);
        MinimumExtentMeters = axis.MinimumExtentMeters.ToString("0.###", CultureInfo.InvariantCulture);
        MaximumExtentMeters = axis.MaximumExtentMeters.ToString("0.###", CultureInfo.InvariantCulture);
        ShowStartBubble = axis.ShowStartBubble;
        ShowEndBubble = axis.ShowEndBubble;
        IsVisible = axis.IsVisible;
    }

    public Guid Id { get; }
    public string Designation { get; set; }
    public GridAxisDirection Direction { get; set; }
    public string PositionMeters { get; set; }
    public string MinimumExtentMeters { get; set; }
    public string MaximumExtentMeters { get; set; }
    public bool ShowStartBubble { get; set; }
    public bool ShowEndBubble { get; set; }
    public bool IsVisible { get; set; }
    public IReadOnlyList<GridAxisDirection> Directions { get; } =
        Enum.GetValues<GridAxisDirection>();

    /// <summary>
    /// Parses the position, then the minimum extent, then the maximum extent, throwing for the
    /// first bad one. Any range checks are left to the GridAxis constructor.
    /// </summary>
    public GridAxis ToDomain()
    {
        return new GridAxis(
            Id,
            Designation,
            Direction,
            Parse(PositionMeters, "position"),
            Parse(MinimumExtentMeters, "minimum extent"),
            Parse(MaximumExtentMeters, "maximum extent"),
            ShowStartBubble,
            ShowEndBubble,
            IsVisible);
    }

    /// <summary>
    /// Same rules as the viewport parser, invariant culture and NumberStyles.Float; only the
    /// message prefix differs.
    /// </summary>
    private static double Parse(string text, string name)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException($"Grid-axis {name} must be a number.");
        }

        return value;
    }
}

/// <summary>
/// One presenter-level undo step for the complete structural-grid domain snapshot.
/// </summary>
internal sealed class StructuralGridWorkspaceCommand : IUndoableCommand
{
    private readonly BlueprintPublishingWorkspace _workspace;
    /// <summary>
    /// The snapshots are held by reference and applied as given on every Execute, Undo and Redo.
    /// </summary>
    private readonly StructuralGridSystem _before;
    private readonly StructuralGridSystem _after;

    public StructuralGridWorkspaceCommand(
        string name,
        BlueprintPublishingWorkspace workspace,
        StructuralGridSystem before,
        StructuralGridSystem after)
    {
        _workspace = workspace;
        _before = before;
        _after = after;
        Name = name;
    }

    public string Name { get; }
    public bool HasExecuted { get; private set; }

    /// <summary>
    /// A second call throws; after the first, only Undo and Redo switch the state.
    /// </summary>
    public void Execute()
    {
        if (HasExecuted)
        {
            throw new InvalidOperationException("Command has already executed.");
        }

        _workspace.ReplaceStructuralGrid(_after);
        HasExecuted = true;
    }

    /// <summary>
    /// HasExecuted stays true after Undo, so Redo is allowed, and a repeated Undo just reapplies
    /// the before snapshot.
    /// </summary>
    public void Undo()
    {
        if (!HasExecuted)
        {
            throw new InvalidOperationException("Command has not executed.");
        }

        _workspace.ReplaceStructuralGrid(_before);
    }

    public void Redo()
    {
        if (!HasExecuted)
        {
            throw new InvalidOperationException("Command has not executed.");
        }

        _workspace.ReplaceStructuralGrid(_after);
    }
}

/// <summary>
/// Atomic cross-list undo/redo of the revisions and drawing issue history, which always move together.
/// </summary>
internal sealed class IssueControlWorkspaceCommand : IUndoableCommand
{
    private readonly BlueprintPublishingWorkspace _workspace;
    /// <summary>
    /// The before and after lists are kept in pairs so that both lists are always restored
    /// together.
    /// </summary>
    private readonly IReadOnlyList<BlueprintRevision> _beforeRevisions;
    private readonly IReadOnlyList<BlueprintDrawingIssue> _beforeIssues;
    private readonly IReadOnlyList<BlueprintRevision> _afterRevisions;
    private readonly IReadOnlyList<BlueprintDrawingIssue> _afterIssues;

    public IssueControlWorkspaceCommand(
        string name,
        BlueprintPublishingWorkspace workspace,
        IReadOnlyList<BlueprintRevision> beforeRevisions,
        IReadOnlyList<BlueprintDrawingIssue> beforeIssues,
        IReadOnlyList<BlueprintRevision> afterRevisions,
        IReadOnlyList<BlueprintDrawingIssue> afterIssues)
    {
        _workspace = workspace;
        _beforeRevisions = beforeRevisions;
        _beforeIssues = beforeIssues;
        _afterRevisions = afterRevisions;
        _afterIssues = afterIssues;
        Name = name;
    }

    public string Name { get; }
    public bool HasExecuted { get; private set; }

    public void Execute()
    {
        if (HasExecuted)
        {
            throw new InvalidOperationException("Command has already executed.");
        }

        // Revisions and issues are replaced in one call, so the workspace never holds lists from
        // different steps.
        _workspace.ReplaceIssueControl(_afterRevisions, _afterIssues);
        HasExecuted = true;
    }

    public void Undo()
    {
        if (!HasExecuted)
        {
            throw new InvalidOperationException("Command has not executed.");
        }

        _workspace.ReplaceIssueControl(_beforeRevisions, _beforeIssues);
    }

    /// <summary>
    /// Reapplies the after pair; it is accepted even if Undo has not run since Execute.
    /// </summary>
    public void Redo()
    {
        if (!HasExecuted)
        {
            throw new InvalidOperationException("Command has not executed.");
        }

        _workspace.ReplaceIssueControl(_afterRevisions, _afterIssues);
    }
}

/// <summary>
/// Immutable editor snapshot of the selected cabinet's editable properties.
/// </summary>
public sealed record CabinetPropertyUpdate(
    Guid ElementId,
    string Name,
    string SupplierCabinetSku,
    CabinetParameters Parameters,
    Point2D InsertionPoint,
    double RotationRadians);
