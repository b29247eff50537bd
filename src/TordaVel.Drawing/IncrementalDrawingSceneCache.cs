/*
 * Keeps one list of drawing primitives per id and flattens all of them into a DrawingScene each
 * time the map changes. Rebuild replaces the whole map from the full element set, rooms, room
 * labels, dimensions and an optional structural overlay. It also stores the layer list and the
 * imperial annotation flags that later calls reuse. ApplyDirtyChanges then regenerates or removes
 * only the listed ids, reading the current state from the document. Rebuild must run first,
 * because every layer lookup reads the stored list, and an empty list makes required lookups
 * throw.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

public sealed class IncrementalDrawingSceneCache
{
    private readonly WallDrawingProvider wallProvider = new();
    private readonly WallOpeningDrawingProvider openingProvider = new();
    private readonly RoomDrawingProvider roomProvider = new();
    private readonly RoomLabelDrawingProvider roomLabelProvider = new();
    private readonly DimensionDrawingProvider dimensionProvider = new();
    private readonly StudOverlayDrawingProvider studProvider = new();
    private readonly PlanarFramingOverlayDrawingProvider framingProvider = new();
    private readonly FloorDrawingProvider floorProvider = new();
    private readonly RoofDrawingProvider roofProvider = new();
    private readonly FoundationDrawingProvider foundationProvider = new();
    private readonly VerticalConnectorDrawingProvider verticalConnectorProvider = new();
    private readonly ElectricalDrawingProvider electricalProvider = new();
    private readonly ElectricalAnnotationDrawingProvider electricalAnnotationProvider = new();
    private readonly PlumbingDrawingProvider plumbingProvider = new();
    private readonly PlumbingAnnotationDrawingProvider plumbingAnnotationProvider = new();
    private readonly HvacDrawingProvider hvacProvider = new();
    private readonly SymbolDrawingProvider symbolProvider = new();
    private readonly CabinetDrawingProvider cabinetProvider = new();
    private readonly StructuralLoadPathDrawingProvider structuralLoadPathProvider = new();
    /// <summary>
    /// Keys are element, room, label or dimension ids, plus one derived id for the structural
    /// overlay. Each key's list is replaced as a whole, so redrawing an element never leaves its
    /// old shapes behind.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<DrawingPrimitive>> primitivesByElement = new();
    /// <summary>
    /// Set by Rebuild so that ApplyDirtyChanges formats annotation lengths the same way without
    /// being passed the flags again.
    /// </summary>
    private bool useImperialElectricalAnnotations;
    private bool useImperialPlumbingAnnotations;
    /// <summary>
    /// Layer ids and visibility checks in every Create method read this list, so layers added or
    /// removed only take effect at the next Rebuild.
    /// </summary>
    private IReadOnlyList<DrawingLayer> layers = Array.Empty<DrawingLayer>();
    private DrawingScene scene = DrawingScene.Empty;

    /// <summary>
    /// Holds the scene from the last Rebuild or ApplyDirtyChanges, or DrawingScene.Empty before
    /// either has run.
    /// </summary>
    public DrawingScene Scene => scene;

    public DrawingScene Rebuild(
        IEnumerable<BuildingElement> elements,
        IReadOnlyList<DrawingLayer> drawingLayers,
        IEnumerable<Room>? rooms = null,
        IEnumerable<RoomLabelAnnotation>? roomLabels = null,
        IEnumerable<DimensionAnnotation>? dimensions = null,
        StructuralAnalysisResult? structuralAnalysisResult = null,
        bool useImperialElectricalAnnotationLengths = false,
        bool useImperialPlumbingAnnotationLengths = false)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(drawingLayers);
        // Materialised once so the sequence is enumerated a single time and the same wall array
        // goes to every wall and stud provider call.
        var elementCopy = elements.ToArray();
        var walls = elementCopy.OfType<Wall>().ToArray();
        useImperialElectricalAnnotations = useImperialElectricalAnnotationLengths;
        useImperialPlumbingAnnotations = useImperialPlumbingAnnotationLengths;
        layers = drawingLayers.ToArray();
        // Clearing first drops entries for elements left out of this call. Rooms, labels and
        // dimensions are written after elements, so an id shared with an element overwrites that
        // element's entry.
        primitivesByElement.Clear();
        foreach (var element in elementCopy)
        {
            primitivesByElement[element.Id] = CreatePrimitives(element, walls);
        }

        foreach (var room in rooms ?? Array.Empty<Room>())
        {
            // LayerId is only evaluated inside the loop, so a missing Rooms layer throws only when
            // at least one room is passed. The same holds for Room Labels below.
            primitivesByElement[room.Id] = [roomProvider.Create(room, LayerId("Rooms"))];
        }

        foreach (var label in roomLabels ?? Array.Empty<RoomLabelAnnotation>())
        {
            primitivesByElement[label.Id] = [roomLabelProvider.Create(label, LayerId("Room Labels"))];
        }

        // Dimensions go to the provider as one batch, and each returned primitive is filed under
        // the id of the dimension it carries. A null or empty set skips the call, so a missing
        // Dimensions layer is not an error then.
        var dimensionArray = dimensions?.ToArray() ?? [];
        if (dimensionArray.Length != 0)
        {
            foreach (var dimension in dimensionProvider.Create(dimensionArray, LayerId("Dimensions")))
            {
                primitivesByElement[dimension.Dimension.Id] = [dimension];
            }
        }

        // Unlike LayerId, a missing or hidden layer here does not throw; the overlay is just left
        // out.
        var structuralLayer = layers.FirstOrDefault(layer => string.Equals(layer.Name, "Structural Load Paths", StringComparison.OrdinalIgnoreCase));
        if (structuralAnalysisResult is not null && structuralLayer is not null && structuralLayer.IsVisible)
        {
            // The overlay has no element of its own, so it is filed under a name-derived id that
            // is the same on every call. Because the map is cleared above, leaving out the result
            // on a later Rebuild removes the overlay.
            primitivesByElement[StableOverlayGroupId("Structural Load Paths")] = structuralLoadPathProvider
                .Create(structuralAnalysisResult, elementCopy, structuralLayer.Id);
        }

        return RecreateScene();
    }

    /// <summary>
    /// Ids still in the document get fresh primitives built from the current element, and ids no
    /// longer in it lose their entry. The layer list and unit flags from the last Rebuild are
    /// reused.
    /// </summary>
    public DrawingScene ApplyDirtyChanges(BuildingModelDocument document, IEnumerable<DirtyElement> dirtyElements)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(dirtyElements);
        foreach (var dirty in dirtyElements)
        {
            if (document.Contains(dirty.ElementId))
            {
                // The wall list is re-read from the document for each dirty id, so every rebuilt
                // entry sees current wall state. Walls that are not listed keep primitives built
                // from the earlier wall state.
                primitivesByElement[dirty.ElementId] = CreatePrimitives(document.Get(dirty.ElementId), document.Elements.OfType<Wall>().ToArray());
            }
            else
            {
                primitivesByElement.Remove(dirty.ElementId);
            }
        }

        return RecreateScene();
    }

    private DrawingScene RecreateScene()
    {
        // Every call flattens the whole map into a new scene, so its cost follows the total number
        // of primitives, not the number of dirty ids.
        scene = new DrawingScene(layers, primitivesByElement.Values.SelectMany(primitives => primitives));
        return scene;
    }

    private IReadOnlyList<DrawingPrimitive> CreatePrimitives(
        BuildingElement element,
        IReadOnlyCollection<Wall>? walls = null)
    {
        // Door, Window and Archway choose their own layers, and any other opening kind falls back
        // to Windows. An unrecognised element type yields no primitives instead of an error.
        return element switch
        {
            Wall wall => CreateWallPrimitives(wall, walls),
            WallOpening opening => openingProvider.CreatePlanPrimitives(opening, LayerId(opening switch
            {
                Door => "Doors",
                Window => "Windows",
                Archway => "Archways",
                _ => "Windows",
            })),
            FloorElement floor => CreateFloorPrimitives(floor),
            RoofElement roof => CreateRoofPrimitives(roof),
            FoundationElement foundation => CreateFoundationPrimitives(foundation),
            VerticalConnectorElement connector => verticalConnectorProvider.Create(
                connector,
                LayerId("Vertical Connectors")),
            ElectricalElement electrical => CreateElectricalPrimitives(electrical),
            PlumbingElement plumbing => CreatePlumbingPrimitives(plumbing),
            HvacElement hvac => CreateHvacPrimitives(hvac),
            SymbolElement symbol => symbolProvider.Create(symbol, LayerId("Symbols")),
            CabinetElement cabinet => cabinetProvider.Create(cabinet, LayerId("Cabinets")),
            _ => Array.Empty<DrawingPrimitive>(),
        };
    }

    private IReadOnlyList<DrawingPrimitive> CreateElectricalPrimitives(ElectricalElement electrical)
    {
        // The Electrical layer is required, but the annotation layer is optional and skipped when
        // it is missing or hidden. The unit flag comes from the last Rebuild.
        var primitives = electricalProvider.Create(electrical, LayerId("Electrical")).ToList();
        var annotationLayer = layers.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, "Electrical Annotations", StringComparison.OrdinalIgnoreCase));
        if (annotationLayer is not null && annotationLayer.IsVisible)
        {
            primitives.Add(electricalAnnotationProvider.Create(
                electrical,
                annotationLayer.Id,
                useImperialElectricalAnnotations));
        }

        return primitives;
    }

    private IReadOnlyList<DrawingPrimitive> CreatePlumbingPrimitives(PlumbingElement plumbing)
    {
        // Each plumbing element names its own layer through PlumbingDrawingProvider.LayerName.
        // First throws if no such layer exists, unlike the optional lookups.
        var layer = layers.First(candidate => string.Equals(
            candidate.Name,
            PlumbingDrawingProvider.LayerName(plumbing),
            StringComparison.OrdinalIgnoreCase));
        var primitives = plumbingProvider.Create(plumbing, layer.Id).ToList();
        var annotationLayer = layers.FirstOrDefault(candidate => string.Equals(
            candidate.Name,
            "Plumbing Annotations",
            StringComparison.OrdinalIgnoreCase));
        // Annotations also need the element's own layer to be visible, so hiding that layer hides
        // its labels too. Electrical annotations have no such check.
        if (layer.IsVisible && annotationLayer is not null && annotationLayer.IsVisible)
        {
            primitives.Add(plumbingAnnotationProvider.Create(
                plumbing,
                annotationLayer.Id,
                useImperialPlumbingAnnotations));
        }

        return primitives;
    }

    private IReadOnlyList<DrawingPrimitive> CreateHvacPrimitives(HvacElement hvac)
    {
        // As with plumbing, the element picks its layer through HvacDrawingProvider.LayerName, and
        // that layer must exist.
        var layer = layers.First(candidate => string.Equals(
            candidate.Name,
            HvacDrawingProvider.LayerName(hvac),
            StringComparison.OrdinalIgnoreCase));
        return hvacProvider.Create(hvac, layer.Id);
    }

    private IReadOnlyList<DrawingPrimitive> CreateWallPrimitives(
        Wall wall,
        IReadOnlyCollection<Wall>? walls = null)
    {
        // The Walls layer is required, while stud overlays are added only when a visible Studs
        // layer exists. The same wall list goes to both providers.
        var primitives = wallProvider.CreateWithOpenings(wall, LayerId("Walls"), walls).ToList();
        var studLayer = layers.FirstOrDefault(layer => string.Equals(layer.Name, "Studs", StringComparison.OrdinalIgnoreCase));

        if (studLayer is not null && studLayer.IsVisible)
        {
            primitives.AddRange(studProvider.Create(wall, studLayer.Id, walls));
        }

        return primitives;
    }

    private IReadOnlyList<DrawingPrimitive> CreateFloorPrimitives(FloorElement floor)
    {
        var primitives = floorProvider.Create(floor, LayerId("Floors")).ToList();
        var framingLayer = layers.FirstOrDefault(candidate => string.Equals(candidate.Name, "Floor Joists", StringComparison.OrdinalIgnoreCase));
        if (framingLayer is not null && framingLayer.IsVisible)
        {
            primitives.AddRange(framingProvider.CreateFloorJoists(floor, framingLayer.Id));
        }

        return primitives;
    }

    private IReadOnlyList<DrawingPrimitive> CreateRoofPrimitives(RoofElement roof)
    {
        var primitives = roofProvider.Create(roof, LayerId("Roofs")).ToList();
        // Ceiling joists and rafters are checked separately, so either overlay can be shown
        // without the other.
        var ceilingLayer = layers.FirstOrDefault(candidate => string.Equals(candidate.Name, "Ceiling Joists", StringComparison.OrdinalIgnoreCase));
        if (ceilingLayer is not null && ceilingLayer.IsVisible)
        {
            primitives.AddRange(framingProvider.CreateCeilingJoists(roof, ceilingLayer.Id));
        }

        var rafterLayer = layers.FirstOrDefault(candidate => string.Equals(candidate.Name, "Roof Rafters", StringComparison.OrdinalIgnoreCase));
        if (rafterLayer is not null && rafterLayer.IsVisible)
        {
            primitives.AddRange(framingProvider.CreateRoofRafters(roof, rafterLayer.Id));
        }

        return primitives;
    }

    private IReadOnlyList<DrawingPrimitive> CreateFoundationPrimitives(FoundationElement foundation)
    {
        var primitives = foundationProvider.Create(foundation, LayerId("Foundations")).ToList();
        // Pier marks come from the same foundation provider as the outline but go on their own
        // optional layer.
        var pierLayer = layers.FirstOrDefault(candidate => string.Equals(candidate.Name, "Pier Locations", StringComparison.OrdinalIgnoreCase));
        if (pierLayer is not null && pierLayer.IsVisible)
        {
            primitives.AddRange(foundationProvider.CreatePierOverlay(foundation, pierLayer.Id));
        }

        return primitives;
    }

    /// <summary>
    /// The lookup is case-insensitive, and the first match wins. A missing name throws
    /// InvalidOperationException, which ends Rebuild or ApplyDirtyChanges before RecreateScene
    /// runs. Scene then keeps its old value, while the map may already be partly rebuilt.
    /// </summary>
    private Guid LayerId(string name)
    {
        var layer = layers.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
        return layer is not null
            ? layer.Id
            : throw new InvalidOperationException($"A drawing layer named '{name}' is required.");
    }

    /// <summary>
    /// Folds the name's UTF-8 bytes into 16 bytes by XOR, with byte 16 wrapping back onto byte 0.
    /// The same name therefore always yields the same Guid, across calls and processes.
    /// </summary>
    private static Guid StableOverlayGroupId(string name)
    {
        var bytes = new byte[16];
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        for (var index = 0; index < nameBytes.Length; index++)
        {
            bytes[index % bytes.Length] ^= nameBytes[index];
        }

        // These lines set the version nibble to 4 and the variant bits to the RFC 4122 pattern, so
        // the value has the shape of a standard random Guid.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }
}
