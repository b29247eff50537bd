/*
 * Builds the built-in print styles and sheet templates. The monochrome style sets the width and
 * pattern for each line role, and the grayscale and color styles reuse those values, changing only
 * the colors. Each template gets 10 mm margins and a border on the printable edge. Its title block
 * sits in the bottom-right of the printable area, with a square approval-stamp region in the
 * bottom-left; it uses the monochrome style and allows 8 revisions. Fixed GUIDs give the same ids
 * on every call.
 */
namespace TordaVel.Reporting.Blueprints;

/// <summary>
/// Product-owned built-in sheet palette. Saved templates retain their own IDs and definitions; these
/// helpers only seed a project's initial/default choices.
/// </summary>
public static class StandardPrintStyles
{
    /// <summary>
    /// Fixed ids mean every call returns styles with the same Id, so stores keyed by Id keep one
    /// entry per built-in style.
    /// </summary>
    private static readonly Guid monochromeId = new("68ec1ca2-7c69-48b6-a688-9ec92c8fb307");
    private static readonly Guid grayscaleId = new("37b6023d-c9c1-4577-a773-22a8a8a2e54d");
    private static readonly Guid colorId = new("4b2adf1a-5e73-4a24-91c9-295f1d9b4406");

    /// <summary>
    /// This map is the baseline for the other two styles: CreateRoleMap looks up every enum value
    /// here, so a role missing from this list makes CreateGrayscale and CreateColor throw
    /// KeyNotFoundException.
    /// </summary>
    public static PrintStyle CreateMonochrome() => new(
        monochromeId,
        "TordaVel Monochrome",
        new Dictionary<BlueprintLineRole, LineStyleDefinition>
        {
            [BlueprintLineRole.CutObject] = Line(0.70),
            [BlueprintLineRole.VisibleObject] = Line(0.35),
            [BlueprintLineRole.SecondarySurface] = Line(0.18),
            [BlueprintLineRole.HiddenObject] = Line(0.18, BlueprintLinePattern.Dashed),
            [BlueprintLineRole.CenterLine] = Line(0.18, BlueprintLinePattern.Center),
            [BlueprintLineRole.Dimension] = Line(0.13),
            [BlueprintLineRole.GridAxis] = Line(0.18, BlueprintLinePattern.Center),
            [BlueprintLineRole.PropertyBoundary] = Line(0.18, BlueprintLinePattern.Phantom),
            [BlueprintLineRole.ExistingConstruction] = Line(0.25),
            [BlueprintLineRole.Demolition] = Line(0.25, BlueprintLinePattern.Dashed),
            [BlueprintLineRole.Annotation] = Line(0.18),
            [BlueprintLineRole.ElectricalWire] = Line(0.13),
            [BlueprintLineRole.ElectricalOutlet] = Line(0.25),
            [BlueprintLineRole.ElectricalLightSwitch] = Line(0.25),
            [BlueprintLineRole.ElectricalLightFixture] = Line(0.25),
            [BlueprintLineRole.ElectricalFanFixture] = Line(0.25),
            [BlueprintLineRole.ElectricalPanel] = Line(0.35),
            [BlueprintLineRole.PlumbingColdWater] = Line(0.18),
            [BlueprintLineRole.PlumbingHotWater] = Line(0.18),
            [BlueprintLineRole.PlumbingDrainWaste] = Line(0.35),
            [BlueprintLineRole.PlumbingVent] = Line(0.18, BlueprintLinePattern.Dashed),
            [BlueprintLineRole.PlumbingFixture] = Line(0.35),
        },
        PrintOutputMode.Monochrome);

    /// <summary>
    /// Only four roles get their own gray; every other role falls back to 70,70,70. For example,
    /// Dimension keeps 0.13 mm solid from the baseline and prints at gray 70.
    /// </summary>
    public static PrintStyle CreateGrayscale() => new(
        grayscaleId,
        "TordaVel Grayscale",
        CreateRoleMap(role => role switch
        {
            BlueprintLineRole.CutObject => new PrintColor(0, 0, 0),
            BlueprintLineRole.VisibleObject => new PrintColor(35, 35, 35),
            BlueprintLineRole.ExistingConstruction => new PrintColor(90, 90, 90),
            BlueprintLineRole.SecondarySurface => new PrintColor(120, 120, 120),
            _ => new PrintColor(70, 70, 70),
        }),
        PrintOutputMode.Grayscale);

    /// <summary>
    /// Roles not listed, such as VisibleObject, SecondarySurface and PropertyBoundary, print in
    /// black. They keep their baseline widths and patterns.
    /// </summary>
    public static PrintStyle CreateColor() => new(
        colorId,
        "TordaVel Color",
        CreateRoleMap(role => role switch
        {
            BlueprintLineRole.CutObject => new PrintColor(25, 25, 25),
            BlueprintLineRole.HiddenObject => new PrintColor(90, 90, 90),
            BlueprintLineRole.CenterLine => new PrintColor(30, 90, 170),
            BlueprintLineRole.Dimension => new PrintColor(190, 120, 20),
            BlueprintLineRole.GridAxis => new PrintColor(120, 50, 160),
            BlueprintLineRole.ExistingConstruction => new PrintColor(100, 100, 100),
            BlueprintLineRole.Demolition => new PrintColor(190, 35, 35),
            BlueprintLineRole.Annotation => new PrintColor(20, 70, 130),
            BlueprintLineRole.ElectricalWire => new PrintColor(45, 125, 225),
            BlueprintLineRole.ElectricalOutlet => new PrintColor(40, 105, 210),
            BlueprintLineRole.ElectricalLightSwitch => new PrintColor(245, 205, 55),
            BlueprintLineRole.ElectricalLightFixture => new PrintColor(235, 145, 45),
            BlueprintLineRole.ElectricalFanFixture => new PrintColor(235, 205, 55),
            BlueprintLineRole.ElectricalPanel => new PrintColor(190, 195, 202),
            BlueprintLineRole.PlumbingColdWater => new PrintColor(45, 135, 230),
            BlueprintLineRole.PlumbingHotWater => new PrintColor(225, 75, 65),
            BlueprintLineRole.PlumbingDrainWaste => new PrintColor(80, 165, 105),
            BlueprintLineRole.PlumbingVent => new PrintColor(165, 110, 210),
            BlueprintLineRole.PlumbingFixture => new PrintColor(80, 195, 205),
            _ => PrintColor.Black,
        }),
        PrintOutputMode.Color);

    /// <summary>
    /// Each call builds new instances, in the order monochrome, grayscale, color.
    /// </summary>
    public static IReadOnlyList<PrintStyle> CreateAll() => [CreateMonochrome(), CreateGrayscale(), CreateColor()];

    private static IReadOnlyDictionary<BlueprintLineRole, LineStyleDefinition> CreateRoleMap(Func<BlueprintLineRole, PrintColor> color)
    {
        // A new monochrome map is built on each call and used only for its widths and patterns;
        // its black color is replaced by the one the selector gives for each role.
        var baseline = CreateMonochrome().Lines;
        return Enum.GetValues<BlueprintLineRole>().ToDictionary(
            role => role,
            role =>
            {
                var line = baseline[role];
                return new LineStyleDefinition(line.WidthMillimeters, line.Pattern, color(role));
            });
    }

    /// <summary>
    /// Lines default to solid and always black; the color styles recolor them later through
    /// CreateRoleMap.
    /// </summary>
    private static LineStyleDefinition Line(
        double width,
        BlueprintLinePattern pattern = BlueprintLinePattern.Solid)
        => new(width, pattern, PrintColor.Black);
}

public static class StandardBlueprintSheetTemplates
{
    internal const double ApprovalRegionSizeMillimeters = 76.2;

    /// <summary>
    /// Two built-in templates with fixed ids, one per sheet standard, each paired with a default
    /// viewport scale for that system.
    /// </summary>
    public static IReadOnlyList<BlueprintSheetTemplate> CreateAll() =>
    [
        Create(
            new Guid("3bad18cd-4d95-4ed1-b516-a9377457771e"),
            "Residential ARCH D Landscape",
            SheetSize.CreateStandard(SheetStandard.ArchD, SheetOrientation.Landscape),
            ViewportScale.ArchitecturalQuarterInch),
        Create(
            new Guid("d221e45c-ab9b-456e-8f3d-145db5cb7efb"),
            "Residential ISO A1 Landscape",
            SheetSize.CreateStandard(SheetStandard.IsoA1, SheetOrientation.Landscape),
            ViewportScale.MetricOneToFifty),
    ];

    /// <summary>
    /// Custom templates get the same margins, title block layout, style and revision capacity as
    /// the built-ins; only the id, name, size and scale differ.
    /// </summary>
    public static BlueprintSheetTemplate CreateCustom(Guid id, string name, SheetSize size, ViewportScale defaultScale)
        => Create(id, name, size, defaultScale);

    private static BlueprintSheetTemplate Create(
        Guid id,
        string name,
        SheetSize size,
        ViewportScale defaultScale)
    {
        // All four margins are 10, so the side order of the constructor does not matter here.
        var margins = new SheetMargins(10, 10, 10, 10);
        var printable = margins.GetPrintableArea(size);
        // The title block is 177.8 wide and ApprovalRegionSizeMillimeters tall, placed so it ends
        // at the printable right and bottom edges. The stamp square starts at the printable left
        // edge on the same row. Its id is the template id with discriminator 1, so it stays stable
        // for a given template. The binding keys ignore case.
        var titleBlock = new TitleBlockDefinition(
            DeriveId(id, 1), name + " Title Block",
            new SheetRectangle(printable.RightMillimeters - 177.8, printable.BottomMillimeters - ApprovalRegionSizeMillimeters, 177.8, ApprovalRegionSizeMillimeters),
            new SheetRectangle(printable.XMillimeters, printable.BottomMillimeters - ApprovalRegionSizeMillimeters, ApprovalRegionSizeMillimeters, ApprovalRegionSizeMillimeters),
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ProjectName"] = "{Project.Name}",
                ["ProjectAddress"] = "{Project.Address}",
                ["DrawingTitle"] = "{Sheet.Title}",
                ["SheetNumber"] = "{Sheet.Number}",
                ["Scale"] = "{Viewport.Scale}",
                ["IssueDate"] = "{Sheet.IssueDate}",
            },
            CreateFields(printable.RightMillimeters - 177.8, printable.BottomMillimeters - ApprovalRegionSizeMillimeters, 177.8, ApprovalRegionSizeMillimeters));

        // The border is the printable rectangle itself, drawn 0.35 wide. The constructor then
        // checks that the border, title block and stamp region all fit in that area.
        return new BlueprintSheetTemplate(
            id,
            name,
            size,
            margins,
            new SheetBorderDefinition(printable, 0.35),
            titleBlock,
            StandardPrintStyles.CreateMonochrome(),
            defaultScale,
            revisionCapacity: 8);
    }

    private static IReadOnlyList<TitleBlockFieldDefinition> CreateFields(
        double x,
        double y,
        double width,
        double height)
    {
        // Layout for a 177.8 by 76.2 block, offset from x and y. The left half (88.9 wide) holds
        // rows at 0, 15 and 35, ending at 50. The right half holds SheetNumber at 0, then Scale
        // and IssueDate, each 44.45 wide, at 15. ArchitectEngineer, License and Permit follow at
        // 25, 35 and 45, ending at 55. RevisionHistory spans the full width from 55, filling the
        // remaining 21.2.
        var half = width / 2;
        return
        [
            Field("ProjectName", "Project", "{Project.Name}", x, y, half, 15),
            Field("ProjectAddress", "Location", "{Project.Address}", x, y + 15, half, 20, multiline: true),
            Field("DrawingTitle", "Drawing Title", "{Sheet.Title}", x, y + 35, half, 15),
            Field("SheetNumber", "Sheet Number", "{Sheet.Number}", x + half, y, half, 15, textHeight: 5),
            Field("Scale", "Scale", "{Viewport.Scale}", x + half, y + 15, half / 2, 10),
            Field("IssueDate", "Issue Date", "{Sheet.IssueDate}", x + half + half / 2, y + 15, half / 2, 10),
            Field("ArchitectEngineer", "Architect / Engineer", "{Project.ArchitectEngineer}", x + half, y + 25, half, 10),
            Field("License", "License", "{Project.LicenseNumber}", x + half, y + 35, half, 10),
            Field("Permit", "Permit / Reference", "{Project.PermitNumber}", x + half, y + 45, half, 10),
            Field("RevisionHistory", "Revisions", "{Revision.History}", x, y + 55, width, height - 55, multiline: true),
        ];
    }

    /// <summary>
    /// The result is deterministic: the same source and discriminator always give the same id, and
    /// different discriminators give different ids for one source.
    /// </summary>
    private static Guid DeriveId(Guid source, byte discriminator)
    {
        // Changing the final byte does not claim any RFC UUID version.
        var bytes = source.ToByteArray();
        // Only the last of the 16 bytes changes; XOR with 0 would return the source id unchanged.
        bytes[^1] ^= discriminator;
        return new Guid(bytes);
    }

    /// <summary>
    /// Fields default to single-line text 2.5 high; only the sheet number is 5 high, and only the
    /// address and revision fields are multiline.
    /// </summary>
    internal static TitleBlockFieldDefinition Field(
        string key,
        string label,
        string binding,
        double fieldX,
        double fieldY,
        double fieldWidth,
        double fieldHeight,
        bool multiline = false,
        double textHeight = 2.5)
        => new(key, label, binding, new SheetRectangle(fieldX, fieldY, fieldWidth, fieldHeight), textHeight, multiline);
}
