/*
 * Lets callers end the running application through one method.
 */
namespace TordaVel.UI.Services;

public interface IApplicationLifetime
{
    void Exit();
}
