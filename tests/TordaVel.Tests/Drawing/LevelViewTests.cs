/*
 * Checks which walls a level view projection shows for an active level. Three stacked levels each
 * get a room, and two projections of the ground level are queried for visibility and underlay
 * status.
 */
using TordaVel.BuildingModel;
using TordaVel.Drawing;

namespace TordaVel.Tests.Drawing;

public sealed class LevelViewTests
{
    [Fact]
    public void Active_level_view_shows_its_level_and_the_chosen_neighbours_as_underlays()
    {
        var document = new BuildingModelDocument();
        BuildingLevel[] levels =
        [
            new(Guid.NewGuid(), "Basement", "B", 0, -3, 3, 2.7, 2.4, 0, BuildingLevelType.Standard),
            new(Guid.NewGuid(), "Ground", "G", 1, 0, 3, 2.7, 2.4, 1, BuildingLevelType.Standard),
            new(Guid.NewGuid(), "Upper", "U", 2, 3, 3, 2.7, 2.4, 2, BuildingLevelType.Standard),
        ];
        foreach (var level in levels) document.AddLevel(level);
        Wall basementWall = DrawingTestModel.AddRoom(document, levels[0].Id)[0];
        Wall groundWall = DrawingTestModel.AddRoom(document, levels[1].Id)[0];
        Wall upperWall = DrawingTestModel.AddRoom(document, levels[2].Id)[0];
        var service = new BuildingLevelViewProjectionService();

        // With activeLevelOnly and only includeBelow set, the basement wall shows as an underlay
        // and the upper wall is hidden. With activeLevelOnly off, the upper wall is drawn as an
        // ordinary element, not an underlay.
        BuildingLevelViewProjection below = service.Create(document, levels[1].Id, activeLevelOnly: true, includeAbove: false, includeBelow: true);
        BuildingLevelViewProjection all = service.Create(document, levels[1].Id, activeLevelOnly: false, includeAbove: false, includeBelow: false);

        Assert.True(below.IsVisible(groundWall) && !below.IsUnderlay(groundWall));
        Assert.True(below.IsVisible(basementWall) && below.IsUnderlay(basementWall));
        Assert.False(below.IsVisible(upperWall));
        Assert.True(all.IsVisible(upperWall) && !all.IsUnderlay(upperWall));
    }
}
