/*
 * Converts between the WallEnd enum, the port names used on element connections, and a wall's
 * center-line endpoints.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public static class WallPorts
{
    public const string Start = "Start";
    public const string End = "End";

    /// <summary>
    /// Name and Point throw for any enum value other than Start and End.
    /// </summary>
    public static string Name(WallEnd wallEnd) => wallEnd switch
    {
        WallEnd.Start => Start,
        WallEnd.End => End,
        _ => throw new ArgumentOutOfRangeException(nameof(wallEnd)),
    };

    public static Point2D Point(Wall wall, WallEnd wallEnd) => wallEnd switch
    {
        WallEnd.Start => wall.Geometry.CenterLine.Start,
        WallEnd.End => wall.Geometry.CenterLine.End,
        _ => throw new ArgumentOutOfRangeException(nameof(wallEnd)),
    };

    /// <summary>
    /// Matching ignores case; on failure the out value is Start, so callers must check the returned
    /// flag.
    /// </summary>
    public static bool TryParse(string port, out WallEnd wallEnd)
    {
        if (string.Equals(port, Start, StringComparison.OrdinalIgnoreCase))
        {
            wallEnd = WallEnd.Start;
            return true;
        }

        if (string.Equals(port, End, StringComparison.OrdinalIgnoreCase))
        {
            wallEnd = WallEnd.End;
            return true;
        }

        wallEnd = WallEnd.Start;
        return false;
    }
}
