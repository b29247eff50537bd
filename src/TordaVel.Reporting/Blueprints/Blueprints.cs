/*
 * Generates a labelled structural grid from plan bounds and turns title-block binding tokens into
 * text for a drawing sheet. StructuralGridService checks the spacings first. It then lays lettered
 * horizontal axes up the Y range and numbered vertical axes across the X range, and closes each
 * set with an axis on the far edge. TitleBlockBindingResolver maps each token to a project, sheet,
 * viewport or revision value, and ResolveAll applies it to every field of a title-block
 * definition. The enums name line, view, sheet and output options.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Reporting.Blueprints;

public enum BlueprintLinePattern
{
    Solid,
    Dashed,
    Center,
    Phantom
}

public enum BlueprintLineRole
{
    CutObject,
    VisibleObject,
    SecondarySurface,
    HiddenObject,
    CenterLine,
    Dimension,
    GridAxis,
    PropertyBoundary,
    ExistingConstruction,
    Demolition,
    Annotation,
    ElectricalWire,
    ElectricalOutlet,
    ElectricalLightSwitch,
    ElectricalLightFixture,
    ElectricalFanFixture,
    ElectricalPanel,
    PlumbingColdWater,
    PlumbingHotWater,
    PlumbingDrainWaste,
    PlumbingVent,
    PlumbingFixture
}

public enum BlueprintViewKind { FloorPlan, FoundationPlan, RoofPlan, Elevation, Section, Detail, Schedule }
public enum BlueprintReferenceKind { Elevation, Section, Detail }
public enum DrawingIssueStatus { Preliminary, Permit, Bid, Construction, AsBuilt }
public enum BlueprintScheduleKind { Room, Door, Window, Material }
public enum BlueprintExportFormat { Pdf }
public enum OrthographicViewDirection { North, South, East, West }
public enum PrintOutputMode { Monochrome, Grayscale, Color }
public enum SheetOrientation { Portrait, Landscape }

public enum SheetStandard
{
    Custom,
    AnsiA,
    AnsiB,
    AnsiC,
    AnsiD,
    AnsiE,
    ArchA,
    ArchB,
    ArchC,
    ArchD,
    ArchE,
    IsoA4,
    IsoA3,
    IsoA2,
    IsoA1,
    IsoA0
}

public enum GridDimensionUnit
{
    Metric,
    Imperial
}

public enum GridAxisDirection
{
    Horizontal,
    Vertical
}

/// <summary>
/// HorizontalSpacingMeters spaces the horizontal axes along Y, and VerticalSpacingMeters spaces the
/// vertical axes along X. ExtensionMeters is how far every axis overruns the bounds at each end.
/// DimensionUnit is passed to the result unchanged.
/// </summary>
public sealed record StructuralGridGenerationRequest(
    ModelViewBounds Bounds,
    double HorizontalSpacingMeters,
    double VerticalSpacingMeters,
    double ExtensionMeters = 1.0,
    GridDimensionUnit DimensionUnit = GridDimensionUnit.Metric);

public sealed class StructuralGridService : IStructuralGridService
{
    public StructuralGridSystem Generate(StructuralGridGenerationRequest request)
    {
        // Invalid spacing or extension throws ArgumentOutOfRangeException before any axis is
        // built. Every axis gets a fresh Guid, so two calls with the same request give the same
        // positions and labels but different ids.
        ArgumentNullException.ThrowIfNull(request);
        RequireSpacing(request.HorizontalSpacingMeters, nameof(request.HorizontalSpacingMeters));
        RequireSpacing(request.VerticalSpacingMeters, nameof(request.VerticalSpacingMeters));
        if (!double.IsFinite(request.ExtensionMeters) || request.ExtensionMeters < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request.ExtensionMeters));
        }

        var axes = new List<GridAxis>();
        // Axes sit at every whole step from MinimumY, starting at MinimumY itself: a height of 10
        // with spacing 4 gives floor(2.5) + 1 = 3 axes, labelled A, B and C, at offsets 0, 4 and
        // 8.
        var horizontalCount = (int)Math.Floor(request.Bounds.HeightMeters / request.HorizontalSpacingMeters) + 1;
        for (var index = 0; index < horizontalCount; index++)
        {
            axes.Add(new GridAxis(
                Guid.NewGuid(),
                ToLetters(index),
                GridAxisDirection.Horizontal,
                request.Bounds.MinimumY + (index * request.HorizontalSpacingMeters),
                request.Bounds.MinimumX - request.ExtensionMeters,
                request.Bounds.MaximumX + request.ExtensionMeters));
        }

        // Adds a closing axis on MaximumY unless a stepped one already lies within 1e-9 of it, a
        // tolerance that absorbs rounding in index * spacing. For bounds spanning 10 with spacing
        // 4, nothing lies at 10, so D is added there. A span of 8 would end on C and add nothing.
        if (!axes.Any(axis =>
                axis.Direction == GridAxisDirection.Horizontal &&
                Math.Abs(axis.PositionMeters - request.Bounds.MaximumY) <= 0.000000001))
        {
            axes.Add(new GridAxis(
                Guid.NewGuid(),
                ToLetters(horizontalCount),
                GridAxisDirection.Horizontal,
                request.Bounds.MaximumY,
                request.Bounds.MinimumX - request.ExtensionMeters,
                request.Bounds.MaximumX + request.ExtensionMeters));
        }

        // Vertical axes repeat the same pattern across the width from MinimumX and are labelled 1,
        // 2, 3 using the invariant culture. The closing label verticalCount + 1 follows the last
        // stepped one.
        var verticalCount = (int)Math.Floor(request.Bounds.WidthMeters / request.VerticalSpacingMeters) + 1;
        for (var index = 0; index < verticalCount; index++)
        {
            axes.Add(new GridAxis(
                Guid.NewGuid(),
                (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                GridAxisDirection.Vertical,
                request.Bounds.MinimumX + (index * request.VerticalSpacingMeters),
                request.Bounds.MinimumY - request.ExtensionMeters,
                request.Bounds.MaximumY + request.ExtensionMeters));
        }

        if (!axes.Any(axis =>
                axis.Direction == GridAxisDirection.Vertical &&
                Math.Abs(axis.PositionMeters - request.Bounds.MaximumX) <= 0.000000001))
        {
            axes.Add(new GridAxis(
                Guid.NewGuid(),
                (verticalCount + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                GridAxisDirection.Vertical,
                request.Bounds.MaximumX,
                request.Bounds.MinimumY - request.ExtensionMeters,
                request.Bounds.MaximumY + request.ExtensionMeters));
        }

        return new StructuralGridSystem(axes, request.DimensionUnit);
    }

    /// <summary>
    /// Converts a zero-based index into letters with no zero digit: 0 gives A, 25 gives Z and 26
    /// gives AA. Trace for 26: value 27 drops to 26, which gives A and leaves 1; that drops to 0,
    /// which gives another A.
    /// </summary>
    private static string ToLetters(int index)
    {
        var value = index + 1;
        var text = string.Empty;
        while (value > 0)
        {
            value--;
            text = char.ConvertFromUtf32('A' + (value % 26)) + text;
            value /= 26;
        }

        return text;
    }

    private static void RequireSpacing(double value, string name)
    {
        // NaN, infinities, zero and negative values all fail here; zero must fail because the axis
        // count divides by the spacing.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }
}

public interface ITitleBlockBindingResolver
{
    string Resolve(string binding, TitleBlockBindingContext context);
    IReadOnlyDictionary<string, string> ResolveAll(TitleBlockDefinition definition, TitleBlockBindingContext context);
}

/// <summary>
/// IssueDate feeds {Sheet.IssueDate}. A non-empty DocumentRevisions replaces the sheet's own
/// revisions as the source for every revision token.
/// </summary>
public sealed record TitleBlockBindingContext(
    TordaVel.Core.Projects.ProjectPublishingInformation Project,
    BlueprintSheet Sheet,
    DateOnly IssueDate,
    DrawingViewport? PrimaryViewport = null,
    IReadOnlyList<BlueprintRevision>? DocumentRevisions = null);

public sealed class TitleBlockBindingResolver : ITitleBlockBindingResolver
{
    public string Resolve(string binding, TitleBlockBindingContext context)
    {
        // The trimmed binding must match a token exactly, including case; anything else throws
        // ArgumentException quoting the untrimmed text. Dates are written as yyyy-MM-dd in the
        // invariant culture. A missing approval date, viewport or revision gives an empty string
        // instead of an error.
        ArgumentException.ThrowIfNullOrWhiteSpace(binding);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(context.Project);
        ArgumentNullException.ThrowIfNull(context.Sheet);

        return binding.Trim() switch
        {
            "{Project.Name}" => context.Project.ProjectName,
            "{Project.Number}" => context.Project.ProjectNumber,
            "{Project.Designation}" => context.Project.ProjectDesignation,
            "{Project.Address}" => context.Project.SiteAddress,
            "{Project.Client}" => context.Project.ClientName,
            "{Project.Firm}" => context.Project.FirmName,
            "{Project.Designer}" => context.Project.DesignerName,
            "{Project.Checker}" => context.Project.CheckerName,
            "{Project.ArchitectEngineer}" => context.Project.ArchitectEngineerName,
            "{Project.LicenseNumber}" => context.Project.ProfessionalLicenseNumber,
            "{Project.PermitNumber}" => context.Project.PermitNumber,
            "{Project.JurisdictionReference}" => context.Project.JurisdictionReferenceNumber,
            "{Project.ApprovalDate}" => context.Project.ApprovalDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            "{Project.SignatureImagePath}" => context.Project.SignatureImagePath,
            "{Project.SealImagePath}" => context.Project.SealImagePath,
            "{Project.Copyright}" => context.Project.CopyrightNotice,
            "{Sheet.Number}" => context.Sheet.Number,
            "{Sheet.Title}" => context.Sheet.Title,
            "{Sheet.IssueDate}" => context.IssueDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            "{Viewport.Scale}" => context.PrimaryViewport?.Scale.DisplayName ?? string.Empty,
            "{Revision.Latest.Designation}" => Revisions(context).LastOrDefault()?.Designation ?? string.Empty,
            "{Revision.Latest.Date}" => Revisions(context).LastOrDefault()?.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            "{Revision.History}" => FormatRevisionHistory(Revisions(context)),
            _ => throw new ArgumentException($"Unsupported title-block binding token '{binding}'.", nameof(binding))
        };
    }

    /// <summary>
    /// When the context carries document revisions, only those listing this sheet's Id count,
    /// ordered by date and then designation, so the last entry is the latest. In that case the
    /// sheet's own list is ignored, even when no document revision matches and the result is empty.
    /// Otherwise the sheet's revisions are returned in their stored order.
    /// </summary>
    private static IReadOnlyList<RevisionEntry> Revisions(TitleBlockBindingContext context)
    {
        if (context.DocumentRevisions is { Count: > 0 })
        {
            return context.DocumentRevisions
                .Where(revision => revision.AffectedSheetIds.Contains(context.Sheet.Id))
                .OrderBy(revision => revision.Date)
                .ThenBy(revision => revision.Designation)
                .Select(revision => new RevisionEntry(
                    revision.Designation,
                    revision.Date,
                    revision.Description,
                    revision.IssuedBy))
                .ToArray();
        }

        return context.Sheet.Revisions;
    }

    public IReadOnlyDictionary<string, string> ResolveAll(
        TitleBlockDefinition definition,
        TitleBlockBindingContext context)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Uses the structured Fields and falls back to FieldBindings only when Fields is empty.
        // Keys compare case-insensitively, so two keys that differ only in case make ToDictionary
        // throw. One unsupported token throws for the whole definition.
        return definition.Fields.Count > 0
            ? definition.Fields.ToDictionary(
                field => field.Key,
                field => Resolve(field.Binding, context),
                StringComparer.OrdinalIgnoreCase)
            : definition.FieldBindings.ToDictionary(
                pair => pair.Key,
                pair => Resolve(pair.Value, context),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes one line per revision as designation, date, description and author joined by " | ",
    /// with line breaks only between entries; an empty list gives an empty string.
    /// </summary>
    private static string FormatRevisionHistory(IReadOnlyList<RevisionEntry> revisions)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var revision in revisions)
        {
            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.Append(revision.Designation)
                .Append(" | ")
                .Append(revision.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" | ")
                .Append(revision.Description)
                .Append(" | ")
                .Append(revision.Author);
        }

        return builder.ToString();
    }
}
