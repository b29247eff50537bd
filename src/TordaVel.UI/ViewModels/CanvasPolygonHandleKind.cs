/*
 * Tells whether a polygon handle sits on a vertex or on an edge.
 */
namespace TordaVel.UI.ViewModels;

public enum CanvasPolygonHandleKind
{
    Vertex,
    Edge
}
