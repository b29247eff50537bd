/*
 * Turns a set of building elements into a priced quantity report sorted by category. Generate
 * passes every element through four line producers: assembly requirements, door and window units
 * with their framing, fixed framework counts, and custom-property quantities. It then merges
 * identical lines while keeping every contributing source, checks that the report uses a single
 * currency, and groups the merged lines into sections by category. The profile chosen at
 * construction is the only state kept between calls, and it supplies the custom-property prefix
 * and waste factors. Each Generate call otherwise works on its own array of the elements and an Id
 * lookup built from it.
 */
using TordaVel.BuildingModel;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public sealed class QuantityTakeoffService : IQuantityTakeoffService
{
    /// <summary>
    /// Supplies the custom-property prefix and the per-category waste factor, and is never replaced
    /// after construction.
    /// </summary>
    private readonly QuantityTakeoffProfile profile;

    /// <summary>
    /// Passing null, or no argument, selects the residential default profile.
    /// </summary>
    public QuantityTakeoffService(QuantityTakeoffProfile? profile = null)
    {
        this.profile = profile ?? QuantityTakeoffProfile.ResidentialDefault;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null sequence, and InvalidOperationException when the
    /// lines and element costs name more than one currency. An empty sequence yields a report with
    /// no sections and the fallback currency.
    /// </summary>
    public QuantityTakeoffReport Generate(IEnumerable<BuildingElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        // Materializes the input once, so the lookup, line creation and currency check all see the
        // same elements even if the sequence is lazy or can only be read once.
        var model = elements.ToArray();
        // Lets doors and windows find their host walls by Id; ToDictionary throws
        // ArgumentException if two elements share an Id.
        var elementById = model.ToDictionary(static element => element.Id);
        // Line creation is lazy, so this aggregation pass drives it. For example, two walls that
        // each need 10 m of the same stud material at the same cost become one 20 m line with two
        // sources.
        var directLines = AggregateLines(
            model.SelectMany(element => CreateLines(element, elementById)))
            .ToArray();
        // Runs after aggregation because it needs every line's currency together with each
        // element's cost currency.
        var currency = ResolveCurrency(model, directLines);
        // Sections follow the enum's declared order of categories. Within a section, lines sort by
        // description ignoring case, then by unit; lines tied on both keep their aggregation order
        // because OrderBy is stable.
        var sections = directLines
            .GroupBy(static line => line.Category)
            .OrderBy(static group => group.Key)
            .Select(group => new QuantityTakeoffSection(
                group.Key,
                group
                    .OrderBy(static line => line.Description, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(static line => line.Unit)
                    .ToArray()))
            .ToArray();

        // The timestamp is taken in UTC at generation time, so two calls on the same model differ
        // in this field.
        return new QuantityTakeoffReport(
            DateTimeOffset.UtcNow,
            currency,
            sections);
    }

    /// <summary>
    /// Every producer runs for every element and returns nothing for element kinds it does not
    /// handle, so one element can feed several producers. The order here only sets the first-seen
    /// order before aggregation and sorting.
    /// </summary>
    private IEnumerable<QuantityTakeoffLine> CreateLines(
        BuildingElement element,
        IReadOnlyDictionary<Guid, BuildingElement> elementById)
    {
        foreach (var line in CreateAssemblyLines(element))
        {
            yield return line;
        }

        foreach (var line in CreateOpeningLines(element, elementById))
        {
            yield return line;
        }

        foreach (var line in CreateFrameworkQuantityLines(element))
        {
            yield return line;
        }

        foreach (var line in CreateExplicitCustomQuantityLines(element))
        {
            yield return line;
        }
    }

    /// <summary>
    /// Element kinds that compute their own requirements are asked directly. HvacZone gets none
    /// here because its volume is reported as a framework line instead. All other elements are
    /// measured from their bounding box according to their assembly type. The arms are tried top to
    /// bottom, so a type deriving from an earlier arm's type would take that arm.
    /// </summary>
    private IEnumerable<QuantityTakeoffLine> CreateAssemblyLines(BuildingElement element)
    {
        var requirements = element switch
        {
            Wall wall => wall.CalculateMaterialRequirements(),
            FloorElement floor => floor.CalculateMaterialRequirements(),
            RoofElement roof => roof.CalculateMaterialRequirements(),
            FoundationElement foundation => foundation.CalculateMaterialRequirements(),
            CabinetElement cabinet => cabinet.CalculateMaterialRequirements(),
            PlumbingPipe plumbingPipe => plumbingPipe.CalculateMaterialRequirements(),
            PlumbingFixture plumbingFixture => plumbingFixture.CalculateMaterialRequirements(),
            DuctRun ductRun => ductRun.CalculateMaterialRequirements(),
            SupplyRegister supplyRegister => supplyRegister.CalculateMaterialRequirements(),
            ReturnRegister returnRegister => returnRegister.CalculateMaterialRequirements(),
            AirHandler airHandler => airHandler.CalculateMaterialRequirements(),
            Condenser condenser => condenser.CalculateMaterialRequirements(),
            Thermostat thermostat => thermostat.CalculateMaterialRequirements(),
            HvacZone => [],
            _ => element?.ConstructionAssembly switch
            {
                FloorAssembly floorAssembly => CalculateFloorAssemblyRequirements(element!, floorAssembly),
                RoofAssembly roofAssembly => CalculateRoofAssemblyRequirements(element!, roofAssembly),
                FoundationAssembly foundationAssembly => CalculateFoundationAssemblyRequirements(element!, foundationAssembly),
                _ => CalculateGenericAssemblyRequirements(element!)
            }
        };

        // Each requirement is turned into a line that is classified and priced against the
        // element's own material list.
        foreach (var requirement in requirements)
        {
            // SingleOrDefault throws if the element lists the same material Id more than once.
            var material = element.Materials.SingleOrDefault(
                candidate => candidate.Id == requirement.MaterialId);
            // A requirement whose material is not attached to the element produces no line.
            if (material is null)
            {
                continue;
            }

            var category = ClassifyElementMaterial(element, material);
            // Assembly lines carry the waste computed by the assembly, not the profile's waste
            // factors.
            yield return CreateLine(
                category,
                material,
                requirement.Unit,
                requirement.BaseQuantity,
                requirement.WasteQuantity,
                element,
                "Assembly material requirement");
        }
    }

    /// <summary>
    /// A door or window produces one unit count line, plus seven framing lines when its host wall
    /// resolves; any other element produces nothing here.
    /// </summary>
    private IEnumerable<QuantityTakeoffLine> CreateOpeningLines(
        BuildingElement element,
        IReadOnlyDictionary<Guid, BuildingElement> elementById)
    {
        if (element is Door door)
        {
            yield return CreateCountLine(QuantityTakeoffCategory.Doors, door, "Door unit");
            // Framing needs the host wall, so an opening whose HostWallId is missing from the
            // model or points at a non-wall gets its count line only.
            if (TryResolveHostWall(door, elementById, out var doorHost))
            {
                foreach (var line in CreateOpeningFramingLines(
                    door,
                    door.CalculateFramingRequirements(doorHost),
                    "Door opening framing"))
                {
                    yield return line;
                }
            }
            // Ends the door branch, so the window check below is never reached for a door.
            yield break;
        }

        if (element is Window window)
        {
            yield return CreateCountLine(QuantityTakeoffCategory.Windows, window, "Window unit");
            if (TryResolveHostWall(window, elementById, out var windowHost))
            {
                foreach (var line in CreateOpeningFramingLines(
                    window,
                    window.CalculateFramingRequirements(windowHost),
                    "Window opening framing"))
                {
                    yield return line;
                }
            }
        }
    }

    /// <summary>
    /// Always yields exactly seven lines in this fixed order, whatever the quantities. The three
    /// stud lines differ only in source text, and aggregation ignores the source. King, jack and
    /// cripple studs of the same material therefore merge into one Studs line that lists each as
    /// its own source.
    /// </summary>
    private IEnumerable<QuantityTakeoffLine> CreateOpeningFramingLines(
        WallOpening opening,
        OpeningFramingTakeoff takeoff,
        string source)
    {
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Headers,
            opening,
            takeoff.Headers,
            source);
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Studs,
            opening,
            takeoff.KingStuds,
            source + ": king studs");
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Studs,
            opening,
            takeoff.JackStuds,
            source + ": jack studs");
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Studs,
            opening,
            takeoff.CrippleStuds,
            source + ": cripple studs");
        // Trim, flashing and sealant reuse the plain source label, unlike the stud lines.
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Trim,
            opening,
            takeoff.Trim,
            source);
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Flashing,
            opening,
            takeoff.Flashing,
            source);
        yield return OpeningComponentLine(
            QuantityTakeoffCategory.Sealants,
            opening,
            takeoff.Sealant,
            source);
    }

    /// <summary>
    /// Counts element kinds that have no material. Each line has no material Id, the SKU
    /// "FRAMEWORK", no unit cost, no waste and the element's own cost currency. Other element kinds
    /// yield nothing.
    /// </summary>
    private IEnumerable<QuantityTakeoffLine> CreateFrameworkQuantityLines(BuildingElement element)
    {
        switch (element)
        {
            case ElectricalWire wire:
                // Reports the wire's full geometric length in meters.
                yield return CreateFrameworkLine(
                    QuantityTakeoffCategory.ElectricalWire,
                    MeasurementUnit.LinearMeter,
                    wire.Geometry.LengthMeters,
                    wasteQuantity: 0d,
                    wire,
                    "Electrical wire length");
                // Counts one circuit per wire element, with the circuit identifier appearing only
                // in the source. Because the line description uses the element name, wires sharing
                // a name merge into one line whose quantity equals the number of such wires.
                yield return CreateFrameworkLine(
                    QuantityTakeoffCategory.ElectricalCircuits,
                    MeasurementUnit.Each,
                    1d,
                    wasteQuantity: 0d,
                    wire,
                    "Electrical circuit " + wire.Circuit.CircuitIdentifier);
                break;

            case BreakerPanel panel:
                yield return CreateFrameworkLine(
                    QuantityTakeoffCategory.ElectricalPanels,
                    MeasurementUnit.Each,
                    1d,
                    wasteQuantity: 0d,
                    panel,
                    "Breaker panel count");
                break;

            case ElectricalDevice device:
                // Each device counts as one device and one box, both tagged with its Kind in the
                // source text.
                yield return CreateFrameworkLine(
                    QuantityTakeoffCategory.ElectricalDevices,
                    MeasurementUnit.Each,
                    1d,
                    wasteQuantity: 0d,
                    device,
                    "Electrical device count: " + device.Kind);
                yield return CreateFrameworkLine(
                    QuantityTakeoffCategory.ElectricalBoxes,
                    MeasurementUnit.Each,
                    1d,
                    wasteQuantity: 0d,
                    device,
                    "Electrical box count: " + device.Kind);
                break;

            case HvacZone zone:
                // Reports zone volume in cubic meters, taking the place of the empty assembly
                // result given to zones above.
                yield return CreateFrameworkLine(
                    QuantityTakeoffCategory.HvacZones,
                    MeasurementUnit.CubicMeter,
                    zone.Geometry.VolumeCubicMeters,
                    wasteQuantity: 0d,
                    zone,
                    "HVAC zone volume: " + zone.Zone.Name);
                break;
        }
    }

    /// <summary>
    /// Wraps one framing requirement as a priced line under the given category.
    /// </summary>
    private QuantityTakeoffLine OpeningComponentLine(
        QuantityTakeoffCategory category,
        BuildingElement opening,
        MaterialRequirement requirement,
        string source)
    {
        // Unlike assembly lines, a framing requirement whose material is missing from the opening
        // is not skipped: Single throws when no material, or more than one, matches.
        var material = opening.Materials.Single(
            candidate => candidate.Id == requirement.MaterialId);
        return CreateLine(
            category,
            material,
            requirement.Unit,
            requirement.BaseQuantity,
            requirement.WasteQuantity,
            opening,
            source);
    }

    /// <summary>
    /// Reads hand-entered quantities from custom properties named prefix.Category.Unit. For
    /// example, a name "&lt;prefix&gt;.Gravel.CubicMeter" with value "2.5" yields a Gravel line of
    /// 2.5 cubic meters plus profile waste.
    /// </summary>
    private IEnumerable<QuantityTakeoffLine> CreateExplicitCustomQuantityLines(
        BuildingElement element)
    {
        foreach (var property in element.CustomProperties.Values)
        {
            // Empty segments are dropped and each segment is trimmed, so "<prefix>..Gravel.
            // CubicMeter " still splits into three tokens.
            var tokens = property.Name.Split(
                '.',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Any property that does not match exactly is ignored. That covers a wrong token
            // count, a prefix other than the profile's (compared without case), an unknown
            // category or unit name, a value that is not an invariant-culture number, and a NaN,
            // infinite or negative value. Zero is accepted.
            if (tokens.Length != 3
                || !string.Equals(
                    tokens[0],
                    profile.CustomQuantityPrefix,
                    StringComparison.OrdinalIgnoreCase)
                || !Enum.TryParse(tokens[1], ignoreCase: true, out QuantityTakeoffCategory category)
                || !Enum.TryParse(tokens[2], ignoreCase: true, out MeasurementUnit unit)
                || !double.TryParse(
                    property.Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var baseQuantity)
                || !double.IsFinite(baseQuantity)
                || baseQuantity < 0d)
            {
                continue;
            }

            // Waste scales with the base amount, so a factor of 0.1 on 2.5 gives 0.25.
            var wasteQuantity = baseQuantity * profile.ResolveWasteFactor(category);
            // Custom lines have no material or unit cost, so they are never priced. Their
            // description includes the element name, so entries merge only across elements with
            // the same name, category and unit.
            yield return new QuantityTakeoffLine(
                category,
                materialId: null,
                materialSku: "CUSTOM",
                description: category + " from " + element.Name,
                unit,
                baseQuantity,
                wasteQuantity,
                element.Cost.CurrencyCode,
                unitCost: null,
                new[]
                {
                    new QuantityTakeoffSource(
                        element.Id,
                        element.Name,
                        "Custom property " + property.Name,
                        baseQuantity,
                        wasteQuantity)
                });
        }
    }

    /// <summary>
    /// Handles elements whose assembly is not a floor, roof or foundation. The plan extents of the
    /// bounding box become an area, a linear length and a count of one.
    /// </summary>
    private IReadOnlyList<MaterialRequirement> CalculateGenericAssemblyRequirements(
        BuildingElement element)
    {
        // Doors and windows are measured by their own unit and framing lines, so they get no
        // generic assembly quantities.
        if (element is WallOpening)
        {
            return [];
        }

        var bounds = element.Geometry.Bounds;
        // A 4 m by 0.2 m box gives an area of 0.8 square meters and a linear length of 4 m; the
        // vertical extent is not used.
        var lengthMeters = bounds.Maximum.X - bounds.Minimum.X;
        var widthMeters = bounds.Maximum.Y - bounds.Minimum.Y;
        // A box with one negative extent gives zero area rather than a negative one.
        var areaSquareMeters = Math.Max(
            0d,
            lengthMeters * widthMeters);
        var linearMeters = Math.Max(lengthMeters, widthMeters);
        // An element with no positive plan extent yields no requirements, and the assembly is
        // never called.
        if (areaSquareMeters <= 0d && linearMeters <= 0d)
        {
            return [];
        }

        return element.ConstructionAssembly.CalculateMaterialRequirements(
            new AssemblyMeasurement(
                areaSquareMeters,
                0d,
                linearMeters,
                count: 1d));
    }

    /// <summary>
    /// Floor, roof and foundation measurements take the longer plan extent as span and the shorter
    /// as width. A 6 m by 4 m box gives span 6 and width 4, whichever axis is longer.
    /// </summary>
    private static IReadOnlyList<MaterialRequirement> CalculateFloorAssemblyRequirements(
        BuildingElement element,
        FloorAssembly assembly)
    {
        var bounds = element.Geometry.Bounds;
        var spanMeters = Math.Max(
            bounds.Maximum.X - bounds.Minimum.X,
            bounds.Maximum.Y - bounds.Minimum.Y);
        var widthMeters = Math.Min(
            bounds.Maximum.X - bounds.Minimum.X,
            bounds.Maximum.Y - bounds.Minimum.Y);
        // A box that is flat in either plan axis yields nothing, since both dimensions are needed.
        if (spanMeters <= 0d || widthMeters <= 0d)
        {
            return [];
        }

        return assembly.CalculateFloorMaterialRequirements(spanMeters, widthMeters);
    }

    /// <summary>
    /// Uses the same span and width rule as floors, with the longer extent as the horizontal run.
    /// </summary>
    private static IReadOnlyList<MaterialRequirement> CalculateRoofAssemblyRequirements(
        BuildingElement element,
        RoofAssembly assembly)
    {
        var bounds = element.Geometry.Bounds;
        var horizontalRunMeters = Math.Max(
            bounds.Maximum.X - bounds.Minimum.X,
            bounds.Maximum.Y - bounds.Minimum.Y);
        var widthMeters = Math.Min(
            bounds.Maximum.X - bounds.Minimum.X,
            bounds.Maximum.Y - bounds.Minimum.Y);
        if (horizontalRunMeters <= 0d || widthMeters <= 0d)
        {
            return [];
        }

        // The overhang is fixed at zero, so roof quantities come from plan dimensions alone.
        return assembly.CalculateRoofMaterialRequirements(
            horizontalRunMeters,
            widthMeters,
            overhangMeters: 0d);
    }

    /// <summary>
    /// Uses the same span and width rule as floors.
    /// </summary>
    private static IReadOnlyList<MaterialRequirement> CalculateFoundationAssemblyRequirements(
        BuildingElement element,
        FoundationAssembly assembly)
    {
        var bounds = element.Geometry.Bounds;
        var spanMeters = Math.Max(
            bounds.Maximum.X - bounds.Minimum.X,
            bounds.Maximum.Y - bounds.Minimum.Y);
        var widthMeters = Math.Min(
            bounds.Maximum.X - bounds.Minimum.X,
            bounds.Maximum.Y - bounds.Minimum.Y);
        if (spanMeters <= 0d || widthMeters <= 0d)
        {
            return [];
        }

        return assembly.CalculateFoundationMaterialRequirements(
            spanMeters,
            widthMeters);
    }

    /// <summary>
    /// Picks a material's report category by checking the element's specification slots in a fixed
    /// order and returning on the first Id match. If no slot matches, it falls back to the
    /// profile's material classification, then the element's category code, and finally Other.
    /// </summary>
    private QuantityTakeoffCategory ClassifyElementMaterial(
        BuildingElement element,
        MaterialDefinition material)
    {
        // Wall materials outside the stud, plate and insulation slots fall through to the later
        // checks.
        if (element is Wall wall)
        {
            var specification = wall.ConstructionAssembly.Specification;
            if (material.Id == specification.StudMaterialId)
            {
                return QuantityTakeoffCategory.Studs;
            }

            if (material.Id == specification.PlateMaterialId)
            {
                return QuantityTakeoffCategory.Plates;
            }

            if (material.Id == specification.InsulationMaterialId)
            {
                return QuantityTakeoffCategory.Insulation;
            }
        }

        // Floor elements read their own specification rather than an assembly's, and joist,
        // blocking and beam materials all report as Joists.
        if (element is FloorElement floor)
        {
            var specification = floor.Specification;
            if (material.Id == specification.JoistMaterialId
                || material.Id == specification.BlockingMaterialId
                || material.Id == specification.BeamMaterialId)
            {
                return QuantityTakeoffCategory.Joists;
            }

            if (material.Id == specification.SubfloorMaterialId)
            {
                return QuantityTakeoffCategory.Flooring;
            }

            if (material.Id == specification.FastenerMaterialId)
            {
                return QuantityTakeoffCategory.Fasteners;
            }

            if (material.Id == specification.AdhesiveMaterialId)
            {
                return QuantityTakeoffCategory.Sealants;
            }

            if (material.Id == specification.ConcreteMaterialId)
            {
                return QuantityTakeoffCategory.Concrete;
            }

            if (material.Id == specification.RebarMaterialId)
            {
                return QuantityTakeoffCategory.Rebar;
            }
        }

        // From here on the checks use the assembly type rather than the element type. They
        // therefore also apply to generic elements measured from a roof, foundation, plumbing or
        // HVAC assembly.
        if (element.ConstructionAssembly is RoofAssembly roofAssembly)
        {
            var specification = roofAssembly.Specification;
            if (material.Id == specification.RafterMaterialId)
            {
                return QuantityTakeoffCategory.Rafters;
            }

            if (material.Id == specification.SheathingMaterialId
                || material.Id == specification.UnderlaymentMaterialId)
            {
                return QuantityTakeoffCategory.Roofing;
            }

            // The primary covering reports as MetalRoofing only for metal coverings; every other
            // covering type stays in Roofing.
            if (material.Id == specification.PrimaryRoofingMaterialId)
            {
                return specification.CoveringType == RoofCoveringType.Metal
                    ? QuantityTakeoffCategory.MetalRoofing
                    : QuantityTakeoffCategory.Roofing;
            }

            if (material.Id == specification.FlashingMaterialId)
            {
                return QuantityTakeoffCategory.Flashing;
            }

            if (material.Id == specification.FasciaMaterialId)
            {
                return QuantityTakeoffCategory.Fascia;
            }

            if (material.Id == specification.SoffitMaterialId)
            {
                return QuantityTakeoffCategory.Soffit;
            }

            if (material.Id == specification.VentilationMaterialId)
            {
                return QuantityTakeoffCategory.Ventilation;
            }

            if (material.Id == specification.FastenerMaterialId)
            {
                return QuantityTakeoffCategory.Fasteners;
            }
        }

        if (element.ConstructionAssembly is FoundationAssembly foundationAssembly)
        {
            var specification = foundationAssembly.Specification;
            if (material.Id == specification.ConcreteMaterialId)
            {
                return QuantityTakeoffCategory.Concrete;
            }

            if (material.Id == specification.RebarMaterialId)
            {
                return QuantityTakeoffCategory.Rebar;
            }

            if (material.Id == specification.GravelMaterialId)
            {
                return QuantityTakeoffCategory.Gravel;
            }

            if (material.Id == specification.ExcavationMaterialId)
            {
                return QuantityTakeoffCategory.Excavation;
            }

            if (material.Id == specification.FillMaterialId)
            {
                return QuantityTakeoffCategory.Fill;
            }

            if (material.Id == specification.AnchorBoltMaterialId)
            {
                return QuantityTakeoffCategory.AnchorBolts;
            }

            if (material.Id == specification.VaporBarrierMaterialId)
            {
                return QuantityTakeoffCategory.VaporBarrier;
            }
        }

        if (element.ConstructionAssembly is PlumbingAssembly plumbingAssembly)
        {
            var specification = plumbingAssembly.Specification;
            if (material.Id == specification.PipeMaterialId)
            {
                return QuantityTakeoffCategory.PlumbingPipe;
            }

            if (material.Id == specification.FittingMaterialId)
            {
                return QuantityTakeoffCategory.PlumbingFittings;
            }

            if (material.Id == specification.FixtureMaterialId)
            {
                return QuantityTakeoffCategory.PlumbingFixtures;
            }

            if (material.Id == specification.ConnectionMaterialId)
            {
                return QuantityTakeoffCategory.PlumbingConnections;
            }
        }

        if (element.ConstructionAssembly is HvacAssembly hvacAssembly)
        {
            var specification = hvacAssembly.Specification;
            if (material.Id == specification.DuctMaterialId)
            {
                return QuantityTakeoffCategory.HvacDuctLength;
            }

            if (material.Id == specification.FittingMaterialId)
            {
                return QuantityTakeoffCategory.HvacDuctFittings;
            }

            // One register material serves both register kinds. Only ReturnRegister elements count
            // as returns, and every other element using it counts as supply.
            if (material.Id == specification.RegisterMaterialId)
            {
                return element is ReturnRegister
                    ? QuantityTakeoffCategory.HvacReturns
                    : QuantityTakeoffCategory.HvacSupplyRegisters;
            }

            if (material.Id == specification.EquipmentMaterialId)
            {
                return QuantityTakeoffCategory.HvacEquipment;
            }

            if (material.Id == specification.ControlMaterialId)
            {
                return QuantityTakeoffCategory.HvacControls;
            }

            if (material.Id == specification.SupportMaterialId)
            {
                return QuantityTakeoffCategory.HvacSupports;
            }
        }

        if (element is CabinetElement cabinet)
        {
            var specification = cabinet.ConstructionAssembly.Specification;
            if (material.Id == specification.CaseworkMaterialId)
            {
                return QuantityTakeoffCategory.Cabinetry;
            }

            if (material.Id == specification.CountertopMaterialId)
            {
                return QuantityTakeoffCategory.Countertops;
            }

            if (material.Id == specification.HardwareMaterialId)
            {
                return QuantityTakeoffCategory.CabinetHardware;
            }
        }

        // Static classification by the material alone, ignoring which element uses it.
        var fallback = QuantityTakeoffProfile.ClassifyMaterial(material);
        if (fallback != QuantityTakeoffCategory.Other)
        {
            return fallback;
        }

        // Category codes are compared without case; a roof-coded element with an unclassified
        // material lands in Roofing.
        if (element.Category.Code.Equals(
            "Roof",
            StringComparison.OrdinalIgnoreCase))
        {
            return QuantityTakeoffCategory.Roofing;
        }

        if (element.Category.Code.Equals(
            "Floor",
            StringComparison.OrdinalIgnoreCase))
        {
            return QuantityTakeoffCategory.Flooring;
        }

        if (element.Category.Code.Equals(
            "Foundation",
            StringComparison.OrdinalIgnoreCase))
        {
            return QuantityTakeoffCategory.Concrete;
        }

        // Reached only when every earlier check failed, so this returns Other.
        return fallback;
    }

    /// <summary>
    /// Lines built from a material take its SKU, description and currency. The unit cost is null
    /// when the material's pricing unit cannot be matched to the line's unit.
    /// </summary>
    private QuantityTakeoffLine CreateLine(
        QuantityTakeoffCategory category,
        MaterialDefinition material,
        MeasurementUnit unit,
        double baseQuantity,
        double wasteQuantity,
        BuildingElement element,
        string source)
    {
        var unitCost = ResolveUnitCost(material, unit);
        return new QuantityTakeoffLine(
            category,
            material.Id,
            material.Sku,
            material.Description,
            unit,
            baseQuantity,
            wasteQuantity,
            material.CurrencyCode,
            unitCost,
            new[]
            {
                new QuantityTakeoffSource(
                    element.Id,
                    element.Name,
                    source,
                    baseQuantity,
                    wasteQuantity)
            });
    }

    /// <summary>
    /// A door or window counts as one unit of the first material listed on the element, with no
    /// waste; First throws if the element has no materials.
    /// </summary>
    private QuantityTakeoffLine CreateCountLine(
        QuantityTakeoffCategory category,
        BuildingElement element,
        string source)
    {
        var material = element.Materials.First();
        return CreateLine(
            category,
            material,
            MeasurementUnit.Each,
            baseQuantity: 1d,
            wasteQuantity: 0d,
            element,
            source);
    }

    /// <summary>
    /// Framework lines have no material and no price, but they carry the element's cost currency,
    /// so they still take part in the single-currency check.
    /// </summary>
    private static QuantityTakeoffLine CreateFrameworkLine(
        QuantityTakeoffCategory category,
        MeasurementUnit unit,
        double baseQuantity,
        double wasteQuantity,
        BuildingElement element,
        string source)
    {
        return new QuantityTakeoffLine(
            category,
            materialId: null,
            "FRAMEWORK",
            category + " from " + element.Name,
            unit,
            baseQuantity,
            wasteQuantity,
            element.Cost.CurrencyCode,
            unitCost: null,
            new[]
            {
                new QuantityTakeoffSource(
                    element.Id,
                    element.Name,
                    source,
                    baseQuantity,
                    wasteQuantity)
            });
    }

    /// <summary>
    /// Merges lines that agree on category, material, SKU, description, unit, currency and unit
    /// cost, summing base and waste and keeping all sources. Anonymous-type equality compares
    /// strings ordinally and with case, so descriptions differing only in case stay separate. The
    /// same material priced two ways also stays separate.
    /// </summary>
    private static IEnumerable<QuantityTakeoffLine> AggregateLines(
        IEnumerable<QuantityTakeoffLine> lines)
    {
        return lines
            .GroupBy(static line => new
            {
                line.Category,
                line.MaterialId,
                line.MaterialSku,
                line.Description,
                line.Unit,
                line.CurrencyCode,
                line.UnitCost
            })
            .Select(group => new QuantityTakeoffLine(
                group.Key.Category,
                group.Key.MaterialId,
                group.Key.MaterialSku,
                group.Key.Description,
                group.Key.Unit,
                group.Sum(static line => line.BaseQuantity),
                group.Sum(static line => line.WasteQuantity),
                group.Key.CurrencyCode,
                group.Key.UnitCost,
                group.SelectMany(static line => line.Sources).ToArray()));
    }

    /// <summary>
    /// Resolves an opening's host wall; the out value is null whenever this returns false.
    /// </summary>
    private static bool TryResolveHostWall(
        WallOpening opening,
        IReadOnlyDictionary<Guid, BuildingElement> elementById,
        out Wall wall)
    {
        if (elementById.TryGetValue(opening.HostWallId, out var host) && host is Wall resolved)
        {
            wall = resolved;
            return true;
        }

        wall = null!;
        return false;
    }

    /// <summary>
    /// Prices a line in its own unit. It uses the material's cost when its pricing unit matches
    /// directly, or otherwise the cost divided by the coverage quantity when coverage is stated in
    /// the line's unit. For example, a sheet at 30 covering 3 square meters prices at 10 per square
    /// meter. With neither, the line stays unpriced.
    /// </summary>
    private static decimal? ResolveUnitCost(
        MaterialDefinition material,
        MeasurementUnit unit)
    {
        if (Matches(material.Unit, unit))
        {
            return material.UnitCost;
        }

        if (material.Coverage is not null && material.Coverage.Unit == unit)
        {
            return material.UnitCost / (decimal)material.Coverage.Quantity;
        }

        return null;
    }

    /// <summary>
    /// Pairs each material pricing kind with exactly one measurement unit; any other material unit
    /// never matches.
    /// </summary>
    private static bool Matches(MaterialUnit materialUnit, MeasurementUnit measurementUnit)
    {
        return materialUnit switch
        {
            MaterialUnit.Each => measurementUnit == MeasurementUnit.Each,
            MaterialUnit.LinearMeter => measurementUnit == MeasurementUnit.LinearMeter,
            MaterialUnit.SquareMeter => measurementUnit == MeasurementUnit.SquareMeter,
            MaterialUnit.CubicMeter => measurementUnit == MeasurementUnit.CubicMeter,
            MaterialUnit.Kilogram => measurementUnit == MeasurementUnit.Kilogram,
            _ => false
        };
    }

    /// <summary>
    /// Collects currencies from lines and element costs, ignoring blank values and case, so "usd"
    /// and "USD" count once and the result is upper-cased.
    /// </summary>
    private static string ResolveCurrency(
        IReadOnlyCollection<BuildingElement> elements,
        IReadOnlyCollection<QuantityTakeoffLine> lines)
    {
        var currencies = lines
            .Select(static line => line.CurrencyCode)
            .Concat(elements.Select(static element => element.Cost.CurrencyCode))
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no currency anywhere, including an empty model, the report defaults to USD.
        if (currencies.Length == 0)
        {
            return "USD";
        }

        // Mixed currencies stop the whole report, for example a material priced in one currency on
        // an element costed in another.
        if (currencies.Length > 1)
        {
            throw new InvalidOperationException(
                "Quantity report cannot contain multiple currencies.");
        }

        return currencies[0].ToUpperInvariant();
    }
}
