namespace TordaVel.BuildingModel;

/// <summary>
/// Describes a change to a building element.
/// </summary>
public sealed record BuildingElementChangedEventArgs(
    Guid ElementId,
    long Revision);
