/*
 * Ways a new pick combines with the current selection set.
 */
namespace TordaVel.Drawing;

public enum SelectionMode
{
    Replace,
    Add,
    Remove,
    Toggle
}
