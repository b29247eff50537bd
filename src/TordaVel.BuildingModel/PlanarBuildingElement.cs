/*
 * Base behaviour for flat elements whose geometry is a footprint polygon extruded from a base
 * elevation by a height. Every geometry change (new footprint, move, vertical resize) builds a
 * fresh PlanarElementGeometry and goes through ReplaceGeometry. ReplaceGeometry validates the
 * geometry, then recomputes cost with the current assembly before storing both. A change of
 * construction goes through ReplacePlanarConstruction. It validates the assembly, lets the
 * subclass adjust the geometry for it, and recomputes cost from the new pair. Subclasses supply
 * the assembly check and the cost formula, and may tighten the geometry rules.
 */
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public abstract class PlanarBuildingElement : BuildingElement
{
    protected PlanarBuildingElement(BuildingElementDefinition definition)
        : base(definition)
    {
        // This check runs only after the base constructor has already taken the definition.
        if (definition.Geometry is not PlanarElementGeometry)
        {
            throw new ArgumentException("Planar elements require planar element geometry.", nameof(definition));
        }
    }

    /// <summary>
    /// The cast holds while geometry is set only through the constructor check, ReplaceGeometry and
    /// validated snapshots, all of which reject other geometry types.
    /// </summary>
    public PlanarElementGeometry Geometry => (PlanarElementGeometry)base.Geometry;
    public Polygon Footprint => Geometry.Footprint;
    public double BaseElevationMeters => Geometry.BaseElevationMeters;
    public double HeightMeters => Geometry.HeightMeters;
    public double AreaSquareMeters => Geometry.AreaSquareMeters;
    public double PerimeterMeters => Geometry.PerimeterMeters;

    protected abstract void ValidateAssembly(ConstructionAssembly assembly);

    /// <summary>
    /// Receives the assembly and geometry explicitly, so callers can price a pair before either is
    /// stored.
    /// </summary>
    protected abstract CostData CalculateCost(ConstructionAssembly assembly, PlanarElementGeometry geometry);

    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not PlanarElementGeometry planarGeometry)
        {
            throw new ArgumentException("Planar elements require planar element geometry.", nameof(geometry));
        }

        // Validation comes before costing, so CalculateCost is never asked to price geometry that
        // ValidateGeometry rejects.
        ValidateGeometry(planarGeometry);
        UpdateGeometryAndCost(planarGeometry, CalculateCost(ConstructionAssembly, planarGeometry), modifiedBy);
    }

    /// <summary>
    /// Only the outline changes; base elevation, height and edge offset are carried over.
    /// </summary>
    public void ReplaceFootprint(Polygon footprint, string modifiedBy)
        => ReplaceGeometry(Geometry.ReplaceFootprint(footprint ?? throw new ArgumentNullException(nameof(footprint))), modifiedBy);

    /// <summary>
    /// The shift is in plan only, so elevation and height stay as they are, but cost is still
    /// recomputed.
    /// </summary>
    public void Move(Vector2D displacement, string modifiedBy)
        => ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);

    /// <summary>
    /// The new geometry's constructor rejects a non-finite base or a height of zero or less before
    /// ValidateGeometry runs.
    /// </summary>
    public void ResizeVerticalExtent(double baseElevationMeters, double heightMeters, string modifiedBy)
        => ReplaceGeometry(Geometry.ResizeVerticalExtent(baseElevationMeters, heightMeters), modifiedBy);

    protected void ReplacePlanarConstruction(ConstructionAssembly assembly, string modifiedBy)
    {
        ValidateAssembly(assembly);
        // The assembly is validated first because the subclass may derive geometry from it, for
        // example a different edge offset.
        var geometry = GeometryForAssembly(assembly, Geometry);
        UpdateConstructionGeometryAndCost(assembly, geometry, CalculateCost(assembly, geometry), modifiedBy);
    }

    protected override void ValidateSnapshot(BuildingElementSnapshot snapshot)
    {
        base.ValidateSnapshot(snapshot);
        if (snapshot.Geometry is not PlanarElementGeometry planarGeometry)
        {
            throw new ArgumentException("Planar element snapshots require planar geometry.", nameof(snapshot));
        }

        ValidateGeometry(planarGeometry);
        ValidateAssembly(snapshot.ConstructionAssembly);
    }

    protected virtual void ValidateGeometry(PlanarElementGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // Measured on the footprint's bounding box, not its area. A footprint whose points all
        // share one X value has a length of 0 and is rejected.
        if (geometry.LengthMeters <= 1e-09 || geometry.WidthMeters <= 1e-09)
        {
            throw new ArgumentException("A footprint must have non-zero length and width.", nameof(geometry));
        }
    }

    /// <summary>
    /// By default a new assembly leaves the geometry unchanged.
    /// </summary>
    protected virtual PlanarElementGeometry GeometryForAssembly(ConstructionAssembly assembly, PlanarElementGeometry geometry)
        => geometry;

    protected static PlanarAssemblyMeasurement Measurement(Polygon footprint, double edgeBandAreaSquareMeters = 0d)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        // The result does not depend on orientation. A bounding box 3 wide by 8 high gives longer
        // 8 and shorter 3.
        var longer = Math.Max(footprint.BoundingBox.Width, footprint.BoundingBox.Height);
        var shorter = Math.Min(footprint.BoundingBox.Width, footprint.BoundingBox.Height);
        return new(footprint.Area, footprint.Perimeter, longer, shorter, edgeBandAreaSquareMeters);
    }

    /// <summary>
    /// Takes the category, geometry and cost from the caller instead of the source. The source's
    /// footprint, elevation and height reach the definition only through the geometry passed in.
    /// </summary>
    protected static BuildingElementDefinition Definition(
        PlanarElementDefinition source,
        ElementCategory category,
        PlanarElementGeometry geometry,
        CostData cost)
        => new()
        {
            Id = source.Id,
            Name = source.Name,
            Category = category,
            Geometry = geometry,
            ConstructionAssembly = source.ConstructionAssembly,
            Cost = cost,
            StructuralProperties = source.StructuralProperties,
            ThermalProperties = source.ThermalProperties,
            FireRating = source.FireRating,
            CustomProperties = source.CustomProperties,
            UserMetadata = source.UserMetadata,
            Dependencies = source.Dependencies,
            Connections = source.Connections,
            BimCompatibility = source.BimCompatibility
        };
}
