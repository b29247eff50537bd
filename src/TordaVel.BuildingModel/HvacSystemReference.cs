/*
 * Builds an immutable system reference whose identifier must be non-empty and whose name must
 * contain visible text. Invalid input throws before any property is assigned, so every constructed
 * instance meets both rules.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines a stable HVAC system reference assigned to one or more HVAC elements.
/// </summary>
public sealed record HvacSystemReference
{
    /// <summary>
    /// Defines an HVAC system reference with a stable identifier, display name, and analytical role.
    /// </summary>
    /// <param name="systemId">Defines the stable system identifier.</param>
    /// <param name="name">Defines the user-facing system name.</param>
    /// <param name="kind">Defines the analytical role of the system.</param>
    public HvacSystemReference(Guid systemId, string name, HvacSystemKind kind)
    {
        // Guid.Empty is refused so that every reference carries a real identifier; an empty value
        // throws ArgumentException naming systemId.
        if (systemId == Guid.Empty)
        {
            throw new ArgumentException("An HVAC system identifier is required.", nameof(systemId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        SystemId = systemId;
        // The trimmed name is stored, so "  Supply 1 " becomes "Supply 1".
        Name = name.Trim();
        Kind = kind;
    }

    /// <summary>
    /// Gets the stable system identifier.
    /// </summary>
    public Guid SystemId { get; }

    /// <summary>
    /// Gets the user-facing system name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the analytical role of the system.
    /// </summary>
    public HvacSystemKind Kind { get; }
}
