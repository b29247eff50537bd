/*
 * Two value-equal records, each naming an element by id, a port and a point.
 */
using TordaVel.Drawing;
using TordaVel.Geometry;

namespace TordaVel.UI.ViewModels;

/// <summary>
/// This one also carries a SnapCandidate beside the point.
/// </summary>
internal sealed record ElectricalConnectionTarget(Guid ElementId, Point2D Point, string Port, SnapCandidate Snap);

internal sealed record HvacUiConnectionTarget(Guid ElementId, string Port, Point2D ConnectionPoint);
