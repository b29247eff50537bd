namespace TordaVel.Core.Configuration;

/// <summary>
/// Imperial is 0, the value older project files receive when they gain the setting.
/// </summary>
public enum UnitDisplaySystem
{
    Imperial,
    Metric
}
