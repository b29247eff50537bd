/*
 * Defines open-ended physical connection kinds, with shared instances for common cases, and a
 * validated connection to another element identified by Guid with optional named ports on either
 * end.
 */
namespace TordaVel.BuildingModel;

/// <summary>The kind of a physical connection between elements.</summary>
public sealed record ConnectionKind
{
    public ConnectionKind(string code)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // Equality compares the trimmed Code ordinally and case-sensitively;
        // ConnectionKind.HostedBy never equals DependencyKind.HostedBy because they are different
        // record types.
        Code = code.Trim();
    }

    public static ConnectionKind Joined { get; } = new("Joined");
    public static ConnectionKind SupportedBy { get; } = new("SupportedBy");
    public static ConnectionKind AttachedTo { get; } = new("AttachedTo");
    public static ConnectionKind Penetrates { get; } = new("Penetrates");
    public static ConnectionKind HostedBy { get; } = new("HostedBy");
    public static ConnectionKind ElectricallyConnected { get; } = new("ElectricallyConnected");
    public static ConnectionKind PlumbingConnected { get; } = new("PlumbingConnected");
    public static ConnectionKind HvacConnected { get; } = new("HvacConnected");

    public string Code { get; }
}

public sealed record ElementConnection
{
    public ElementConnection(Guid targetElementId, ConnectionKind kind,
        string? localPort = null, string? remotePort = null)
    {
        // An empty identifier throws ArgumentException, and a null kind throws
        // ArgumentNullException, before any port is read.
        if (targetElementId == Guid.Empty) { throw new ArgumentException("A target element identifier is required.", nameof(targetElementId)); }
        TargetElementId = targetElementId;
        Kind = kind ?? throw new ArgumentNullException(nameof(kind));
        // Blank ports collapse to null, so a connection built with "  " equals one built with no
        // port; other ports are stored trimmed.
        LocalPort = string.IsNullOrWhiteSpace(localPort) ? null : localPort.Trim();
        RemotePort = string.IsNullOrWhiteSpace(remotePort) ? null : remotePort.Trim();
    }

    public Guid TargetElementId { get; }
    public ConnectionKind Kind { get; }
    public string? LocalPort { get; }
    public string? RemotePort { get; }
}
