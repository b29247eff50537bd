/*
 * Each command keeps its arguments in readonly fields and applies them to the document in its
 * ExecuteCore override. Most commands pass straight through to one document, element or
 * editing-service method, along with a modifiedBy string. Level deletion and bulk assignment move
 * elements with AssignElementToLevel before anything else changes. The add commands insert the
 * element before assigning its level. The electrical and HVAC add commands then write the reverse
 * side of each connection whose target already exists. Rehosting checks the device against the new
 * wall, removes the old host links, then writes a dependency, connections on both sides and
 * rebuilt geometry.
 */
using System.Linq;
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Executes a small delegate against the model. Useful for simple transactions.
/// </summary>
public sealed class DelegateModelCommand : ModelCommand
{
    /// <summary>
    /// Work to run against the command's document. It receives Document when the command executes,
    /// not when it is constructed.
    /// </summary>
    private readonly System.Action<BuildingModelDocument> execute;

    /// <summary>Initializes a delegate command against a document.</summary>
    public DelegateModelCommand(
        BuildingModelDocument document,
        string name,
        System.Action<BuildingModelDocument> execute) : base(document, name)
    {
        this.execute = execute;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() => execute(Document);
}

/// <summary>
/// Adds a complete building level value to a document.
/// </summary>
public sealed class AddBuildingLevelCommand : ModelCommand
{
    /// <summary>
    /// Complete level value handed to Document.AddLevel when the command executes.
    /// </summary>
    private readonly BuildingLevel level;

    /// <summary>Initializes a level addition.</summary>
    public AddBuildingLevelCommand(BuildingModelDocument document, BuildingLevel level) : base(document, "Add building level")
    {
        this.level = level;
    }

    protected override void ExecuteCore() => Document.AddLevel(level);
}

/// <summary>
/// Replaces an existing building level value by stable identifier.
/// </summary>
public sealed class UpdateBuildingLevelCommand : ModelCommand
{
    /// <summary>
    /// Replacement value. ReplaceLevel receives only this value, so its own identifier selects
    /// which level is replaced.
    /// </summary>
    private readonly BuildingLevel level;

    /// <summary>Initializes a level update.</summary>
    public UpdateBuildingLevelCommand(BuildingModelDocument document, BuildingLevel level) : base(document, "Edit building level")
    {
        this.level = level;
    }

    protected override void ExecuteCore() => Document.ReplaceLevel(level);
}

/// <summary>
/// Deletes an empty building level, or reassigns occupied contents first.
/// </summary>
public sealed class DeleteBuildingLevelCommand : ModelCommand
{
    private readonly System.Guid levelId;
    /// <summary>
    /// Destination for elements on the deleted level. Null means the level must be empty, and a
    /// value equal to levelId is rejected in ExecuteCore.
    /// </summary>
    private readonly System.Guid? reassignToLevelId;
    /// <summary>
    /// Recorded as the modifier on every element reassigned away from the deleted level.
    /// </summary>
    private readonly string modifiedBy;

    /// <summary>Initializes a level deletion.</summary>
    public DeleteBuildingLevelCommand(
        BuildingModelDocument document,
        System.Guid levelId,
        System.Guid? reassignToLevelId,
        string modifiedBy) : base(document, "Delete building level")
    {
        this.levelId = levelId;
        this.reassignToLevelId = reassignToLevelId;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore()
    {
        // ToArray takes a snapshot, so the reassignment loop does not enumerate Document.Elements
        // while element levels are changing. For an empty level the snapshot is a zero-length
        // array.
        var occupants = Document.Elements.Where(element => element.LevelId == levelId).ToArray();
        // Example: three elements on the level and a null reassignToLevelId throws here before
        // anything changes. Zero elements and null go straight on to DeleteLevel.
        if (occupants.Length > 0 && !reassignToLevelId.HasValue)
            throw new System.InvalidOperationException(
                "An occupied level requires an explicit reassignment level before deletion.");
        // A nullable Guid compared with a Guid is false when the nullable is empty. So this
        // rejects only an explicit self-reassignment, and it does so even when the level has no
        // occupants.
        if (reassignToLevelId == levelId)
            throw new System.InvalidOperationException(
                "Elements cannot be reassigned to the level being deleted.");
        // Each occupant is moved before DeleteLevel runs, so no element is still assigned to the
        // level when it is removed. With no occupants the loop does nothing.
        if (reassignToLevelId.HasValue)
        {
            var destination = reassignToLevelId.Value;
            foreach (var occupant in occupants)
                Document.AssignElementToLevel(occupant.Id, destination, modifiedBy);
        }

        // Reached only after every check passes and every occupant has been reassigned. If one
        // assignment throws midway, the level is not deleted, but earlier occupants have already
        // moved in this execution.
        Document.DeleteLevel(levelId);
    }
}

/// <summary>
/// Assigns arbitrary building elements to an existing level as one undoable unit.
/// </summary>
public sealed class AssignElementsToLevelCommand : ModelCommand
{
    private readonly System.Guid levelId;
    private readonly string modifiedBy;
    /// <summary>
    /// Distinct identifiers captured at construction. The caller's sequence is read once, and later
    /// changes to it have no effect on the command.
    /// </summary>
    private readonly System.Guid[] ids;

    /// <summary>Initializes a bulk element reassignment.</summary>
    public AssignElementsToLevelCommand(
        BuildingModelDocument document,
        System.Collections.Generic.IEnumerable<System.Guid> elementIds,
        System.Guid levelId,
        string modifiedBy) : base(document, "Assign elements to building level")
    {
        this.levelId = levelId;
        this.modifiedBy = modifiedBy;
        // A null sequence throws here. Duplicates collapse, so {A, B, A} becomes [A, B] and A is
        // assigned only once.
        ids = elementIds?.Distinct().ToArray() ??
            throw new System.ArgumentNullException(nameof(elementIds));
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // An empty selection is rejected when the command runs, not when it is built. An empty
        // input therefore constructs fine but fails on execution.
        if (ids.Length == 0)
            throw new System.InvalidOperationException("Select at least one element to reassign.");

        // Assignments run in order of first appearance in the input. If one id fails, earlier ids
        // in the array are already reassigned within this execution.
        foreach (var id in ids)
            Document.AssignElementToLevel(id, levelId, modifiedBy);
    }
}

/// <summary>
/// Duplicates all supported elements between two levels as one undo transaction.
/// </summary>
public sealed class DuplicateBuildingLevelCommand : ModelCommand
{
    /// <summary>
    /// Performs the actual copy. The command only forwards its own fields and the document to
    /// Duplicate.
    /// </summary>
    private readonly BuildingLevelDuplicationService duplicationService;
    private readonly System.Guid sourceLevelId;
    private readonly BuildingLevel destinationLevel;
    /// <summary>
    /// Passed through unchanged. What happens to elements already on the destination level is
    /// decided inside the duplication service.
    /// </summary>
    private readonly bool replaceDestinationContents;
    private readonly string modifiedBy;

    /// <summary>Initializes a level duplication.</summary>
    public DuplicateBuildingLevelCommand(
        BuildingModelDocument document,
        BuildingLevelDuplicationService duplicationService,
        System.Guid sourceLevelId,
        BuildingLevel destinationLevel,
        bool replaceDestinationContents,
        string modifiedBy) : base(document, "Duplicate building level")
    {
        this.duplicationService = duplicationService;
        this.sourceLevelId = sourceLevelId;
        this.destinationLevel = destinationLevel;
        this.replaceDestinationContents = replaceDestinationContents;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() => duplicationService.Duplicate(
        Document,
        sourceLevelId,
        destinationLevel,
        replaceDestinationContents,
        modifiedBy);
}

/// <summary>
/// Adds a building element to a document.
/// </summary>
public sealed class AddElementCommand : ModelCommand
{
    private readonly BuildingElement element;
    /// <summary>
    /// Optional level. When null, the element is added with no level assignment at all.
    /// </summary>
    private readonly System.Guid? levelId;
    private readonly string modifiedBy;

    /// <summary>Initializes an add-element command.</summary>
    public AddElementCommand(BuildingModelDocument document, BuildingElement element, System.Guid? levelId, string modifiedBy) : base(document, "Add element")
    {
        this.element = element;
        this.levelId = levelId;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore()
    {
        // Added first, so that the level assignment refers to an element that is already in the
        // document.
        Document.Add(element);
        if (levelId.HasValue)
            Document.AssignElementToLevel(element.Id, levelId.Value, modifiedBy);
    }
}

/// <summary>
/// Deletes a building element.
/// </summary>
public sealed class DeleteElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly string modifiedBy;

    /// <summary>Initializes a delete-element command.</summary>
    public DeleteElementCommand(BuildingModelDocument document, System.Guid elementId, string modifiedBy) : base(document, "Delete element")
    {
        this.elementId = elementId;
        this.modifiedBy = modifiedBy;
    }

    /// <summary>
    /// Delete accepts any element type. The electrical and plumbing delete commands below run a
    /// type check before making this same call.
    /// </summary>
    protected override void ExecuteCore() => Document.Delete(elementId, modifiedBy);
}

/// <summary>
/// Moves a wall center line.
/// </summary>
public sealed class MoveWallCommand : ModelCommand
{
    /// <summary>
    /// Wall moves and stretches go through this service. ExecuteCore gives it the wall id, the edit
    /// values and the modifier, but not Document.
    /// </summary>
    private readonly WallEditingService wallEditingService;
    private readonly System.Guid wallId;
    /// <summary>
    /// Planar offset applied to the wall's center line by the service.
    /// </summary>
    private readonly Vector2D displacement;
    private readonly string modifiedBy;

    /// <summary>Initializes a move-wall command.</summary>
    /// <param name="wallEditingService">Wall editing service.</param>
    /// <param name="document">Target document.</param>
    /// <param name="wallId">Wall identifier.</param>
    /// <param name="displacement">Planar displacement.</param>
    /// <param name="modifiedBy">User or service identifier.</param>
    public MoveWallCommand(WallEditingService wallEditingService, BuildingModelDocument document, System.Guid wallId, Vector2D displacement, string modifiedBy) : base(document, "Move wall")
    {
        this.wallEditingService = wallEditingService;
        this.wallId = wallId;
        this.displacement = displacement;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore() => wallEditingService.Move(wallId, displacement, modifiedBy);
}

/// <summary>
/// Stretches an endpoint of a wall center line.
/// </summary>
public sealed class StretchWallCommand : ModelCommand
{
    private readonly WallEditingService wallEditingService;
    private readonly System.Guid wallId;
    /// <summary>
    /// Selects which end of the center line the stretch moves to point.
    /// </summary>
    private readonly WallEnd wallEnd;
    private readonly Point2D point;
    private readonly string modifiedBy;

    /// <summary>Initializes a stretch-wall command.</summary>
    public StretchWallCommand(WallEditingService wallEditingService, BuildingModelDocument document, System.Guid wallId, WallEnd wallEnd, Point2D point, string modifiedBy) : base(document, "Stretch wall")
    {
        this.wallEditingService = wallEditingService;
        this.wallId = wallId;
        this.wallEnd = wallEnd;
        this.point = point;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore() => wallEditingService.Stretch(wallId, wallEnd, point, modifiedBy);
}

/// <summary>
/// Replaces an editable element's planar geometry.
/// </summary>
public sealed class ReplaceElementGeometryCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Complete replacement geometry. It is handed to the element as is, and the command does no
    /// shape or type check of its own.
    /// </summary>
    private readonly TordaVel.Geometry.IGeometry geometry;
    private readonly string modifiedBy;

    /// <summary>Initializes an element-geometry edit.</summary>
    public ReplaceElementGeometryCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        TordaVel.Geometry.IGeometry geometry,
        string modifiedBy) : base(document, "Edit drawing geometry")
    {
        this.elementId = elementId;
        this.geometry = geometry;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() =>
        Document.Get(elementId).ReplaceGeometry(geometry, modifiedBy);
}

/// <summary>
/// Renames a building element.
/// </summary>
public sealed class RenameElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly string name;
    private readonly string modifiedBy;

    /// <summary>Initializes a rename command.</summary>
    public RenameElementCommand(BuildingModelDocument document, System.Guid elementId, string name, string modifiedBy) : base(document, "Rename element")
    {
        this.elementId = elementId;
        this.name = name;
        this.modifiedBy = modifiedBy;
    }

    /// <summary>
    /// The element is looked up when the command runs, so the id must still be in the document at
    /// execution time, not only at construction.
    /// </summary>
    protected override void ExecuteCore() => Document.Get(elementId).Rename(name, modifiedBy);
}

/// <summary>
/// Sets a custom property on a building element.
/// </summary>
public sealed class SetElementCustomPropertyCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Whole property value passed to the element in a single SetCustomProperty call.
    /// </summary>
    private readonly CustomProperty property;
    private readonly string modifiedBy;

    /// <summary>Initializes a set-custom-property command.</summary>
    public SetElementCustomPropertyCommand(BuildingModelDocument document, System.Guid elementId, CustomProperty property, string modifiedBy) : base(document, "Edit property")
    {
        this.elementId = elementId;
        this.property = property;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore() => Document.Get(elementId).SetCustomProperty(property, modifiedBy);
}

/// <summary>
/// Removes a custom property from a building element.
/// </summary>
public sealed class RemoveElementCustomPropertyCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// The property to remove is identified by name alone.
    /// </summary>
    private readonly string propertyName;
    private readonly string modifiedBy;

    /// <summary>Initializes a remove-custom-property command.</summary>
    public RemoveElementCustomPropertyCommand(BuildingModelDocument document, System.Guid elementId, string propertyName, string modifiedBy) : base(document, "Remove property")
    {
        this.elementId = elementId;
        this.propertyName = propertyName;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore() => Document.Get(elementId).RemoveCustomProperty(propertyName, modifiedBy);
}

/// <summary>
/// Replaces an element's construction assembly.
/// </summary>
public sealed class ReplaceElementAssemblyCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// The construction assembly is replaced wholesale with this value through ReplaceConstruction.
    /// </summary>
    private readonly ConstructionAssembly assembly;
    private readonly string modifiedBy;

    /// <summary>Initializes a replace-construction-assembly command.</summary>
    public ReplaceElementAssemblyCommand(BuildingModelDocument document, System.Guid elementId, ConstructionAssembly assembly, string modifiedBy) : base(document, "Change assembly")
    {
        this.elementId = elementId;
        this.assembly = assembly;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore() => Document.Get(elementId).ReplaceConstruction(assembly, modifiedBy);
}

/// <summary>
/// Replaces an element's cost data.
/// </summary>
public sealed class UpdateElementCostCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Whole cost record passed to UpdateCost in one call, replacing the element's cost data.
    /// </summary>
    private readonly CostData cost;
    private readonly string modifiedBy;

    /// <summary>Initializes a cost edit.</summary>
    public UpdateElementCostCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        CostData cost,
        string modifiedBy) : base(document, "Change cost")
    {
        this.elementId = elementId;
        this.cost = cost;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() =>
        Document.Get(elementId).UpdateCost(cost, modifiedBy);
}

/// <summary>
/// Moves a generic planar building element.
/// </summary>
public sealed class MovePlanarElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Offset for the whole element through PlanarBuildingElement.Move.
    /// Get&lt;PlanarBuildingElement&gt; limits the command to that element type.
    /// </summary>
    private readonly Vector2D displacement;
    private readonly string modifiedBy;

    /// <summary>Initializes a generic planar move.</summary>
    public MovePlanarElementCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        Vector2D displacement,
        string modifiedBy) : base(document, "Move planar element")
    {
        this.elementId = elementId;
        this.displacement = displacement;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() => Document.Get<PlanarBuildingElement>(elementId)
        .Move(displacement, modifiedBy);
}

/// <summary>
/// Moves one vertex of a planar element's footprint.
/// </summary>
public sealed class MovePlanarVertexCommand : ModelCommand
{
    /// <summary>
    /// Computes new polygons from an existing footprint. The element changes only when the result
    /// is passed to ReplaceFootprint.
    /// </summary>
    private readonly PolygonEditingService editingService;
    private readonly System.Guid elementId;
    /// <summary>
    /// Position in the vertex list of the footprint as it is when the command runs. Range handling
    /// is left to MoveVertex.
    /// </summary>
    private readonly int vertexIndex;
    private readonly Point2D target;
    private readonly string modifiedBy;

    /// <summary>Initializes a polygon-vertex move.</summary>
    public MovePlanarVertexCommand(
        BuildingModelDocument document,
        PolygonEditingService editingService,
        System.Guid elementId,
        int vertexIndex,
        Point2D target,
        string modifiedBy) : base(document, "Move footprint vertex")
    {
        this.editingService = editingService;
        this.elementId = elementId;
        this.vertexIndex = vertexIndex;
        this.target = target;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // The footprint is read at execution time, so vertexIndex refers to the vertex order
        // current when the command runs.
        var element = Document.Get<PlanarBuildingElement>(elementId);
        // MoveVertex returns a new polygon. That polygon then replaces the footprint in one
        // ReplaceFootprint call, together with the modifier.
        element.ReplaceFootprint(editingService.MoveVertex(
            element.Footprint,
            vertexIndex,
            target), modifiedBy);
    }
}

/// <summary>
/// Inserts a footprint vertex on an existing polygon edge.
/// </summary>
public sealed class InsertPlanarVertexCommand : ModelCommand
{
    private readonly PolygonEditingService editingService;
    private readonly System.Guid elementId;
    /// <summary>
    /// Index of the edge that receives the new vertex. The target field gives the vertex position.
    /// </summary>
    private readonly int edgeIndex;
    private readonly Point2D target;
    private readonly string modifiedBy;

    /// <summary>Initializes a polygon-vertex insertion.</summary>
    public InsertPlanarVertexCommand(
        BuildingModelDocument document,
        PolygonEditingService editingService,
        System.Guid elementId,
        int edgeIndex,
        Point2D target,
        string modifiedBy) : base(document, "Insert footprint vertex")
    {
        this.editingService = editingService;
        this.elementId = elementId;
        this.edgeIndex = edgeIndex;
        this.target = target;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // Same read, compute and replace sequence as the vertex move: InsertVertex takes the
        // current footprint, and its result goes through ReplaceFootprint.
        var element = Document.Get<PlanarBuildingElement>(elementId);
        element.ReplaceFootprint(editingService.InsertVertex(
            element.Footprint, edgeIndex, target), modifiedBy);
    }
}

/// <summary>
/// Removes a vertex from a planar element's footprint.
/// </summary>
public sealed class RemovePlanarVertexCommand : ModelCommand
{
    private readonly PolygonEditingService editingService;
    private readonly System.Guid elementId;
    /// <summary>
    /// Index, in the footprint at execution time, of the vertex to drop.
    /// </summary>
    private readonly int vertexIndex;
    private readonly string modifiedBy;

    /// <summary>Initializes a polygon-vertex removal.</summary>
    public RemovePlanarVertexCommand(
        BuildingModelDocument document,
        PolygonEditingService editingService,
        System.Guid elementId,
        int vertexIndex,
        string modifiedBy) : base(document, "Remove footprint vertex")
    {
        this.editingService = editingService;
        this.elementId = elementId;
        this.vertexIndex = vertexIndex;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // RemoveVertex builds the reduced polygon from the current footprint, and ReplaceFootprint
        // stores it as one element change.
        var element = Document.Get<PlanarBuildingElement>(elementId);
        element.ReplaceFootprint(editingService.RemoveVertex(
            element.Footprint, vertexIndex), modifiedBy);
    }
}

/// <summary>
/// Edits a planar element's elevation and vertical extent.
/// </summary>
public sealed class ResizePlanarElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Base elevation and height are applied together by ResizeVerticalExtent, so both change in
    /// one element call.
    /// </summary>
    private readonly double baseElevationMeters;
    private readonly double heightMeters;
    private readonly string modifiedBy;

    /// <summary>Initializes a planar vertical-extent edit.</summary>
    public ResizePlanarElementCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        double baseElevationMeters,
        double heightMeters,
        string modifiedBy) : base(document, "Resize planar element")
    {
        this.elementId = elementId;
        this.baseElevationMeters = baseElevationMeters;
        this.heightMeters = heightMeters;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() => Document.Get<PlanarBuildingElement>(elementId)
        .ResizeVerticalExtent(baseElevationMeters, heightMeters, modifiedBy);
}

/// <summary>
/// Regenerates a host-derived planar footprint.
/// </summary>
public sealed class RegeneratePlanarFootprintCommand : ModelCommand
{
    /// <summary>
    /// Holds the host-relationship logic. This command and the detach command below only forward
    /// the element id and modifier to it.
    /// </summary>
    private readonly PlanarHostRelationshipService relationshipService;
    private readonly System.Guid elementId;
    private readonly string modifiedBy;

    /// <summary>Initializes a host-footprint regeneration.</summary>
    public RegeneratePlanarFootprintCommand(
        BuildingModelDocument document,
        PlanarHostRelationshipService relationshipService,
        System.Guid elementId,
        string modifiedBy) : base(document, "Regenerate footprint")
    {
        this.relationshipService = relationshipService;
        this.elementId = elementId;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() =>
        relationshipService.Regenerate(elementId, modifiedBy);
}

/// <summary>
/// Detaches a planar element from its host.
/// </summary>
public sealed class DetachPlanarFootprintCommand : ModelCommand
{
    private readonly PlanarHostRelationshipService relationshipService;
    private readonly System.Guid elementId;
    private readonly string modifiedBy;

    /// <summary>Initializes a host detachment.</summary>
    public DetachPlanarFootprintCommand(
        BuildingModelDocument document,
        PlanarHostRelationshipService relationshipService,
        System.Guid elementId,
        string modifiedBy) : base(document, "Detach footprint")
    {
        this.relationshipService = relationshipService;
        this.elementId = elementId;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() =>
        relationshipService.Detach(elementId, modifiedBy);
}

/// <summary>
/// Adds an electrical element as one undoable transaction.
/// </summary>
public sealed class AddElectricalElementCommand : ModelCommand
{
    private readonly ElectricalElement element;
    private readonly string modifiedBy;
    /// <summary>
    /// Optional level. Null skips level assignment and goes straight to the connection pass.
    /// </summary>
    private readonly System.Guid? levelId;

    /// <summary>Initializes an electrical element addition.</summary>
    public AddElectricalElementCommand(
        BuildingModelDocument document,
        ElectricalElement element,
        string modifiedBy,
        System.Guid? levelId = null) : base(document, "Add electrical element")
    {
        this.element = element;
        this.modifiedBy = modifiedBy;
        this.levelId = levelId;
    }

    protected override void ExecuteCore()
    {
        // Added first, so the level assignment and the reverse connections below refer to an
        // element already in the document.
        Document.Add(element);
        if (levelId.HasValue)
            Document.AssignElementToLevel(element.Id, levelId.Value, modifiedBy);

        // A forward-declared electrical wire may be drawn while its target symbol
        // does not exist yet. When that symbol is later placed, immediately add
        // the reciprocal relationship so the symbol does not remain orphaned.
        foreach (var existingConnection in element.ConnectedElements)
        {
            // Targets not present in the document are skipped, leaving only the one-sided
            // connection held by the new element.
            if (!Document.Contains(existingConnection.TargetElementId)) continue;
            var target = Document.Get(existingConnection.TargetElementId);
            // Any connection from the target back to the new element counts, whatever its kind or
            // ports, so an existing reverse link prevents a second one.
            var alreadyConnected = target.ConnectedElements.Any(existing =>
                existing.TargetElementId == element.Id);
            // The reverse link keeps the kind but swaps the ports: it is built from RemotePort
            // then LocalPort, the reverse of the new element's own connection. Example: a
            // connection with local port A and remote port B gives the target a link with B and A.
            if (!alreadyConnected)
                target.Connect(new ElementConnection(
                    element.Id,
                    existingConnection.Kind,
                    existingConnection.RemotePort,
                    existingConnection.LocalPort), modifiedBy);
        }
    }
}

/// <summary>
/// Removes an electrical element.
/// </summary>
public sealed class DeleteElectricalElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly string modifiedBy;

    /// <summary>Initializes an electrical-element deletion.</summary>
    public DeleteElectricalElementCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        string modifiedBy) : base(document, "Delete electrical element")
    {
        this.elementId = elementId;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // The type is checked first, so an id that is not electrical throws instead of being
        // deleted through this command.
        if (Document.Get(elementId) is not ElectricalElement)
            throw new System.InvalidOperationException(
                "The selected element is not electrical.");
        Document.Delete(elementId, modifiedBy);
    }
}

/// <summary>
/// Moves a wire or device.
/// </summary>
public sealed class MoveElectricalElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly Vector2D displacement;
    private readonly string modifiedBy;

    /// <summary>Initializes an electrical-element move.</summary>
    public MoveElectricalElementCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        Vector2D displacement,
        string modifiedBy) : base(document, "Move electrical element")
    {
        this.elementId = elementId;
        this.displacement = displacement;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // Dispatch on runtime type. Wires and devices each have their own Move, and any other
        // element, including other ElectricalElement subtypes, reaches default and throws.
        switch (Document.Get(elementId))
        {
            case ElectricalWire wire:
                wire.Move(displacement, modifiedBy);
                break;
            case ElectricalDevice device:
                device.Move(displacement, modifiedBy);
                break;
            default:
                throw new System.InvalidOperationException(
                    "The selected element is not electrical.");
        }
    }
}

/// <summary>
/// Resizes an electrical device as one undoable transaction.
/// </summary>
public sealed class ResizeElectricalDeviceCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Width, depth and height are passed straight to Resize. The command applies no range check of
    /// its own.
    /// </summary>
    private readonly double widthMeters;
    private readonly double depthMeters;
    private readonly double heightMeters;
    private readonly string modifiedBy;

    /// <summary>Initializes an electrical-device resize command.</summary>
    public ResizeElectricalDeviceCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        double widthMeters,
        double depthMeters,
        double heightMeters,
        string modifiedBy) : base(document, "Resize electrical device")
    {
        this.elementId = elementId;
        this.widthMeters = widthMeters;
        this.depthMeters = depthMeters;
        this.heightMeters = heightMeters;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() => Document.Get<ElectricalDevice>(elementId)
        .Resize(widthMeters, depthMeters, heightMeters, modifiedBy);
}

/// <summary>
/// Updates electrical circuit data and display color as one transaction.
/// </summary>
public sealed class UpdateElectricalPropertiesCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Circuit data and display color are applied together in one UpdateElectricalProperties call
    /// on any ElectricalElement.
    /// </summary>
    private readonly ElectricalCircuitData circuit;
    private readonly ElectricalDisplayColor displayColor;
    private readonly string modifiedBy;

    /// <summary>Initializes an electrical-property update.</summary>
    public UpdateElectricalPropertiesCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        ElectricalCircuitData circuit,
        ElectricalDisplayColor displayColor,
        string modifiedBy) : base(document, "Edit electrical properties")
    {
        this.elementId = elementId;
        this.circuit = circuit;
        this.displayColor = displayColor;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore() => Document.Get<ElectricalElement>(elementId)
        .UpdateElectricalProperties(circuit, displayColor, modifiedBy);
}

/// <summary>
/// Moves a device onto another wall and rebuilds its derived host geometry.
/// </summary>
public sealed class RehostElectricalDeviceCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly System.Guid hostWallId;
    /// <summary>
    /// Position of the device's center along the new wall's center line, measured from its start.
    /// It is checked against the device width in ExecuteCore.
    /// </summary>
    private readonly double distanceFromWallStartMeters;
    private readonly string modifiedBy;

    /// <summary>Initializes an electrical-device host change.</summary>
    public RehostElectricalDeviceCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        System.Guid hostWallId,
        double distanceFromWallStartMeters,
        string modifiedBy) : base(document, "Change electrical host")
    {
        this.elementId = elementId;
        this.hostWallId = hostWallId;
        this.distanceFromWallStartMeters = distanceFromWallStartMeters;
        this.modifiedBy = modifiedBy;
    }

    /// <inheritdoc />
    protected override void ExecuteCore()
    {
        // All checks run before any change, so a failed check leaves the device, its old host and
        // the new wall untouched.
        var device = Document.Get<ElectricalDevice>(elementId);
        // Kinds other than the three listed are rejected before the new wall is even looked up.
        if (device.Kind != ElectricalElementKind.Outlet &&
            device.Kind != ElectricalElementKind.LightSwitch &&
            device.Kind != ElectricalElementKind.BreakerPanel)
            throw new System.InvalidOperationException(
                "Only outlets and breaker panels can be hosted by walls.");

        var wall = Document.Get<Wall>(hostWallId);
        // The device width is split evenly around its center. Example: a wall length of 4 and a
        // width of 0.2 give halfWidth 0.1, so distances from 0.1 to 3.9 fit. A distance of 0.05
        // gives -0.05 at the near edge and throws.
        var halfWidth = device.Placement.WidthMeters / 2;
        // The 1e-9 tolerance lets a device that ends exactly at either wall end pass despite
        // floating-point rounding.
        if (distanceFromWallStartMeters - halfWidth < -1e-9 ||
            distanceFromWallStartMeters + halfWidth > wall.Length + 1e-9)
            throw new System.InvalidOperationException(
                "The electrical device does not fit within the new host wall.");
        // The device top is mounting height plus device height. Example: 1.2 + 0.1 = 1.3, which
        // must not exceed wall.Height by more than the same tolerance.
        if (device.Placement.MountingHeightMeters + device.Placement.HeightMeters >
            wall.Height + 1e-9)
            throw new System.InvalidOperationException(
                "The electrical device exceeds the new host wall height.");

        // Old host links are removed before the new ones are written. Rehosting onto the same wall
        // also goes through this removal and then adds the links again.
        var oldHost = device.Placement.HostWallId;
        if (oldHost.HasValue)
        {
            var previousHost = oldHost.Value;
            device.RemoveDependency(previousHost, modifiedBy);
            device.Disconnect(previousHost, modifiedBy);
            // The old wall may already be gone from the document. In that case only the device
            // side of the link is cleaned up.
            if (Document.Contains(previousHost))
                Document.Get(previousHost).Disconnect(device.Id, modifiedBy);
        }

        // Normalized so that multiplying by the distance gives a point that far along the line.
        // Example: a center line from (0,0) to (0,4) gives direction (0,1), and distance 1.5 gives
        // point (0,1.5) with rotation atan2(1,0) = 90 degrees.
        var direction = wall.Geometry.CenterLine.Direction.Normalize();
        var point = wall.Geometry.CenterLine.Start + direction * distanceFromWallStartMeters;
        // Rotation in degrees follows the new wall's direction, whatever rotation the device had
        // before.
        var rotation = System.Math.Atan2(direction.Y, direction.X) * 180.0 / System.Math.PI;
        // Width, height, mounting height and depth carry over from the current placement. Only
        // rotation, host wall and distance take new values.
        var placement = new ElectricalPlacementData(
            device.Placement.WidthMeters,
            device.Placement.HeightMeters,
            device.Placement.MountingHeightMeters,
            rotation,
            wall.Id,
            null,
            device.Placement.DepthMeters,
            distanceFromWallStartMeters);
        // Geometry is derived from the placement just built, so the two agree when they are stored
        // together.
        var geometry = new ElectricalDeviceGeometry(
            point,
            placement.WidthMeters,
            placement.DepthMeters,
            placement.MountingHeightMeters,
            placement.HeightMeters,
            rotation);

        // A required HostedBy dependency ties the device to the new wall.
        device.AddDependency(
            new ElementDependency(wall.Id, DependencyKind.HostedBy, propagateChanges: true),
            modifiedBy);
        // Connections are written on both sides with mirrored ports. The device uses Mount toward
        // the wall's Face, and the wall uses Face toward the device's Mount.
        device.Connect(new ElementConnection(
            wall.Id, ConnectionKind.HostedBy, "Mount", "Face"), modifiedBy);
        wall.Connect(new ElementConnection(
            device.Id, ConnectionKind.HostedBy, "Face", "Mount"), modifiedBy);
        // Geometry and placement are replaced last, after every check and every host link is in
        // place.
        device.ReplaceDeviceGeometry(geometry, placement, modifiedBy);
    }
}

/// <summary>
/// Removes a plumbing element.
/// </summary>
public sealed class DeletePlumbingElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly string modifiedBy;

    public DeletePlumbingElementCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        string modifiedBy) : base(document, "Delete plumbing element")
    {
        this.elementId = elementId;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore()
    {
        // Same type guard as the electrical delete, applied to PlumbingElement before the shared
        // Delete call.
        if (Document.Get(elementId) is not PlumbingElement)
            throw new System.InvalidOperationException(
                "The selected element is not plumbing.");
        Document.Delete(elementId, modifiedBy);
    }
}

/// <summary>
/// Moves a pipe or fixture.
/// </summary>
public sealed class MovePlumbingElementCommand : ModelCommand
{
    private readonly System.Guid elementId;
    private readonly Vector2D displacement;
    private readonly string modifiedBy;

    public MovePlumbingElementCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        Vector2D displacement,
        string modifiedBy) : base(document, "Move plumbing element")
    {
        this.elementId = elementId;
        this.displacement = displacement;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore()
    {
        // A fresh editing service is created for each execution. It is given the document and the
        // element id rather than the element itself.
        var editing = new PlumbingNetworkEditingService();
        // Pipes and fixtures move through separate service methods. Any other runtime type reaches
        // default and throws.
        switch (Document.Get(elementId))
        {
            case PlumbingPipe pipe:
                editing.MovePipe(Document, pipe.Id, displacement, modifiedBy);
                break;
            case PlumbingFixture fixture:
                editing.MoveFixture(Document, fixture.Id, displacement, modifiedBy);
                break;
            default:
                throw new System.InvalidOperationException(
                    "The selected element is not plumbing.");
        }
    }
}

/// <summary>
/// Resizes a fixture symbol as one undoable operation.
/// </summary>
public sealed class ResizePlumbingFixtureCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Width, depth and height are handed to the fixture geometry's Resize together.
    /// </summary>
    private readonly double widthMeters;
    private readonly double depthMeters;
    private readonly double heightMeters;
    private readonly string modifiedBy;

    public ResizePlumbingFixtureCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        double widthMeters,
        double depthMeters,
        double heightMeters,
        string modifiedBy) : base(document, "Resize plumbing fixture")
    {
        this.elementId = elementId;
        this.widthMeters = widthMeters;
        this.depthMeters = depthMeters;
        this.heightMeters = heightMeters;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore()
    {
        var fixture = Document.Get<PlumbingFixture>(elementId);
        // Resize produces new geometry from the current geometry. The result is stored through the
        // service's ReplaceFixtureGeometry, not by setting it on the fixture directly.
        var geometry = fixture.Geometry.Resize(widthMeters, depthMeters, heightMeters);
        new PlumbingNetworkEditingService().ReplaceFixtureGeometry(
            Document, elementId, geometry, modifiedBy);
    }
}

/// <summary>
/// Updates plumbing system metadata as one undoable operation.
/// </summary>
public sealed class UpdatePlumbingSystemCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Whole system record for a pipe, applied by UpdateSystem in one call.
    /// </summary>
    private readonly PlumbingSystemData system;
    private readonly string modifiedBy;

    public UpdatePlumbingSystemCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        PlumbingSystemData system,
        string modifiedBy) : base(document, "Edit plumbing system")
    {
        this.elementId = elementId;
        this.system = system;
        this.modifiedBy = modifiedBy;
    }

    /// <summary>
    /// Get&lt;PlumbingPipe&gt; limits system edits to pipes. Fixture metadata goes to
    /// PlumbingFixture in the next command.
    /// </summary>
    protected override void ExecuteCore() => Document.Get<PlumbingPipe>(elementId)
        .UpdateSystem(system, modifiedBy);
}

/// <summary>
/// Updates fixture metadata as one undoable operation.
/// </summary>
public sealed class UpdatePlumbingFixtureCommand : ModelCommand
{
    private readonly System.Guid elementId;
    /// <summary>
    /// Whole fixture record, applied by UpdateFixture in one call.
    /// </summary>
    private readonly PlumbingFixtureData fixture;
    private readonly string modifiedBy;

    public UpdatePlumbingFixtureCommand(
        BuildingModelDocument document,
        System.Guid elementId,
        PlumbingFixtureData fixture,
        string modifiedBy) : base(document, "Edit plumbing fixture")
    {
        this.elementId = elementId;
        this.fixture = fixture;
        this.modifiedBy = modifiedBy;
    }

    protected override void ExecuteCore() => Document.Get<PlumbingFixture>(elementId)
        .UpdateFixture(fixture, modifiedBy);
}

/// <summary>
/// Adds an HVAC element as one undoable transaction.
/// </summary>
public sealed class AddHvacElementCommand : ModelCommand
{
    private readonly HvacElement element;
    private readonly string modifiedBy;
    /// <summary>
    /// Optional level. Null skips level assignment and goes straight to the connection pass.
    /// </summary>
    private readonly System.Guid? levelId;

    /// <summary>Initializes an HVAC element addition.</summary>
    public AddHvacElementCommand(
        BuildingModelDocument document,
        HvacElement element,
        string modifiedBy,
        System.Guid? levelId = null) : base(document, "Add HVAC element")
    {
        this.element = element;
        this.modifiedBy = modifiedBy;
        this.levelId = levelId;
    }

    protected override void ExecuteCore()
    {
        // Same sequence as the electrical add: insert the element, assign its level if one is
        // given, then add reverse connections for targets that already exist.
        Document.Add(element);
        if (levelId.HasValue)
            Document.AssignElementToLevel(element.Id, levelId.Value, modifiedBy);

        foreach (var existingConnection in element.ConnectedElements)
        {
            // Missing targets are skipped, so the connection stays one-sided on the new element.
            if (!Document.Contains(existingConnection.TargetElementId)) continue;
            var target = Document.Get(existingConnection.TargetElementId);
            // Any link from the target back to the new element, of any kind, prevents another
            // being added.
            var alreadyConnected = target.ConnectedElements.Any(existing =>
                existing.TargetElementId == element.Id);
            // The reverse link keeps the kind and passes RemotePort before LocalPort, swapping the
            // ports relative to the new element's own connection.
            if (!alreadyConnected)
                target.Connect(new ElementConnection(
                    element.Id,
                    existingConnection.Kind,
                    existingConnection.RemotePort,
                    existingConnection.LocalPort), modifiedBy);
        }
    }
}
