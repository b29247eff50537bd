/*
 * Names the template, by id and version, that an assembly instance was created from.
 */
namespace TordaVel.Materials;

public sealed record AssemblyTemplateReference(Guid TemplateId, int Version);
