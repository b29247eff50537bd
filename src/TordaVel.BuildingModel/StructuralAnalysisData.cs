/*
 * Holds immutable engineering metadata for one building member: its role, its source, and its
 * loads, supports, spans, load-path data and directions. The constructor is the only place values
 * enter. It rejects non-finite directions, turns each collection into a private array that may not
 * contain nulls, and trims notes, turning blank notes into null. Empty is a shared instance with
 * every field left at its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordaVel.BuildingModel;

/// <summary>
/// Engineering analysis data for a building member or source plan element.
/// This is deliberately not stored inside <see cref="BuildingElementBase.Parameters"/>.
/// </summary>
public sealed record StructuralAnalysisData
{
    /// <summary>No structural data has been authored for the element.</summary>
    public static StructuralAnalysisData Empty { get; } =
        new(StructuralMemberRole.Unknown);

    /// <summary>Creates immutable structural metadata with validated numeric members.</summary>
    public StructuralAnalysisData(
        StructuralMemberRole memberRole = StructuralMemberRole.Unknown,
        StructuralDataSource dataSource = StructuralDataSource.Unknown,
        IReadOnlyCollection<StructuralLoad>? loads = null,
        IReadOnlyCollection<StructuralSupport>? supports = null,
        IReadOnlyCollection<StructuralSpan>? spans = null,
        LoadPathNode? loadPathNode = null,
        IReadOnlyCollection<LoadPathConnection>? loadPathConnections = null,
        double? bearingDirectionRadians = null,
        double? spanDirectionRadians = null,
        string? notes = null)
    {
        // Null means no direction was given; NaN or an infinity throws
        // ArgumentOutOfRangeException, while any finite value is accepted without narrowing it to
        // one turn.
        ValidateOptionalFinite(
            bearingDirectionRadians,
            nameof(bearingDirectionRadians));
        ValidateOptionalFinite(spanDirectionRadians, nameof(spanDirectionRadians));

        MemberRole = memberRole;
        DataSource = dataSource;
        // Copying means later changes to the caller's collection do not reach this instance.
        Loads = Copy(loads, nameof(loads));
        Supports = Copy(supports, nameof(supports));
        Spans = Copy(spans, nameof(spans));
        LoadPathNode = loadPathNode;
        LoadPathConnections = Copy(loadPathConnections, nameof(loadPathConnections));
        BearingDirectionRadians = bearingDirectionRadians;
        SpanDirectionRadians = spanDirectionRadians;
        // For example, "  check bearing " becomes "check bearing", and "   " becomes null.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }

    /// <summary>Engineering role of the owning member.</summary>
    public StructuralMemberRole MemberRole { get; }

    /// <summary>Source of the metadata.</summary>
    public StructuralDataSource DataSource { get; }

    /// <summary>Authored demand loads associated with the member.</summary>
    public IReadOnlyCollection<StructuralLoad> Loads { get; }

    /// <summary>Support predecessors and resistance associated with the member.</summary>
    public IReadOnlyCollection<StructuralSupport> Supports { get; }

    /// <summary>Roof and floor spans associated with the member.</summary>
    public IReadOnlyCollection<StructuralSpan> Spans { get; }

    /// <summary>Root node in an explicit load transfer chain.</summary>
    public LoadPathNode? LoadPathNode { get; }

    /// <summary>Authored load transfer links owned by the member.</summary>
    public IReadOnlyCollection<LoadPathConnection> LoadPathConnections { get; }

    /// <summary>Bearing direction in CCW-positive radians from model +X.</summary>
    public double? BearingDirectionRadians { get; }

    /// <summary>Span direction in CCW-positive radians from model +X.</summary>
    public double? SpanDirectionRadians { get; }

    /// <summary>Engineer or source notes.</summary>
    public string? Notes { get; }

    private static IReadOnlyCollection<T> Copy<T>(
        IReadOnlyCollection<T>? values,
        string parameterName)
    {
        if (values is null)
        {
            // Null input becomes an empty array, so the collection properties are never null.
            return Array.Empty<T>();
        }

        // The whole collection is checked before copying, so a single null entry rejects it, and
        // the exception names the offending parameter.
        if (values.Any(value => value is null))
        {
            throw new ArgumentException(
                "Structural metadata collections cannot contain null values.",
                parameterName);
        }

        return values.ToArray();
    }

    private static void ValidateOptionalFinite(double? value, string parameterName)
    {
        // For example, double.NaN fails here, while 0, negative values and values above 2π all
        // pass.
        if (value.HasValue && !double.IsFinite(value.Value))
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
