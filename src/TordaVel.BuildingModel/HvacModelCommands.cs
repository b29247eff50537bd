/*
 * Each command wraps one HVAC edit on a BuildingModelDocument. Its constructor captures the target
 * element id, the new values and the editing user, and passes a display name to ModelCommand.
 * ExecuteCore then looks the element up and applies the change through that element's own mutator.
 * Commands that accept several element types switch on the runtime type and throw
 * InvalidOperationException for anything else, so a wrong selection fails before any mutator is
 * called. No command keeps state beyond its constructor arguments, so the values it applies are
 * fixed when it is built.
 */
namespace TordaVel.BuildingModel;

public sealed class DeleteHvacElementCommand(BuildingModelDocument document, Guid elementId, string modifiedBy)
    : ModelCommand(document, "Delete HVAC element")
{
    protected override void ExecuteCore()
    {
        // The type check runs before Delete, so an id that names a non-HVAC element is refused
        // rather than removed.
        if (Document.Get(elementId) is not HvacElement)
        {
            throw new InvalidOperationException("The selected element is not HVAC.");
        }

        Document.Delete(elementId, modifiedBy);
    }
}

public sealed class MoveHvacElementCommand(BuildingModelDocument document, Guid elementId,
    TordaVel.Geometry.Vector2D displacement, string modifiedBy)
    : ModelCommand(document, "Move HVAC element")
{
    protected override void ExecuteCore()
    {
        // Only these three types are moved here, and each receives the same displacement. An
        // element that matches none of the cases reaches the default and throws.
        switch (Document.Get(elementId))
        {
            case DuctRun duct:
                duct.Move(displacement, modifiedBy);
                break;
            case HvacDevice device:
                device.Move(displacement, modifiedBy);
                break;
            case HvacZone zone:
                zone.Move(displacement, modifiedBy);
                break;
            default:
                throw new InvalidOperationException("The selected element is not HVAC.");
        }
    }
}

public sealed class ResizeHvacDeviceCommand(BuildingModelDocument document, Guid elementId,
    double widthMeters, double depthMeters, double heightMeters, string modifiedBy)
    : ModelCommand(document, "Resize HVAC device")
{
    /// <summary>
    /// Width, depth and height are passed to Resize as given and are not range-checked in this
    /// command.
    /// </summary>
    protected override void ExecuteCore() =>
        Document.Get<HvacDevice>(elementId).Resize(widthMeters, depthMeters, heightMeters, modifiedBy);
}

public sealed class ResizeHvacZoneCommand(BuildingModelDocument document, Guid elementId,
    HvacZoneGeometry geometry, string modifiedBy)
    : ModelCommand(document, "Resize HVAC zone")
{
    /// <summary>
    /// The zone's geometry is replaced whole by the supplied value rather than scaled from the
    /// current one.
    /// </summary>
    protected override void ExecuteCore() =>
        Document.Get<HvacZone>(elementId).ReplaceGeometry(geometry, modifiedBy);
}

public sealed class UpdateHvacDuctCommand(BuildingModelDocument document, Guid elementId,
    HvacDuctData duct, string modifiedBy) : ModelCommand(document, "Edit HVAC duct")
{
    protected override void ExecuteCore() => Document.Get<DuctRun>(elementId).UpdateDuct(duct, modifiedBy);
}

public sealed class UpdateHvacRegisterCommand(BuildingModelDocument document, Guid elementId,
    HvacRegisterData register, string modifiedBy) : ModelCommand(document, "Edit HVAC register")
{
    protected override void ExecuteCore()
    {
        // Supply and return registers receive the same HvacRegisterData instance, and the switch
        // dispatches to each type's own UpdateRegister.
        switch (Document.Get(elementId))
        {
            case SupplyRegister supply:
                supply.UpdateRegister(register, modifiedBy);
                break;
            case ReturnRegister returnRegister:
                returnRegister.UpdateRegister(register, modifiedBy);
                break;
            default:
                throw new InvalidOperationException("The selected element is not an HVAC register.");
        }
    }
}

public sealed class UpdateHvacEquipmentCommand(BuildingModelDocument document, Guid elementId,
    HvacEquipmentData equipment, string modifiedBy) : ModelCommand(document, "Edit HVAC equipment")
{
    protected override void ExecuteCore()
    {
        // Only air handlers and condensers accept equipment data, and the same HvacEquipmentData
        // is applied to whichever type matches.
        switch (Document.Get(elementId))
        {
            case AirHandler airHandler:
                airHandler.UpdateEquipment(equipment, modifiedBy);
                break;
            case Condenser condenser:
                condenser.UpdateEquipment(equipment, modifiedBy);
                break;
            default:
                throw new InvalidOperationException("The selected element is not HVAC equipment.");
        }
    }
}

public sealed class UpdateHvacThermostatCommand(BuildingModelDocument document, Guid elementId,
    HvacThermostatData thermostat, string modifiedBy) : ModelCommand(document, "Edit HVAC thermostat")
{
    protected override void ExecuteCore() =>
        Document.Get<Thermostat>(elementId).UpdateThermostat(thermostat, modifiedBy);
}

public sealed class UpdateHvacZoneCommand(BuildingModelDocument document, Guid elementId,
    HvacZoneData zone, string modifiedBy) : ModelCommand(document, "Edit HVAC zone")
{
    protected override void ExecuteCore() => Document.Get<HvacZone>(elementId).UpdateZone(zone, modifiedBy);
}

public sealed class AssignHvacSystemCommand(BuildingModelDocument document, Guid elementId,
    HvacSystemReference system, string modifiedBy)
    : ModelCommand(document, "Assign HVAC system")
{
    protected override void ExecuteCore()
    {
        // Unlike the other commands, this one asks for the HvacElement base type, so it is not
        // limited to a single subtype.
        Document.Get<HvacElement>(elementId).AssignSystem(system, modifiedBy);
    }
}
