/*
 * Caps a window's size to the screen working area less a margin on each side, then keeps the
 * window inside that area. A window with no set position is centred.
 */
using System;
using System.Windows;

namespace TordaVel.UI;

internal static class WindowBoundsHelper
{
    private const double EdgeMargin = 12;

    public static void ConstrainToWorkingArea(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        var workArea = SystemParameters.WorkArea;
        // The floors win on small screens: a work area 300 wide gives max(320, 276) = 320.
        var maxWidth = Math.Max(320, workArea.Width - EdgeMargin * 2);
        var maxHeight = Math.Max(240, workArea.Height - EdgeMargin * 2);

        window.MaxWidth = maxWidth;
        window.MaxHeight = maxHeight;
        // The rendered size is used once it exists; before layout the requested Width is used
        // instead.
        window.Width = Math.Min(window.ActualWidth > 0 ? window.ActualWidth : window.Width, maxWidth);
        window.Height = Math.Min(window.ActualHeight > 0 ? window.ActualHeight : window.Height, maxHeight);

        // A NaN Left means no position has been set, so the window is centred horizontally.
        var left = double.IsNaN(window.Left)
            ? workArea.Left + (workArea.Width - window.Width) / 2
            : window.Left;
        var top = double.IsNaN(window.Top)
            ? workArea.Top + (workArea.Height - window.Height) / 2
            : window.Top;

        // Raising the upper bound to at least the lower bound keeps Clamp's minimum below its
        // maximum. For example, an area from 0 to 1000 with a window 980 wide gives an upper bound
        // of 8, which is raised to 12, so Left becomes 12.
        window.Left = Math.Clamp(left, workArea.Left + EdgeMargin, Math.Max(workArea.Left + EdgeMargin, workArea.Right - window.Width - EdgeMargin));
        window.Top = Math.Clamp(top, workArea.Top + EdgeMargin, Math.Max(workArea.Top + EdgeMargin, workArea.Bottom - window.Height - EdgeMargin));
    }
}
