/*
 * Declares how building elements are projected through a drawing viewport, as orthographic or
 * floor-plan results, and how a blueprint request is rendered into a vector document.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Reporting.Blueprints;

public interface IOrthographicProjectionService
{
    OrthographicProjection Project(IEnumerable<BuildingElement> elements, DrawingViewport viewport);
}

public interface IFloorPlanProjectionService
{
    FloorPlanProjection Project(IEnumerable<BuildingElement> elements, DrawingViewport viewport);
}

public interface IBlueprintRenderService
{
    BlueprintVectorDocument Render(BlueprintRenderRequest request);
}
