/*
 * Shows the 3D viewer window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services.ThreeD;

public interface IThreeDViewerWindowService
{
    void Show();
}
