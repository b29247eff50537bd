/*
 * Turns mouse drags and wheel turns over the viewport into orbit, pan and zoom calls on the view
 * model. A button press records the start point, picks a mode and captures the mouse. Each move
 * then sends the pixel delta since the previous event. Releasing a button, or leaving the viewport
 * with all buttons up, clears the mode and the capture. Closing the window disposes the view
 * model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TordaVel.UI.ViewModels;

namespace TordaVel.UI;

public partial class ThreeDViewerWindow : Window
{
    private readonly ThreeDViewerViewModel viewModel;
    private Point? previousMousePoint;
    private ThreeDNavigationMode activeNavigationMode;

    public ThreeDViewerWindow(ThreeDViewerViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        Loaded += (_, _) => WindowBoundsHelper.ConstrainToWorkingArea(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        viewModel.Dispose();
        base.OnClosed(e);
    }

    private void Viewport_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not (MouseButton.Left or MouseButton.Middle or MouseButton.Right))
        {
            return;
        }

        previousMousePoint = e.GetPosition(Viewport);
        // A left drag without Control orbits; a middle or right drag, or Control with left, pans.
        activeNavigationMode = e.ChangedButton == MouseButton.Left && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            ? ThreeDNavigationMode.Orbit
            : ThreeDNavigationMode.Pan;
        Viewport.Focus();
        // Capture keeps move and up events arriving when the pointer leaves the viewport mid-drag.
        Viewport.CaptureMouse();
        e.Handled = true;
    }

    private void Viewport_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (activeNavigationMode == ThreeDNavigationMode.None || previousMousePoint is not { } previousPoint)
        {
            return;
        }

        var currentPoint = e.GetPosition(Viewport);
        var deltaX = currentPoint.X - previousPoint.X;
        var deltaY = currentPoint.Y - previousPoint.Y;
        // Advancing the stored point keeps each delta relative to the previous event: a move from
        // (100,50) to (104,47) sends (4,-3), and the next move is measured from (104,47).
        previousMousePoint = currentPoint;
        if (activeNavigationMode == ThreeDNavigationMode.Pan)
        {
            viewModel.Pan(deltaX, deltaY);
        }
        else
        {
            viewModel.Orbit(deltaX, deltaY);
        }

        e.Handled = true;
    }

    private void Viewport_OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not (MouseButton.Left or MouseButton.Middle or MouseButton.Right))
        {
            return;
        }

        EndNavigation();
        e.Handled = true;
    }

    private void Viewport_OnMouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving with a button still held keeps the drag going, since capture still routes the
        // later events here.
        if (e.LeftButton == MouseButtonState.Released
            && e.MiddleButton == MouseButtonState.Released
            && e.RightButton == MouseButtonState.Released)
        {
            EndNavigation();
        }
    }

    private void Viewport_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        viewModel.Zoom(e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// Mouse-up and mouse-leave both call this, and the capture check means a second call only
    /// resets the two fields again.
    /// </summary>
    private void EndNavigation()
    {
        previousMousePoint = null;
        activeNavigationMode = ThreeDNavigationMode.None;
        if (Viewport.IsMouseCaptured)
        {
            Viewport.ReleaseMouseCapture();
        }
    }

    private enum ThreeDNavigationMode
    {
        None,
        Orbit,
        Pan
    }
}
