/*
 * Builds a bounding-volume tree over drawing primitives once, at construction, and answers box
 * queries against it. Build recursively splits the primitives at the median center along the wider
 * axis of their combined bounds until a group fits in a leaf. Query walks the tree from the root
 * and skips any subtree whose bounds miss the query box.
 */
namespace TordaVel.Drawing;

using TordaVel.Geometry;

/// <summary>Axis-aligned spatial index for immutable drawing primitives.</summary>
internal sealed class DrawingSpatialIndex
{
    /// <summary>
    /// A group of 16 or fewer primitives becomes a leaf. For example, 40 primitives split 20/20,
    /// then each half splits 10/10, giving four leaves.
    /// </summary>
    private const int LeafCapacity = 16;
    private readonly Node? root;

    public DrawingSpatialIndex(IReadOnlyList<DrawingPrimitive> primitives)
    {
        // Copying to an array keeps later changes to the caller's list out of the index. An empty
        // list leaves root null, so every query yields nothing.
        root = primitives.Count == 0 ? null : Build(primitives.ToArray(), 0);
    }

    public IEnumerable<DrawingPrimitive> Query(BoundingBox bounds)
    {
        // Because the method is an iterator, this check runs on first enumeration, not when Query
        // is called.
        ArgumentNullException.ThrowIfNull(bounds);
        if (root is null)
        {
            yield break;
        }

        var stack = new Stack<Node>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!node.Bounds.Intersects(bounds))
            {
                continue;
            }

            // A leaf still tests each item, since the leaf's combined bounds can touch the box
            // while some of its items do not.
            if (node.Items is not null)
            {
                foreach (var item in node.Items)
                {
                    if (item.Bounds.Intersects(bounds))
                    {
                        yield return item;
                    }
                }
                continue;
            }

            if (node.Left is not null)
            {
                stack.Push(node.Left);
            }

            if (node.Right is not null)
            {
                stack.Push(node.Right);
            }
        }
    }

    private static Node Build(DrawingPrimitive[] items, int depth)
    {
        // The Aggregate has no seed, so items must be non-empty. This holds because the root is
        // built only for a non-empty list and splits happen only above sixteen items, so each half
        // has at least eight.
        var bounds = items.Select(static item => item.Bounds).Aggregate(
            static (left, right) => left.Union(right));
        if (items.Length <= LeafCapacity)
        {
            return new Node(bounds, items, null, null);
        }

        // The split follows whichever extent is larger, with ties going to X, so groups are cut
        // across their longer side.
        var splitX = bounds.Width >= bounds.Height;
        var ordered = items.OrderBy(item => splitX ? item.Bounds.Center.X : item.Bounds.Center.Y)
            .ToArray();
        var middle = ordered.Length / 2;
        return new Node(
            bounds,
            null,
            Build(ordered[..middle], depth + 1),
            Build(ordered[middle..], depth + 1));
    }

    private sealed record Node(
        BoundingBox Bounds,
        DrawingPrimitive[]? Items,
        Node? Left,
        Node? Right);
}
