/*
 * Places a library symbol in the model. The geometry pairs the symbol definition with its
 * placement; each definition point is taken relative to the definition's insertion point, scaled
 * and mirrored, rotated, then moved to the placement's insertion point. The element is priced as
 * one count of its imported symbol assembly.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// Keeps a symbol definition together with one placement, and computes its plan bounds once, at
/// construction; a new placement means a new instance.
/// </summary>
public sealed class SymbolInstanceGeometry : IGeometry
{
    public SymbolInstanceGeometry(SymbolDefinition definition, SymbolPlacement placement)
    {
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
        Placement = placement ?? throw new ArgumentNullException(nameof(placement));
        // All four corners of each primitive's box are transformed, not just minimum and maximum,
        // because rotation or mirroring can carry any corner to the new extreme. A definition with
        // no primitives falls back to its own insertion point, so the bounds collapse to the
        // placement's insertion point.
        var corners = definition.Primitives.Select(primitive => primitive.Bounds)
            .SelectMany(box => new[] { box.Minimum, box.Maximum, new Point2D(box.Minimum.X, box.Maximum.Y), new Point2D(box.Maximum.X, box.Minimum.Y) })
            .DefaultIfEmpty(definition.InsertionPoint)
            .Select(Transform)
            .ToArray();
        // The plan box is lifted into three dimensions with zero height: both corners get Z = 0.
        var plan = BoundingBox.FromPoints(corners);
        Bounds = new Bounds3D(new Point3D(plan.Minimum.X, plan.Minimum.Y, 0), new Point3D(plan.Maximum.X, plan.Maximum.Y, 0));
    }

    public SymbolDefinition Definition { get; }

    public SymbolPlacement Placement { get; }

    public Bounds3D Bounds { get; }

    /// <summary>
    /// Keeps the definition and rebuilds the bounds for the new placement.
    /// </summary>
    public SymbolInstanceGeometry ReplacePlacement(SymbolPlacement placement) => new(Definition, placement);

    /// <summary>
    /// Mirroring only flips the sign together with the scale, and this happens before rotation.
    /// Example with zero rotation: definition insertion (1,1), point (3,1), ScaleX 2, MirrorX,
    /// placement insertion (10,5). The relative point is (2,0), the scaled one (-4,0), and the
    /// final one (6,5).
    /// </summary>
    private Point2D Transform(Point2D point)
    {
        var relative = point - Definition.InsertionPoint;
        var scaled = new Point2D(
            relative.X * Placement.ScaleX * (Placement.MirrorX ? -1 : 1),
            relative.Y * Placement.ScaleY * (Placement.MirrorY ? -1 : 1));
        // Subtracting the default point turns the placement's insertion point into an offset,
        // which is added after rotation.
        return scaled.Rotate(Placement.RotationRadians) + (Placement.InsertionPoint - default(Point2D));
    }
}

public sealed class SymbolElement : BuildingElement
{
    /// <summary>
    /// Both type checks here are what let the new ConstructionAssembly and Geometry properties
    /// below cast without checking again.
    /// </summary>
    private SymbolElement(BuildingElementDefinition definition)
        : base(definition)
    {
        if (definition.ConstructionAssembly is not ImportedSymbolAssembly)
            throw new ArgumentException("Symbols require an ImportedSymbolAssembly.", nameof(definition));
        if (definition.Geometry is not SymbolInstanceGeometry)
            throw new ArgumentException("Symbols require SymbolInstanceGeometry.", nameof(definition));
    }

    /// <summary>
    /// The cast relies on the constructor's check of the assembly type.
    /// </summary>
    public new ImportedSymbolAssembly ConstructionAssembly => (ImportedSymbolAssembly)base.ConstructionAssembly;

    /// <summary>
    /// The constructor, ReplaceGeometry and ValidateSnapshot each require SymbolInstanceGeometry,
    /// so this cast relies on them.
    /// </summary>
    public new SymbolInstanceGeometry Geometry => (SymbolInstanceGeometry)base.Geometry;

    public SymbolDefinition Definition => Geometry.Definition;

    public SymbolPlacement Placement => Geometry.Placement;

    /// <summary>
    /// Validates the input first, then builds the geometry from the symbol and placement. Cost is
    /// worked out here, from the assembly alone, and is not tied to scale or placement.
    /// </summary>
    public static SymbolElement Create(SymbolElementDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();

        return new SymbolElement(new BuildingElementDefinition
        {
            Id = definition.Id,
            LevelId = definition.LevelId,
            Name = definition.Name,
            Category = ElementCategory.ImportedSymbol,
            Geometry = new SymbolInstanceGeometry(definition.SymbolDefinition, definition.Placement),
            ConstructionAssembly = definition.Assembly,
            Cost = CalculateCost(definition.Assembly),
            StructuralProperties = definition.StructuralProperties,
            ThermalProperties = definition.ThermalProperties,
            FireRating = definition.FireRating,
            CustomProperties = definition.CustomProperties,
            UserMetadata = definition.UserMetadata,
            Dependencies = definition.Dependencies,
            Connections = definition.Connections,
            BimCompatibility = definition.BimCompatibility
        });
    }

    /// <summary>
    /// Other geometry types are rejected before the base class sees them, so the element keeps its
    /// symbol geometry.
    /// </summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not SymbolInstanceGeometry)
            throw new ArgumentException("Symbol geometry must be SymbolInstanceGeometry.", nameof(geometry));

        base.ReplaceGeometry(geometry, modifiedBy);
    }

    /// <summary>
    /// Only the insertion point shifts; rotation, scale and mirroring are carried over by the with
    /// copy. The move goes through ReplaceGeometry, so the same type check and modifiedBy handling
    /// apply.
    /// </summary>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.ReplacePlacement(Placement with { InsertionPoint = Placement.InsertionPoint + displacement }), modifiedBy);

    /// <summary>
    /// Runs the base checks first, then requires symbol geometry, matching the rule the constructor
    /// enforces.
    /// </summary>
    protected override void ValidateSnapshot(BuildingElementSnapshot snapshot)
    {
        base.ValidateSnapshot(snapshot);
        if (snapshot.Geometry is not SymbolInstanceGeometry)
            throw new ArgumentException("Symbol snapshots require SymbolInstanceGeometry.", nameof(snapshot));
    }

    /// <summary>
    /// Material and labour amounts and the currency come from the assembly's own breakdown; the
    /// other two CostData amounts are passed as zero.
    /// </summary>
    private static CostData CalculateCost(ImportedSymbolAssembly assembly)
    {
        var breakdown = assembly.CalculateCost(assembly.CalculateSymbolRequirements());
        return new CostData(breakdown.MaterialCost, breakdown.LaborCost, 0m, 0m, breakdown.CurrencyCode);
    }
}
