/*
 * Records an equipment item's role, capacity, airflow capacity, electrical rating and optional
 * supplier code as an immutable record. Each of the four numbers passes the same finite,
 * non-negative check in parameter order, so the first bad value decides which parameter name the
 * ArgumentOutOfRangeException reports. Voltage and amperage default to zero, which the
 * documentation treats as unspecified.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines equipment-specific HVAC engineering data.
/// </summary>
public sealed record HvacEquipmentData
{
    /// <summary>
    /// Defines equipment-specific HVAC engineering data.
    /// </summary>
    /// <param name="equipmentKind">Defines the analytical equipment role.</param>
    /// <param name="capacityBtuPerHour">Defines the equipment capacity in BTU per hour.</param>
    /// <param name="airflowCapacityCubicFeetPerMinute">Defines the airflow capacity in cubic feet per minute.</param>
    /// <param name="voltage">Defines the electrical voltage in volts. A value of zero means unspecified.</param>
    /// <param name="amperage">Defines the electrical amperage in amperes. A value of zero means unspecified.</param>
    /// <param name="supplierSku">Defines an optional supplier stock keeping unit.</param>
    public HvacEquipmentData(
        HvacEquipmentKind equipmentKind,
        double capacityBtuPerHour,
        double airflowCapacityCubicFeetPerMinute,
        double voltage = 0,
        double amperage = 0,
        string? supplierSku = null)
    {
        // Zero capacity and zero airflow capacity pass the check, just as zero voltage and zero
        // amperage do.
        ValidateNonNegative(capacityBtuPerHour, nameof(capacityBtuPerHour));
        ValidateNonNegative(
            airflowCapacityCubicFeetPerMinute,
            nameof(airflowCapacityCubicFeetPerMinute));
        // Because zero is the unspecified marker, a real zero rating cannot be told apart from an
        // omitted one.
        ValidateNonNegative(voltage, nameof(voltage));
        ValidateNonNegative(amperage, nameof(amperage));

        EquipmentKind = equipmentKind;
        CapacityBtuPerHour = capacityBtuPerHour;
        AirflowCapacityCubicFeetPerMinute = airflowCapacityCubicFeetPerMinute;
        Voltage = voltage;
        Amperage = amperage;
        // Blank or whitespace-only codes collapse to null and other codes are trimmed, so " " and
        // null both give null, while " AB-12 " is stored as "AB-12".
        SupplierSku = string.IsNullOrWhiteSpace(supplierSku)
            ? null
            : supplierSku.Trim();
    }

    /// <summary>
    /// Gets the analytical equipment role.
    /// </summary>
    public HvacEquipmentKind EquipmentKind { get; }

    /// <summary>
    /// Gets the equipment capacity in BTU per hour.
    /// </summary>
    public double CapacityBtuPerHour { get; }

    /// <summary>
    /// Gets the airflow capacity in cubic feet per minute.
    /// </summary>
    public double AirflowCapacityCubicFeetPerMinute { get; }

    /// <summary>
    /// Gets the electrical voltage in volts. A value of zero means unspecified.
    /// </summary>
    public double Voltage { get; }

    /// <summary>
    /// Gets the electrical amperage in amperes. A value of zero means unspecified.
    /// </summary>
    public double Amperage { get; }

    /// <summary>
    /// Gets the optional supplier stock keeping unit.
    /// </summary>
    public string? SupplierSku { get; }

    /// <summary>
    /// Matches the check in HvacAirflowData: NaN, infinities and negatives throw, and zero is
    /// allowed.
    /// </summary>
    private static void ValidateNonNegative(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
