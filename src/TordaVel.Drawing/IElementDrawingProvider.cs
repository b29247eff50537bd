/*
 * Contract for turning any building element into its drawing representation.
 */
using TordaVel.BuildingModel;

namespace TordaVel.Drawing;

public interface IElementDrawingProvider
{
    DrawingRepresentation CreateRepresentation(BuildingElement element);
}
