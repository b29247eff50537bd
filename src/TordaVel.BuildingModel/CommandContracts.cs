/*
 * Defines undo and redo history contracts. The history executes commands, reports undo and redo
 * counts and the most recent commands, and raises Changed.
 */
namespace TordaVel.BuildingModel;

public interface ICommandHistory
{
    event EventHandler Changed;

    bool CanUndo { get; }

    bool CanRedo { get; }

    int UndoCount { get; }

    int RedoCount { get; }

    IUndoableCommand LastUndoCommand { get; }

    IUndoableCommand LastRedoCommand { get; }

    void Execute(IUndoableCommand command);

    void Undo();

    void Redo();

    void Clear();
}

public interface IUndoableCommand
{
    string Name { get; }

    bool HasExecuted { get; }

    void Execute();

    void Undo();

    void Redo();
}
