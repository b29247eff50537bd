/*
 * Shows the professional materials window; it takes no arguments and returns nothing.
 */
namespace TordaVel.UI.Services;

public interface IProfessionalMaterialsWindowService
{
    void Show();
}
