/*
 * Builds small, self-contained models for the estimating and validation tests. Material makes a
 * priced material with a fresh random Guid. Each assembly builder creates its own materials, lists
 * them in the assembly definition, and points the layers and the type-specific specification at
 * those same Ids. CreateWall wraps an assembly in a wall with fixed height, thermal, fire and
 * metadata values. When no assembly is given, it builds a new default wall assembly. Every call
 * creates new Guids, so assemblies from separate calls do not share material Ids, and tests must
 * not rely on Id equality across them.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Tests.Estimating;

/// <summary>Builds small framed-wall models for the estimating and validation tests.</summary>
internal static class TestModel
{
    /// <summary>
    /// The SKU is also the stem of the name. When categoryCode is omitted, both the category code
    /// and the category name are "Default". The currency is always USD.
    /// </summary>
    public static MaterialDefinition Material(string sku, MaterialUnit unit, decimal unitCost, string categoryCode = "Default") =>
        new(Guid.NewGuid(), sku, sku + " material", "Test", new MaterialCategory(categoryCode, categoryCode), unit, unitCost, "USD");

    /// <summary>
    /// studSpacingMeters goes straight into the wall specification, so a test can vary the spacing
    /// while the materials and their prices stay fixed.
    /// </summary>
    public static WallAssembly WallAssembly(double studSpacingMeters = 0.4064)
    {
        MaterialDefinition studs = Material("STUD", MaterialUnit.LinearMeter, 2m, "FRAMING");
        MaterialDefinition plates = Material("PLATE", MaterialUnit.LinearMeter, 1.5m, "FRAMING");
        MaterialDefinition sheathing = Material("OSB", MaterialUnit.SquareMeter, 7.5m, "SHEET");
        MaterialDefinition insulation = Material("BATT", MaterialUnit.SquareMeter, 3.5m, "INSULATION");
        MaterialDefinition drywall = Material("GWB", MaterialUnit.SquareMeter, 4.8m, "DRYWALL");
        MaterialDefinition siding = Material("SIDING", MaterialUnit.SquareMeter, 9.5m, "SIDING");
        // The global:: qualifier is needed because inside this class the static WallAssembly
        // method would otherwise hide the TordaVel.Materials.WallAssembly type of the same name.
        return new global::TordaVel.Materials.WallAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Wall,
            Name = "Test wall",
            Materials = [studs, plates, sheathing, insulation, drywall, siding],
            Layers = [new MaterialLayer(sheathing.Id, 0.0111125), new MaterialLayer(insulation.Id, 0.0889)],
            WallSpecification = new WallAssemblySpecification(
                new StudSize(0.0381, 0.0889), studSpacingMeters, 2, 1,
                studs.Id, plates.Id, sheathing.Id, insulation.Id, drywall.Id, siding.Id)
        });
    }

    public static Wall CreateWall(Point2D start, Point2D end, WallAssembly? assembly = null, string name = "Wall")
    {
        // One timestamp is captured and reused, so both times in the metadata are equal.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Every wall is 3.0 m high and not load-bearing. Only the endpoints, the assembly and the
        // name vary between tests.
        return Wall.Create(new WallDefinition
        {
            Id = Guid.NewGuid(),
            Name = name,
            Start = start,
            End = end,
            HeightMeters = 3.0,
            Assembly = assembly ?? WallAssembly(),
            IsLoadBearing = false,
            ThermalProperties = new ThermalProperties(3.0),
            FireRating = new FireRating(TimeSpan.FromHours(1), "1 hour"),
            UserMetadata = new UserMetadata("test", now, "test", now)
        });
    }

    public static PlumbingAssembly PlumbingAssembly()
    {
        // Plumbing and HVAC materials keep the default category code, unlike the wall materials,
        // which each get a category.
        MaterialDefinition pipe = Material("PIPE", MaterialUnit.LinearMeter, 2.25m);
        MaterialDefinition fittings = Material("FITTING", MaterialUnit.Each, 1.5m);
        MaterialDefinition fixture = Material("FIXTURE", MaterialUnit.Each, 120m);
        MaterialDefinition connections = Material("CONNECTION", MaterialUnit.Each, 2.5m);
        // The global:: prefix is needed for the same reason: the PlumbingAssembly method hides the
        // type name.
        return new global::TordaVel.Materials.PlumbingAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Plumbing,
            Name = "Test plumbing",
            Materials = [pipe, fittings, fixture, connections],
            Layers = [new MaterialLayer(pipe.Id, 0.001)],
            PlumbingSpecification = new PlumbingAssemblySpecification(pipe.Id, fittings.Id, fixture.Id, connections.Id)
        });
    }

    public static HvacAssembly HvacAssembly()
    {
        // Duct is the only HVAC material priced per linear meter; every other part uses
        // MaterialUnit.Each.
        MaterialDefinition duct = Material("DUCT", MaterialUnit.LinearMeter, 7m);
        MaterialDefinition fitting = Material("DUCT-FIT", MaterialUnit.Each, 8m);
        MaterialDefinition register = Material("REGISTER", MaterialUnit.Each, 15m);
        MaterialDefinition equipment = Material("AHU", MaterialUnit.Each, 1200m);
        MaterialDefinition control = Material("TSTAT", MaterialUnit.Each, 80m);
        MaterialDefinition support = Material("HANGER", MaterialUnit.Each, 3m);
        return new global::TordaVel.Materials.HvacAssembly(new ConstructionAssemblyDefinition
        {
            Type = ConstructionAssemblyType.Hvac,
            Name = "Test HVAC",
            Materials = [duct, fitting, register, equipment, control, support],
            Layers = [new MaterialLayer(duct.Id, 0.001)],
            HvacSpecification = new HvacAssemblySpecification(duct.Id, fitting.Id, register.Id, equipment.Id, control.Id, support.Id)
        });
    }
}
