namespace TordaVel.BuildingModel;

/// <summary>
/// Identifies a structurally meaningful support between two anchored building elements.
/// </summary>
/// <remarks>
/// The ordered pair direction is semantic: <see cref="Supported"/> bears on <see cref="Support"/>.
/// This type records only support direction; it does not carry source extraction evidence.
/// </remarks>
public sealed record StructuralSupportRelationship(
    BuildingElement Supported,
    BuildingElement Support);
