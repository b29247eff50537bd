/*
 * Runs model edits as commands that capture a document snapshot before and after the edit, and
 * keeps them on undo and redo stacks. CommandHistory calls a command's Execute, Undo or Redo and
 * moves it between the stacks. ModelCommand implements Undo and Redo by restoring the stored
 * snapshots, so a derived class only writes ExecuteCore. Changed is raised after each history
 * operation that completes.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Executes a model mutation and provides a built-in snapshot-based undo operation.
/// Derived commands should make only the mutation, not maintain their own undo state.
/// </summary>
public abstract class ModelCommand : IUndoableCommand
{
    /// <summary>
    /// Taken at the start of Execute and cleared if execution fails; Undo restores it.
    /// </summary>
    private BuildingModelDocumentSnapshot? before;
    /// <summary>
    /// Taken only after ExecuteCore succeeds; Redo restores it, so redoing reapplies the resulting
    /// state rather than running ExecuteCore again.
    /// </summary>
    private BuildingModelDocumentSnapshot? after;

    protected ModelCommand(BuildingModelDocument document, string name)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        Name = string.IsNullOrWhiteSpace(name) ? throw new ArgumentException("A command name is required.", nameof(name)) : name.Trim();
    }

    protected BuildingModelDocument Document { get; }
    public string Name { get; }
    public bool HasExecuted { get; private set; }

    public void Execute()
    {
        // HasExecuted is set only on success, so a command whose execution threw can be executed
        // again.
        if (HasExecuted)
            throw new InvalidOperationException($"Command '{Name}' has already been executed.");

        before = Document.CreateSnapshot();
        try
        {
            ExecuteCore();
            // A failure while taking this snapshot also reaches the catch and rolls the model
            // back.
            after = Document.CreateSnapshot();
            HasExecuted = true;
        }
        catch
        {
            // Restore the model to its state before this command if the operation fails.
            Document.RestoreSnapshot(before);
            before = null;
            throw;
        }
    }

    public void Undo()
    {
        // Neither method records which ran last, so calling Undo twice just restores the same
        // snapshot again.
        if (!HasExecuted || before is null)
            throw new InvalidOperationException($"Command '{Name}' cannot be undone before it has executed.");

        Document.RestoreSnapshot(before);
    }

    public void Redo()
    {
        if (!HasExecuted || after is null)
            throw new InvalidOperationException($"Command '{Name}' cannot be redone before it has executed.");

        Document.RestoreSnapshot(after);
    }

    protected abstract void ExecuteCore();
}

/// <summary>
/// Stores undoable commands and replays them through the commands themselves.
/// This preserves invariants implemented in each ModelCommand rather than applying anonymous patches.
/// </summary>
public sealed class CommandHistory : ICommandHistory
{
    private readonly Stack<IUndoableCommand> undoStack = new();
    private readonly Stack<IUndoableCommand> redoStack = new();

    public event EventHandler? Changed;

    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;
    public int UndoCount => undoStack.Count;
    public int RedoCount => redoStack.Count;
    public IUndoableCommand? LastUndoCommand => undoStack.TryPeek(out var command) ? command : null;
    public IUndoableCommand? LastRedoCommand => redoStack.TryPeek(out var command) ? command : null;

    public void Execute(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Running the command first means one that throws is never pushed and the redo stack stays
        // intact.
        command.Execute();
        undoStack.Push(command);
        // A new edit drops the redo branch: after undoing two commands and executing a third,
        // neither undone command can be redone.
        redoStack.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Undo()
    {
        if (!undoStack.TryPop(out var command))
            throw new InvalidOperationException("There is no command to undo.");

        command.Undo();
        // Undone commands move to the redo stack and Redo moves them back, so an undo followed by
        // a redo leaves both counts as they were.
        redoStack.Push(command);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Redo()
    {
        if (!redoStack.TryPop(out var command))
            throw new InvalidOperationException("There is no command to redo.");

        command.Redo();
        undoStack.Push(command);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // Only the history is dropped; the document keeps its current state.
        undoStack.Clear();
        redoStack.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
