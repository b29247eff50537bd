/*
 * Puts the file and folder pickers for suppliers, projects, symbols, pricing profiles and PDFs
 * behind one interface. Each picker returns a nullable path string.
 */
namespace TordaVel.UI.Services;

public interface IFileDialogService
{
    string? SelectSupplierMaterialCsv();
    /// <summary>
    /// The save-path pickers take a starting folder and a suggested file name.
    /// </summary>
    string? SelectSupplierMappingExportPath(string initialDirectory, string defaultFileName);
    string? SelectTordaVelProject(string initialDirectory);
    string? SelectProjectSavePath(string initialDirectory, string defaultFileName);
    string? SelectBlueprintPdfSavePath(string initialDirectory, string defaultFileName);
    string? SelectSvgSymbol();
    string? SelectDxfSymbol();
    string? SelectTordaVelSymbol();
    string? SelectSymbolImportFolder();
    string? SelectTordaVelSymbolSavePath(string initialDirectory, string defaultFileName);
    string? SelectPricingProfile();
    string? SelectPricingProfileSavePath(string initialDirectory, string defaultFileName);
}
