/*
 * Turns building elements into flat 2D outlines for elevation, section and detail views. Elements
 * are first filtered by layer visibility and the optional target-id list, then sorted by id.
 * Section views also keep only elements whose bounds contain the cut plane. Each remaining
 * element's 3D bounding box is projected onto the view plane and drawn as four lines, with a role
 * taken from its trade. Detail views also get proportional assembly-layer dividers and thickness
 * labels. Output order follows element id, so repeated runs give the same lines.
 */
namespace TordaVel.Reporting.Blueprints;

using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

public sealed record OrthographicProjection(
    IReadOnlyList<FloorPlanLine> Lines,
    IReadOnlyList<OrthographicProjectionText> Texts);

public sealed class OrthographicProjectionService : IOrthographicProjectionService
{
    /// <summary>
    /// Extents at or below this are treated as zero width, so they avoid collapsed rectangles and
    /// division by zero.
    /// </summary>
    private const double ExactToleranceMeters = 1e-9;
    /// <summary>
    /// A collapsed extent is widened to this size so every outline keeps a visible, non-zero area.
    /// </summary>
    private const double MillimeterMeters = 0.001;

    /// <summary>
    /// Throws for non-orthographic view kinds, missing orthographic settings, or a section without
    /// a cut position; an empty target-id list means every visible element is drawn.
    /// </summary>
    public OrthographicProjection Project(
        IEnumerable<BuildingElement> elements,
        DrawingViewport viewport)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(viewport);
        if (viewport.ViewKind is not (
            BlueprintViewKind.Elevation or
            BlueprintViewKind.Section or
            BlueprintViewKind.Detail))
        {
            throw new ArgumentException(
                "The viewport is not an orthographic view.",
                nameof(viewport));
        }

        var settings = viewport.OrthographicSettings
            ?? throw new ArgumentException("Orthographic settings are required.", nameof(viewport));
        // Layer() runs during this filter, so a pipe with an unlisted system kind throws here
        // before any drawing starts.
        var selected = elements
            .Where(element => IsLayerVisible(viewport, element))
            .Where(element => settings.TargetElementIds.Count == 0 ||
                settings.TargetElementIds.Contains(element.Id))
            .OrderBy(element => element.Id)
            .ToArray();
        // The cut test runs after the target filter, so a targeted element that misses the plane
        // is dropped.
        if (viewport.ViewKind == BlueprintViewKind.Section)
        {
            var cutMeters = settings.CutPositionMeters
                ?? throw new ArgumentException("A section cut position is required.", nameof(viewport));
            selected = selected
                .Where(element => IntersectsCut(element, settings.Direction, cutMeters))
                .ToArray();
        }

        var lines = new List<FloorPlanLine>();
        var texts = new List<OrthographicProjectionText>();
        foreach (var element in selected)
        {
            // Electrical and plumbing elements keep their trade role even in sections; only other
            // elements switch between cut and visible boundary styles.
            var role = element switch
            {
                ElectricalElement electrical => ElectricalRole(electrical),
                PlumbingPipe plumbing => PlumbingRole(plumbing.System.SystemKind),
                PlumbingFixture => BlueprintLineRole.PlumbingFixture,
                _ => viewport.ViewKind == BlueprintViewKind.Section
                    ? BlueprintLineRole.CutObject
                    : BlueprintLineRole.VisibleObject
            };
            var bounds = ProjectBounds(element, settings.Direction);
            AddRectangle(lines, bounds, role, element.Id, Layer(element));
            // Detail lines are added after the outline, so dividers and labels follow their
            // element's rectangle in the output.
            if (viewport.ViewKind == BlueprintViewKind.Detail)
                AddAssemblyDetail(element, bounds, lines, texts);
        }

        return new OrthographicProjection(lines.AsReadOnly(), texts.AsReadOnly());
    }

    /// <summary>
    /// Splits the projected width into bands proportional to layer thickness. For example, width
    /// 0.6 m and layers 0.1 m and 0.2 m (total 0.3 m) give one divider 0.2 m from the left edge.
    /// The labels sit at 0.1 m and 0.4 m from that edge.
    /// </summary>
    private static void AddAssemblyDetail(
        BuildingElement element,
        ModelViewBounds bounds,
        ICollection<FloorPlanLine> lines,
        ICollection<OrthographicProjectionText> texts)
    {
        var layers = element.ConstructionAssembly.Layers;
        var thickness = layers.Sum(layer => layer.ThicknessMeters);
        // An empty or zero-thickness assembly gets no detail, which keeps the division below from
        // dividing by zero.
        if (layers.Count == 0 || thickness <= ExactToleranceMeters)
            return;
        var position = bounds.MinimumX;
        foreach (var layer in layers)
        {
            position += bounds.WidthMeters * layer.ThicknessMeters / thickness;
            // The last boundary lands on the right edge, which the outline already draws, so it is
            // skipped.
            if (position < bounds.MaximumX - ExactToleranceMeters)
                lines.Add(new FloorPlanLine(
                    new Point2D(position, bounds.MinimumY),
                    new Point2D(position, bounds.MaximumY),
                    BlueprintLineRole.SecondarySurface,
                    element.Id,
                    "Assembly Layers"));
            // The label is centred in its band on the bottom edge, and "0.#" prints at most one
            // decimal, so 0.0125 m prints as "12.5 mm".
            texts.Add(new OrthographicProjectionText(
                $"{layer.ThicknessMeters * 1000d:0.#} mm",
                new Point2D(position -
                    bounds.WidthMeters * layer.ThicknessMeters / thickness / 2d,
                    bounds.MinimumY),
                BlueprintLineRole.Annotation));
        }
    }

    /// <summary>
    /// North/South views take the horizontal axis from X, and East/West views take it from Y. South
    /// and West negate and swap the limits to mirror the axis; for example, a South view of X from
    /// 2 to 5 becomes -5 to -2. The vertical axis is always Z.
    /// </summary>
    private static ModelViewBounds ProjectBounds(
        BuildingElement element,
        OrthographicViewDirection direction)
    {
        var bounds = element.Geometry.Bounds;
        var horizontalMinimum = direction switch
        {
            OrthographicViewDirection.North => bounds.Minimum.X,
            OrthographicViewDirection.South => -bounds.Maximum.X,
            OrthographicViewDirection.East => bounds.Minimum.Y,
            OrthographicViewDirection.West => -bounds.Maximum.Y,
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
        var horizontalMaximum = direction switch
        {
            OrthographicViewDirection.North => bounds.Maximum.X,
            OrthographicViewDirection.South => -bounds.Minimum.X,
            OrthographicViewDirection.East => bounds.Maximum.Y,
            OrthographicViewDirection.West => -bounds.Minimum.Y,
            _ => throw new ArgumentOutOfRangeException(nameof(direction))
        };
        if (horizontalMaximum - horizontalMinimum <= ExactToleranceMeters)
            horizontalMaximum = horizontalMinimum + MillimeterMeters;
        var verticalMinimum = bounds.Minimum.Z;
        var verticalMaximum = bounds.Maximum.Z;
        if (verticalMaximum - verticalMinimum <= ExactToleranceMeters)
            verticalMaximum = verticalMinimum + MillimeterMeters;
        return new ModelViewBounds(
            horizontalMinimum,
            verticalMinimum,
            horizontalMaximum,
            verticalMaximum);
    }

    /// <summary>
    /// North/South views cut across Y and all other directions cut across X. The test is inclusive,
    /// so an element whose face touches the plane is kept.
    /// </summary>
    private static bool IntersectsCut(
        BuildingElement element,
        OrthographicViewDirection direction,
        double cutMeters)
    {
        var bounds = element.Geometry.Bounds;
        return direction switch
        {
            OrthographicViewDirection.North or OrthographicViewDirection.South =>
                cutMeters >= bounds.Minimum.Y && cutMeters <= bounds.Maximum.Y,
            _ => cutMeters >= bounds.Minimum.X && cutMeters <= bounds.Maximum.X,
        };
    }

    /// <summary>
    /// Emits the four edges in the order bottom, right, top, left, all sharing one role, element id
    /// and layer name.
    /// </summary>
    private static void AddRectangle(
        ICollection<FloorPlanLine> lines,
        ModelViewBounds bounds,
        BlueprintLineRole role,
        Guid elementId,
        string layer)
    {
        var a = new Point2D(bounds.MinimumX, bounds.MinimumY);
        var b = new Point2D(bounds.MaximumX, bounds.MinimumY);
        var c = new Point2D(bounds.MaximumX, bounds.MaximumY);
        var d = new Point2D(bounds.MinimumX, bounds.MaximumY);
        lines.Add(new FloorPlanLine(a, b, role, elementId, layer));
        lines.Add(new FloorPlanLine(b, c, role, elementId, layer));
        lines.Add(new FloorPlanLine(c, d, role, elementId, layer));
        lines.Add(new FloorPlanLine(d, a, role, elementId, layer));
    }

    /// <summary>
    /// A layer missing from the visibility map counts as visible; only an explicit false entry
    /// hides it.
    /// </summary>
    private static bool IsLayerVisible(DrawingViewport viewport, BuildingElement element)
    {
        var layer = Layer(element);
        return !viewport.LayerVisibility.TryGetValue(layer, out var visible) || visible;
    }

    /// <summary>
    /// The first matching arm wins. Elements of other types fall back to their category code, and
    /// the same name drives both visibility lookup and the layer of the outline lines.
    /// </summary>
    private static string Layer(BuildingElement element) => element switch
    {
        Wall => "Walls",
        Door => "Doors",
        Window => "Windows",
        FloorElement => "Floors",
        RoofElement => "Roofs",
        FoundationElement => "Foundations",
        ElectricalElement => "Electrical",
        PlumbingPipe pipe => PlumbingLayer(pipe.System.SystemKind),
        PlumbingFixture => "Plumbing Fixtures",
        _ => element.Category.Code
    };

    /// <summary>
    /// An unlisted electrical kind throws, which aborts the whole projection.
    /// </summary>
    private static BlueprintLineRole ElectricalRole(ElectricalElement element) => element.Kind switch
    {
        ElectricalElementKind.Wire => BlueprintLineRole.ElectricalWire,
        ElectricalElementKind.Outlet => BlueprintLineRole.ElectricalOutlet,
        ElectricalElementKind.LightSwitch => BlueprintLineRole.ElectricalLightSwitch,
        ElectricalElementKind.LightFixture => BlueprintLineRole.ElectricalLightFixture,
        ElectricalElementKind.CeilingFanFixture => BlueprintLineRole.ElectricalFanFixture,
        ElectricalElementKind.BreakerPanel => BlueprintLineRole.ElectricalPanel,
        _ => throw new ArgumentOutOfRangeException(nameof(element))
    };

    /// <summary>
    /// An unlisted system kind throws, so a pipe with such a system fails during visibility
    /// filtering.
    /// </summary>
    private static string PlumbingLayer(PlumbingSystemKind system) => system switch
    {
        PlumbingSystemKind.ColdWater => "Plumbing - Cold Water",
        PlumbingSystemKind.HotWater => "Plumbing - Hot Water",
        PlumbingSystemKind.DrainWaste => "Plumbing - Drain Waste",
        PlumbingSystemKind.Vent => "Plumbing - Vent",
        _ => throw new ArgumentOutOfRangeException(nameof(system))
    };

    /// <summary>
    /// Keeps the same four systems as PlumbingLayer, so role and layer stay paired for every
    /// accepted pipe.
    /// </summary>
    private static BlueprintLineRole PlumbingRole(PlumbingSystemKind system) => system switch
    {
        PlumbingSystemKind.ColdWater => BlueprintLineRole.PlumbingColdWater,
        PlumbingSystemKind.HotWater => BlueprintLineRole.PlumbingHotWater,
        PlumbingSystemKind.DrainWaste => BlueprintLineRole.PlumbingDrainWaste,
        PlumbingSystemKind.Vent => BlueprintLineRole.PlumbingVent,
        _ => throw new ArgumentOutOfRangeException(nameof(system))
    };
}
