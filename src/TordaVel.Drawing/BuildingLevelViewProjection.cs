/*
 * Decides, per element, whether a level-filtered view draws it and whether it draws it as an
 * underlay, using the active level and two level-id sets.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

public sealed record BuildingLevelViewProjection(
    Guid? ActiveLevelId,
    IReadOnlySet<Guid> VisibleLevelIds,
    IReadOnlySet<Guid> UnderlayLevelIds)
{
    public bool IsVisible(BuildingElement element)
    {
        // Elements with no level always pass; an element on a hidden level still shows if it is a
        // vertical connector whose source or target is the active level.
        if (element.LevelId is not null && !VisibleLevelIds.Contains(element.LevelId.Value))
        {
            return element is VerticalConnectorElement connector
                && ActiveLevelId is { } activeLevelId
                && (connector.SourceLevelId == activeLevelId || connector.TargetLevelId == activeLevelId);
        }

        return true;
    }

    public bool IsUnderlay(BuildingElement element)
    {
        // A connector touching the active level is never underlay, even when its own level is in
        // the underlay set.
        if (element is VerticalConnectorElement connector
            && ActiveLevelId is { } activeLevelId
            && (connector.SourceLevelId == activeLevelId || connector.TargetLevelId == activeLevelId))
        {
            return false;
        }

        return element.LevelId is { } levelId && UnderlayLevelIds.Contains(levelId);
    }
}
