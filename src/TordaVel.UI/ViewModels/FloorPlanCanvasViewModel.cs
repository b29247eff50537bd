/*
 * Immutable request records describing canvas input: zooming, pointer tracking, point and
 * rectangle selection, tool clicks and moves. Only the zoom request carries screen-space data; the
 * point-based requests use world coordinates.
 */
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

public sealed record CanvasZoomRequest(
    Point2D ScreenAnchor,
    double Factor,
    double Width,
    double Height);

public sealed record CanvasPointerRequest(Point2D WorldPoint);

public sealed record CanvasPointSelectionRequest(
    Point2D WorldPoint,
    double WorldTolerance,
    SelectionMode Mode);

public sealed record CanvasRectangleSelectionRequest(
    BoundingBox Bounds,
    bool IsCrossing,
    SelectionMode Mode);

public sealed record CanvasToolPointRequest(Point2D WorldPoint);

public sealed record CanvasMoveRequest(
    Point2D StartWorldPoint,
    Point2D EndWorldPoint);
