/*
 * Undo and redo step descriptions, kept with a maximum history depth.
 */
namespace TordaVel.Persistence.Projects;

public sealed record UndoHistorySnapshot(
    IReadOnlyList<string> UndoDescriptions,
    IReadOnlyList<string> RedoDescriptions,
    int MaximumDepth);
