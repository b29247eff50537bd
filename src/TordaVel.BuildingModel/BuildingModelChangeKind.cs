/*
 * Lists the kinds of change that can happen to a building model element: added, modified, deleted
 * or restored.
 */
namespace TordaVel.BuildingModel;

public enum BuildingModelChangeKind
{
    Added,
    Modified,
    Deleted,
    Restored
}
