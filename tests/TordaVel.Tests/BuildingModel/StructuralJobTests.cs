/*
 * Checks support relationships, structural classification and load-path analysis on a small house.
 * The house has the Room walls from ModelFixture, a non-load-bearing partition at x = 3 and a
 * floor over 0..6 by 0..4. StructuralSupportRelationshipService records a supported/supporting
 * pair on the elements. StructuralClassificationService and StructuralAnalysisService then read
 * the document. Several tests run the services before and after a pair is attached, showing that
 * the recorded support is what changes the roles, findings and load path.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using static TordaVel.Tests.BuildingModel.ModelFixture;

namespace TordaVel.Tests.BuildingModel;

public sealed class StructuralJobTests
{
    /// <summary>
    /// A new document on each call, so no test sees another's relationships.
    /// </summary>
    private static (BuildingModelDocument Document, Wall[] Walls, Wall Partition, FloorElement Floor) House()
    {
        var document = new BuildingModelDocument();
        var walls = Room(document);
        var partition = Wall(new Point2D(3, 0), new Point2D(3, 4), loadBearing: false);
        var floor = Floor(Rectangle(0, 0, 6, 4));
        document.Add(partition);
        document.Add(floor);
        return (document, walls, partition, floor);
    }

    [Fact]
    public void ASupportRelationshipIsRecordedOnceWhicheverElementIsPickedFirst()
    {
        var (document, walls, _, floor) = House();
        var service = new StructuralSupportRelationshipService();

        // The pair is attached in both orders; the floor still ends up as the supported element,
        // with a single SupportedBy connection.
        var relationship = service.AttachSelectedPair(document, walls[0].Id, floor.Id, User);
        service.AttachSelectedPair(document, floor.Id, walls[0].Id, User);

        Assert.Same(floor, relationship.Supported);
        Assert.Single(floor.ConnectedElements, connection => connection.TargetElementId == walls[0].Id && connection.Kind == ConnectionKind.SupportedBy);
        // A pair of two walls is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => service.AttachSelectedPair(document, walls[0].Id, walls[1].Id, User));
    }

    [Fact]
    public void ClassificationInfersRolesLoadsAndSupports()
    {
        var (document, walls, partition, floor) = House();
        // Classified before any support is attached; the floor is reported as having an unknown
        // support.
        var unsupported = new StructuralClassificationService().Classify(document);
        new StructuralSupportRelationshipService().AttachSelectedPair(document, floor.Id, walls[0].Id, User);

        // After attaching the floor-to-wall support, the floor has no findings left, and it is
        // classified as a floor joist bearing on a bearing wall.
        var result = new StructuralClassificationService().Classify(document);

        Assert.Contains(unsupported.Findings, finding => finding.Code == "STRUCT-FLOOR-SUPPORT-UNKNOWN" && finding.ElementId == floor.Id);
        Assert.DoesNotContain(result.Findings, finding => finding.ElementId == floor.Id);
        var floorData = result[floor.Id].AnalysisData;
        Assert.Equal(StructuralMemberRole.FloorJoist, floorData.MemberRole);
        Assert.Equal(StructuralSupportKind.BearingWall, Assert.Single(floorData.Supports).Kind);
        Assert.All(floorData.Loads, load => Assert.Equal(StructuralLoadDirection.GravityDown, load.Direction));
        Assert.Equal(StructuralMemberRole.BearingWall, result[walls[0].Id].AnalysisData.MemberRole);
        // The supporting wall carries a single load whose tributary length is 6, the same as the
        // floor's x extent.
        Assert.Equal(6, Assert.Single(result[walls[0].Id].AnalysisData.Loads).TributaryLengthMeters);
        Assert.Equal(StructuralMemberRole.NonBearingPartition, result[partition.Id].AnalysisData.MemberRole);
    }

    [Fact]
    public void AnalysisBuildsTheLoadPathFromSupportedToSupportingElements()
    {
        var (document, walls, partition, floor) = House();
        new StructuralSupportRelationshipService().AttachSelectedPair(document, floor.Id, walls[0].Id, User);

        var result = new StructuralAnalysisService().Analyze(document);

        // The partition bears nothing and is not supported here, so it gets no load-path node.
        Assert.DoesNotContain(result.LoadPathNodes, node => node.ElementId == partition.Id);
        var floorNode = Assert.Single(result.LoadPathNodes, node => node.ElementId == floor.Id);
        var wallNode = Assert.Single(result.LoadPathNodes, node => node.ElementId == walls[0].Id);
        // Exactly one connection leaves the floor node, and it ends at the wall node as direct
        // bearing with a positive transferred load.
        var connection = Assert.Single(result.LoadPathConnections, connection => connection.FromNodeId == floorNode.Id);
        Assert.Equal(wallNode.Id, connection.ToNodeId);
        Assert.Equal(LoadPathConnectionKind.DirectBearing, connection.Kind);
        Assert.True(connection.TransferredLoadKilonewtons > 0);
        Assert.False(result.HasErrors);
    }

    [Fact]
    public void AnalysisOfAnEmptyStoryWarns()
    {
        var (document, _, _, _) = House();
        var empty = Level("Level 2", 2, 3);
        document.AddLevel(empty);

        // The with expression copies the default options and limits the analysis to the new level,
        // which holds no elements.
        var result = new StructuralAnalysisService().Analyze(document, StructuralAnalysisOptions.Default with { LevelId = empty.Id });

        Assert.Contains(result.Findings, finding => finding.Code == "STRUCT-LEVEL-EMPTY" && finding.Severity == StructuralAnalysisSeverity.Warning);
        Assert.Empty(result.LoadPathNodes);
    }
}
