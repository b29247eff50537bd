/*
 * Builds a storage row from a UserMetadata object: FromDomain copies the author names, timestamps
 * and revision as they are, and copies tags and attributes into new collections.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Persistence.Projects;

/// <summary>
/// Standalone persistence row for user metadata rows.
/// </summary>
public sealed record PersistedUserMetadata(
    string CreatedBy,
    DateTimeOffset CreatedAt,
    string ModifiedBy,
    DateTimeOffset ModifiedAt,
    long Revision,
    IReadOnlyList<string> Tags,
    IReadOnlyDictionary<string, string> Attributes)
{
    /// <summary>
    /// ToArray and ToDictionary copy the collections, so later edits to the domain lists do not
    /// reach the row; attribute lookups ignore case, and two keys that differ only by case make
    /// ToDictionary throw ArgumentException.
    /// </summary>
    public static PersistedUserMetadata FromDomain(UserMetadata metadata) =>
        new(
            metadata.CreatedBy,
            metadata.CreatedAt,
            metadata.ModifiedBy,
            metadata.ModifiedAt,
            metadata.Revision,
            Tags: metadata.Tags.ToArray(),
            Attributes: metadata.Attributes.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.OrdinalIgnoreCase));
}
