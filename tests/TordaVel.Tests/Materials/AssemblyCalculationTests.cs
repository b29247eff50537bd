/*
 * Runs the assembly calculators end to end. Each test builds a ConstructionAssemblyDefinition from
 * throwaway materials, wraps it in a typed assembly and runs one of its requirement methods. It
 * then checks individual merged lines by material and unit through the shared Line helper. The
 * expected numbers are small and easy to trace by hand, so a change to a formula, to the waste
 * rule lookup or to the rounding of counted items shows up as one specific mismatch. Further tests
 * check which definitions and specifications the constructors must refuse.
 */
using TordaVel.Materials;
using static TordaVel.Tests.Materials.MaterialsTestData;

namespace TordaVel.Tests.Materials;

public class AssemblyCalculationTests
{
    [Fact]
    public void Base_requirements_scale_components_add_waste_and_merge_by_material()
    {
        // Each Material call gets a fresh Guid, so lines are told apart only by these instances'
        // Ids and never by SKU.
        MaterialDefinition board = Material("BOARD", MaterialUnit.SquareMeter);
        MaterialDefinition batten = Material("BATTEN", MaterialUnit.LinearMeter);
        MaterialDefinition insulation = Material("INSUL", MaterialUnit.CubicMeter);
        MaterialDefinition screws = Material("SCREW");
        // Two structural components share the batten material, and the two Layer waste rules
        // differ only in that one names the board. Together they prove both the merging of lines
        // and the precedence of material-specific rules.
        CeilingAssembly ceiling = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Ceiling,
            Name = "Ceiling",
            Materials = [board, batten, insulation, screws],
            Layers = [new MaterialLayer(board.Id, 0.0125)],
            StructuralComponents =
            [
                new StructuralComponent("Battens", batten.Id, QuantityBasis.LinearLength, 2.0, MeasurementUnit.LinearMeter),
                new StructuralComponent("Trimmers", batten.Id, QuantityBasis.Count, 3.0, MeasurementUnit.LinearMeter)
            ],
            Insulation = [new InsulationComponent("Batts", insulation.Id, 0.1)],
            Fasteners = [new FastenerDefinition("Screws", screws.Id, QuantityBasis.NetArea, 10.25)],
            WasteFactors =
            [
                new WasteFactorRule(AssemblyComponentKind.Layer, 0.25),
                new WasteFactorRule(AssemblyComponentKind.Layer, 0.5, board.Id),
                new WasteFactorRule(AssemblyComponentKind.Structural, 0.25),
                new WasteFactorRule(AssemblyComponentKind.Fastener, 0.125)
            ],
            CostRules =
            [
                new AssemblyCostRule(MeasurementUnit.LinearMeter, 2m, 1m, batten.Id),
                new AssemblyCostRule(MeasurementUnit.LinearMeter, 100m, 100m),
                new AssemblyCostRule(MeasurementUnit.Each, 0.1m, 0m)
            ]
        });

        // The assertions are consistent with a net area of 16 (the 20 and 4 arguments differ by
        // that) and a linear length of 5. On that basis the board layer gives 16 × 0.0125 = 0.2
        // m³, insulation gives 16 × 0.1 = 1.6 m³ and screws give 16 × 10.25 = 164.
        var lines = ceiling.CalculateMaterialRequirements(new AssemblyMeasurement(20, 4, 5, count: 1));

        // Four lines come from five component entries, because the two batten components collapse
        // into one line.
        Assert.Equal(4, lines.Count);
        Assert.Equal(0.2, Line(lines, board, MeasurementUnit.CubicMeter).BaseQuantity, 9);
        // The waste is 0.2 × 0.5, so the board-specific Layer rule wins over the generic 0.25
        // rule; the generic rule would have given 0.05.
        Assert.Equal(0.1, Line(lines, board, MeasurementUnit.CubicMeter).WasteQuantity, 9);
        Assert.Equal(1.6, Line(lines, insulation, MeasurementUnit.CubicMeter).TotalQuantity, 9);
        // Battens are 5 × 2 = 10 m by length plus 1 × 3 = 3 m by count, 13 m in all. The generic
        // 25 % Structural rule raises that to 16.25.
        Assert.Equal(16.25, Line(lines, batten, MeasurementUnit.LinearMeter).TotalQuantity, 9);
        // 164 screws with 12.5 % waste is 184.5, bought as 185.
        Assert.Equal(21, Line(lines, screws, MeasurementUnit.Each).WasteQuantity, 9);

        // The batten rule beats the generic linear rule; no rule prices the cubic metres.
        AssemblyCostBreakdown cost = ceiling.CalculateCost(lines);
        // Battens cost 16.25 × 2 = 32.5 and screws 185 × 0.1 = 18.5, giving 51.0. The costing
        // therefore uses the rounded 185 screws, not 184.5.
        Assert.Equal(51.0m, cost.MaterialCost);
        // Labour is 16.25 × 1 from the batten rule plus zero for the screws. Had the generic
        // linear rule been picked, its rate of 100 would have made labour 1625.
        Assert.Equal(16.25m, cost.LaborCost);
    }

    [Fact]
    public void Assemblies_refuse_definitions_that_break_their_rules()
    {
        MaterialDefinition board = Material("BOARD");
        ConstructionAssemblyDefinition definition = new()
        {
            Type = ConstructionAssemblyType.Ceiling,
            Name = "Ceiling",
            Materials = [board],
            Layers = [new MaterialLayer(board.Id, 0.01)]
        };

        // A Ceiling-typed definition passed to WallAssembly must fail, so the concrete assembly
        // checks the definition's Type.
        Assert.Throws<ArgumentException>(() => new WallAssembly(definition));
        // A layer whose material Id is not in Materials is refused.
        Assert.Throws<ArgumentException>(() => new CeilingAssembly(definition with { Layers = [new MaterialLayer(Guid.NewGuid(), 0.01)] }));
        // Two generic rules for the same component kind are ambiguous and refused. A generic rule
        // plus a material-specific rule, as in the first test, is accepted.
        Assert.Throws<ArgumentException>(() => new CeilingAssembly(definition with
        {
            WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Layer, 0.1), new WasteFactorRule(AssemblyComponentKind.Layer, 0.2)]
        }));
        // A waste factor above 1 is rejected by the rule's own constructor, before any assembly
        // sees it.
        Assert.Throws<ArgumentOutOfRangeException>(() => new WasteFactorRule(AssemblyComponentKind.Layer, 1.5));
        // The factory chooses the concrete class from the definition's Type.
        Assert.IsType<CeilingAssembly>(ConstructionAssemblyFactory.Create(definition));
    }

    [Fact]
    public void Wall_adds_studs_and_plates_to_the_layer_quantities()
    {
        MaterialDefinition stud = Material("STUD", MaterialUnit.LinearMeter);
        MaterialDefinition plate = Material("PLATE", MaterialUnit.LinearMeter);
        MaterialDefinition sheathing = Material("OSB", MaterialUnit.SquareMeter);
        MaterialDefinition insulation = Material("BATT", MaterialUnit.SquareMeter);
        MaterialDefinition drywall = Material("DRY", MaterialUnit.SquareMeter);
        MaterialDefinition siding = Material("SID", MaterialUnit.SquareMeter);
        // The blocking component and the studs generated from WallSpecification use the same stud
        // material, so they must merge into one LinearMeter line.
        WallAssembly wall = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Wall,
            Name = "Wall",
            Materials = [stud, plate, sheathing, insulation, drywall, siding],
            Layers = [new MaterialLayer(sheathing.Id, 0.0125)],
            StructuralComponents = [new StructuralComponent("Blocking", stud.Id, QuantityBasis.LinearLength, 1.0, MeasurementUnit.LinearMeter)],
            Finishes = [new FinishComponent("Drywall", drywall.Id, QuantityBasis.NetArea, 1.0, MeasurementUnit.SquareMeter)],
            WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Structural, 0.25)],
            WallSpecification = new WallAssemblySpecification(
                new StudSize(0.038, 0.089), 0.4, 2, 1, stud.Id, plate.Id, sheathing.Id, insulation.Id, drywall.Id, siding.Id)
        });

        // The gross wall area is 3.0 × 2.4 = 7.2 m², and the opening leaves 6.0 m² of drywall.
        // Sheathing at 0.0125 m thickness over that net area gives 6.0 × 0.0125 = 0.075 m³.
        var lines = wall.CalculateWallMaterialRequirements(3.0, 2.4, openingArea: 1.2);

        // ceil(3.0 / 0.4) + 1 = 9 studs of 2.4 m, plus 3 m of blocking on the same material.
        Assert.Equal(24.6, Line(lines, stud, MeasurementUnit.LinearMeter).BaseQuantity, 9);
        // This is 25 % of 24.6, which shows that the Structural waste rule covers the generated
        // studs as well as the blocking.
        Assert.Equal(6.15, Line(lines, stud, MeasurementUnit.LinearMeter).WasteQuantity, 9);
        // 9 m of plate matches three plate runs (the 2 and 1 arguments) along the 3 m wall.
        Assert.Equal(9, Line(lines, plate, MeasurementUnit.LinearMeter).BaseQuantity, 9);
        Assert.Equal(6.0, Line(lines, drywall, MeasurementUnit.SquareMeter).BaseQuantity, 9);
        Assert.Equal(0.075, Line(lines, sheathing, MeasurementUnit.CubicMeter).BaseQuantity, 9);
        // A zero wall length is out of range rather than producing an empty take-off.
        Assert.Throws<ArgumentOutOfRangeException>(() => wall.CalculateWallMaterialRequirements(0, 2.4));
    }

    [Fact]
    public void Floor_counts_joist_rows_and_blocking_by_system_type()
    {
        MaterialDefinition subfloor = Material("SUB", MaterialUnit.SquareMeter);
        MaterialDefinition nails = Material("NAIL");
        MaterialDefinition joist = Material("JOIST", MaterialUnit.LinearMeter);
        MaterialDefinition blocking = Material("BLOCK", MaterialUnit.LinearMeter);
        FloorAssembly floor = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Floor,
            Name = "Floor",
            Materials = [subfloor, nails, joist, blocking],
            Layers = [new MaterialLayer(subfloor.Id, 0.019)],
            FloorSpecification = new FloorAssemblySpecification(
                FloorSystemType.WoodFraming, subfloor.Id, 0.019, nails.Id, 2, joist.Id, 0.4, blocking.Id, 1.2)
        });

        // The rectangle overload and the measured overload run on the same 4 × 3 footprint, so
        // their results can be compared.
        var rectangle = floor.CalculateFloorMaterialRequirements(4, 3);
        var measured = floor.CalculateFloorMaterialRequirements(new PlanarAssemblyMeasurement(12, 14, 4, 3));

        // 36 m matches ceil(3 / 0.4) + 1 = 9 joist rows of 4 m each.
        Assert.Equal(36, Line(rectangle, joist, MeasurementUnit.LinearMeter).BaseQuantity, 9);
        Assert.Equal(9, Line(rectangle, blocking, MeasurementUnit.LinearMeter).BaseQuantity, 9);
        // Nails at 2 per m² over 12 m² come to a whole number, so no rounding enters.
        Assert.Equal(24, Line(rectangle, nails, MeasurementUnit.Each).TotalQuantity, 9);
        Assert.Equal(12, Line(rectangle, subfloor, MeasurementUnit.SquareMeter).BaseQuantity, 9);
        // The measured overload yields 34 m rather than 36, so it does not reduce to the rectangle
        // formula even when the dimensions agree.
        Assert.Equal(34, Line(measured, joist, MeasurementUnit.LinearMeter).BaseQuantity, 9);
        // Framed floors need joists; slabs need concrete.
        Assert.Throws<ArgumentException>(() => new FloorAssemblySpecification(FloorSystemType.WoodFraming, subfloor.Id, 0.019, nails.Id, 2));
        // A slab specification without its concrete data is refused, in the same way as the
        // wood-framing case above.
        Assert.Throws<ArgumentException>(() => new FloorAssemblySpecification(FloorSystemType.Slab, subfloor.Id, 0.019, nails.Id, 2));
    }

    [Fact]
    public void Roof_quantities_follow_the_overhang_or_the_measured_edge_band()
    {
        // These are eight generic Each materials. The role each one plays is set only by its
        // position in the RoofSpecification arguments.
        MaterialDefinition[] m = Enumerable.Range(0, 8).Select(index => Material("ROOF-" + index)).ToArray();
        RoofAssembly roof = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Roof,
            Name = "Roof",
            Materials = m,
            Layers = [new MaterialLayer(m[1].Id, 0.012)],
            // Flashing and fascia share m[4], so their lines merge.
            RoofSpecification = new RoofAssemblySpecification(
                RoofSystemType.Gable, RoofCoveringType.Shingles, 0.75, m[0].Id, 0.5, m[1].Id, m[2].Id, m[3].Id,
                m[4].Id, m[4].Id, m[5].Id, m[6].Id, 0, m[7].Id, 2)
        });

        // 10 x 6 with 0.5 overhang is 11 x 7; the slope factor is 1.25 and the gable run 4.375.
        var legacy = roof.CalculateRoofMaterialRequirements(10, 6, 0.5);
        // This matches 23 rafters (ceil(11 / 0.5) + 1) on each of two slopes at 4.375 m: 2 × 23 ×
        // 4.375 = 201.25.
        Assert.Equal(201.25, Line(legacy, m[0], MeasurementUnit.LinearMeter).BaseQuantity, 9);
        // The covering is the 77 m² plan area times the 1.25 slope factor.
        Assert.Equal(96.25, Line(legacy, m[3], MeasurementUnit.SquareMeter).BaseQuantity, 9);
        Assert.Equal(61.5, Line(legacy, m[4], MeasurementUnit.LinearMeter).BaseQuantity, 9);
        Assert.Equal(15.375, Line(legacy, m[5], MeasurementUnit.SquareMeter).BaseQuantity, 9);
        Assert.Equal(193, Line(legacy, m[7], MeasurementUnit.Each).TotalQuantity, 9);
        // m[6] must be absent altogether, not present with a zero quantity.
        Assert.DoesNotContain(legacy, line => line.MaterialId == m[6].Id);

        // The last argument, 17, reappears unchanged below as the m[5] quantity, where the
        // overhang path gave 15.375.
        var measured = roof.CalculateRoofMaterialRequirements(new PlanarAssemblyMeasurement(77, 36, 11, 7, 17));
        // The rafters differ from the overhang path (192.5 against 201.25), so the two entry
        // points do not share every formula.
        Assert.Equal(192.5, Line(measured, m[0], MeasurementUnit.LinearMeter).BaseQuantity, 9);
        Assert.Equal(72, Line(measured, m[4], MeasurementUnit.LinearMeter).BaseQuantity, 9);
        Assert.Equal(17, Line(measured, m[5], MeasurementUnit.SquareMeter).BaseQuantity, 9);
    }

    [Fact]
    public void Foundation_volumes_follow_the_system_type()
    {
        MaterialDefinition[] m = Enumerable.Range(0, 7).Select(index => Material("FND-" + index)).ToArray();
        // This local factory lets each case change only the system type and the footing width
        // while every other size stays fixed.
        FoundationAssemblySpecification Specification(FoundationSystemType type, double footingWidth = 0) => new(
            type, m[0].Id, m[1].Id, 80, m[2].Id, 0.15, m[3].Id, 0.4, m[4].Id, m[5].Id, 1.8, m[6].Id,
            slabThicknessMeters: 0.1, footingWidthMeters: footingWidth, footingDepthMeters: 0.2, wallThicknessMeters: 0.2, wallHeightMeters: 1);
        FoundationAssembly slab = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Foundation,
            Name = "Slab",
            Materials = m,
            Layers = [new MaterialLayer(m[6].Id, 0.001)],
            WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Fastener, 0.05)],
            FoundationSpecification = Specification(FoundationSystemType.Slab)
        });

        // The assertions trace from a 10 × 6 slab: 60 m² of area and a 32 m perimeter.
        var lines = slab.CalculateFoundationMaterialRequirements(10, 6);

        // 60 m² × 0.1 m slab thickness gives 6 m³ of concrete, and the 480 kg below is 6 × 80.
        Assert.Equal(6, Line(lines, m[0], MeasurementUnit.CubicMeter).BaseQuantity, 9);
        Assert.Equal(480, Line(lines, m[1], MeasurementUnit.Kilogram).BaseQuantity, 9);
        // 9 = 60 × 0.15 and the 24 below is 60 × 0.4, using the values paired with m[2] and m[3]
        // in the specification.
        Assert.Equal(9, Line(lines, m[2], MeasurementUnit.CubicMeter).BaseQuantity, 9);
        Assert.Equal(24, Line(lines, m[3], MeasurementUnit.CubicMeter).BaseQuantity, 9);
        Assert.Equal(9, Line(lines, m[4], MeasurementUnit.CubicMeter).BaseQuantity, 9);
        // ceil(32 / 1.8) = 18 anchors; 18 x 1.05 = 18.9 is bought as 19.
        Assert.Equal(19, Line(lines, m[5], MeasurementUnit.Each).TotalQuantity, 9);
        Assert.Equal(60, Line(lines, m[6], MeasurementUnit.SquareMeter).BaseQuantity, 9);
        // A basement reads slab, footing and wall sizes, so each must be given.
        Assert.Throws<ArgumentOutOfRangeException>(() => Specification(FoundationSystemType.Basement));
        // A footing width alone is enough to pass the check, because the factory already fixes the
        // other sizes.
        Assert.Equal(FoundationSystemType.Basement, Specification(FoundationSystemType.Basement, 0.4).SystemType);
    }

    [Fact]
    public void Cabinet_and_service_assemblies_size_from_their_specifications()
    {
        MaterialDefinition casework = Material("CASE", MaterialUnit.SquareMeter);
        MaterialDefinition hardware = Material("HW");
        CabinetAssembly cabinet = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Cabinet,
            Name = "Cabinet",
            Materials = [casework, hardware],
            Layers = [new MaterialLayer(casework.Id, 0.019)],
            WasteFactors = [new WasteFactorRule(AssemblyComponentKind.Fastener, 0.1)],
            CabinetSpecification = new CabinetAssemblySpecification(casework.Id, hardware.Id, casework.Id, 6)
        });
        // The countertop's 0.3 m² is 0.6 × 0.5.
        var cabinetLines = cabinet.CalculateCabinetMaterialRequirements(0.6, 0.5, 0.9);
        // 2.28 m² of casework plus the 0.3 m² countertop on the same material; 6 x 1.1 handles bought as 7.
        Assert.Equal(2.58, Line(cabinetLines, casework, MeasurementUnit.SquareMeter).BaseQuantity, 9);
        Assert.Equal(7, Line(cabinetLines, hardware, MeasurementUnit.Each).TotalQuantity, 9);

        MaterialDefinition[] e = Enumerable.Range(0, 4).Select(index => Material("ELEC-" + index)).ToArray();
        // This definition has no WasteFactors.
        ElectricalAssembly electrical = new(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Electrical,
            Name = "Electrical",
            Materials = e,
            Layers = [new MaterialLayer(e[0].Id, 0.001)],
            ElectricalSpecification = new ElectricalAssemblySpecification(e[0].Id, e[1].Id, e[2].Id, e[3].Id)
        });
        var electricalLines = electrical.CalculateElectricalMaterialRequirements(50, 3);
        // A waste of 5 on the 50 m run appears even though the definition lists no waste rules.
        Assert.Equal(5, Line(electricalLines, e[0], MeasurementUnit.LinearMeter).WasteQuantity, 9);
        Assert.Equal(6, Line(electricalLines, e[3], MeasurementUnit.Each).TotalQuantity, 9);
        // A zero run yields no lines at all, not lines with zero quantities.
        Assert.Empty(electrical.CalculateElectricalMaterialRequirements(0));
    }
}
