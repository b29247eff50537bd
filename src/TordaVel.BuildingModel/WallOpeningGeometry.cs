/*
 * Places an opening cut on its host wall. The center lies the cut's distance along the wall's
 * center line, and the footprint spans the cut's width along the wall and the wall's full
 * thickness across it. The bounds run from the sill to the sill plus the opening height.
 */
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class WallOpeningGeometry : IGeometry
{
    public WallOpeningGeometry(
        Wall hostWall,
        WallOpeningCut cut)
    {
        ArgumentNullException.ThrowIfNull(hostWall);
        ArgumentNullException.ThrowIfNull(cut);

        HostWallId = hostWall.Id;
        Cut = cut;
        var direction = hostWall.Geometry.CenterLine.Direction.Normalize();
        var normal = direction.PerpendicularCounterClockwise();
        // For a wall from (0, 0) to (4, 0), a 0.9 m cut at 1.5 m centers at (1.5, 0) and spans x
        // from 1.05 to 1.95.
        Center = hostWall.Geometry.CenterLine.Start
            + (direction * cut.DistanceFromStartMeters);
        var halfLength = direction * (cut.WidthMeters / 2);
        var faceOffset = normal * (hostWall.Thickness / 2);
        Footprint = new Polygon(
        [
            Center - halfLength + faceOffset,
            Center + halfLength + faceOffset,
            Center + halfLength - faceOffset,
            Center - halfLength - faceOffset,
        ]);
        Bounds = new Bounds3D(
            new Point3D(
                Footprint.BoundingBox.Minimum.X,
                Footprint.BoundingBox.Minimum.Y,
                cut.SillHeightMeters),
            new Point3D(
                Footprint.BoundingBox.Maximum.X,
                Footprint.BoundingBox.Maximum.Y,
                cut.SillHeightMeters + cut.HeightMeters));
    }

    public Guid HostWallId { get; }

    public WallOpeningCut Cut { get; }

    public Point2D Center { get; }

    public Polygon Footprint { get; }

    public Bounds3D Bounds { get; }
}
