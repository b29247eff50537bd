/*
 * Contract for turning a building model into a toolkit-neutral 3D scene.
 */
using TordaVel.BuildingModel;

namespace TordaVel.ThreeD;

public interface IThreeDSceneBuilder
{
    RenderScene Build(BuildingModelDocument document, ThreeDSceneBuildOptions options);
}
