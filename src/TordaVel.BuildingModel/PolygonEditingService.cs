/*
 * Applies single edits to a footprint polygon: moving, inserting or removing a vertex, shifting
 * the whole shape, or building a rectangle from two corners. Each edit copies the vertices into a
 * new array or list and changes the copy, so the input polygon's vertex sequence is not modified
 * here. The copy then goes to the shared validator's CreateValidated, which builds the returned
 * polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed class PolygonEditingService
{
    private readonly PolygonFootprintValidator validator;
    public PolygonEditingService(PolygonFootprintValidator validator = null) { this.validator = validator ?? new PolygonFootprintValidator(); }
    public Polygon MoveVertex(Polygon polygon, int vertexIndex, Point2D target)
    {
        ArgumentNullException.ThrowIfNull(polygon); ValidateVertexIndex(polygon, vertexIndex);
        Point2D[] vertices=polygon.Vertices.ToArray(); vertices[vertexIndex]=target; return validator.CreateValidated(vertices);
    }
    /// <summary>
    /// Inserting at edgeIndex + 1 puts the point on the edge that starts at vertex edgeIndex. In a
    /// 4-vertex polygon, edgeIndex 3 inserts at index 4, on the closing edge back to vertex 0.
    /// </summary>
    public Polygon InsertVertex(Polygon polygon, int edgeIndex, Point2D point)
    {
        ArgumentNullException.ThrowIfNull(polygon); if(edgeIndex<0||edgeIndex>=polygon.VertexCount) throw new ArgumentOutOfRangeException(nameof(edgeIndex));
        List<Point2D> vertices=polygon.Vertices.ToList(); vertices.Insert(edgeIndex+1,point); return validator.CreateValidated(vertices);
    }
    public Polygon RemoveVertex(Polygon polygon, int vertexIndex)
    {
        ArgumentNullException.ThrowIfNull(polygon); ValidateVertexIndex(polygon,vertexIndex); List<Point2D> vertices=polygon.Vertices.ToList(); vertices.RemoveAt(vertexIndex); return validator.CreateValidated(vertices);
    }
    public Polygon Translate(Polygon polygon, Vector2D displacement)
    {
        ArgumentNullException.ThrowIfNull(polygon); return validator.CreateValidated(polygon.Vertices.Select(point=>point+displacement));
    }
    /// <summary>
    /// The corners go firstCorner, the point at the opposite X and the same Y, oppositeCorner, then
    /// the point at the first X and the opposite Y. Corners (0,0) and (4,3) give
    /// (0,0),(4,0),(4,3),(0,3), so the winding depends on which corner comes first.
    /// </summary>
    public Polygon CreateRectangle(Point2D firstCorner, Point2D oppositeCorner)
    {
        Point2D[] vertices=new[]{firstCorner,new Point2D(oppositeCorner.X,firstCorner.Y),oppositeCorner,new Point2D(firstCorner.X,oppositeCorner.Y)};return validator.CreateValidated(vertices);
    }
    private static void ValidateVertexIndex(Polygon polygon,int vertexIndex){if(vertexIndex<0||vertexIndex>=polygon.VertexCount) throw new ArgumentOutOfRangeException(nameof(vertexIndex));}
}
