using System.IO;
using System.Text.Json;
using TordaVel.BuildingModel;
using TordaVel.Geometry;

namespace TordaVel.Persistence.Symbols;

public sealed class JsonSymbolPackageService : ISymbolPackageService
{
    /// <summary>
    /// General defaults keep property names as declared and case-sensitive, and enum members such
    /// as SymbolPrimitiveKind are written as numbers because no string converter is registered.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Written into every export and compared exactly on import, so raising it makes files with the
    /// old number unreadable here.
    /// </summary>
    private const int CurrentSchemaVersion = 1;

    public async Task ExportAsync(SymbolDefinition symbol, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var directoryPath = Path.GetDirectoryName(path);

        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var document = SymbolPackageDocument.FromDomain(symbol);
        // Writing to a sibling "path.tmp" keeps the final move within one directory, so an
        // existing package is only replaced once serialization has fully succeeded.
        var temporaryPath = path + ".tmp";

        try
        {
            // FileMode.Create truncates any leftover temporary file from an earlier failed run.
            await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, document, SerializerOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Replaces an existing package at the target path; until this point the previous file
            // is untouched.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes only
            // what a failed or cancelled write left behind.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public async Task<SymbolDefinition> ImportAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
        // A file containing just the JSON literal null yields null and is rejected here; malformed
        // JSON throws from the serializer instead.
        var document = await JsonSerializer.DeserializeAsync<SymbolPackageDocument>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The selected file is not a valid TordaVel symbol package.");

        return document.ToDomain(path);
    }

    private sealed record SymbolPackageDocument(
        string Format,
        int SchemaVersion,
        Guid Id,
        string Name,
        string Category,
        PersistedSymbolDimensions Dimensions,
        Point2D InsertionPoint,
        IReadOnlyList<PersistedSymbolVectorPrimitive> Primitives,
        PersistedSymbolSourceInfo Source,
        IReadOnlyDictionary<string, string> Properties)
    {
        public static SymbolPackageDocument FromDomain(SymbolDefinition symbol)
        {
            // The indexer assignment overwrites any existing PackageFormat entry, and the
            // case-insensitive comparer makes "packageformat" the same key.
            var properties = new Dictionary<string, string>(symbol.Properties, StringComparer.OrdinalIgnoreCase)
            {
                ["PackageFormat"] = "FFSYMBOL"
            };

            return new SymbolPackageDocument(
                Format: "TordaVel.Symbol",
                SchemaVersion: CurrentSchemaVersion,
                Id: symbol.Id,
                Name: symbol.Name,
                Category: symbol.Category,
                Dimensions: new PersistedSymbolDimensions(symbol.Dimensions.WidthMeters, symbol.Dimensions.DepthMeters, symbol.Dimensions.SourceUnit),
                InsertionPoint: symbol.InsertionPoint,
                Primitives: [.. symbol.Primitives.Select(PersistedSymbolVectorPrimitive.FromDomain)],
                Source: new PersistedSymbolSourceInfo(symbol.Source.SourceFormat, symbol.Source.SourcePath, symbol.Source.SourceBlockName),
                Properties: properties);
        }

        /// <summary>
        /// The checks run before any domain object is built, so a rejected file produces no partial
        /// symbol.
        /// </summary>
        public SymbolDefinition ToDomain(string sourcePath)
        {
            if (!string.Equals(Format, "TordaVel.Symbol", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The selected file is not a TordaVel symbol package.");
            }

            if (SchemaVersion != CurrentSchemaVersion)
            {
                throw new InvalidDataException($"Unsupported TordaVel symbol package schema version {SchemaVersion}.");
            }

            if (Primitives.Count == 0)
            {
                throw new InvalidDataException("A TordaVel symbol package must contain at least one primitive.");
            }

            // The Properties dictionary read from the file is rebuilt with a case-insensitive
            // comparer, so stored keys that differ only in case collide and throw. The
            // SourceFormat and SourcePath entries always overwrite whatever the file held.
            var properties = new Dictionary<string, string>(Properties, StringComparer.OrdinalIgnoreCase)
            {
                ["SourceFormat"] = "FFSYMBOL",
                ["SourcePath"] = sourcePath
            };

            // An empty Id is replaced with a fresh one, so two such files imported separately get
            // different identities.
            return new SymbolDefinition(
                Id == Guid.Empty ? Guid.NewGuid() : Id,
                Name,
                Category,
                new SymbolDimensions(Dimensions.WidthMeters, Dimensions.DepthMeters, Dimensions.SourceUnit),
                InsertionPoint,
                [.. Primitives.Select(primitive => primitive.ToDomain())],
                new SymbolSourceInfo("FFSYMBOL", sourcePath, null),
                properties);
        }
    }

    private sealed record PersistedSymbolDimensions(double WidthMeters, double DepthMeters, SymbolDefinitionUnit SourceUnit);

    private sealed record PersistedSymbolSourceInfo(string SourceFormat, string SourcePath, string? SourceBlockName);

    private sealed record PersistedSymbolPrimitiveStyle(string StrokeColor, string FillColor, double StrokeThicknessMeters)
    {
        public static PersistedSymbolPrimitiveStyle FromDomain(SymbolPrimitiveStyle style) => new(style.StrokeColor, style.FillColor, style.StrokeThicknessMeters);

        public SymbolPrimitiveStyle ToDomain() => new(StrokeColor, FillColor, StrokeThicknessMeters);
    }

    private sealed record PersistedSymbolVectorPrimitive(
        SymbolPrimitiveKind Kind,
        IReadOnlyList<Point2D> Points,
        string Layer,
        PersistedSymbolPrimitiveStyle Style,
        double WidthMeters,
        double HeightMeters,
        double RadiusMeters,
        string? Text,
        string? PathData)
    {
        /// <summary>
        /// Points is passed by reference rather than copied, so the persisted record and the domain
        /// primitive share that list.
        /// </summary>
        public static PersistedSymbolVectorPrimitive FromDomain(SymbolVectorPrimitive primitive) => new(
            primitive.Kind,
            primitive.Points,
            primitive.Layer,
            PersistedSymbolPrimitiveStyle.FromDomain(primitive.Style),
            primitive.WidthMeters,
            primitive.HeightMeters,
            primitive.RadiusMeters,
            primitive.Text,
            primitive.PathData);

        public SymbolVectorPrimitive ToDomain() => new(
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
