/*
 * Records a directed link that carries load from one structural node to another, with an optional
 * load in kilonewtons and optional notes. The constructor rejects empty identifiers, self-links
 * and bad loads before it sets anything, so every instance holds valid values.
 */
namespace TordaVel.BuildingModel;

public sealed record LoadPathConnection
{
    public LoadPathConnection(
        Guid id,
        Guid fromNodeId,
        Guid toNodeId,
        LoadPathConnectionKind kind,
        double? transferredLoadKilonewtons = null,
        string? notes = null)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A load path connection identifier is required.", nameof(id));
        }

        if (fromNodeId == Guid.Empty)
        {
            throw new ArgumentException("A source node identifier is required.", nameof(fromNodeId));
        }

        if (toNodeId == Guid.Empty)
        {
            throw new ArgumentException("A target node identifier is required.", nameof(toNodeId));
        }

        // This runs after the empty checks, so two empty identifiers are reported as a missing
        // source rather than as a self-link.
        if (fromNodeId == toNodeId)
        {
            throw new ArgumentException("A load path connection cannot target itself.", nameof(toNodeId));
        }

        // Null means no load is known and is accepted, and zero is accepted too; NaN, infinities
        // and negative values throw.
        if (transferredLoadKilonewtons.HasValue &&
            (!double.IsFinite(transferredLoadKilonewtons.Value) || transferredLoadKilonewtons.Value < 0))
        {
            throw new ArgumentOutOfRangeException(nameof(transferredLoadKilonewtons));
        }

        Id = id;
        FromNodeId = fromNodeId;
        ToNodeId = toNodeId;
        Kind = kind;
        TransferredLoadKilonewtons = transferredLoadKilonewtons;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    public Guid Id { get; }

    public Guid FromNodeId { get; }

    public Guid ToNodeId { get; }

    public LoadPathConnectionKind Kind { get; }

    public double? TransferredLoadKilonewtons { get; }

    public string? Notes { get; }
}
