/*
 * Wall is a building element held to a WallAssembly and WallGeometry. Every edit builds a new
 * geometry and passes it through UpdateGeometryAndCost or UpdateConstructionGeometryAndCost
 * together with a cost recomputed by CalculateCost, so cost follows the current length, height,
 * openings and assembly. These edits are moving, stretching, resizing height, changing openings or
 * swapping the assembly. Framing and material values are read from the assembly's specification.
 * The exterior flag is stored as a Boolean custom property.
 */
using TordaVel.Geometry;
using TordaVel.Materials;
namespace TordaVel.BuildingModel;
public sealed class Wall : BuildingElement
{
    /// <summary>
    /// Key shared by IsExteriorWall, which reads the property, and CreateExteriorWallProperty,
    /// which writes it.
    /// </summary>
    public const string ExteriorWallPropertyName = "IsExteriorWall";
    private Wall(BuildingElementDefinition definition) : base(definition)
    {
        // The constructor is private, so Create is the only public way to build a wall, and this
        // check backs the cast in ConstructionAssembly.
        if (definition.ConstructionAssembly is not WallAssembly) throw new ArgumentException("Walls require a WallAssembly.", nameof(definition));
    }
    public new WallAssembly ConstructionAssembly => (WallAssembly)base.ConstructionAssembly;
    public new WallGeometry Geometry => (WallGeometry)base.Geometry;
    public double Length => Geometry.LengthMeters;
    public double Height => Geometry.HeightMeters;
    public double Thickness => Geometry.ThicknessMeters;
    public StudSize StudSize => ConstructionAssembly.Specification.StudSize;
    public double StudSpacing => ConstructionAssembly.Specification.StudSpacingMeters;
    public int TopPlates => ConstructionAssembly.Specification.TopPlateCount;
    public int BottomPlates => ConstructionAssembly.Specification.BottomPlateCount;
    /// <summary>
    /// Material uses Single, so these getters throw unless exactly one entry in Materials has the
    /// specification's id.
    /// </summary>
    public MaterialDefinition Sheathing => Material(ConstructionAssembly.Specification.SheathingMaterialId);
    public MaterialDefinition Insulation => Material(ConstructionAssembly.Specification.InsulationMaterialId);
    public MaterialDefinition InteriorFinish => Material(ConstructionAssembly.Specification.InteriorFinishMaterialId);
    public MaterialDefinition ExteriorFinish => Material(ConstructionAssembly.Specification.ExteriorFinishMaterialId);
    public bool IsLoadBearing => StructuralProperties.IsLoadBearing;
    /// <summary>
    /// True only when the property exists, is typed Boolean and its value parses as true; a missing
    /// property, another type or an unparsable value all read as false.
    /// </summary>
    public bool IsExteriorWall => CustomProperties.TryGetValue(ExteriorWallPropertyName, out var property)
        && property.DataType == PropertyDataType.Boolean
        && bool.TryParse(property.Value, out var exteriorWall)
        && exteriorWall;
    /// <summary>
    /// bool.ToString writes "True" or "False", which bool.TryParse in IsExteriorWall reads back.
    /// </summary>
    public static CustomProperty CreateExteriorWallProperty(bool isExterior) => new(
        ExteriorWallPropertyName,
        isExterior.ToString(),
        PropertyDataType.Boolean,
        null,
        "TordaVel.Classification");
    public static Wall Create(WallDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        definition.Validate();
        // Thickness comes from the assembly's total thickness, so a new wall's geometry already
        // satisfies the thickness check in ReplaceGeometry.
        var geometry = new WallGeometry(definition.Start, definition.End, definition.HeightMeters, definition.Assembly.TotalThicknessMeters);
        return new Wall(CreateBuildingElementDefinition(definition, geometry));
    }
    public IReadOnlyList<WallOpeningCut> Openings => Geometry.Openings;
    /// <summary>
    /// With no argument the opening area is the sum of width times height; openings of 0.9×2.1 and
    /// 1.2×1.0 give 1.89 + 1.2 = 3.09 m². Passing 0 ignores openings.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements(double? openingArea = null) => ConstructionAssembly.CalculateWallMaterialRequirements(Length, Height, openingArea ?? Openings.Sum(opening => opening.WidthMeters * opening.HeightMeters));
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not WallGeometry wallGeometry) throw new ArgumentException("Wall geometry must be WallGeometry.", nameof(geometry));
        // Geometry replacement cannot change thickness; a new thickness has to come through
        // ReplaceWallAssembly, which rebuilds the geometry from the assembly.
        if (!GeometryTolerance.NearlyEqual(wallGeometry.ThicknessMeters, Thickness)) throw new ArgumentException("Wall geometry thickness must match its assembly.", nameof(geometry));
        UpdateGeometryAndCost(wallGeometry, CalculateCost(ConstructionAssembly, wallGeometry), modifiedBy);
    }

    protected override void ValidateSnapshot(BuildingElementSnapshot snapshot)
    {
        base.ValidateSnapshot(snapshot);
        if (snapshot.Geometry is not WallGeometry)
            throw new ArgumentException("Wall snapshots require wall geometry.", nameof(snapshot));
        if (snapshot.ConstructionAssembly is not WallAssembly)
            throw new ArgumentException("Wall snapshots require a wall assembly.", nameof(snapshot));
    }

    public override void ReplaceConstruction(ConstructionAssembly assembly, string modifiedBy)
    {
        if (assembly is not WallAssembly wallAssembly)
            throw new ArgumentException("Walls require a WallAssembly.", nameof(assembly));
        ReplaceWallAssembly(wallAssembly, modifiedBy);
    }

    /// <summary>
    /// Move and the opening methods go through ReplaceGeometry and its checks. Stretch and
    /// ResizeHeight update directly, without the thickness check.
    /// </summary>
    public void Move(Vector2D displacement, string modifiedBy) => ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);
    public void Stretch(WallEnd wallEnd, Point2D point, string modifiedBy)
    {
        var geometry = Geometry.Stretch(wallEnd, point);
        UpdateGeometryAndCost(geometry, CalculateCost(ConstructionAssembly, geometry), modifiedBy);
    }
    public void ResizeHeight(double heightMeters, string modifiedBy)
    {
        var geometry = Geometry.ResizeHeight(heightMeters);
        UpdateGeometryAndCost(geometry, CalculateCost(ConstructionAssembly, geometry), modifiedBy);
    }
    public void ReplaceWallAssembly(WallAssembly assembly, string modifiedBy)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        // Keeps the centre line, height and openings but takes the new assembly's thickness.
        // Geometry, assembly and cost are then replaced in one call.
        var geometry = new WallGeometry(Geometry.CenterLine.Start, Geometry.CenterLine.End, Height, assembly.TotalThicknessMeters, Openings);
        UpdateConstructionGeometryAndCost(assembly, geometry, CalculateCost(assembly, geometry), modifiedBy);
    }
    private MaterialDefinition Material(Guid id) => Materials.Single(material => material.Id == id);
    internal void AddOpening(WallOpeningCut opening, string modifiedBy) => ReplaceGeometry(Geometry.AddOpening(opening), modifiedBy);
    internal void UpdateOpening(WallOpeningCut opening, string modifiedBy)
    {
        if (Openings.All(existing => existing.OpeningElementId != opening.OpeningElementId)) throw new KeyNotFoundException($"Opening '{opening.OpeningElementId}' is not hosted by wall '{Id}'.");
        ReplaceGeometry(Geometry.UpdateOpening(opening), modifiedBy);
    }
    internal void RemoveOpening(Guid openingElementId, string modifiedBy)
    {
        if (Openings.All(opening => opening.OpeningElementId != openingElementId)) return;
        ReplaceGeometry(Geometry.RemoveOpening(openingElementId), modifiedBy);
    }
    /// <summary>
    /// The initial cost uses the same CalculateCost as later edits, so a freshly created wall and
    /// an edited one are priced the same way.
    /// </summary>
    private static BuildingElementDefinition CreateBuildingElementDefinition(WallDefinition definition, WallGeometry geometry) => new()
    {
        Id = definition.Id,
        Name = definition.Name,
        Category = ElementCategory.Wall,
        Geometry = geometry,
        ConstructionAssembly = definition.Assembly,
        Cost = CalculateCost(definition.Assembly, geometry),
        StructuralProperties = new StructuralProperties(definition.IsLoadBearing),
        ThermalProperties = definition.ThermalProperties,
        FireRating = definition.FireRating,
        CustomProperties = definition.CustomProperties,
        UserMetadata = definition.UserMetadata,
        Dependencies = definition.Dependencies,
        Connections = definition.Connections,
        BimCompatibility = definition.BimCompatibility
    };
    private static CostData CalculateCost(WallAssembly assembly, WallGeometry geometry)
    {
        var requirements = assembly.CalculateWallMaterialRequirements(geometry.LengthMeters, geometry.HeightMeters, geometry.Openings.Sum(opening => opening.WidthMeters * opening.HeightMeters));
        var cost = assembly.CalculateCost(requirements);
        // Only material and labour cost and the currency are carried over; the other two amounts
        // are always 0m.
        return new CostData(cost.MaterialCost, cost.LaborCost, 0m, 0m, cost.CurrencyCode);
    }
}
