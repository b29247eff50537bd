/*
 * Records one changed element, its kind of change, and its plan bounds before and after the
 * change.
 */
using System;
using TordaVel.Geometry;

namespace TordaVel.BuildingModel;

public sealed record DirtyElement(
    Guid ElementId,
    BuildingModelChangeKind ChangeKind,
    BoundingBox? PreviousBounds,
    BoundingBox? CurrentBounds);
