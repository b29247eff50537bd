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
            MaterialUnit.SqFt => measurementUnit == MeasurementUnit.SquareFeet,
            MaterialUnit.LinearFt => measurementUnit == MeasurementUnit.LinearFeet,
            MaterialUnit.Each => measurementUnit == MeasurementUnit.Count,
            MaterialUnit.Bundle => measurementUnit == MeasurementUnit.Inches,
            MaterialUnit.Box => measurementUnit == MeasurementUnit.CubicFeet,
            _ => false,
        };
}
