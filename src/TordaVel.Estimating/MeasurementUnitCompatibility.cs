/*
 * Decides whether a material's purchase unit agrees with a takeoff measurement unit, allowing
 * exactly one measurement unit for each material unit and rejecting every other pairing.
 */
using System;
using System.Linq;
using TordaVel.Geometry;
using TordaVel.Materials;

namespace TordaVel.Estimating;

public static class MeasurementUnitCompatibility
{
    /// <summary>
    /// Any material unit not named below, including undefined values, returns false.
    /// </summary>
    public static bool Matches(MaterialUnit materialUnit, MeasurementUnit measurementUnit) =>
        materialUnit switch
        {
            MaterialUnit.SquareMeter => measurementUnit == MeasurementUnit.SquareMeter,
            MaterialUnit.LinearMeter => measurementUnit == MeasurementUnit.LinearMeter,
            MaterialUnit.Each => measurementUnit == MeasurementUnit.Each,
            MaterialUnit.Kilogram => measurementUnit == MeasurementUnit.Kilogram,
            MaterialUnit.CubicMeter => measurementUnit == MeasurementUnit.CubicMeter,
            MaterialUnit.Package => measurementUnit == MeasurementUnit.Each,
            _ => false,
        };
}
