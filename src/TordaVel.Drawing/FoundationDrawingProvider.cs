/*
 * Builds the drawing primitives for a foundation: Create returns a translucent fill, an outline
 * and, for slab, crawl-space, basement-wall and skirted systems, an inner boundary shrunk from the
 * footprint. CreatePierOverlay adds filled squares on a spacing grid, but only for pier-and-beam
 * foundations. Both reject an empty layer id, and every primitive carries the foundation's id and
 * the given layer.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Drawing;

/// <summary>Converts foundation elements into primitives owned by one architectural layer.</summary>
public sealed class FoundationDrawingProvider {
  /// <summary>
  /// Only candidates that fall inside the footprint count toward this cap; grid points outside it
  /// are skipped without counting.
  /// </summary>
  private const int MaximumPierIndicators = 5000;
  /// <summary>Creates a filled footprint, its outline and, where the system has walls or a slab, an inner boundary.</summary>
  public IReadOnlyList<DrawingPrimitive> Create(FoundationElement foundation, Guid layerId) {
    ArgumentNullException.ThrowIfNull(foundation);
    ValidateLayer(layerId);
    // The fill is listed first, then the outline, with the inner boundary appended last by
    // AddInnerBoundary.
    var primitives = new List<DrawingPrimitive> {
      new PolygonDrawingPrimitive(
        Guid.NewGuid(),
        foundation.Id,
        layerId,
        foundation.Footprint,
        true,
        new DrawingColor(118, 118, 112, 82),
        0.1),
      new PolygonDrawingPrimitive(
        Guid.NewGuid(),
        foundation.Id,
        layerId,
        foundation.Footprint,
        false,
        new DrawingColor(210, 210, 198, 245),
        2)
    };
    AddInnerBoundary(foundation, layerId, primitives);
    return primitives;
  }

  /// <summary>Creates square pier indicators inside the footprint of a pier foundation.</summary>
  public IReadOnlyList<DrawingPrimitive> CreatePierOverlay(TordaVel.BuildingModel.FoundationElement foundation, Guid layerId) {
    ArgumentNullException.ThrowIfNull(foundation);
    ValidateLayer(layerId);
    // Any other foundation system gets an empty overlay rather than an error.
    if (foundation.Specification.SystemType != TordaVel.Materials.FoundationSystemType.Pier) return Array.Empty<DrawingPrimitive>();
    // ToArray runs the lazy generator to completion, so the cap and containment checks all apply
    // here.
    return CreatePierSquares(foundation, layerId).ToArray();
  }

  private static IEnumerable<DrawingPrimitive> CreatePierSquares(FoundationElement foundation, Guid layerId) {
    var specification = foundation.Specification;
    // Overlays are indicators; the count is capped so large footprints do not
    // expand into millions of grid rectangles.
    var horizontalSpacing = specification.PierHorizontalSpacingMeters;
    var verticalSpacing = specification.PierVerticalSpacingMeters;
    // Squares are never smaller than 0.16 wide: a 0.1 diameter gives half 0.05, raised to 0.08.
    var halfSize = Math.Max(0.08, specification.PierDiameterMeters / 2);
    var bounds = foundation.Footprint.BoundingBox;
    var count = 0;
    // The 1e-9 slack keeps the far bounding-box edge on the grid: bounds 0 to 3 with spacing 1.5
    // visit x = 0, 1.5 and 3.
    for (var x = bounds.Minimum.X; x <= bounds.Maximum.X + 1e-9; x += horizontalSpacing)
      for (var y = bounds.Minimum.Y; y <= bounds.Maximum.Y + 1e-9; y += verticalSpacing) {
        if (count >= MaximumPierIndicators) yield break;
        var center = new Point2D(x, y);
        if (!foundation.Footprint.Contains(center, 1e-9)) continue;
        count++;
        yield return new PolygonDrawingPrimitive(
          Guid.NewGuid(), foundation.Id, layerId,
          new Polygon([
            new Point2D(center.X - halfSize, center.Y - halfSize),
            new Point2D(center.X + halfSize, center.Y - halfSize),
            new Point2D(center.X + halfSize, center.Y + halfSize),
            new Point2D(center.X - halfSize, center.Y + halfSize)
          ]),
          true, new DrawingColor(62, 62, 62, 230), 1);
      }
  }

  private static void AddInnerBoundary(FoundationElement foundation, Guid layerId, ICollection<DrawingPrimitive> primitives) {
    // Slab thickness is floored at 0.025; systems not listed get 0 and so no inner line.
    var offset = foundation.Specification.SystemType switch {
      FoundationSystemType.Slab => Math.Max(0.025, foundation.Specification.SlabThicknessMeters),
      FoundationSystemType.Crawlspace or FoundationSystemType.Basement or FoundationSystemType.StemWall
        => foundation.Specification.WallThicknessMeters,
      _ => 0
    };
    if (offset <= 1e-9) return;
    // The negative offset shrinks the footprint; only counter-clockwise contours are kept, and the
    // largest by area is drawn.
    var inner = foundation.Footprint.Offset(-offset)
      .Contours.Where(static contour => contour.IsCounterClockwise)
      .OrderByDescending(static contour => contour.Area)
      .FirstOrDefault();
    // If shrinking leaves no such contour, only the fill and outline are returned.
    if (inner is not null) primitives.Add(new PolygonDrawingPrimitive(
      Guid.NewGuid(), foundation.Id, layerId, inner, false, new DrawingColor(190, 190, 180, 225), 1.35));
  }

  private static void ValidateLayer(Guid layerId) {
    if (layerId == Guid.Empty) throw new ArgumentException("A layer identifier is required.", nameof(layerId));
  }
}
