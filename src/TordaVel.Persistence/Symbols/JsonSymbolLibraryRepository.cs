/*
 * Keeps the symbol library in one JSON file and rereads the whole file on every call, with no
 * cache between calls. Reads go through LoadDocumentAsync, which checks the schema version and
 * that identifiers are unique, then maps the private persisted records to domain symbols. Writes
 * load the document, build a new symbol list and hand it to SaveDocumentAsync. That method maps
 * the symbols back to persisted records, writes a temporary file and then moves it over the
 * library. The persisted records keep the file format apart from the domain types, so the two can
 * change separately.
 */
using System.Text.Json;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Symbols;

/// <summary>
/// Persists symbol definitions as a deterministic local JSON library.
/// </summary>
public sealed class JsonSymbolLibraryRepository : ISymbolLibraryRepository
{
    /// <summary>
    /// Shared by every load and save. The General defaults set no naming policy, so JSON keys are
    /// the record property names exactly as declared. Indenting keeps the library file readable by
    /// hand.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Both paths are read again on every load and save, so a change to them takes effect on the
    /// next call.
    /// </summary>
    private readonly TordaVel.Core.Configuration.ApplicationPaths _paths;

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonSymbolLibraryRepository"/> class.
    /// </summary>
    /// <param name="paths">Application path registry.</param>
    public JsonSymbolLibraryRepository(TordaVel.Core.Configuration.ApplicationPaths paths)
    {
        _paths = paths;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SymbolDefinition>> ListAsync(CancellationToken cancellationToken = default)
    {
        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // Sorts by category, then by name, both ignoring case. Id breaks ties, so two symbols
        // named "Door" in "doors" and "Doors" still come out in the same order every time.
        return document.Symbols
            .OrderBy(static symbol => symbol.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static symbol => symbol.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static symbol => symbol.Id)
            .ToArray();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SymbolDefinition>> SearchAsync(
        SymbolSearchCriteria criteria,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(criteria);

        // Filters the sorted list, so search results keep the same order as ListAsync.
        var symbols = await ListAsync(cancellationToken).ConfigureAwait(false);
        // Blank or whitespace-only criteria count as absent, and the rest are trimmed, so a
        // Category of " Doors " matches "doors".
        var query = string.IsNullOrWhiteSpace(criteria.Query) ? null : criteria.Query.Trim();
        var category = string.IsNullOrWhiteSpace(criteria.Category) ? null : criteria.Category.Trim();
        var sourceFormat = string.IsNullOrWhiteSpace(criteria.SourceFormat) ? null : criteria.SourceFormat.Trim();

        // Category and source format must match in full, ignoring case. The query is a substring
        // match against the name, the category and every property key and value, so "oak" finds a
        // symbol whose Material property is "Oak veneer".
        return symbols
            .Where(symbol => category is null || string.Equals(symbol.Category, category, StringComparison.OrdinalIgnoreCase))
            .Where(symbol => sourceFormat is null || string.Equals(
                symbol.Source.SourceFormat,
                sourceFormat,
                StringComparison.OrdinalIgnoreCase))
            .Where(symbol => query is null ||
                symbol.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                symbol.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                symbol.Properties.Any(pair => pair.Key.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    pair.Value.Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <inheritdoc />
    public async Task<SymbolDefinition?> FindAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // An empty Guid is rejected with an exception rather than treated as an unknown symbol
        // that yields null.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A symbol identifier is required.", nameof(id));
        }

        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // Returns null when no symbol has this Id; the identifiers are unique because loading
        // rejects duplicates.
        return document.Symbols.FirstOrDefault(symbol => symbol.Id == id);
    }

    /// <inheritdoc />
    public async Task UpsertAsync(SymbolDefinition symbol, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // One path covers both insert and replace: any symbol with the same Id is dropped and the
        // new one appended. The list is then sorted the same way as ListAsync, so the file is
        // written in display order.
        var symbols = document.Symbols
            .Where(existing => existing.Id != symbol.Id)
            .Append(symbol)
            .OrderBy(static item => item.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item => item.Id)
            .ToArray();

        // Keeps the loaded schema version. Loading accepts only 1 and also yields 1 when the file
        // is missing.
        await SaveDocumentAsync(new SymbolLibraryDocument(document.SchemaVersion, symbols), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A symbol identifier is required.", nameof(id));
        }

        var document = await LoadDocumentAsync(cancellationToken).ConfigureAwait(false);
        // An unknown Id returns false without writing, so no file is created for a library that
        // does not exist yet.
        if (document.Symbols.All(symbol => symbol.Id != id))
        {
            return false;
        }

        // Filtering keeps the remaining symbols in their loaded order, so this write does not sort
        // again.
        await SaveDocumentAsync(
            new SymbolLibraryDocument(
                document.SchemaVersion,
                document.Symbols.Where(symbol => symbol.Id != id).ToArray()),
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    private async Task<SymbolLibraryDocument> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as an empty version-1 library; nothing is written until the first
        // upsert.
        if (!File.Exists(_paths.SymbolLibraryPath))
        {
            return new SymbolLibraryDocument(1, Array.Empty<SymbolDefinition>());
        }

        // FileShare.Read lets other readers open the library at the same time but blocks writers
        // while it is open.
        await using var stream = new FileStream(
            _paths.SymbolLibraryPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            options: FileOptions.Asynchronous);
        // A file holding the JSON literal null becomes an InvalidDataException here. Malformed
        // JSON fails inside the serializer instead.
        var persisted = await JsonSerializer.DeserializeAsync<PersistedSymbolLibraryDocument>(
            stream,
            SerializerOptions,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The symbol library file does not contain a valid symbol library.");

        if (persisted.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported symbol library schema version {persisted.SchemaVersion}.");
        }

        // Compares the distinct Id count with the total. With three symbols where two share an Id,
        // 2 != 3 and loading fails.
        var duplicate = persisted.Symbols.Select(symbol => symbol.Id).Distinct().Count() != persisted.Symbols.Count;
        if (duplicate)
        {
            throw new InvalidDataException("The symbol library contains duplicate symbol identifiers.");
        }

        return new SymbolLibraryDocument(
            persisted.SchemaVersion,
            persisted.Symbols.Select(symbol => symbol.ToDomain()).ToArray());
    }

    private async Task SaveDocumentAsync(SymbolLibraryDocument document, CancellationToken cancellationToken)
    {
        // Creates the directory before the temporary file is opened; this does nothing if it
        // already exists.
        Directory.CreateDirectory(_paths.SymbolsDirectory);

        // The temporary file sits beside the target, so "library.json" is written first as
        // "library.json.tmp".
        var temporaryPath = _paths.SymbolLibraryPath + ".tmp";
        var persisted = new PersistedSymbolLibraryDocument(
            document.SchemaVersion,
            document.Symbols.Select(PersistedSymbolDefinition.FromDomain).ToArray());

        try
        {
            // FileMode.Create truncates a temporary file left by an earlier run. The inner using
            // block closes the stream before the move, so the file is complete and no longer
            // locked when it is renamed.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                options: FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, persisted, SerializerOptions, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The library is replaced only after the whole document has been written, so a failed
            // or cancelled write leaves the previous file untouched.
            File.Move(temporaryPath, _paths.SymbolLibraryPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and nothing is deleted. After a
            // failure the partial file is removed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// The in-memory form that the public methods work on, holding domain symbols.
    /// </summary>
    private sealed record SymbolLibraryDocument(
        int SchemaVersion,
        IReadOnlyList<SymbolDefinition> Symbols);

    /// <summary>
    /// The serialized form; renaming any property here or in the nested records changes the JSON
    /// keys and breaks reading existing files.
    /// </summary>
    private sealed record PersistedSymbolLibraryDocument(
        int SchemaVersion,
        IReadOnlyList<PersistedSymbolDefinition> Symbols);

    /// <summary>
    /// Mirrors SymbolDefinition field by field, so a field added to the domain type must be mapped
    /// both ways here or it is lost on save.
    /// </summary>
    private sealed record PersistedSymbolDefinition(
        Guid Id,
        string Name,
        string Category,
        PersistedSymbolDimensions Dimensions,
        Point2D InsertionPoint,
        IReadOnlyList<PersistedSymbolVectorPrimitive> Primitives,
        PersistedSymbolSourceInfo Source,
        IReadOnlyDictionary<string, string> Properties)
    {
        /// <summary>
        /// The properties are copied into a dictionary that ignores key case. Two keys that differ
        /// only by case make the Dictionary constructor throw, which fails the save.
        /// </summary>
        public static PersistedSymbolDefinition FromDomain(SymbolDefinition symbol) =>
            new(
                symbol.Id,
                symbol.Name,
                symbol.Category,
                new PersistedSymbolDimensions(
                    symbol.Dimensions.WidthMeters,
                    symbol.Dimensions.DepthMeters,
                    symbol.Dimensions.SourceUnit),
                symbol.InsertionPoint,
                symbol.Primitives.Select(PersistedSymbolVectorPrimitive.FromDomain).ToArray(),
                new PersistedSymbolSourceInfo(
                    symbol.Source.SourceFormat,
                    symbol.Source.SourcePath,
                    symbol.Source.SourceBlockName),
                new Dictionary<string, string>(symbol.Properties, StringComparer.OrdinalIgnoreCase));

        public SymbolDefinition ToDomain() =>
            new(
                Id,
                Name,
                Category,
                new SymbolDimensions(Dimensions.WidthMeters, Dimensions.DepthMeters, Dimensions.SourceUnit),
                InsertionPoint,
                Primitives.Select(primitive => primitive.ToDomain()).ToArray(),
                new SymbolSourceInfo(Source.SourceFormat, Source.SourcePath, Source.SourceBlockName),
                Properties);
    }

    /// <summary>
    /// Sizes are stored in meters, with the unit of the source drawing recorded beside them.
    /// </summary>
    private sealed record PersistedSymbolDimensions(
        double WidthMeters,
        double DepthMeters,
        SymbolDefinitionUnit SourceUnit);

    private sealed record PersistedSymbolSourceInfo(
        string SourceFormat,
        string? SourcePath,
        string? SourceBlockName);

    private sealed record PersistedSymbolPrimitiveStyle(
        string? StrokeColor,
        string? FillColor,
        double StrokeThicknessMeters)
    {
        public static PersistedSymbolPrimitiveStyle FromDomain(SymbolPrimitiveStyle style) =>
            new(style.StrokeColor, style.FillColor, style.StrokeThicknessMeters);

        public SymbolPrimitiveStyle ToDomain() =>
            new(StrokeColor, FillColor, StrokeThicknessMeters);
    }

    /// <summary>
    /// One flat record carries the fields for every primitive kind, and Kind says which shape it
    /// is. The nullable fields allow kinds that have no points, text or path data.
    /// </summary>
    private sealed record PersistedSymbolVectorPrimitive(
        SymbolPrimitiveKind Kind,
        IReadOnlyList<Point2D>? Points,
        string? Layer,
        PersistedSymbolPrimitiveStyle Style,
        double WidthMeters,
        double HeightMeters,
        double RadiusMeters,
        string? Text,
        string? PathData)
    {
        /// <summary>
        /// Like the symbol mapping, this must list every field in both directions so a save and
        /// reload keep the primitive unchanged.
        /// </summary>
        public static PersistedSymbolVectorPrimitive FromDomain(SymbolVectorPrimitive primitive) =>
            new(
                primitive.Kind,
                primitive.Points,
                primitive.Layer,
                PersistedSymbolPrimitiveStyle.FromDomain(primitive.Style),
                primitive.WidthMeters,
                primitive.HeightMeters,
                primitive.RadiusMeters,
                primitive.Text,
                primitive.PathData);

        public SymbolVectorPrimitive ToDomain() =>
            new(
                Kind,
                Points,
                Layer,
                Style.ToDomain(),
                WidthMeters,
                HeightMeters,
                RadiusMeters,
                Text,
                PathData);
    }
}
