/*
 * One external classification entry (for example an IFC classification) attached to an element's
 * BIM data: the classification system and the code within it.
 */
namespace TordaVel.BuildingModel;

public sealed record ClassificationReference(string System, string Code);
