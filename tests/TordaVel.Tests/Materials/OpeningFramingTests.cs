/*
 * Tests the door and window framing take-offs and resizing. Every case builds its
 * OpeningFramingSpecification from the same five static materials and fixed allowances, with only
 * the nominal size varying. Each case also shares one definition whose only waste rule is 50 % on
 * finishes, which isolates the trim waste. The expected values separate lengths measured on the
 * nominal size from those measured on the rough opening.
 */
using TordaVel.Materials;
using static TordaVel.Tests.Materials.MaterialsTestData;

namespace TordaVel.Tests.Materials;

public class OpeningFramingTests
{
    /// <summary>
    /// These are static, so every test and every specification built here share the same material
    /// Ids.
    /// </summary>
    private static readonly MaterialDefinition Header = Material("HDR", MaterialUnit.LinearMeter);
    private static readonly MaterialDefinition Frame = Material("FRM", MaterialUnit.LinearMeter);
    private static readonly MaterialDefinition Trim = Material("TRM", MaterialUnit.LinearMeter);
    private static readonly MaterialDefinition Flashing = Material("FLS", MaterialUnit.LinearMeter);
    private static readonly MaterialDefinition Sealant = Material("SEL", MaterialUnit.LinearMeter);

    private static OpeningFramingSpecification Framing(double width, double height) =>
        new(width, height, 0.01, 0.02, 0.2, 2, Header.Id, Frame.Id, Trim.Id, Flashing.Id, Sealant.Id);

    private static ConstructionAssemblyDefinition Definition(ConstructionAssemblyType type) => new()
    {
        Type = type,
        Name = "Opening",
        Materials = [Header, Frame, Trim, Flashing, Sealant],
        Layers = [new MaterialLayer(Frame.Id, 0.038)],
        WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Finish, 0.5)]
    };

    [Fact]
    public void Door_framing_has_no_sill_cripples_and_three_sided_trim()
    {
        DoorAssembly door = new(Definition(ConstructionAssemblyType.Door) with
        {
            DoorSpecification = new DoorAssemblySpecification(Framing(0.9, 2.1))
        });

        OpeningFramingTakeoff takeoff = door.CalculateFramingRequirements(2.4, 0.4);

        // Rough opening 0.92 x 2.12, header top at 2.32, two cripples per side over 0.08 m.
        Assert.Equal(1.84, takeoff.Headers.BaseQuantity, 9);
        // Two king studs run the full 2.4 m wall height, and two jack studs run the 2.12 m rough
        // height.
        Assert.Equal(4.8, takeoff.KingStuds.BaseQuantity, 9);
        Assert.Equal(4.24, takeoff.JackStuds.BaseQuantity, 9);
        Assert.Equal(0.16, takeoff.CrippleStuds.BaseQuantity, 9);
        // Trim follows three sides of the nominal size, 0.9 + 2 × 2.1 = 5.1, and the Finish rule
        // adds half of that again as waste.
        Assert.Equal(5.1, takeoff.Trim.BaseQuantity, 9);
        Assert.Equal(2.55, takeoff.Trim.WasteQuantity, 9);
        // Flashing uses the rough size instead: 0.92 + 2 × 2.12 = 5.16.
        Assert.Equal(5.16, takeoff.Flashing.BaseQuantity, 9);
        // Sealant runs the full nominal perimeter, 2 × (0.9 + 2.1) = 6.0.
        Assert.Equal(6.0, takeoff.Sealant.BaseQuantity, 9);
        // The three stud lines share the framing material and merge into one.
        Assert.Equal(9.2, Assert.Single(takeoff.AggregateByMaterial(), line => line.MaterialId == Frame.Id).BaseQuantity, 9);
    }

    [Fact]
    public void Window_framing_adds_sill_cripples_and_must_fit_the_host_wall()
    {
        WindowAssembly window = new(Definition(ConstructionAssemblyType.Window) with
        {
            WindowSpecification = new WindowAssemblySpecification(Framing(0.9, 1.2))
        });

        // The 0.9 sill plus the 1.22 m rough height and the 0.2 m header reaches 2.32, inside the
        // 2.4 m wall.
        OpeningFramingTakeoff takeoff = window.CalculateFramingRequirements(2.4, 0.4, 0.9);

        Assert.Equal(4.24, takeoff.JackStuds.BaseQuantity, 9);
        Assert.Equal(1.96, takeoff.CrippleStuds.BaseQuantity, 9);
        // Windows trim all four sides: 2 × (0.9 + 1.2) = 4.2.
        Assert.Equal(4.2, takeoff.Trim.BaseQuantity, 9);
        // A 1.2 m sill puts the rough top at 2.42, above the 2.4 m wall, so the call is refused.
        Assert.Throws<ArgumentException>(() => window.CalculateFramingRequirements(2.4, 0.4, 1.2));
    }

    [Fact]
    public void Resize_keeps_the_template_and_changes_only_the_nominal_size()
    {
        ConstructionAssemblyTemplate template = new(Guid.NewGuid(), "Door", 2, Definition(ConstructionAssemblyType.Door) with
        {
            DoorSpecification = new DoorAssemblySpecification(Framing(0.9, 2.1))
        });
        // The cast is needed because CreateAssembly returns the base type, even though the Door
        // type yields a DoorAssembly.
        DoorAssembly door = (DoorAssembly)template.CreateAssembly();

        DoorAssembly resized = door.Resize(0.8, 2.0);

        Assert.Equal(new AssemblyTemplateReference(template.Id, 2), resized.Template);
        // Resizing to 0.8 m gives a rough width of 0.82, the same allowance as before.
        Assert.Equal(0.82, resized.Specification.Framing.RoughWidthMeters, 9);
        Assert.Equal(door.Specification.Framing.MaterialIds, resized.Specification.Framing.MaterialIds);
        // A zero width is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => door.Resize(0, 2.0));
    }
}
