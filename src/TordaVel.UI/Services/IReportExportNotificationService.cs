/*
 * Reports the list of file paths written by a titled report export.
 */
namespace TordaVel.UI.Services;

public interface IReportExportNotificationService
{
    void NotifyFilesWritten(string title, IReadOnlyList<string> filePaths);
}
