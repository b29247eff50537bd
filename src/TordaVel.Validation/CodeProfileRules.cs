/*
 * Checks a building document against the active code profile through a set of independent rules
 * that all implement IBuildingValidationRule. Each rule reads a BuildingValidationContext, which
 * supplies the document's elements, its detected rooms and the profile's thresholds, and returns
 * its own list of ValidationIssue records. Most rules compare one measured value per wall, door,
 * window, room, roof or foundation against a profile limit and raise a Warning with a VAL- code.
 * REC- codes with Recommendation severity mark missing classification or metadata, so those
 * elements are reported rather than silently skipped. The rules share no state and need no call
 * order; only the load-path rule depends on an outside service, a structural analysis.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Validation;

/// <summary>
/// Flags only walls whose spacing is strictly above the profile maximum: with a maximum of 0.6 m, a
/// wall at 0.61 m is reported and a wall at exactly 0.6 m passes.
/// </summary>
public sealed class StudSpacingRule : IBuildingValidationRule
{
    public string Id => "framing.stud-spacing";
    public string Description => "Validates wall stud spacing against the active code profile.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        // ToArray turns the lazy query into a fixed array, so callers that enumerate the result
        // more than once don't re-run the filter over the document.
        return context.Document.Elements.OfType<Wall>()
            .Where(wall => wall.StudSpacing > context.Profile.MaximumStudSpacingMeters)
            .Select(wall => ValidationRuleHelpers.Issue(
                "VAL-STUD-SPACING",
                $"Wall '{wall.Name}' has stud spacing {wall.StudSpacing:0.###} m; maximum is {context.Profile.MaximumStudSpacingMeters:0.###} m.",
                ValidationSeverity.Warning,
                wall.Id,
                recommendation: "Use a closer stud spacing or select a wall assembly template approved for this profile."))
            .ToArray();
    }
}

/// <summary>
/// Checks area and clear width separately for every room, so one room can produce two warnings.
/// </summary>
public sealed class MinimumRoomSizeRule : IBuildingValidationRule
{
    public string Id => "space.minimum-room-size";
    public string Description => "Validates minimum room area and minimum clear plan dimension.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        var issues = new List<ValidationIssue>();
        // Both checks run for each room with no early exit; a room that fails both gets
        // VAL-ROOM-AREA followed by VAL-ROOM-WIDTH.
        foreach (var room in context.Rooms)
        {
            if (room.Area < context.Profile.MinimumRoomAreaSquareMeters)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-ROOM-AREA",
                    $"Room '{room.Name}' area is {room.Area:0.###} m²; minimum is {context.Profile.MinimumRoomAreaSquareMeters:0.###} m².",
                    ValidationSeverity.Warning,
                    room.Id,
                    recommendation: "Increase the room footprint or classify it as a non-habitable space in a future code profile."));
            }

            // Width is the room's smallest plan dimension from the shared helper: a 4 m by 2.2 m
            // room has an area of 8.8 m², which passes a 7 m² minimum, but it is still reported if
            // the width minimum is 2.4 m.
            var smallestDimension = ValidationRuleHelpers.SmallestPlanDimension(room);
            if (smallestDimension < context.Profile.MinimumRoomWidthMeters)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-ROOM-WIDTH",
                    $"Room '{room.Name}' minimum plan dimension is {smallestDimension:0.###} m; minimum is {context.Profile.MinimumRoomWidthMeters:0.###} m.",
                    ValidationSeverity.Warning,
                    room.Id,
                    recommendation: "Move bounding walls to provide the required clear room width."));
            }
        }

        return issues;
    }
}

/// <summary>
/// Measures only rooms picked out by name as hallways, using the same smallest plan dimension as
/// the room-size rule.
/// </summary>
public sealed class HallwayWidthRule : IBuildingValidationRule
{
    public string Id => "space.hallway-width";
    public string Description => "Validates detected hallway room widths.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        // The tuple stores each hallway's width once, so the same value feeds both the comparison
        // and the message.
        return context.Rooms
            .Where(IsHallway)
            .Select(room => (Room: room, DetectedWidth: ValidationRuleHelpers.SmallestPlanDimension(room)))
            .Where(item => item.DetectedWidth < context.Profile.MinimumHallwayWidthMeters)
            .Select(item => ValidationRuleHelpers.Issue(
                "VAL-HALLWAY-WIDTH",
                $"Hallway '{item.Room.Name}' width is {item.DetectedWidth:0.###} m; minimum is {context.Profile.MinimumHallwayWidthMeters:0.###} m.",
                ValidationSeverity.Warning,
                item.Room.Id,
                recommendation: "Widen the hallway or adjust room classification before issuing permit drawings."))
            .ToArray();
    }

    /// <summary>
    /// Classification is a case-insensitive substring match on the name: "Main Corridor" and
    /// "HALLWAY 2" are checked, while a passage named "Landing" is never treated as a hallway.
    /// </summary>
    private static bool IsHallway(Room room)
    {
        return room.Name.Contains("hall", StringComparison.OrdinalIgnoreCase) ||
               room.Name.Contains("corridor", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Compares the door's Width, which the message calls its rough width, against the clearance
/// minimum; a door exactly at the minimum passes.
/// </summary>
public sealed class DoorClearanceRule : IBuildingValidationRule
{
    public string Id => "opening.door-clearance";
    public string Description => "Validates clear door opening width.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        return context.Document.Elements.OfType<Door>()
            .Where(door => door.Width < context.Profile.MinimumDoorClearanceMeters)
            .Select(door => ValidationRuleHelpers.Issue(
                "VAL-DOOR-CLEARANCE",
                $"Door '{door.Name}' rough width is {door.Width:0.###} m; recommended minimum clear opening is {context.Profile.MinimumDoorClearanceMeters:0.###} m.",
                ValidationSeverity.Warning,
                door.Id,
                recommendation: "Select a wider door assembly or verify that this opening is exempt in the applicable local profile."))
            .ToArray();
    }
}

public sealed class WindowEgressRule : IBuildingValidationRule
{
    public string Id => "opening.window-egress";
    public string Description => "Validates emergency egress window dimensions.";

    /// <summary>
    /// Every window gets one of three results: a classification recommendation if it isn't marked
    /// for egress, one warning if it is marked and fails any limit, or nothing.
    /// </summary>
    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        var issues = new List<ValidationIssue>();
        foreach (var window in context.Document.Elements.OfType<Window>())
        {
            if (!IsEgressWindow(window))
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "REC-WINDOW-EGRESS-CLASSIFICATION",
                    $"Window '{window.Name}' is not marked as an egress window.",
                    ValidationSeverity.Recommendation,
                    window.Id,
                    recommendation: "Set custom property 'IsEgressWindow' to true for sleeping-room egress windows so profile-specific egress rules can validate them."));
                // Skipping here keeps unmarked windows out of the dimensional checks, so they can
                // never receive VAL-WINDOW-EGRESS.
                continue;
            }

            // Area is width times height, for example 0.6 m × 0.9 m = 0.54 m². Any single failing
            // limit raises one combined warning, and the message lists the dimensions without
            // naming which limit failed.
            var area = window.Width * window.Height;
            if (area < context.Profile.MinimumEgressWindowAreaSquareMeters ||
                window.Width < context.Profile.MinimumEgressWindowWidthMeters ||
                window.Height < context.Profile.MinimumEgressWindowHeightMeters ||
                window.SillHeight > context.Profile.MaximumEgressWindowSillHeightMeters)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-WINDOW-EGRESS",
                    $"Window '{window.Name}' egress opening is {window.Width:0.###} m x {window.Height:0.###} m with sill {window.SillHeight:0.###} m.",
                    ValidationSeverity.Warning,
                    window.Id,
                    recommendation: "Use a larger egress-compliant window assembly or lower the sill height to meet the active profile."));
            }
        }

        return issues;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a window counts as egress if the custom property
    /// is present and true, or if any tag equals "Egress" in any case. A window whose property is
    /// false but which carries the tag still counts as egress.
    /// </summary>
    private static bool IsEgressWindow(Window window)
    {
        return ValidationRuleHelpers.TryGetBoolean(window, "IsEgressWindow", out var explicitEgress) && explicitEgress ||
               window.UserMetadata.Tags.Any(tag => string.Equals(tag, "Egress", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Uses the same strict less-than comparison as the other minimum rules, so a wall exactly at the
/// profile thickness passes.
/// </summary>
public sealed class WallThicknessRule : IBuildingValidationRule
{
    public string Id => "wall.minimum-thickness";
    public string Description => "Validates wall thickness against the active profile.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        return context.Document.Elements.OfType<Wall>()
            .Where(wall => wall.Thickness < context.Profile.MinimumWallThicknessMeters)
            .Select(wall => ValidationRuleHelpers.Issue(
                "VAL-WALL-THICKNESS",
                $"Wall '{wall.Name}' thickness is {wall.Thickness:0.###} m; minimum is {context.Profile.MinimumWallThicknessMeters:0.###} m.",
                ValidationSeverity.Warning,
                wall.Id,
                recommendation: "Select a thicker wall assembly or assign a code profile that permits this partition type."))
            .ToArray();
    }
}

/// <summary>
/// Reads the height from the room's geometry, and a room exactly at the minimum passes.
/// </summary>
public sealed class CeilingHeightRule : IBuildingValidationRule
{
    public string Id => "space.ceiling-height";
    public string Description => "Validates room ceiling height.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        return context.Rooms
            .Where(room => room.Geometry.HeightMeters < context.Profile.MinimumCeilingHeightMeters)
            .Select(room => ValidationRuleHelpers.Issue(
                "VAL-CEILING-HEIGHT",
                $"Room '{room.Name}' ceiling height is {room.Geometry.HeightMeters:0.###} m; minimum is {context.Profile.MinimumCeilingHeightMeters:0.###} m.",
                ValidationSeverity.Warning,
                room.Id,
                recommendation: "Increase wall/ceiling height or classify the area under a profile-specific sloped-ceiling rule."))
            .ToArray();
    }
}

/// <summary>
/// Works on every element in the "Roof" category, whatever its type, and takes the pitch from one
/// of two sources.
/// </summary>
public sealed class RoofPitchRule : IBuildingValidationRule
{
    public string Id => "roof.pitch";
    public string Description => "Validates roof pitch when a roof element exposes pitch metadata.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        var issues = new List<ValidationIssue>();
        // Only elements in the "Roof" category are examined, so a RoofElement with another
        // category is never checked.
        foreach (var roof in context.Document.Elements.Where(element => ValidationRuleHelpers.IsCategory(element, "Roof")))
        {
            double pitch;
            // Typed roof elements carry their slope in the specification, so they never need the
            // custom property.
            if (roof is RoofElement roofElement)
            {
                // Flat membrane roofs are skipped entirely, with neither a pitch warning nor a
                // missing-metadata recommendation.
                if (roofElement.Specification.SystemType == Materials.RoofSystemType.Flat)
                {
                    continue;
                }

                // Pitch is rise over run: a roof rising 3 units over a 12-unit run has a pitch of
                // 0.25.
                pitch = roofElement.Specification.SlopeRisePerRun;
            }
            else if (!ValidationRuleHelpers.TryGetNumber(roof, "RoofPitchRisePerRun", out pitch))
            {
                // Other roof-category elements fall back to the custom property, and if it is
                // absent they get only a recommendation with no pitch comparison.
                issues.Add(ValidationRuleHelpers.Issue(
                    "REC-ROOF-PITCH-MISSING",
                    $"Roof '{roof.Name}' does not define 'RoofPitchRisePerRun'.",
                    ValidationSeverity.Recommendation,
                    roof.Id,
                    recommendation: "Add roof pitch metadata so drainage and covering rules can be evaluated by the active profile."));
                continue;
            }

            // Both pitch sources meet here, and only a pitch strictly below the profile minimum is
            // reported.
            if (pitch < context.Profile.MinimumRoofPitchRisePerRun)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-ROOF-PITCH",
                    $"Roof '{roof.Name}' pitch is {pitch:0.###}; minimum is {context.Profile.MinimumRoofPitchRisePerRun:0.###} rise/run.",
                    ValidationSeverity.Warning,
                    roof.Id,
                    recommendation: "Increase roof slope or use a roofing assembly approved for low-slope applications."));
            }
        }

        return issues;
    }
}

/// <summary>
/// A single foundation can produce up to three issues: one for footing width, one for bearing
/// capacity and one for frost depth.
/// </summary>
public sealed class FoundationRequirementsRule : IBuildingValidationRule
{
    public string Id => "foundation.requirements";
    public string Description => "Validates foundation metadata needed for structural/code review.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        var issues = new List<ValidationIssue>();
        foreach (var foundation in context.Document.Elements.Where(IsFoundation))
        {
            // Footing width is read from custom metadata only for elements that aren't
            // FoundationElement instances; typed foundations skip the footing check but still go
            // through the bearing and frost checks below.
            if (foundation is not FoundationElement)
            {
                if (!ValidationRuleHelpers.TryGetNumber(foundation, "FootingWidthMeters", out var footingWidth))
                {
                    issues.Add(Missing(foundation, "FootingWidthMeters", "Add footing width metadata or assign a foundation assembly template that supplies it."));
                }
                else if (footingWidth < context.Profile.MinimumFoundationFootingWidthMeters)
                {
                    issues.Add(ValidationRuleHelpers.Issue(
                        "VAL-FOUNDATION-FOOTING-WIDTH",
                        $"Foundation '{foundation.Name}' footing width is {footingWidth:0.###} m; minimum is {context.Profile.MinimumFoundationFootingWidthMeters:0.###} m.",
                        ValidationSeverity.Warning,
                        foundation.Id,
                        recommendation: "Increase footing width or use a local engineered foundation profile."));
                }
            }

            // Bearing capacity is required of every foundation; when it is missing, a
            // recommendation replaces the comparison rather than being added to it.
            if (!ValidationRuleHelpers.TryGetNumber(foundation, "BearingCapacityKpa", out var bearingCapacity))
            {
                issues.Add(Missing(foundation, "BearingCapacityKpa", "Add soil bearing capacity from geotechnical data before structural review."));
            }
            else if (bearingCapacity < context.Profile.MinimumFoundationBearingCapacityKpa)
            {
                issues.Add(ValidationRuleHelpers.Issue(
                    "VAL-FOUNDATION-BEARING",
                    $"Foundation '{foundation.Name}' bearing capacity is {bearingCapacity:0.###} kPa; minimum is {context.Profile.MinimumFoundationBearingCapacityKpa:0.###} kPa.",
                    ValidationSeverity.Warning,
                    foundation.Id,
                    recommendation: "Revise footing design or obtain engineered approval for the provided soil capacity."));
            }

            // Frost depth is checked only for presence, and only when the profile asks for it; its
            // value is never compared with anything.
            if (context.Profile.RequireFoundationFrostDepth &&
                !ValidationRuleHelpers.TryGetNumber(foundation, "FrostDepthMeters", out _))
            {
                issues.Add(Missing(foundation, "FrostDepthMeters", "Add frost depth metadata for the active jurisdiction profile."));
            }
        }

        return issues;
    }

    /// <summary>
    /// An element counts as a foundation by category, by tag, or by a true IsFoundation property;
    /// any one of these is enough.
    /// </summary>
    private static bool IsFoundation(BuildingElement element)
    {
        return ValidationRuleHelpers.IsCategory(element, "Foundation") ||
               ValidationRuleHelpers.IsTagged(element, "Foundation") ||
               ValidationRuleHelpers.TryGetBoolean(element, "IsFoundation", out var isFoundation) && isFoundation;
    }

    /// <summary>
    /// All missing-metadata issues share the code REC-FOUNDATION-METADATA and differ only in the
    /// property named in the message.
    /// </summary>
    private static ValidationIssue Missing(BuildingElement foundation, string propertyName, string recommendation)
    {
        return ValidationRuleHelpers.Issue(
            "REC-FOUNDATION-METADATA",
            $"Foundation '{foundation.Name}' is missing required metadata '{propertyName}'.",
            ValidationSeverity.Recommendation,
            foundation.Id,
            recommendation: recommendation);
    }
}

/// <summary>
/// Turns the structural analysis findings into validation issues and adds its own check for
/// load-bearing members that have no support below them.
/// </summary>
public sealed class StructuralLoadPathValidationRule : IBuildingValidationRule
{
    private readonly IStructuralAnalysisService analysisService;

    /// <summary>
    /// The parameterless constructor always builds a concrete StructuralAnalysisService; the other
    /// constructor lets a different IStructuralAnalysisService be supplied.
    /// </summary>
    public StructuralLoadPathValidationRule()
        : this(new StructuralAnalysisService())
    {
    }

    public StructuralLoadPathValidationRule(IStructuralAnalysisService analysisService)
    {
        // Rejecting null here means Validate can call the service without checking it first.
        this.analysisService = analysisService ?? throw new ArgumentNullException(nameof(analysisService));
    }

    public string Id => "structural.load-path";
    public string Description => "Validates preliminary structural load-path continuity.";

    public IReadOnlyCollection<ValidationIssue> Validate(BuildingValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The analysis always runs with default options, so a profile cannot change how the
        // structure is analysed.
        var analysis = analysisService.Analyze(context.Document, StructuralAnalysisOptions.Default);
        // Issues that match on code, element and message are collapsed to the first one seen.
        // Service findings come before the derived load-path issues, so a finding wins over an
        // identical derived one, and repeated findings from the service are reported once.
        return analysis.Findings.Select(ToValidationIssue)
            .Concat(FindIncompleteLoadPaths(analysis))
            .GroupBy(issue => new { issue.Code, issue.ElementId, issue.Message })
            .Select(group => group.First())
            .ToArray();
    }

    private static ValidationIssue ToValidationIssue(StructuralAnalysisFinding finding)
    {
        return new ValidationIssue(
            finding.Code,
            finding.Message,
            ToValidationSeverity(finding.Severity),
            finding.ElementId,
            finding.Recommendation);
    }

    /// <summary>
    /// Any severity outside the three mapped values becomes a Recommendation rather than raising an
    /// error.
    /// </summary>
    private static ValidationSeverity ToValidationSeverity(StructuralAnalysisSeverity severity)
    {
        return severity switch
        {
            StructuralAnalysisSeverity.Error => ValidationSeverity.Error,
            StructuralAnalysisSeverity.Warning => ValidationSeverity.Warning,
            StructuralAnalysisSeverity.Information => ValidationSeverity.Information,
            _ => ValidationSeverity.Recommendation
        };
    }

    /// <summary>
    /// A node counts as supported only if it is the FromNodeId of at least one connection. Being
    /// the target of a connection does not count, so a beam that only receives load from joists is
    /// still reported.
    /// </summary>
    private static IEnumerable<ValidationIssue> FindIncompleteLoadPaths(StructuralAnalysisResult analysis)
    {
        var supportedNodeIds = analysis.LoadPathConnections.Select(connection => connection.FromNodeId).ToHashSet();
        foreach (var node in analysis.LoadPathNodes)
        {
            if (RequiresDownstreamSupport(node.MemberRole) && !supportedNodeIds.Contains(node.Id))
            {
                // If the node has no label, its element id is used in the message instead.
                yield return new ValidationIssue(
                    "REC-STRUCTURAL-LOAD-PATH-INCOMPLETE",
                    $"Structural element '{node.Label ?? node.ElementId.ToString()}' is classified as {node.MemberRole} but has no documented downstream support path.",
                    ValidationSeverity.Recommendation,
                    node.ElementId,
                    "Attach the element to supporting walls, beams, columns, foundations, or document an engineered independent support system.");
            }
        }
    }

    /// <summary>
    /// Only these roles must show a downstream connection; nodes with any other role are never
    /// reported as incomplete.
    /// </summary>
    private static bool RequiresDownstreamSupport(StructuralMemberRole role)
    {
        return role is
            StructuralMemberRole.BearingWall or
            StructuralMemberRole.Beam or
            StructuralMemberRole.ColumnOrPost or
            StructuralMemberRole.FloorJoist or
            StructuralMemberRole.RoofRafter or
            StructuralMemberRole.RoofTruss or
            StructuralMemberRole.Header;
    }
}
