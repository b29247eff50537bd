/*
 * Attaches plumbing or electrical elements to a vertical riser and detaches them again, and
 * returns how many elements actually changed. Attach checks that each element matches the riser
 * kind and sits on the riser's source or target level. It then records a typed connection through
 * the document and a RoutedThrough dependency on the element. Detach undoes both records for
 * elements that are currently connected to the riser.
 */
namespace TordaVel.BuildingModel;
public sealed class VerticalConnectorRoutingService
{
    public int Attach(BuildingModelDocument document, Guid connectorId, IEnumerable<Guid> elementIds, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elementIds);
        var connector = document.Get<VerticalConnectorElement>(connectorId);
        // Distinct means an id listed twice is handled once; ToArray materialises the sequence so
        // the empty check below sees the real count.
        var elements = elementIds.Distinct().Select(document.Get).ToArray();
        if (elements.Length == 0) throw new ArgumentException("At least one MEP element is required.", nameof(elementIds));
        // Resolved before the loop, so a riser of any other kind throws before any element is
        // touched.
        var connectionKind = RequiredConnectionKind(connector);
        // Validation runs for every element before the loop, so an incompatible element throws
        // before any element in the array has been connected.
        foreach (var element in elements) ValidateCompatibleElement(connector, element);
        var attached = 0;
        foreach (var element in elements)
        {
            // An element already connected to this riser is skipped and not counted, so repeating
            // Attach adds nothing.
            if (element.ConnectedElements.Any(connection => connection.TargetElementId == connector.Id)) continue;
            // Validation guarantees the level is the source or the target level; when both levels
            // are the same, the end is always "Source".
            document.Connect(element.Id, "Vertical", connector.Id, element.LevelId == connector.SourceLevelId ? "Source" : "Target", connectionKind, modifiedBy);
            element.AddDependency(new ElementDependency(connector.Id, DependencyKind.RoutedThrough, true), modifiedBy);
            attached++;
        }
        return attached;
    }
    public int Detach(BuildingModelDocument document, Guid connectorId, IEnumerable<Guid> elementIds, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(elementIds);
        var connector = document.Get<VerticalConnectorElement>(connectorId);
        var detached = 0;
        foreach (var element in elementIds.Distinct().Select(document.Get))
        {
            // Only elements with a connection targeting this riser are counted; no type or level
            // check is made here.
            if (!element.ConnectedElements.Any(connection => connection.TargetElementId == connector.Id)) continue;
            // Both sides are disconnected and the dependency added by Attach is removed.
            element.Disconnect(connector.Id, modifiedBy);
            connector.Disconnect(element.Id, modifiedBy);
            element.RemoveDependency(connector.Id, modifiedBy);
            detached++;
        }
        return detached;
    }
    private static ConnectionKind RequiredConnectionKind(VerticalConnectorElement connector) => connector.ConnectorKind switch
    {
        VerticalConnectorKind.PlumbingRiser => ConnectionKind.PlumbingConnected,
        VerticalConnectorKind.ElectricalRiser => ConnectionKind.ElectricallyConnected,
        _ => throw new InvalidOperationException("Only electrical and plumbing risers can route MEP elements between levels.")
    };
    /// <summary>
    /// Plumbing risers accept only PlumbingElement and electrical risers only ElectricalElement. An
    /// element with no LevelId, or one on another level, is rejected.
    /// </summary>
    private static void ValidateCompatibleElement(VerticalConnectorElement connector, BuildingElement element)
    {
        var valid = connector.ConnectorKind switch {
            VerticalConnectorKind.PlumbingRiser => element is PlumbingElement,
            VerticalConnectorKind.ElectricalRiser => element is ElectricalElement,
            _ => false
        };
        if (!valid) throw new InvalidOperationException($"{element.Name} is incompatible with the selected {connector.ConnectorKind}.");
        if (element.LevelId is not { } level || (level != connector.SourceLevelId && level != connector.TargetLevelId)) throw new InvalidOperationException(element.Name + " must belong to the riser's source or target level.");
    }
}
