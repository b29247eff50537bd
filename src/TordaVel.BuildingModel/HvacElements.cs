/*
 * Wraps building elements as HVAC plan objects. A shared base checks that the definition carries
 * an HvacAssembly and the category each subclass demands. Each subclass then checks its geometry
 * type and holds one typed payload (duct, register, equipment, thermostat or zone data) beside an
 * optional system reference. Payload and system edits go through ApplyChange, while moves and
 * resizes build new geometry and pass it through each class's ReplaceGeometry override into
 * UpdateGeometryAndCost with the current Cost. CreateHvacState fills only the HvacElementState
 * slot matching the element, and RestoreAdditionalSnapshotState reads that slot back, rejecting
 * snapshots that lack it.
 */
using System.Linq;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.BuildingModel;

/// <summary>
/// HVAC-specific state captured in element snapshots.
/// </summary>
public sealed record HvacElementState(
    HvacElementKind Kind,
    HvacSystemReference System,
    HvacDuctData? Duct = null,
    HvacRegisterData? Register = null,
    HvacEquipmentData? Equipment = null,
    HvacThermostatData? Thermostat = null,
    HvacZoneData? Zone = null);

/// <summary>Common behavior for HVAC plan elements.</summary>
public abstract class HvacElement : BuildingElement
{
    /// <summary>
    /// Each subclass returns a state carrying Kind and System plus only its own payload slot,
    /// leaving the other slots null; its restore override reads back that same slot.
    /// </summary>
    public abstract HvacElementState CreateHvacState();
    /// <summary>Creates an HVAC plan element backed by an HVAC assembly.</summary>
    /// <param name="definition">Reusable element definition.</param>
    /// <param name="kind">Category-specific HVAC kind.</param>
    /// <param name="expectedCategory">HVAC schedule category required by the subclass.</param>
    /// <param name="system">System membership, or null when unassigned.</param>
    /// <exception cref="ArgumentException">Thrown when the definition does not use the expected HVAC assembly and category.</exception>
    protected HvacElement(
        BuildingElementDefinition definition,
        HvacElementKind kind,
        ElementCategory expectedCategory,
        HvacSystemReference? system)
        : base(definition)
    {
        // The base constructor has already run with the definition by this point, so these checks
        // reject a definition only after base construction. The assembly is checked before the
        // category, so a definition wrong in both reports the assembly.
        if (definition.ConstructionAssembly is not HvacAssembly)
        {
            throw new ArgumentException("HVAC elements require an HvacAssembly.", nameof(definition));
        }

        // Every subclass passes a fixed category here, so supply and return registers share
        // HvacRegister, and air handlers and condensers share HvacEquipment.
        if (definition.Category != expectedCategory)
        {
            throw new ArgumentException(
                $"HVAC element category must be '{expectedCategory.Code}'.",
                nameof(definition));
        }

        Kind = kind;
        // A null system is accepted and means the element is unassigned.
        System = system;
    }

    /// <summary>Category-specific HVAC kind.</summary>
    public HvacElementKind Kind { get; }

    /// <summary>Optional system membership.</summary>
    public HvacSystemReference? System { get; private set; }

    /// <summary>HVAC assembly used for material calculations.</summary>
    public new HvacAssembly ConstructionAssembly => (HvacAssembly)base.ConstructionAssembly;

    /// <summary>Assigns or clears system membership as one undoable metadata-only change.</summary>
    /// <param name="system">System reference, or null to leave the element unassigned.</param>
    /// <param name="modifiedBy">Attributable actor recorded on success.</param>
    public void AssignSystem(HvacSystemReference? system, string modifiedBy) =>
        ApplyChange(() => System = system, modifiedBy);

    /// <summary>
    /// This sets System directly rather than through ApplyChange, because it runs inside snapshot
    /// restore, where the restored value must not count as a new edit.
    /// </summary>
    protected void RestoreSystem(HvacElementState state) => System = state.System;
}

/// <summary>Supply or return duct run routed along a polyline.</summary>
public sealed class DuctRun : HvacElement
{
    /// <summary>Creates a geometry-backed duct element with optional system membership.</summary>
    /// <param name="definition">Definition whose geometry is an HVAC duct route.</param>
    /// <param name="duct">Duct data whose shape matches the geometry shape.</param>
    /// <param name="system">System membership, or null.</param>
    /// <exception cref="ArgumentException">Thrown when geometry or assembly types are invalid.</exception>
    public DuctRun(BuildingElementDefinition definition, HvacDuctData duct, HvacSystemReference? system = null)
        : base(definition, HvacElementKind.DuctRun, ElementCategory.HvacDuct, system)
    {
        // The duct data is checked for null before the geometry type, so a null duct reports
        // ArgumentNullException even if the geometry is also wrong.
        Duct = duct ?? throw new ArgumentNullException(nameof(duct));
        // This type test must precede the ValidateDuctGeometry call below: that call reads the
        // Geometry property, whose cast would otherwise fail with an InvalidCastException rather
        // than this ArgumentException.
        if (definition.Geometry is not HvacDuctGeometry)
        {
            throw new ArgumentException("Duct runs require HvacDuctGeometry.", nameof(definition));
        }

        // Rejects a duct whose declared shape differs from the route's shape, for example Round
        // data on a Rectangular route.
        ValidateDuctGeometry(Duct, Geometry);
    }

    /// <summary>Duct data for this run.</summary>
    public HvacDuctData Duct { get; private set; }

    /// <summary>Route and vertical-extent value used for duct length and bounds.</summary>
    public new HvacDuctGeometry Geometry => (HvacDuctGeometry)base.Geometry;

    /// <summary>Moves the complete route as one undoable operation.</summary>
    /// <param name="displacement">Horizontal plan translation in meters.</param>
    /// <param name="modifiedBy">Attributable actor recorded on success.</param>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);

    /// <summary>Calculates material requirements from the run length and its interior bends.</summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateHvacMaterialRequirements(
            Geometry.LengthMeters,
            Math.Max(0, Geometry.Points.Count - 2),
            0,
            0,
            0,
            0);

    /// <summary>Replaces duct data while preserving geometry, cost, and system metadata.</summary>
    /// <param name="duct">Replacement duct data using the existing shape.</param>
    /// <param name="modifiedBy">Attributable actor recorded on success.</param>
    /// <exception cref="ArgumentException">Thrown when the replacement shape does not match the geometry.</exception>
    public void UpdateDuct(HvacDuctData duct, string modifiedBy)
    {
        // The shape is checked before ApplyChange, so a mismatched replacement throws without
        // recording any change.
        ArgumentNullException.ThrowIfNull(duct);
        ValidateDuctGeometry(duct, Geometry);
        ApplyChange(() => Duct = duct, modifiedBy);
    }

    /// <summary>
    /// Move reaches this method too. The existing Duct data is checked against the incoming route's
    /// shape, so a route with a different shape is refused while the data stays unchanged. The cost
    /// passes through as it is.
    /// </summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not HvacDuctGeometry hvacGeometry)
        {
            throw new ArgumentException("Duct runs require HvacDuctGeometry.", nameof(geometry));
        }

        // Runs before UpdateGeometryAndCost, so a shape mismatch throws without replacing geometry
        // or cost.
        ValidateDuctGeometry(Duct, hvacGeometry);
        UpdateGeometryAndCost(hvacGeometry, Cost, modifiedBy);
    }

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Duct);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        // Of all the restore overrides in this file, only the duct run also requires the snapshot
        // kind to equal this element's Kind.
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        if (state.Kind != Kind)
        {
            throw new ArgumentException("HVAC snapshot kind does not match the element.", nameof(snapshot));
        }

        Duct = state.Duct ?? throw new ArgumentException("Duct snapshots require duct data.", nameof(snapshot));
        RestoreSystem(state);
        // Checks the restored duct data against the element's current Geometry.
        ValidateDuctGeometry(Duct, Geometry);
    }

    /// <summary>
    /// Only the shape is compared. Width, height and diameter in the duct data are not checked
    /// against the geometry.
    /// </summary>
    private static void ValidateDuctGeometry(HvacDuctData duct, HvacDuctGeometry geometry)
    {
        if (duct.Shape != geometry.Shape)
        {
            throw new ArgumentException("Duct data shape must match duct geometry.");
        }
    }
}

/// <summary>Common footprint, placement, and material behavior for HVAC schedule devices.</summary>
public abstract class HvacDevice : HvacElement
{
    /// <summary>
    /// Shared constructor for the four device classes. Subclasses add their own payload checks
    /// after this geometry check.
    /// </summary>
    protected HvacDevice(
        BuildingElementDefinition definition,
        HvacElementKind kind,
        ElementCategory expectedCategory,
        HvacSystemReference? system)
        : base(definition, kind, expectedCategory, system)
    {
        // The geometry type check runs after the base assembly and category checks, so an invalid
        // assembly or category is reported first.
        if (definition.Geometry is not HvacDeviceGeometry)
        {
            throw new ArgumentException("HVAC devices require HvacDeviceGeometry.", nameof(definition));
        }
    }

    /// <summary>Device footprint and bounds.</summary>
    public new HvacDeviceGeometry Geometry => (HvacDeviceGeometry)base.Geometry;

    /// <summary>Translates the device footprint and its enclosing vertical bounds as one undoable operation.</summary>
    /// <param name="displacement">Horizontal translation in meters.</param>
    /// <param name="modifiedBy">Attributable actor recorded on success.</param>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);

    /// <summary>Resizes the device footprint and enclosing vertical bounds as one undoable operation.</summary>
    /// <param name="widthMeters">Complete positive width in meters.</param>
    /// <param name="depthMeters">Complete positive depth in meters.</param>
    /// <param name="heightMeters">Complete positive enclosing height in meters.</param>
    /// <param name="modifiedBy">Attributable actor recorded on success.</param>
    public void Resize(double widthMeters, double depthMeters, double heightMeters, string modifiedBy) =>
        ReplaceGeometry(Geometry.Resize(widthMeters, depthMeters, heightMeters), modifiedBy);

    /// <summary>
    /// Move and Resize both end here, so any HvacDeviceGeometry is accepted and stored together
    /// with the unchanged Cost.
    /// </summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not HvacDeviceGeometry hvacGeometry)
        {
            throw new ArgumentException("HVAC devices require HvacDeviceGeometry.", nameof(geometry));
        }

        UpdateGeometryAndCost(hvacGeometry, Cost, modifiedBy);
    }
}

/// <summary>Supply register device.</summary>
public sealed class SupplyRegister : HvacDevice
{
    /// <summary>Creates a supply register.</summary>
    /// <param name="definition">Device geometry and cost definition.</param>
    /// <param name="register">Register data of the supply kind.</param>
    /// <param name="system">System membership, or null.</param>
    /// <exception cref="ArgumentException">Thrown when register or assembly data is invalid.</exception>
    public SupplyRegister(
        BuildingElementDefinition definition,
        HvacRegisterData register,
        HvacSystemReference? system = null)
        : base(definition, HvacElementKind.SupplyRegister, ElementCategory.HvacRegister, system)
    {
        // A register of the wrong kind is rejected here, so a SupplyRegister never holds return
        // data; UpdateRegister and restore repeat the same test.
        if (register.RegisterKind != HvacRegisterKind.Supply)
        {
            throw new ArgumentException("Supply registers require supply register data.", nameof(register));
        }

        Register = register;
    }

    /// <summary>Supply register data.</summary>
    public HvacRegisterData Register { get; private set; }

    /// <summary>Replaces supply register data as one undoable metadata update.</summary>
    public void UpdateRegister(HvacRegisterData register, string modifiedBy)
    {
        if (register.RegisterKind != HvacRegisterKind.Supply)
        {
            throw new ArgumentException("Supply registers require supply register data.", nameof(register));
        }

        // The kind check above runs before ApplyChange, so wrong-kind data leaves Register
        // unchanged and records no change.
        ApplyChange(() => Register = register, modifiedBy);
    }

    /// <summary>
    /// A register counts as one unit in the third position. Length, bends and the remaining
    /// positions stay zero.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateHvacMaterialRequirements(0, 0, 1, 0, 0, 0);

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Register: Register);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot) =>
        RestoreRegisterSnapshot(snapshot);

    /// <summary>
    /// Register is assigned before its kind is tested, and the system is restored only after the
    /// test passes.
    /// </summary>
    private void RestoreRegisterSnapshot(BuildingElementSnapshot snapshot)
    {
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        Register = state.Register ?? throw new ArgumentException("Register snapshots require register data.", nameof(snapshot));
        if (Register.RegisterKind != HvacRegisterKind.Supply)
        {
            throw new ArgumentException("Supply register snapshots require supply register data.", nameof(snapshot));
        }

        RestoreSystem(state);
    }
}

/// <summary>Return register device.</summary>
public sealed class ReturnRegister : HvacDevice
{
    /// <summary>
    /// Mirrors SupplyRegister but requires HvacRegisterKind.Return data; both classes share the
    /// HvacRegister category and differ only in Kind and this check.
    /// </summary>
    public ReturnRegister(
        BuildingElementDefinition definition,
        HvacRegisterData register,
        HvacSystemReference? system = null)
        : base(definition, HvacElementKind.ReturnRegister, ElementCategory.HvacRegister, system)
    {
        if (register.RegisterKind != HvacRegisterKind.Return)
        {
            throw new ArgumentException("Return registers require return register data.", nameof(register));
        }

        Register = register;
    }

    /// <summary>Return register data.</summary>
    public HvacRegisterData Register { get; private set; }

    /// <summary>Replaces return register data as one undoable metadata update.</summary>
    public void UpdateRegister(HvacRegisterData register, string modifiedBy)
    {
        if (register.RegisterKind != HvacRegisterKind.Return)
        {
            throw new ArgumentException("Return registers require return register data.", nameof(register));
        }

        // The kind test above keeps supply data out of a return register on update.
        ApplyChange(() => Register = register, modifiedBy);
    }

    /// <summary>
    /// Counts one unit in the same third position that supply registers use.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateHvacMaterialRequirements(0, 0, 1, 0, 0, 0);

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Register: Register);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        // The state's Register slot must be present before the kind test, which then requires
        // Return.
        Register = state.Register ?? throw new ArgumentException("Register snapshots require register data.", nameof(snapshot));
        if (Register.RegisterKind != HvacRegisterKind.Return)
        {
            throw new ArgumentException("Return register snapshots require return register data.", nameof(snapshot));
        }

        RestoreSystem(state);
    }
}

/// <summary>Air handler equipment.</summary>
public sealed class AirHandler : HvacDevice
{
    /// <summary>
    /// Requires air-handler equipment data; Condenser shares the HvacEquipment category, so this
    /// equipment-kind test is what keeps the two apart.
    /// </summary>
    public AirHandler(
        BuildingElementDefinition definition,
        HvacEquipmentData equipment,
        HvacSystemReference? system = null)
        : base(definition, HvacElementKind.AirHandler, ElementCategory.HvacEquipment, system)
    {
        if (equipment.EquipmentKind != HvacEquipmentKind.AirHandler)
        {
            throw new ArgumentException("Air handlers require air-handler equipment data.", nameof(equipment));
        }

        Equipment = equipment;
    }

    /// <summary>Air-handler equipment data.</summary>
    public HvacEquipmentData Equipment { get; private set; }

    /// <summary>Replaces equipment data as one undoable metadata update without changing footprint.</summary>
    public void UpdateEquipment(HvacEquipmentData equipment, string modifiedBy)
    {
        if (equipment.EquipmentKind != HvacEquipmentKind.AirHandler)
        {
            throw new ArgumentException("Air handlers require air-handler equipment data.", nameof(equipment));
        }

        // The equipment kind is tested before ApplyChange, so a condenser payload never reaches an
        // air handler.
        ApplyChange(() => Equipment = equipment, modifiedBy);
    }

    /// <summary>
    /// One unit in the fourth position, the same position Condenser uses.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateHvacMaterialRequirements(0, 0, 0, 1, 0, 0);

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Equipment: Equipment);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        // Equipment is taken from the snapshot first, then its kind must be AirHandler before the
        // system is restored.
        Equipment = state.Equipment ?? throw new ArgumentException("Equipment snapshots require equipment data.", nameof(snapshot));
        if (Equipment.EquipmentKind != HvacEquipmentKind.AirHandler)
        {
            throw new ArgumentException("Air-handler snapshots require air-handler equipment data.", nameof(snapshot));
        }

        RestoreSystem(state);
    }
}

/// <summary>Condensing unit equipment.</summary>
public sealed class Condenser : HvacDevice
{
    /// <summary>
    /// Same pattern as AirHandler, with HvacEquipmentKind.Condenser required.
    /// </summary>
    public Condenser(
        BuildingElementDefinition definition,
        HvacEquipmentData equipment,
        HvacSystemReference? system = null)
        : base(definition, HvacElementKind.Condenser, ElementCategory.HvacEquipment, system)
    {
        if (equipment.EquipmentKind != HvacEquipmentKind.Condenser)
        {
            throw new ArgumentException("Condensers require condenser equipment data.", nameof(equipment));
        }

        Equipment = equipment;
    }

    /// <summary>Condenser equipment data.</summary>
    public HvacEquipmentData Equipment { get; private set; }

    /// <summary>Replaces equipment data as one undoable metadata update without changing footprint.</summary>
    public void UpdateEquipment(HvacEquipmentData equipment, string modifiedBy)
    {
        if (equipment.EquipmentKind != HvacEquipmentKind.Condenser)
        {
            throw new ArgumentException("Condensers require condenser equipment data.", nameof(equipment));
        }

        // Only condenser-kind data gets past the test above to reach ApplyChange.
        ApplyChange(() => Equipment = equipment, modifiedBy);
    }

    /// <summary>
    /// Counts one unit in the fourth position, as an air handler does.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateHvacMaterialRequirements(0, 0, 0, 1, 0, 0);

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Equipment: Equipment);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        // Rejects snapshots that lack an Equipment slot or whose equipment kind is not Condenser.
        Equipment = state.Equipment ?? throw new ArgumentException("Equipment snapshots require equipment data.", nameof(snapshot));
        if (Equipment.EquipmentKind != HvacEquipmentKind.Condenser)
        {
            throw new ArgumentException("Condenser snapshots require condenser equipment data.", nameof(snapshot));
        }

        RestoreSystem(state);
    }
}

/// <summary>Thermostat or control point device.</summary>
public sealed class Thermostat : HvacDevice
{
    /// <summary>Creates a thermostat with optional system membership.</summary>
    /// <param name="definition">Device geometry and cost definition.</param>
    /// <param name="thermostat">Thermostat data.</param>
    /// <param name="system">System membership, or null.</param>
    /// <exception cref="ArgumentNullException">Thrown when thermostat data is null.</exception>
    public Thermostat(
        BuildingElementDefinition definition,
        HvacThermostatData thermostat,
        HvacSystemReference? system = null)
        : base(definition, HvacElementKind.Thermostat, ElementCategory.HvacThermostat, system)
    {
        // Thermostat data has no kind field to check, so only null is rejected.
        ThermostatData = thermostat ?? throw new ArgumentNullException(nameof(thermostat));
    }

    /// <summary>Thermostat data.</summary>
    public HvacThermostatData ThermostatData { get; private set; }

    /// <summary>Replaces thermostat data as one undoable metadata update.</summary>
    public void UpdateThermostat(HvacThermostatData thermostat, string modifiedBy) =>
        ApplyChange(() => ThermostatData = thermostat, modifiedBy);

    /// <summary>
    /// One unit in the fifth position. No element in this file fills the sixth.
    /// </summary>
    public IReadOnlyList<MaterialRequirement> CalculateMaterialRequirements() =>
        ConstructionAssembly.CalculateHvacMaterialRequirements(0, 0, 0, 0, 1, 0);

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Thermostat: ThermostatData);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        // A missing Thermostat slot throws before the system is restored.
        ThermostatData = state.Thermostat
            ?? throw new ArgumentException("Thermostat snapshots require thermostat data.", nameof(snapshot));
        RestoreSystem(state);
    }
}

/// <summary>Conditioned HVAC area record such as a room or perimeter zone.</summary>
public sealed class HvacZone : HvacElement
{
    /// <summary>
    /// Zones derive from HvacElement directly rather than HvacDevice, because their geometry is
    /// HvacZoneGeometry rather than a device footprint.
    /// </summary>
    public HvacZone(
        BuildingElementDefinition definition,
        HvacZoneData zone,
        HvacSystemReference? system = null)
        : base(definition, HvacElementKind.Zone, ElementCategory.HvacZone, system)
    {
        // The zone data is checked for null before the geometry type, so a null zone reports
        // ArgumentNullException first.
        Zone = zone ?? throw new ArgumentNullException(nameof(zone));
        if (definition.Geometry is not HvacZoneGeometry)
        {
            throw new ArgumentException("HVAC zones require HvacZoneGeometry.", nameof(definition));
        }
    }

    /// <summary>Zone data.</summary>
    public HvacZoneData Zone { get; private set; }

    /// <summary>Conditioned area geometry.</summary>
    public new HvacZoneGeometry Geometry => (HvacZoneGeometry)base.Geometry;

    /// <summary>Translates the conditioned area as one undoable operation.</summary>
    /// <param name="displacement">Horizontal translation in meters.</param>
    /// <param name="modifiedBy">Attributable actor recorded on success.</param>
    public void Move(Vector2D displacement, string modifiedBy) =>
        ReplaceGeometry(Geometry.Translate(displacement), modifiedBy);

    /// <summary>Replaces zone data as one undoable metadata update that preserves geometry and cost.</summary>
    public void UpdateZone(HvacZoneData zone, string modifiedBy)
    {
        // The null check runs before ApplyChange, so a null zone records no change.
        ArgumentNullException.ThrowIfNull(zone);
        ApplyChange(() => Zone = zone, modifiedBy);
    }

    /// <summary>
    /// Move reaches this method, so any HvacZoneGeometry is stored with the unchanged Cost.
    /// </summary>
    public override void ReplaceGeometry(IGeometry geometry, string modifiedBy)
    {
        if (geometry is not HvacZoneGeometry hvacGeometry)
        {
            throw new ArgumentException("HVAC zones require HvacZoneGeometry.", nameof(geometry));
        }

        UpdateGeometryAndCost(hvacGeometry, Cost, modifiedBy);
    }

    public override HvacElementState CreateHvacState() =>
        new(Kind, System, Zone: Zone);

    protected override void RestoreAdditionalSnapshotState(BuildingElementSnapshot snapshot)
    {
        var state = snapshot.HvacState ?? throw new ArgumentException("HVAC snapshots require HVAC state.", nameof(snapshot));
        // The state's Zone slot is required; the system is restored only after it is read.
        Zone = state.Zone ?? throw new ArgumentException("Zone snapshots require zone data.", nameof(snapshot));
        RestoreSystem(state);
    }
}
