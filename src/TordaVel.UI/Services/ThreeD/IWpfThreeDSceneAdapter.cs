/*
 * Converts a render scene into a WPF 3D scene through one method.
 */
using TordaVel.ThreeD;

namespace TordaVel.UI.Services.ThreeD;

public interface IWpfThreeDSceneAdapter
{
    WpfThreeDScene Convert(RenderScene scene);
}
