/*
 * Defines contracts for importing, storing and packaging drawing symbols. Importers read DXF or
 * SVG either from a path or from in-memory content, and the repository lists, searches, finds,
 * upserts and deletes symbols by id. The enums at the end describe a symbol's anchor point, its
 * units and its primitive shapes.
 */
namespace TordaVel.BuildingModel;

public interface IDxfSymbolImportService
{
    Task<SymbolDefinition> ImportAsync(
        string dxfPath,
        DxfSymbolImportOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Parses content that is already in memory. sourcePath is optional and defaults to null.
    /// </summary>
    SymbolDefinition ImportString(
        string dxfContent,
        DxfSymbolImportOptions options,
        string sourcePath = null);
}

public interface ISvgSymbolImportService
{
    Task<SymbolDefinition> ImportAsync(
        string svgPath,
        SvgSymbolImportOptions options,
        CancellationToken cancellationToken = default);

    SymbolDefinition ImportString(
        string svgContent,
        SvgSymbolImportOptions options,
        string sourcePath = null);
}

/// <summary>
/// Asynchronous store of symbol definitions, where every call accepts a cancellation token.
/// UpsertAsync both adds new symbols and replaces existing ones. DeleteAsync returns a bool.
/// </summary>
public interface ISymbolLibraryRepository
{
    Task<IReadOnlyList<SymbolDefinition>> ListAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SymbolDefinition>> SearchAsync(
        SymbolSearchCriteria criteria,
        CancellationToken cancellationToken = default);

    Task<SymbolDefinition> FindAsync(
        Guid id,
        CancellationToken cancellationToken = default);

    Task UpsertAsync(
        SymbolDefinition symbol,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        Guid id,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Writes a symbol to a package at a path and reads one back.
/// </summary>
public interface ISymbolPackageService
{
    Task ExportAsync(
        SymbolDefinition symbol,
        string path,
        CancellationToken cancellationToken = default);

    Task<SymbolDefinition> ImportAsync(
        string path,
        CancellationToken cancellationToken = default);
}

public enum PointAnchor
{
    Center,
    BottomCenter,
    TopLeft,
    BottomLeft
}

public enum SymbolDefinitionUnit
{
    Meter,
    Millimeter,
    Inch,
    Foot
}

public enum SymbolPrimitiveKind
{
    Line,
    Rectangle,
    Circle,
    Ellipse,
    Polyline,
    Polygon,
    Arc,
    Path,
    Text
}
