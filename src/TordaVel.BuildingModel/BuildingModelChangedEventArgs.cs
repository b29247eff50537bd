/*
 * Immutable change notice pairing an affected id with its change kind.
 */
namespace TordaVel.BuildingModel;

public sealed record BuildingModelChangedEventArgs(Guid ElementId, BuildingModelChangeKind Kind);
