/*
 * Reports that a blueprint export wrote a file to the given path.
 */
namespace TordaVel.UI.Services;

public interface IBlueprintExportNotificationService
{
    void Notify(string path);
}
