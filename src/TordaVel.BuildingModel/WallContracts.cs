/*
 * Contract for elements that react when a wall connection changes, plus identifiers for a wall's
 * two ends.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public interface IWallConnectionDependent
{
    void UpdateFromWallConnection(
        Wall sourceWall,
        ElementConnection connection,
        Point2D connectionPoint,
        string modifiedBy);
}

public enum WallEnd
{
    Start,
    End
}
