/*
 * Undo step that swaps the workspace's whole sheet list between two stored snapshots through
 * ReplaceSheets. Execute may run only once and applies the after list. Undo and Redo need a prior
 * Execute but are otherwise unchecked, so each call just reapplies its snapshot.
 */
using TordaVel.BuildingModel;
using TordaVel.Reporting.Blueprints;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// Presentation-layer atomic undo/redo over the domain-owned publishing workspace snapshot boundary.
/// </summary>
internal sealed class BlueprintWorkspaceCommand : IUndoableCommand
{
    private readonly BlueprintPublishingWorkspace _workspace;
    private readonly IReadOnlyList<BlueprintSheet> _before;
    private readonly IReadOnlyList<BlueprintSheet> _after;

    public BlueprintWorkspaceCommand(
        string name,
        BlueprintPublishingWorkspace workspace,
        IReadOnlyList<BlueprintSheet> before,
        IReadOnlyList<BlueprintSheet> after)
    {
        _workspace = workspace;
        _before = before;
        _after = after;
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

        _workspace.ReplaceSheets(_after);
        HasExecuted = true;
    }

    public void Undo()
    {
        if (!HasExecuted)
        {
            throw new InvalidOperationException("Command has not executed.");
        }

        // Restores the full before list, so any sheet change made since Execute that this command
        // did not record is overwritten.
        _workspace.ReplaceSheets(_before);
    }

    public void Redo()
    {
        if (!HasExecuted)
        {
            throw new InvalidOperationException("Command has not executed.");
        }

        _workspace.ReplaceSheets(_after);
    }
}
