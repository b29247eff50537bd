/*
 * Describes a register by its role, its validated airflow data and an optional served zone. The
 * zone link may be absent, but when it is present it must be a real identifier, and airflow must
 * not be null.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines register-specific HVAC engineering data.
/// </summary>
public sealed record HvacRegisterData
{
    /// <summary>
    /// Defines register-specific HVAC engineering data.
    /// </summary>
    /// <param name="registerKind">Defines the analytical register role.</param>
    /// <param name="airflow">Defines the register design airflow and static pressure.</param>
    /// <param name="zoneId">Defines an optional HVAC zone identifier served by the register.</param>
    public HvacRegisterData(
        HvacRegisterKind registerKind,
        HvacAirflowData airflow,
        Guid? zoneId = null)
    {
        // Comparing a nullable Guid with Guid.Empty is false for null, so omitting the zone passes
        // and only an explicit empty value throws.
        if (zoneId == Guid.Empty)
        {
            throw new ArgumentException(
                "A zone identifier cannot be empty.",
                nameof(zoneId));
        }

        RegisterKind = registerKind;
        // A null airflow throws ArgumentNullException, but only after the zone check has passed.
        Airflow = airflow ?? throw new ArgumentNullException(nameof(airflow));
        ZoneId = zoneId;
    }

    /// <summary>
    /// Gets the analytical register role.
    /// </summary>
    public HvacRegisterKind RegisterKind { get; }

    /// <summary>
    /// Gets the register design airflow and static pressure.
    /// </summary>
    public HvacAirflowData Airflow { get; }

    /// <summary>
    /// Gets the optional HVAC zone identifier served by the register.
    /// </summary>
    public Guid? ZoneId { get; }
}
