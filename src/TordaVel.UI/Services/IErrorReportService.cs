/*
 * Writes an exception report for a named source and shows it, flagging whether work can continue.
 */
namespace TordaVel.UI.Services;

public interface IErrorReportService
{
    string WriteReport(string source, Exception exception);
    void ShowErrorReport(string source, Exception exception, bool canContinue);
}
