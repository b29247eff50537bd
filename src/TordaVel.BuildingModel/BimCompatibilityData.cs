/*
 * Holds TordaVel's own schema version apart from external BIM data: an optional IFC GlobalId, an
 * optional IFC entity name, classification references and a case-insensitive map of other
 * identifiers. The constructor validates and normalizes each input and copies both collections, so
 * later changes to the caller's sequences do not show through.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Separates TordaVel-owned fields from IFC or other external BIM metadata.
/// </summary>
public sealed record BimCompatibilityData
{
    private readonly IReadOnlyList<ClassificationReference> classifications;
    private readonly IReadOnlyDictionary<string, string> externalIdentifiers;

    public BimCompatibilityData(
        string tordaVelSchemaVersion,
        string? ifcGlobalId = null,
        string? ifcEntity = null,
        IEnumerable<ClassificationReference>? classifications = null,
        IEnumerable<KeyValuePair<string, string>>? externalIdentifiers = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tordaVelSchemaVersion);

        // A null GlobalId skips the check. Any other value must be exactly 22 characters drawn
        // from A–Z, a–z, 0–9, '_' and '$'. It is stored untrimmed, so surrounding spaces make it
        // fail.
        if (ifcGlobalId is not null &&
            (ifcGlobalId.Length != 22 ||
             ifcGlobalId.Any(static character => !IsIfcCharacter(character))))
        {
            throw new ArgumentException(
                "An IFC GlobalId must contain 22 valid encoded characters.",
                nameof(ifcGlobalId));
        }

        TordaVelSchemaVersion = tordaVelSchemaVersion.Trim();
        IfcGlobalId = ifcGlobalId;
        IfcEntity = string.IsNullOrWhiteSpace(ifcEntity) ? null : ifcEntity.Trim();
        this.classifications = Array.AsReadOnly((classifications ?? []).ToArray());
        // Keys compare case-insensitively, so input that holds both "Tag" and "TAG" makes the
        // Dictionary constructor throw ArgumentException.
        this.externalIdentifiers = new Dictionary<string, string>(
                externalIdentifiers ?? [],
                StringComparer.OrdinalIgnoreCase)
            .AsReadOnly();
    }

    public string TordaVelSchemaVersion { get; }

    public string? IfcGlobalId { get; }

    public string? IfcEntity { get; }

    public IReadOnlyList<ClassificationReference> Classifications => classifications;

    public IReadOnlyDictionary<string, string> ExternalIdentifiers => externalIdentifiers;

    public static BimCompatibilityData CreateDefault() => new("1.0");

    private static bool IsIfcCharacter(char character) =>
        character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '$';
}
