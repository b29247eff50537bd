/*
 * Saves an exception as a UTF-8 text report in the application's error-report folder, and can show
 * a dialog offering to reveal it. ShowErrorReport writes the report before asking, so the file
 * exists even if the user declines. The report records the time, source label, application name
 * and version, OS, runtime, machine and user names and both cultures, followed by the full
 * exception text.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using TordaVel.Core.Configuration;

namespace TordaVel.UI.Services;

public sealed class ErrorReportService : IErrorReportService
{
    private readonly ApplicationPaths paths;

    public ErrorReportService(ApplicationPaths paths)
    {
        this.paths = paths;
    }

    public string WriteReport(string source, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentNullException.ThrowIfNull(exception);

        // Creates the folder and any missing parent folders, and leaves an existing folder as it
        // is.
        Directory.CreateDirectory(paths.ErrorReportsDirectory);
        // The millisecond timestamp uses the invariant culture so names sort by time. A unique
        // suffix keeps two reports written in the same millisecond on separate paths.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        // The "N" format gives 32 hex digits without hyphens.
        var reportPath = Path.Combine(paths.ErrorReportsDirectory, $"TordaVel-error-{timestamp}-{Guid.NewGuid():N}.txt");
        // Errors creating or writing the file propagate to the caller, including through
        // ShowErrorReport, which does not catch them.
        File.WriteAllText(reportPath, BuildReport(source, exception), Encoding.UTF8);
        return reportPath;
    }

    public void ShowErrorReport(string source, Exception exception, bool canContinue)
    {
        var reportPath = WriteReport(source, exception);
        var result = MessageBox.Show(
            $"TordaVel encountered an error and created a report.{Environment.NewLine}{Environment.NewLine}" +
            $"Report:{Environment.NewLine}{reportPath}{Environment.NewLine}{Environment.NewLine}" +
            $"{(canContinue ? "The operation was stopped, but the application can continue." : "The application may need to close.")}{Environment.NewLine}" +
            $"{Environment.NewLine}Open the report folder?",
            "TordaVel Error Report",
            MessageBoxButton.YesNo,
            MessageBoxImage.Error);

        // Only Yes continues; the dialog offers just Yes and No.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Explorer's /select switch opens the folder with the new report highlighted, and the
            // quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{reportPath}\"",
                UseShellExecute = true
            });
        }
        catch
        {
            // If Explorer cannot be started, the folder itself is opened through the shell. A
            // failure here is not caught.
            Process.Start(new ProcessStartInfo
            {
                FileName = paths.ErrorReportsDirectory,
                UseShellExecute = true
            });
        }
    }

    private static string BuildReport(string source, Exception exception)
    {
        // GetEntryAssembly can return null, in which case name and version fall back to "TordaVel"
        // and "Unknown".
        var assemblyName = Assembly.GetEntryAssembly()?.GetName();
        var builder = new StringBuilder();
        builder.AppendLine("TordaVel Error Report");
        builder.AppendLine("=======================");
        // The "O" round-trip format keeps fractional seconds and the UTC offset.
        builder.AppendLine($"Created: {DateTimeOffset.Now:O}");
        builder.AppendLine($"Source: {source}");
        builder.AppendLine($"Application: {assemblyName?.Name ?? "TordaVel"}");
        builder.AppendLine($"Version: {assemblyName?.Version?.ToString() ?? "Unknown"}");
        builder.AppendLine($"OS: {Environment.OSVersion}");
        builder.AppendLine($".NET: {Environment.Version}");
        builder.AppendLine($"Machine: {Environment.MachineName}");
        builder.AppendLine($"User: {Environment.UserName}");
        builder.AppendLine($"Culture: {CultureInfo.CurrentCulture.Name}");
        builder.AppendLine($"UI Culture: {CultureInfo.CurrentUICulture.Name}");
        builder.AppendLine();
        builder.AppendLine("Exception");
        builder.AppendLine("---------");
        // Exception.ToString includes the type, message, inner exceptions and stack traces.
        builder.AppendLine(exception.ToString());
        return builder.ToString();
    }
}
