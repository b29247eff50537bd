/*
 * Measures building elements into one geometry snapshot, and the levels may be left null.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Estimating;

public interface IBuildingGeometryMeasurementService
{
    BuildingGeometrySnapshot Measure(
        IEnumerable<BuildingElement> elements,
        IEnumerable<BuildingLevel>? levels = null);
}
