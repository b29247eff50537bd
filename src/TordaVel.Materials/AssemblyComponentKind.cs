/*
 * Roles a component can play within a material assembly.
 */
namespace TordaVel.Materials;

public enum AssemblyComponentKind
{
    Layer,
    Structural,
    Finish,
    Insulation,
    Fastener
}
