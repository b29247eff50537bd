/*
 * Builds a BuildingLevelViewProjection from a document's levels and the view options: either every
 * level is visible with no underlays, or only the active level plus its optional neighbours above
 * and below, which go into both the visible and the underlay sets.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

public sealed class BuildingLevelViewProjectionService
{
    public BuildingLevelViewProjection Create(
        BuildingModelDocument document,
        Guid? activeLevelId,
        bool activeLevelOnly,
        bool includeAbove,
        bool includeBelow)
    {
        ArgumentNullException.ThrowIfNull(document);

        // With no active level, the active-only option is ignored and every level in the document
        // becomes visible.
        if (!activeLevelOnly || activeLevelId is null)
        {
            return new BuildingLevelViewProjection(
                activeLevelId,
                document.Levels.Select(level => level.Id).ToHashSet(),
                new HashSet<Guid>());
        }

        document.GetLevel(activeLevelId.Value);
        var visibleLevelIds = new HashSet<Guid> { activeLevelId.Value };
        var underlayLevelIds = new HashSet<Guid>();
        // A neighbour goes into both sets, so it is drawn as underlay, while the active level is
        // only in the visible set; a missing neighbour is skipped.
        if (includeAbove)
        {
            var above = document.GetLevelAbove(activeLevelId.Value);
            if (above is not null)
            {
                visibleLevelIds.Add(above.Id);
                underlayLevelIds.Add(above.Id);
            }
        }

        if (includeBelow)
        {
            var below = document.GetLevelBelow(activeLevelId.Value);
            if (below is not null)
            {
                visibleLevelIds.Add(below.Id);
                underlayLevelIds.Add(below.Id);
            }
        }

        return new BuildingLevelViewProjection(activeLevelId, visibleLevelIds, underlayLevelIds);
    }
}
