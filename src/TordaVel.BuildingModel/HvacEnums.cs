/*
 * Lists the HVAC categories: air path, duct endpoint, duct shape, element, equipment, register and
 * system kinds. AirHandler and Condenser appear both as element kinds and as equipment kinds, so
 * the two enums overlap.
 */
namespace TordaVel.BuildingModel;

public enum HvacAirPathKind
{
    Supply,
    Return,
    Exhaust,
    FreshAir
}

public enum HvacDuctEndpoint
{
    Start,
    End
}

public enum HvacDuctShape
{
    Rectangular,
    Round,
    Flex
}

public enum HvacElementKind
{
    DuctRun,
    SupplyRegister,
    ReturnRegister,
    AirHandler,
    Condenser,
    Thermostat,
    Zone
}

public enum HvacEquipmentKind
{
    AirHandler,
    Condenser
}

public enum HvacRegisterKind
{
    Supply,
    Return
}

public enum HvacSystemKind
{
    ForcedAir,
    HeatPump,
    SplitSystem,
    Exhaust,
    FreshAir
}
