/*
 * Builds a footprint one clicked point at a time. Each raw point is snapped, then it either closes
 * the shape, is rejected as too close to the previous vertex, or is appended to the shared vertex
 * list. RemoveLast, Complete and Reset work on that same list.
 */
using System.Collections.Generic;
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class IdentityPolygonPointSnapper : IPolygonPointSnapper { public Point2D Snap(Point2D point)=>point; }
public sealed record PolygonPointAcceptanceResult(PolygonPointAcceptance Acceptance,Point2D Point,Polygon CompletedPolygon);
public sealed class PolygonCreationSession
{
    private readonly PolygonEditingOptions options;
    private readonly PolygonFootprintValidator validator;
    private readonly IPolygonPointSnapper snapper;
    private readonly List<Point2D> vertices=new();
    public PolygonCreationSession(PolygonEditingOptions options=null,PolygonFootprintValidator validator=null,IPolygonPointSnapper snapper=null)
    { this.options=options ?? new PolygonEditingOptions();this.options.Validate();this.validator=validator ?? new PolygonFootprintValidator(this.options);this.snapper=snapper ?? new IdentityPolygonPointSnapper(); }
    public IReadOnlyList<Point2D> Vertices=>vertices.AsReadOnly();
    public bool CanClose=>vertices.Count>=3;
    /// <summary>
    /// The close test runs before the short-edge test, so a click near the first vertex closes the
    /// shape even if it is also near the last one. Closing returns the first vertex and leaves the
    /// list unchanged. Closing uses &lt;= against the tolerance, while the edge test uses a strict
    /// &lt;, so a point exactly the minimum length away is added.
    /// </summary>
    public PolygonPointAcceptanceResult Accept(Point2D rawPoint)
    {
        Point2D snapped=snapper.Snap(rawPoint);
        if(CanClose && snapped.DistanceTo(vertices[0])<=options.ClosePointToleranceMeters)
        {
            Polygon polygon=validator.CreateValidated(vertices);return new PolygonPointAcceptanceResult(PolygonPointAcceptance.Closed,vertices[0],polygon);
        }
        if(vertices.Count>0 && snapped.DistanceTo(vertices[^1])<options.MinimumEdgeLengthMeters)
            throw new PolygonValidationException(new PolygonValidationResult(new[]{new PolygonValidationIssue("EdgeTooShort","The next footprint edge is shorter than the configured minimum.")}));
        vertices.Add(snapped);return new PolygonPointAcceptanceResult(PolygonPointAcceptance.Added,snapped,null);
    }
    public bool RemoveLast(){if(vertices.Count==0)return false;vertices.RemoveAt(vertices.Count-1);return true;}
    public Polygon Complete()=>validator.CreateValidated(vertices);
    public void Reset()=>vertices.Clear();
}
