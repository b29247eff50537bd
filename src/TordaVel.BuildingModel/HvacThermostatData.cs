/*
 * Links a thermostat to an optional zone and an optional system by identifier, and both links may
 * be absent. Each supplied link must be a non-empty Guid. The zone link is checked before the
 * system link, so when both are empty the zone error is the one raised.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines thermostat-specific HVAC control data.
/// </summary>
public sealed record HvacThermostatData
{
    /// <summary>
    /// Defines thermostat-specific HVAC control data.
    /// </summary>
    /// <param name="controlledZoneId">Defines an optional HVAC zone identifier controlled by the thermostat.</param>
    /// <param name="controlledSystemId">Defines an optional HVAC system identifier controlled by the thermostat.</param>
    public HvacThermostatData(
        Guid? controlledZoneId = null,
        Guid? controlledSystemId = null)
    {
        if (controlledZoneId == Guid.Empty)
        {
            throw new ArgumentException(
                "A controlled zone identifier cannot be empty.",
                nameof(controlledZoneId));
        }

        // Null passes because a null nullable Guid never equals Guid.Empty.
        if (controlledSystemId == Guid.Empty)
        {
            throw new ArgumentException(
                "A controlled system identifier cannot be empty.",
                nameof(controlledSystemId));
        }

        // Nothing here confirms that the identifiers refer to an existing zone or system.
        ControlledZoneId = controlledZoneId;
        ControlledSystemId = controlledSystemId;
    }

    /// <summary>
    /// Gets the optional HVAC zone identifier controlled by the thermostat.
    /// </summary>
    public Guid? ControlledZoneId { get; }

    /// <summary>
    /// Gets the optional HVAC system identifier controlled by the thermostat.
    /// </summary>
    public Guid? ControlledSystemId { get; }
}
