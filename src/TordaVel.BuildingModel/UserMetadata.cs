/*
 * Stores immutable creation and change metadata for an element, with tags and attributes. The
 * constructor validates and normalizes every input, and RecordModification builds each new
 * revision through that same constructor, so derived instances follow the same rules.
 */
using System.Collections.Generic;

namespace TordaVel.BuildingModel;

/// <summary>User-authored and revision-control metadata associated with an element.</summary>
public sealed record UserMetadata
{
    private readonly IReadOnlyDictionary<string, string> attributes;
    private readonly IReadOnlyList<string> tags;

    public UserMetadata(
        string createdBy, DateTimeOffset createdAt, string modifiedBy, DateTimeOffset modifiedAt,
        long revision = 0, IEnumerable<string>? tags = null,
        IEnumerable<KeyValuePair<string, string>>? attributes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(createdBy);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        if (modifiedAt < createdAt) { throw new ArgumentException("Modification time cannot precede creation time."); }
        if (revision < 0) { throw new ArgumentOutOfRangeException(nameof(revision)); }

        CreatedBy = createdBy.Trim(); CreatedAt = createdAt; ModifiedBy = modifiedBy.Trim();
        ModifiedAt = modifiedAt; Revision = revision;
        // Tags are trimmed and deduplicated ignoring case, keeping the first spelling, so ["Fire",
        // " fire "] becomes ["Fire"]; a null or blank tag throws here because ToArray runs the
        // check at once.
        this.tags = Array.AsReadOnly((tags ?? []).Select(tag => { ArgumentException.ThrowIfNullOrWhiteSpace(tag); return tag.Trim(); })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        // Keys that differ only in case, such as "Zone" and "zone", make this constructor throw,
        // and later lookups ignore case.
        this.attributes = new Dictionary<string, string>(attributes ?? [], StringComparer.OrdinalIgnoreCase).AsReadOnly();
    }

    public string CreatedBy { get; }
    public DateTimeOffset CreatedAt { get; }
    public string ModifiedBy { get; }
    public DateTimeOffset ModifiedAt { get; }
    public long Revision { get; }
    public IReadOnlyList<string> Tags { get => tags; }
    public IReadOnlyDictionary<string, string> Attributes { get => attributes; }

    /// <summary>
    /// Because of checked, a revision at long.MaxValue throws OverflowException; the current UTC
    /// time is stamped, and the constructor throws if CreatedAt lies after it.
    /// </summary>
    internal UserMetadata RecordModification(string modifiedBy) => new(
        CreatedBy, CreatedAt, modifiedBy, DateTimeOffset.UtcNow, checked(Revision + 1), tags, attributes);
}
