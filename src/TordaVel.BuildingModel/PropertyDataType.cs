/*
 * Lists the data types a property value can have.
 */
namespace TordaVel.BuildingModel;

public enum PropertyDataType
{
    Text,
    Integer,
    Number,
    Boolean,
    DateTime,
    Identifier
}
