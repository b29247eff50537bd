/*
 * Loads and saves the whole AppSettings record asynchronously, with optional cancellation.
 */
namespace TordaVel.Core.Configuration;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
