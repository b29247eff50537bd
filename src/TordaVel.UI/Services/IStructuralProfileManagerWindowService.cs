/*
 * Edits structural profiles asynchronously, taking the current settings and returning nullable
 * settings.
 */
using TordaVel.Core.Configuration;

namespace TordaVel.UI.Services;

public interface IStructuralProfileManagerWindowService
{
    Task<AppSettings?> EditAsync(AppSettings currentSettings, CancellationToken cancellationToken = default);
}
