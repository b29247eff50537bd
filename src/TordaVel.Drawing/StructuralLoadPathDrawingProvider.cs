/*
 * Turns a structural analysis result into overlay shapes: a line per load-path connection and a
 * filled circle per node, each placed at the plan center of its node's building element. Nodes
 * without a known element, and connections missing an end, are dropped. Ids derive from connection
 * and node ids, so repeated calls give matching primitives.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using System.Text;

namespace TordaVel.Drawing;

/// <summary>Synthesizes validated structural load-transfer graph overlays.</summary>
public sealed class StructuralLoadPathDrawingProvider
{
    private static readonly DrawingColor NodeColor = new(80, 220, 255, 230);
    private static readonly DrawingColor ConnectionColor = new(170, 130, 255, 210);
    private static readonly DrawingColor BearingConnectionColor = new(105, 235, 190, 220);
    private const double NodeRadiusMeters = 0.09;

    public IReadOnlyList<DrawingPrimitive> Create(
        StructuralAnalysisResult result,
        IReadOnlyCollection<BuildingElement> elements,
        Guid layerId)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(elements);
        if (layerId == Guid.Empty) throw new ArgumentException("A structural overlay layer is required.", nameof(layerId));

        // ToDictionary throws on duplicate element ids; nulls are filtered out first.
        var elementCenters = elements
            .Where(element => element is not null)
            .ToDictionary(element => element.Id, element => PlanCenter(element.Geometry.Bounds));
        var nodes = result.LoadPathNodes
            .Where(node => elementCenters.ContainsKey(node.ElementId))
            .ToDictionary(node => node.Id, node => elementCenters[node.ElementId]);
        var primitives = new List<DrawingPrimitive>();
        foreach (var connection in result.LoadPathConnections)
        {
            if (!nodes.TryGetValue(connection.FromNodeId, out var from)
                || !nodes.TryGetValue(connection.ToNodeId, out var to)
                || from.DistanceTo(to) <= 1e-9) continue;
            primitives.Add(new LineDrawingPrimitive(
                StablePrimitiveId("struct-connection", connection.Id),
                NodeElementId(result, connection.FromNodeId), layerId,
                new LineSegment(from, to),
                connection.Kind == LoadPathConnectionKind.DirectBearing ? BearingConnectionColor : ConnectionColor,
                strokeWidth: 2.0));
        }
        foreach (var node in result.LoadPathNodes)
        {
            if (!elementCenters.TryGetValue(node.ElementId, out var center)) continue;
            primitives.Add(new CircleDrawingPrimitive(
                StablePrimitiveId("struct-node", node.Id), node.ElementId, layerId,
                new Circle(center, NodeRadiusMeters), isFilled: true, NodeColor, strokeWidth: 1.0));
        }
        return primitives;
    }

    private static Guid NodeElementId(StructuralAnalysisResult result, Guid nodeId) =>
        result.LoadPathNodes.FirstOrDefault(node => node.Id == nodeId)?.ElementId ?? nodeId;

    /// <summary>
    /// Height is ignored: only the X and Y of the 3D bounds center are kept.
    /// </summary>
    private static Point2D PlanCenter(Bounds3D bounds) => new(bounds.Center.X, bounds.Center.Y);

    private static Guid StablePrimitiveId(string scope, Guid id)
    {
        // A pure Guid.NewGuid() on every reprojection would look like deleted +
        // added primitives; including provenance keeps selection/hit graph stable.
        var bytes = id.ToByteArray();
        var scopeBytes = Encoding.UTF8.GetBytes(scope);
        // Scope bytes are XORed cyclically into the 16 id bytes, so the same id in different
        // scopes yields different primitive ids, while the same pair always yields the same one.
        for (var index = 0; index < scopeBytes.Length; index++) bytes[index % bytes.Length] ^= scopeBytes[index];
        // Produce a valid RFC 4122 version-4 shape without a second allocation path.
        bytes[7] = (byte)((bytes[7] & 0x0f) | 0x40);
        // This sets the variant bits to 10 in byte 8, after byte 7's high nibble was set to 4.
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes);
    }
}
