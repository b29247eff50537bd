/*
 * Builds a storage row from BimCompatibilityData: FromDomain copies the schema version and IFC
 * strings as they are, and copies classifications and external identifiers into new collections.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// Standalone persistence row for BIM compatibility data rows.
/// </summary>
public sealed record PersistedBimCompatibilityData(
    string TordaVelSchemaVersion,
    string IfcGlobalId,
    string IfcEntity,
    IReadOnlyList<ClassificationReference> Classifications,
    IReadOnlyDictionary<string, string> ExternalIdentifiers)
{
    /// <summary>
    /// The classification array holds the same ClassificationReference items as the source;
    /// identifier lookups ignore case, so keys such as "a" and "A" make ToDictionary throw
    /// ArgumentException.
    /// </summary>
    public static PersistedBimCompatibilityData FromDomain(BimCompatibilityData data) =>
        new(
            data.TordaVelSchemaVersion,
            data.IfcGlobalId,
            data.IfcEntity,
            Classifications: data.Classifications.ToArray(),
            ExternalIdentifiers: data.ExternalIdentifiers.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase));
}
