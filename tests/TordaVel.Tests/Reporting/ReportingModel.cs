using TordaVel.BuildingModel;
using TordaVel.Core.Projects;
using TordaVel.Geometry;
using TordaVel.Reporting.Blueprints;
using TordaVel.Tests.Estimating;

namespace TordaVel.Tests.Reporting;

/// <summary>A 6 m by 4 m room of four framed walls, and one ARCH D sheet to place views of it on.</summary>
internal static class ReportingModel
{
    public static BuildingModelDocument CreateRoomDocument()
    {
        var document = new BuildingModelDocument();
        Point2D[] corners = [new(0, 0), new(6, 0), new(6, 4), new(0, 4)];
        for (var index = 0; index < corners.Length; index++)
        {
            document.Add(TestModel.CreateWall(corners[index], corners[(index + 1) % corners.Length]));
        }

        return document;
    }

    public static IReadOnlyList<Room> DetectRooms(BuildingModelDocument document)
    {
        using var rooms = new RoomModel(document, new RoomDetectionService());
        rooms.Refresh();
        return rooms.Rooms;
    }

    public static ProjectPublishingInformation Project { get; } =
        ProjectPublishingInformation.Empty with { ProjectName = "Lake House", SiteAddress = "1 Shore Road" };

    /// <summary>
    /// One ARCH D sheet from the first built-in template, holding the given viewports, as a document
    /// with that template's title block and print style.
    /// </summary>
    public static BlueprintDocument CreateSheetDocument(
        Func<BlueprintSheetTemplate, IReadOnlyList<DrawingViewport>>? viewports = null,
        IReadOnlyList<BlueprintRevision>? revisions = null,
        Guid? sheetId = null)
    {
        var template = StandardBlueprintSheetTemplates.CreateAll()[0];
        var sheet = new BlueprintSheetFactory().Create(template, sheetId ?? Guid.NewGuid(), "A-101", "Floor Plan", viewports?.Invoke(template));
        return new BlueprintDocument(Guid.NewGuid(), "Lake House Set", [sheet], [template.TitleBlock], [template.PrintStyle], revisions: revisions);
    }

    public static DrawingViewport PlanViewport(BlueprintSheetTemplate template) => new(
        Guid.NewGuid(),
        "Floor Plan",
        BlueprintViewKind.FloorPlan,
        new ModelViewBounds(-1, -1, 7, 5),
        new SheetRectangle(50, 50, 400, 300),
        template.DefaultScale);
}
