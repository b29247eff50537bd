/*
 * Serves as the base for openings hosted in a wall, whose geometry must be a WallOpeningGeometry
 * tied to the same host wall. When the host wall changes, the connection update rebuilds that
 * geometry from the wall's current cut for this opening. Subclasses can price framing through
 * CalculateCost.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public abstract class WallOpening : BuildingElement, IWallConnectionDependent
{
    protected WallOpening(
        BuildingElementDefinition definition,
        Guid hostWallId) : base(definition)
    {
        if (hostWallId == Guid.Empty)
        {
            throw new ArgumentException(
                "A host wall identifier is required.",
                nameof(hostWallId));
        }

        HostWallId = hostWallId;
    }

    public Guid HostWallId { get; }

    public new WallOpeningGeometry Geometry => (WallOpeningGeometry)base.Geometry;

    public double DistanceFromWallStart => Geometry.Cut.DistanceFromStartMeters;

    public double Width => Geometry.Cut.WidthMeters;

    public double Height => Geometry.Cut.HeightMeters;

    public double SillHeight => Geometry.Cut.SillHeightMeters;

    /// <summary>
    /// Rejects geometry of another type or for another wall; the typed Geometry property above
    /// casts without checking.
    /// </summary>
    public override void ReplaceGeometry(
        IGeometry geometry,
        string modifiedBy)
    {
        if (geometry is not WallOpeningGeometry openingGeometry
            || openingGeometry.HostWallId != HostWallId)
        {
            throw new ArgumentException(
                "Hosted opening geometry must reference its host wall.",
                nameof(geometry));
        }

        base.ReplaceGeometry(openingGeometry, modifiedBy);
    }

    internal void MoveAlongWall(
        Wall hostWall,
        WallOpeningCut cut,
        string modifiedBy)
    {
        ReplaceGeometry(new WallOpeningGeometry(hostWall, cut), modifiedBy);
    }

    /// <summary>
    /// Calls from walls other than the host are ignored, and the connection and point are not used;
    /// Single throws unless the host wall holds exactly one cut with this opening's id.
    /// </summary>
    public void UpdateFromWallConnection(
        Wall sourceWall,
        ElementConnection connection,
        Point2D connectionPoint,
        string modifiedBy)
    {
        if (sourceWall.Id != HostWallId)
        {
            return;
        }

        var cut = sourceWall.Openings.Single(
            opening => opening.OpeningElementId == Id);
        ReplaceGeometry(new WallOpeningGeometry(sourceWall, cut), modifiedBy);
    }

    /// <summary>
    /// Passes the material cost, labor cost and currency from the assembly's breakdown of the
    /// aggregated takeoff, with zero and null for the remaining values.
    /// </summary>
    protected static CostData CalculateCost(
        ConstructionAssembly assembly,
        OpeningFramingTakeoff takeoff)
    {
        var breakdown = assembly.CalculateCost(takeoff.AggregateByMaterial());
        return new CostData(
            breakdown.MaterialCost,
            breakdown.LaborCost,
            0,
            0,
            breakdown.CurrencyCode,
            null);
    }
}
