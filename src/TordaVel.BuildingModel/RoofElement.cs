/*
 * Defines roofs whose footprint is widened by an overhang. The definition carries a roof assembly
 * and an overhang, and Create stores the overhang as the geometry's edge offset. Both cost and
 * material requirements come from the same RoofMeasurement of the widened outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

public sealed record RoofElementDefinition : PlanarElementDefinition
{
    public required RoofAssembly Assembly { get; init; }
    public double OverhangMeters { get; init; }
    internal override ConstructionAssembly ConstructionAssembly => Assembly;
    internal override void Validate()
    {
        base.Validate();ArgumentNullException.ThrowIfNull(Assembly, nameof(Assembly));
        // A zero overhang is allowed. NaN, infinities and negative values are rejected.
        if(!double.IsFinite(OverhangMeters)||OverhangMeters<0)throw new ArgumentOutOfRangeException(nameof(OverhangMeters));
    }
}

public sealed class RoofElement : PlanarBuildingElement
{
    private RoofElement(BuildingElementDefinition definition):base(definition){ValidateAssembly(definition.ConstructionAssembly);}
    public RoofAssembly ConstructionAssembly => (RoofAssembly)base.ConstructionAssembly;
    public RoofAssemblySpecification Specification => ConstructionAssembly.Specification;
    /// <summary>
    /// The value is read back from the geometry, so ResizeOverhang changes what this returns.
    /// </summary>
    public double OverhangMeters => Geometry.EdgeOffsetMeters;
    public static RoofElement Create(RoofElementDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);definition.Validate();
        var geometry=new PlanarElementGeometry(definition.Footprint,definition.BaseElevationMeters,definition.HeightMeters,definition.OverhangMeters);
        return new RoofElement(Definition(definition,ElementCategory.Roof,geometry,CalculateRoofCost(definition.Assembly,geometry)));
    }
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements()=>ConstructionAssembly.CalculateRoofMaterialRequirements(RoofMeasurement(Geometry));
    public void ResizeOverhang(double overhangMeters,string modifiedBy)=>ReplaceGeometry(Geometry.ReplaceEdgeOffset(overhangMeters),modifiedBy);
    public override void ReplaceConstruction(ConstructionAssembly assembly,string modifiedBy)=>ReplacePlanarConstruction(assembly,modifiedBy);
    protected override void ValidateAssembly(ConstructionAssembly assembly){if(assembly is not RoofAssembly)throw new ArgumentException("Roofs require a RoofAssembly.",nameof(assembly));}
    protected override CostData CalculateCost(ConstructionAssembly assembly,PlanarElementGeometry geometry)=>CalculateRoofCost((RoofAssembly)assembly,geometry);
    /// <summary>
    /// Only material and labor cost come from the assembly; the other two cost figures are always
    /// zero.
    /// </summary>
    private static CostData CalculateRoofCost(RoofAssembly assembly,PlanarElementGeometry geometry)
    { var cost=assembly.CalculateRoofCost(RoofMeasurement(geometry));return new CostData(cost.MaterialCost,cost.LaborCost,decimal.Zero,decimal.Zero,cost.CurrencyCode); }
    /// <summary>
    /// An overhang of at most 1e-9 counts as none. Otherwise the footprint is offset by the
    /// overhang and the largest counterclockwise contour is used, or the original footprint if
    /// there is none. The extra area is the difference, clamped at zero. For example, a 10 × 8
    /// footprint with a 0.5 m overhang and square offset corners gives 11 × 9 = 99 m², so 19 m²
    /// extra.
    /// </summary>
    private static PlanarAssemblyMeasurement RoofMeasurement(PlanarElementGeometry geometry)
    {
        if(geometry.EdgeOffsetMeters<=1e-9)return Measurement(geometry.Footprint,0);
        Polygon footprint=geometry.Footprint.Offset(geometry.EdgeOffsetMeters).Contours.Where(contour=>contour.IsCounterClockwise).OrderByDescending(contour=>contour.Area).FirstOrDefault()??geometry.Footprint;
        return Measurement(footprint,Math.Max(0,footprint.Area-geometry.Footprint.Area));
    }
}
