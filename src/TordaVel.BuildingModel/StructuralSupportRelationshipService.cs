/*
 * Records that one of two chosen elements rests on the other by adding a SupportedBy connection to
 * the document. AttachSelectedPair rejects identical ids, loads both elements, and tries Resolve
 * in the given order and then swapped, so selection order does not matter. If the supported
 * element already has a SupportedBy connection to the support, it returns the relationship and
 * leaves the document unchanged. Otherwise it connects the pair through ports chosen by element
 * type.
 */
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed class StructuralSupportRelationshipService
{
    public StructuralSupportRelationship AttachSelectedPair(BuildingModelDocument document, Guid firstElementId, Guid secondElementId, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(modifiedBy);
        if (firstElementId == secondElementId)
        {
            throw new InvalidOperationException("Select two different elements to create a support relationship.");
        }

        var first = document.Get(firstElementId);
        var second = document.Get(secondElementId);
        var relationship = Resolve(first, second) ?? Resolve(second, first);
        if (relationship is null)
        {
            throw new InvalidOperationException("The selected elements do not form a supported/supporting structural pair.");
        }

        // Returning early here keeps repeated calls from adding duplicate connections.
        if (relationship.Supported.ConnectedElements.Any(connection =>
            connection.Kind == ConnectionKind.SupportedBy && connection.TargetElementId == relationship.Support.Id))
        {
            return relationship;
        }

        document.Connect(
            relationship.Supported.Id,
            StructuralPortForSupported(relationship.Supported),
            relationship.Support.Id,
            StructuralPortForSupport(relationship.Support),
            ConnectionKind.SupportedBy,
            modifiedBy);
        return relationship;
    }

    /// <summary>
    /// The checks are ordered so that a wall paired with a foundation resolves as the wall resting
    /// on it; beyond the fixed pairs, an element whose current role is Beam or ColumnOrPost may
    /// rest on a wall or foundation, and every accepted support is a wall or foundation.
    /// </summary>
    private static StructuralSupportRelationship? Resolve(BuildingElement supported, BuildingElement support)
    {
        if (supported is WallOpening && support is Wall)
        {
            return new StructuralSupportRelationship(supported, support);
        }

        if (supported is RoofElement && support is Wall or FoundationElement)
        {
            return new StructuralSupportRelationship(supported, support);
        }

        if (supported is FloorElement && support is Wall or FoundationElement)
        {
            return new StructuralSupportRelationship(supported, support);
        }

        if (supported is Wall && support is FoundationElement)
        {
            return new StructuralSupportRelationship(supported, support);
        }

        var role = supported.StructuralProperties.AnalysisData.MemberRole;
        if ((role == StructuralMemberRole.Beam || role == StructuralMemberRole.ColumnOrPost)
            && support is Wall or FoundationElement)
        {
            return new StructuralSupportRelationship(supported, support);
        }

        return null;
    }

    private static string StructuralPortForSupported(BuildingElement element)
    {
        // Supported-side names pair with the support-side ones: for example, a wall on a
        // foundation connects its Bottom port to the foundation's Top port.
        return element switch
        {
            RoofElement => "Bearing",
            FloorElement or Wall => "Bottom",
            WallOpening => "Header",
            _ => "Load"
        };
    }

    private static string StructuralPortForSupport(BuildingElement element)
    {
        return element switch
        {
            FoundationElement => "Top",
            Wall => "Top",
            _ => "Support"
        };
    }
}
