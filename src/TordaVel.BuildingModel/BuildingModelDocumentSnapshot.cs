/*
 * Immutable snapshot pairing live element instances with captured states; levels optional.
 */
namespace TordaVel.BuildingModel;

public sealed record BuildingModelDocumentSnapshot(IReadOnlyList<BuildingElement> Elements, IReadOnlyDictionary<Guid, BuildingElementSnapshot> ElementSnapshots, IReadOnlyList<BuildingLevel>? Levels = null);
