/*
 * Checks a blueprint document and its publishing metadata for problems before release and collects
 * them into a report, without rendering anything. Validate runs per-sheet checks on title blocks,
 * viewports and schedules, then checks the signature and seal paths, then revision cloud
 * references, then drawing issues that cite unknown revisions. Findings are appended to one list
 * in that order, so the same input always gives the same report order. Sheet findings carry the
 * sheet id, and the others carry none.
 */
using System.Linq;
using TordaVel.Core.Projects;

namespace TordaVel.Reporting.Blueprints;

/// <summary>Severity of a publication readiness issue.</summary>
public enum BlueprintPreflightSeverity
{
    /// <summary>Non-blocking information.</summary>
    Information = 0,

    /// <summary>Likely printed quality or usability problem.</summary>
    Warning = 1,

    /// <summary>A publication-blocking problem.</summary>
    Error = 2,
}

/// <summary>One actionable preflight finding.</summary>
public sealed record BlueprintPreflightIssue(
    string Code,
    BlueprintPreflightSeverity Severity,
    string Message,
    Guid? SheetId = null);

/// <summary>Immutable publication readiness report.</summary>
public sealed record BlueprintPreflightReport(
    IReadOnlyList<BlueprintPreflightIssue> Issues)
{
    /// <summary>Whether any blocking error was detected.</summary>
    public bool HasErrors => Issues.Any(issue => issue.Severity == BlueprintPreflightSeverity.Error);

    /// <summary>Blocking errors in deterministic discovery order.</summary>
    public IReadOnlyList<BlueprintPreflightIssue> Errors =>
        Issues.Where(issue => issue.Severity == BlueprintPreflightSeverity.Error).ToArray();
}

/// <summary>Evaluates drawing packages without performing any rendering.</summary>
public sealed class BlueprintPreflightService : IBlueprintPreflightService
{
    /// <inheritdoc />
    public BlueprintPreflightReport Validate(
        BlueprintDocument document,
        ProjectPublishingInformation projectInformation)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(projectInformation);

        var issues = new List<BlueprintPreflightIssue>();
        foreach (var sheet in document.Sheets)
        {
            // Single throws if a sheet's title-block id matches no title block or more than one,
            // so a dangling reference aborts validation instead of producing a finding.
            var block = document.TitleBlocks.Single(candidate => candidate.Id == sheet.TitleBlockId);
            // 76.2 mm is 3 inches, and the 1e-6 tolerance keeps a region stored as 76.19999999
            // from being flagged. A region of 76.1 mm in either dimension is flagged.
            if (block.ApprovalStampRegion.WidthMillimeters < StandardBlueprintSheetTemplates.ApprovalRegionSizeMillimeters - 1e-6d ||
                block.ApprovalStampRegion.HeightMillimeters < StandardBlueprintSheetTemplates.ApprovalRegionSizeMillimeters - 1e-6d)
            {
                issues.Add(new BlueprintPreflightIssue(
                    "BLUEPRINT-APPROVAL-REGION",
                    BlueprintPreflightSeverity.Warning,
                    "The municipal approval region is smaller than the default 3 × 3 inch requirement.",
                    sheet.Id));
            }

            foreach (var viewport in sheet.Viewports)
            {
                // Each model extent is converted to paper millimetres at the viewport's scale and
                // compared with the space the viewport has on the sheet. For example, a required
                // width of 410 mm in a 400 mm wide viewport is flagged.
                var requiredWidth = viewport.Scale.ModelMetersToPaperMillimeters(viewport.ModelBounds.WidthMeters);
                var requiredHeight = viewport.Scale.ModelMetersToPaperMillimeters(viewport.ModelBounds.HeightMeters);
                if (requiredWidth > viewport.SheetBounds.WidthMillimeters + 1e-6d ||
                    requiredHeight > viewport.SheetBounds.HeightMillimeters + 1e-6d)
                {
                    issues.Add(new BlueprintPreflightIssue(
                        "BLUEPRINT-VIEWPORT-CLIPPED",
                        BlueprintPreflightSeverity.Warning,
                        $"Viewport '{viewport.Title}' is smaller than its crop at {viewport.Scale.DisplayName}; " +
                        "some model linework will be clipped.",
                        sheet.Id));
                }
            }

            foreach (var schedule in sheet.Schedules.Where(schedule => schedule.Rows.Count == 0))
            {
                issues.Add(new BlueprintPreflightIssue(
                    "BLUEPRINT-SCHEDULE-EMPTY",
                    BlueprintPreflightSeverity.Warning,
                    "Placed " + schedule.Title + " contains no rows.",
                    sheet.Id));
            }
        }

        ValidateImage(projectInformation.SignatureImagePath, "signature", issues);
        ValidateImage(projectInformation.SealImagePath, "seal", issues);

        // Pairs every annotation with the id of the sheet it sits on, because the revision check
        // needs both; the tuple's Id element is the sheet id, not the annotation id.
        var annotationsById = document.Sheets
            .SelectMany(sheet => sheet.Annotations.Select(annotation => (sheet.Id, annotation)))
            .ToArray();
        foreach (var revision in document.Revisions)
        {
            foreach (var cloudId in revision.RevisionCloudAnnotationIds)
            {
                // Searches linearly for each cloud id. SingleOrDefault throws if two annotations
                // share the id, and it yields a default pair with a null annotation if none has
                // it.
                var match = annotationsById.SingleOrDefault(item => item.annotation.Id == cloudId);
                // A null annotation from a missing id fails the type test. So a missing cloud, a
                // non-cloud annotation with that id, and a cloud on a sheet the revision does not
                // list all give the same error, once per cloud id.
                if (match.annotation is not RevisionCloudAnnotation ||
                    !revision.AffectedSheetIds.Contains(match.Id))
                {
                    issues.Add(new BlueprintPreflightIssue(
                        "BLUEPRINT-REVISION-CLOUD-MISSING",
                        BlueprintPreflightSeverity.Error,
                        "Revision '" + revision.Designation +
                        "' references a missing cloud or a cloud on an unaffected sheet."));
                }
            }
        }

        // A hash set gives constant-time revision-id lookups. A drawing issue is reported once
        // even if it cites several unknown revisions.
        var revisionIds = document.Revisions.Select(revision => revision.Id).ToHashSet();
        foreach (var issue in document.Issues.Where(issue =>
            issue.RevisionIds.Any(id => !revisionIds.Contains(id))))
        {
            issues.Add(new BlueprintPreflightIssue(
                "BLUEPRINT-ISSUE-REVISION-MISSING",
                BlueprintPreflightSeverity.Error,
                "Drawing issue '" + issue.Name + "' references a revision outside this document."));
        }

        return new BlueprintPreflightReport(issues.AsReadOnly());
    }

    private static void ValidateImage(
        string? path,
        string label,
        ICollection<BlueprintPreflightIssue> issues)
    {
        // A null or blank path means no image is configured and adds no finding; only a non-blank
        // path that names no existing file is an error.
        if (string.IsNullOrWhiteSpace(path) || File.Exists(path))
        {
            return;
        }

        issues.Add(new BlueprintPreflightIssue(
            "BLUEPRINT-IMAGE-MISSING",
            BlueprintPreflightSeverity.Error,
            "The authorized " + label + " image does not exist: " + path));
    }
}
