/*
 * Groups a duct's air path, cross-section shape, insulation flag and airflow data into one
 * immutable record. Only the airflow is checked here: a null airflow throws ArgumentNullException,
 * and the numeric limits come from the airflow record's own constructor. Insulation defaults to
 * false.
 */
namespace TordaVel.BuildingModel;

/// <summary>
/// Defines duct-specific HVAC engineering data.
/// </summary>
public sealed record HvacDuctData
{
    /// <summary>
    /// Defines duct-specific HVAC engineering data.
    /// </summary>
    /// <param name="airPath">Defines the analytical air path represented by the duct.</param>
    /// <param name="shape">Defines the duct cross-section shape.</param>
    /// <param name="airflow">Defines the duct design airflow and static pressure.</param>
    /// <param name="isInsulated">Indicates whether the duct is represented as insulated.</param>
    public HvacDuctData(
        HvacAirPathKind airPath,
        HvacDuctShape shape,
        HvacAirflowData airflow,
        bool isInsulated = false)
    {
        // Airflow is assigned first, so a null argument throws before any other property is set.
        Airflow = airflow ?? throw new ArgumentNullException(nameof(airflow));
        // Enum arguments are not range-checked, so an integer cast outside the defined members is
        // stored unchanged.
        AirPath = airPath;
        Shape = shape;
        IsInsulated = isInsulated;
    }

    /// <summary>
    /// Gets the analytical air path represented by the duct.
    /// </summary>
    public HvacAirPathKind AirPath { get; }

    /// <summary>
    /// Gets the duct cross-section shape.
    /// </summary>
    public HvacDuctShape Shape { get; }

    /// <summary>
    /// Gets the duct design airflow and static pressure.
    /// </summary>
    public HvacAirflowData Airflow { get; }

    /// <summary>
    /// Gets a value indicating whether the duct is represented as insulated.
    /// </summary>
    public bool IsInsulated { get; }
}
