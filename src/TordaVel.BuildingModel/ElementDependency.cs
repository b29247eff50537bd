/*
 * Defines open-ended dependency kinds, with shared instances for common cases, and a validated
 * typed reference from one element to another by identifier.
 */
namespace TordaVel.BuildingModel;

/// <summary>The kind of a typed reference to another element.</summary>
public sealed record DependencyKind
{
    public DependencyKind(string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // Record equality compares Code ordinally, so new DependencyKind(" Voids ") equals Voids
        // after trimming, but "voids" does not.
        Code = code.Trim();
    }

    public static DependencyKind HostedBy { get; } = new("HostedBy");
    public static DependencyKind ConstrainedBy { get; } = new("ConstrainedBy");
    public static DependencyKind DerivedFrom { get; } = new("DerivedFrom");
    public static DependencyKind Voids { get; } = new("Voids");
    public static DependencyKind RoutedThrough { get; } = new("RoutedThrough");

    public string Code { get; }
}

public sealed record ElementDependency
{
    public ElementDependency(Guid targetElementId, DependencyKind kind, bool propagateChanges = true)
    {
        // Guid.Empty is rejected, so every dependency names a non-empty identifier;
        // PropagateChanges is true when omitted.
        if (targetElementId == Guid.Empty) { throw new ArgumentException("A target element identifier is required.", nameof(targetElementId)); }
        TargetElementId = targetElementId;
        Kind = kind ?? throw new ArgumentNullException(nameof(kind));
        PropagateChanges = propagateChanges;
    }

    public Guid TargetElementId { get; }
    public DependencyKind Kind { get; }
    public bool PropagateChanges { get; }
}
