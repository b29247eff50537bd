/*
 * Turns pointer input into calls on a CAD view model and paints that model's scene, previews,
 * grips, grid and rulers with WPF drawing calls. A mouse-down picks one gesture (tool drag, grip
 * edit, pan, move or rubber-band selection) and records it in private fields. It captures the
 * mouse, and mouse-move and mouse-up read those fields to preview or commit the gesture. The
 * control changes no domain objects itself: commits go through the view model's commands and
 * Begin/Complete/End methods. Property-change notifications from the view model are merged into
 * one deferred redraw. OnRender reads both the view model and the gesture fields to draw each
 * frame.
 */
using System.Globalization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TordaVel.BuildingModel;
using TordaVel.Core.Configuration;
using TordaVel.Drawing;
using TordaVel.Geometry;
using TordaVel.UI.ViewModels;
using LineSegment = TordaVel.Geometry.LineSegment;

namespace TordaVel.UI.Controls;

/// <summary>
/// WPF CAD drawing surface. The visual operator never mutates domain objects;
/// pointer samples are forwarded to the ViewModel's commands.
/// </summary>
public sealed class CadCanvas : FrameworkElement
{
    /// <summary>
    /// Width of the top ruler strip and height of the left ruler strip, in device-independent
    /// pixels. The strips overlap in a square corner at the origin, and ruler ticks and move guides
    /// begin at this offset.
    /// </summary>
    private const double RulerThickness = 26;

    /// <summary>
    /// AffectsRender makes WPF call OnRender again when a different view model is assigned.
    /// OnViewModelChanged moves the PropertyChanged subscription from the old instance to the new
    /// one.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(CadCanvasViewModel), typeof(CadCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnViewModelChanged));
    /// <summary>
    /// Shared static brushes and pens are frozen through Freeze, so they cannot be changed after
    /// creation and every canvas instance can reuse them in OnRender.
    /// </summary>
    private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(18, 20, 25)));
    private static readonly Pen MinorGridPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(34, 37, 43))), 1));
    private static readonly Pen MajorGridPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(49, 53, 62))), 1));
    private static readonly Pen AxisPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(88, 96, 112))), 1));
    private static readonly Pen SelectionPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(79, 163, 255))), 2));
    private static readonly Brush SelectionFill = Freeze(new SolidColorBrush(Color.FromArgb(48, 79, 163, 255)));
    private static readonly Pen SnapPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(255, 190, 70))), 1.5));
    private static readonly Pen EndpointGripPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(255, 255, 255))), 1.5));
    private static readonly Brush EndpointGripBrush = Freeze(new SolidColorBrush(Color.FromRgb(79, 163, 255)));
    private static readonly Pen StretchPreviewPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(79, 163, 255))), 1.5) { DashStyle = DashStyles.Dash });
    private static readonly Brush RulerBackgroundBrush = Freeze(new SolidColorBrush(Color.FromArgb(238, 22, 25, 31)));
    private static readonly Brush RulerCornerBrush = Freeze(new SolidColorBrush(Color.FromArgb(245, 30, 34, 42)));
    private static readonly Pen RulerBorderPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(70, 77, 91))), 1));
    private static readonly Pen RulerMinorTickPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(105, 115, 134))), 1));
    private static readonly Pen RulerMajorTickPen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(205, 215, 235))), 1));
    private static readonly Pen RulerGuidePen = Freeze(new Pen(Freeze(new SolidColorBrush(Color.FromArgb(180, 255, 207, 79))), 1) { DashStyle = DashStyles.Dash });
    private static readonly Brush RulerTextBrush = Freeze(new SolidColorBrush(Color.FromRgb(225, 232, 244)));
    /// <summary>
    /// panStart is the last screen position seen during a pan, so each mouse-move pans only by the
    /// step since the previous move. panOrigin is set only for middle- or right-button presses and
    /// keeps the press position, which lets mouse-up tell a right click from a right drag.
    /// </summary>
    private Point? panStart;
    private Point? panOrigin;
    /// <summary>
    /// Screen positions of a Move-tool drag. They are turned into world points only on mouse-up and
    /// in the ruler-guide preview, so the selection itself does not change while dragging.
    /// </summary>
    private Point? moveStart;
    private Point? moveCurrent;
    /// <summary>
    /// Screen corners of the rubber-band rectangle. For placement tools, a press and release with
    /// no drag goes through these same fields and becomes a single tool point on mouse-up.
    /// </summary>
    private Point? selectionStart;
    private Point? selectionCurrent;
    /// <summary>
    /// Gesture flags. OnLostMouseCapture clears them. Each mouse-up branch clears its own flag
    /// before releasing capture, so the capture-loss handler does not cancel a gesture that was
    /// just completed.
    /// </summary>
    private bool isLeftButtonPan;
    private bool isWallDrag;
    private bool isWireDrag;
    private bool isPipeDrag;
    private bool isDuctDrag;
    /// <summary>
    /// Wall endpoint grip grabbed on mouse-down, plus the latest cursor world point. Both must be
    /// set for DrawWallEndpointGrips to draw the dashed stretch preview.
    /// </summary>
    private CanvasWallEndpointHandle? stretchingEndpoint;
    private Point2D? stretchCurrentWorld;
    /// <summary>
    /// Footprint handle being dragged and the latest cursor world point. The edit request is only
    /// sent to the view model on mouse-up.
    /// </summary>
    private CanvasPolygonHandle? editingPolygonHandle;
    private Point2D? polygonHandleCurrentWorld;
    /// <summary>
    /// True while a redraw is already queued on the dispatcher. Later property changes that arrive
    /// before it runs add no further invalidations.
    /// </summary>
    private bool redrawQueued;

    /// <summary>
    /// Focusable lets the Focus call in OnMouseDown give the canvas keyboard focus. ClipToBounds
    /// keeps preview lines and labels that run past the edges from painting outside the control.
    /// </summary>
    public CadCanvas()
    {
        Focusable = true;
        ClipToBounds = true;
        UpdateCursor();
    }

    public CadCanvasViewModel? ViewModel
    {
        get => (CadCanvasViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Draw order sets stacking: later calls paint over earlier ones. The scene sits above the
    /// grid, previews and grips above the scene, and rulers last so they cover anything under their
    /// strips.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // The background is painted before the null and size check, so a canvas with no view model
        // or zero size still shows a solid fill.
        drawingContext.DrawRectangle(BackgroundBrush, null, new Rect(RenderSize));
        CadCanvasViewModel? viewModel = ViewModel;
        if (viewModel is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        if (viewModel.ShowGrid) DrawGrid(drawingContext, viewModel);

        DrawScene(drawingContext, viewModel);
        DrawWallPreview(drawingContext, viewModel);
        DrawWirePreview(drawingContext, viewModel);
        DrawPipePreview(drawingContext, viewModel);
        DrawDuctPreview(drawingContext, viewModel);
        DrawWallEndpointGrips(drawingContext, viewModel);
        DrawPolygonHandles(drawingContext, viewModel);
        DrawFootprintPreview(drawingContext, viewModel);
        DrawSelectionRectangle(drawingContext);
        DrawSnap(drawingContext, viewModel);
        DrawMoveRulerGuides(drawingContext, viewModel);
        DrawRulers(drawingContext, viewModel);
    }

    /// <summary>
    /// Branches are tested in a fixed priority order and the first match returns. Drag tools come
    /// first, then footprint handles, wall endpoint grips, left-button pan and Move. Middle or
    /// right buttons start a pan, and any other left press starts a selection rectangle or tool
    /// click.
    /// </summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes keyboard focus on every press, which the constructor's Focusable setting allows.
        Focus();
        Point position = e.GetPosition(this);
        if (e.ChangedButton == MouseButton.Left && ViewModel?.ActiveTool == CanvasToolMode.Wall)
        {
            // Every gesture converts the screen position with the current actual size, because
            // ScreenToWorld needs the viewport dimensions to place the view.
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.BeginWallDrag(world);
            isWallDrag = true;
            CaptureMouse();
            Cursor = Cursors.Cross;
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left && ViewModel?.ActiveTool == CanvasToolMode.ElectricalWire)
        {
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            // Unlike the wall, pipe and duct branches, the wire drag starts only if BeginWireDrag
            // returns true. The event is still marked handled when it refuses, so the press does
            // not fall through to selection.
            if (ViewModel.BeginWireDrag(world))
            {
                isWireDrag = true;
                CaptureMouse();
                Cursor = Cursors.Cross;
                InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left && ViewModel != null && IsPlumbingPipeTool(ViewModel.ActiveTool))
        {
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.BeginPipeDrag(world);
            isPipeDrag = true;
            CaptureMouse();
            Cursor = Cursors.Cross;
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left && ViewModel != null && IsHvacDuctTool(ViewModel.ActiveTool))
        {
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.BeginDuctDrag(world);
            isDuctDrag = true;
            CaptureMouse();
            Cursor = Cursors.Cross;
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left && ViewModel?.ActiveTool == CanvasToolMode.EditFootprint)
        {
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            // Eight screen pixels turned into world units by dividing by Zoom. At Zoom 40 a handle
            // must lie within 0.2 world units of the press, so the hit area stays the same size on
            // screen at any zoom.
            double tolerance = 8 / ViewModel.Viewport.Zoom;
            // Sorts handles by distance and takes the nearest one inside the tolerance. When two
            // handles overlap, the closer one wins, and null means no handle was hit.
            editingPolygonHandle = ViewModel.GetSelectedPolygonHandles()
                .OrderBy(handle => handle.Point.DistanceTo(world))
                .FirstOrDefault(handle => handle.Point.DistanceTo(world) <= tolerance);
            if (editingPolygonHandle is not null)
            {
                polygonHandleCurrentWorld = world;
                CaptureMouse();
                Cursor = Cursors.SizeAll;
                e.Handled = true;
                return;
            }
        }

        // The grip test runs for both Select and Move before the plain Move branch. Pressing on a
        // selected wall's endpoint therefore stretches that wall instead of moving the whole
        // selection.
        if (e.ChangedButton == MouseButton.Left && ViewModel is { ActiveTool: CanvasToolMode.Select or CanvasToolMode.Move })
        {
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            double tolerance = 8 / ViewModel.Viewport.Zoom;
            stretchingEndpoint = ViewModel.GetSelectedWallEndpointHandles()
                .OrderBy(handle => handle.Point.DistanceTo(world))
                .FirstOrDefault(handle => handle.Point.DistanceTo(world) <= tolerance);
            if (stretchingEndpoint is not null)
            {
                stretchCurrentWorld = world;
                CaptureMouse();
                Cursor = Cursors.SizeAll;
                e.Handled = true;
                return;
            }
        }

        // Left-button pan sets panStart but not panOrigin. Mouse-up then ends it through the
        // isLeftButtonPan branch rather than the middle/right branch.
        if (e.ChangedButton == MouseButton.Left && ViewModel?.ActiveTool == CanvasToolMode.Pan)
        {
            panStart = position;
            isLeftButtonPan = true;
            CaptureMouse();
            Cursor = Cursors.Hand;
            e.Handled = true;
            return;
        }

        // Only the screen press point is stored. The world translation is worked out on release
        // from the start and end positions.
        if (e.ChangedButton == MouseButton.Left && ViewModel?.ActiveTool == CanvasToolMode.Move)
        {
            moveStart = position;
            moveCurrent = position;
            CaptureMouse();
            Cursor = Cursors.SizeAll;
            e.Handled = true;
            return;
        }

        // Middle or right press pans with any tool. panOrigin keeps the press point so a short
        // right press can later open the context menu instead.
        if (e.ChangedButton is MouseButton.Middle or MouseButton.Right)
        {
            panStart = position;
            panOrigin = position;
            CaptureMouse();
            Cursor = Cursors.Hand;
            e.Handled = true;
            return;
        }

        // Fallback for left presses. With a placement tool this becomes a point placement on
        // release, and otherwise a click or rubber-band selection.
        if (e.ChangedButton == MouseButton.Left)
        {
            selectionStart = position;
            selectionCurrent = position;
            CaptureMouse();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns early with no view model or zero size. Otherwise it updates at most one active
    /// gesture and then reports the world pointer position every time, including while a gesture
    /// runs.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Point position = e.GetPosition(this);
        CadCanvasViewModel? viewModel = ViewModel;
        if (viewModel is null || ActualWidth <= 0 || ActualHeight <= 0) return;

        Point2D world = viewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
        // Grip and handle edits only record the cursor for previews. The left-button check stops a
        // stale state from updating if the button was released outside the normal mouse-up path.
        if (stretchingEndpoint is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            stretchCurrentWorld = world;
            InvalidateVisual();
            e.Handled = true;
        }
        else if (editingPolygonHandle is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            polygonHandleCurrentWorld = world;
            InvalidateVisual();
            e.Handled = true;
        }
        else if (panStart is Point start)
        {
            // Pans by the step since the last move, then moves panStart to the current position.
            // Moves from (100,100) to (110,95) send (10,-5), and a following move to (112,95)
            // sends (2,0).
            viewModel.PanCommand.Execute(new Vector2D(position.X - start.X, position.Y - start.Y));
            panStart = position;
            e.Handled = true;
        }
        else if (moveStart is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            moveCurrent = position;
            InvalidateVisual();
            e.Handled = true;
        }
        else if (selectionStart is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            selectionCurrent = position;
            InvalidateVisual();
            e.Handled = true;
        }
        // Sent on every move so the view model can refresh its pointer position and snap state,
        // which DrawSnap and DrawFootprintPreview read.
        viewModel.PointerMovedCommand.Execute(new CanvasPointerRequest(world));
        // Drag previews depend on state held in the view model, so the canvas repaints directly
        // here rather than waiting for a property notification.
        if (isWallDrag || isWireDrag || isPipeDrag || isDuctDrag)
        {
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Branches mirror OnMouseDown. The first active gesture matching the released button is
    /// committed and state is cleared before capture is released. A left release with no gesture
    /// state does nothing.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.ChangedButton is MouseButton.Middle or MouseButton.Right)
        {
            Point position = e.GetPosition(this);
            // A right press and release that moved less than the system drag thresholds on both
            // axes counts as a click. It opens the context menu only when one is attached, and a
            // longer movement is treated purely as a pan.
            if (e.ChangedButton == MouseButton.Right
                && panOrigin is Point origin
                && Math.Abs(position.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance
                && ContextMenu is not null)
            {
                Point2D? world = ViewModel?.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
                // The view model prepares the menu for the world point under the cursor before it
                // opens, so menu items can target what was clicked.
                if (world is Point2D contextWorld) ViewModel?.PrepareContextMenu(contextWorld);
                ContextMenu.PlacementTarget = this;
                ContextMenu.IsOpen = true;
            }
            panStart = null;
            panOrigin = null;
            ReleaseMouseCapture();
            UpdateCursor();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left && isWallDrag && ViewModel is not null)
        {
            Point position = e.GetPosition(this);
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.CompleteWallDrag(world);
            // The flag is cleared before ReleaseMouseCapture. Releasing raises LostMouseCapture,
            // which calls CancelWallDrag if the flag is still set and would undo the drag just
            // completed.
            isWallDrag = false;
            ReleaseMouseCapture();
            UpdateCursor();
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton == MouseButton.Left && isWireDrag && ViewModel is not null)
        {
            Point position = e.GetPosition(this);
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.CompleteWireDrag(world);
            isWireDrag = false;
            ReleaseMouseCapture();
            UpdateCursor();
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton == MouseButton.Left && isPipeDrag && ViewModel is not null)
        {
            Point position = e.GetPosition(this);
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.EndPipeDrag(world);
            isPipeDrag = false;
            ReleaseMouseCapture();
            UpdateCursor();
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left && isDuctDrag && ViewModel is not null)
        {
            Point position = e.GetPosition(this);
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.EndDuctDrag(world);
            isDuctDrag = false;
            ReleaseMouseCapture();
            UpdateCursor();
            InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Ends a left-button pan with nothing to commit, since every step was already applied
        // during the mouse moves.
        if (e.ChangedButton == MouseButton.Left && isLeftButtonPan)
        {
            panStart = null;
            isLeftButtonPan = false;
            ReleaseMouseCapture();
            UpdateCursor();
            e.Handled = true;
            return;
        }
        // Commits the stretch using the wall id, which end was grabbed and the raw release point.
        // Any adjustment of that point is left to the view model, just as ResolveWallStretchPoint
        // shapes the preview.
        if (e.ChangedButton == MouseButton.Left && stretchingEndpoint is { } activeEndpoint && ViewModel is not null)
        {
            Point position = e.GetPosition(this);
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            ViewModel.StretchWallCommand.Execute(new CanvasWallStretchRequest(activeEndpoint.WallId, activeEndpoint.End, world));
            stretchingEndpoint = null;
            stretchCurrentWorld = null;
            ReleaseMouseCapture();
            UpdateCursor();
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton == MouseButton.Left && editingPolygonHandle is { } polygonHandle && ViewModel is not null)
        {
            Point position = e.GetPosition(this);
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
            // The request carries element id, handle kind and handle index, so the view model can
            // find the exact vertex or other handle being edited.
            ViewModel.EditPolygonHandleCommand.Execute(new CanvasPolygonHandleEditRequest(polygonHandle.ElementId, polygonHandle.Kind, polygonHandle.Index, world));
            editingPolygonHandle = null;
            polygonHandleCurrentWorld = null;
            ReleaseMouseCapture();
            UpdateCursor();
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        // Converts both screen positions to world points and sends them as one move. The view
        // model works out the translation from the pair. With no view model the gesture fields
        // stay as they are until capture is lost.
        if (e.ChangedButton == MouseButton.Left && moveStart is Point start)
        {
            if (ViewModel is not null)
            {
                Point position = e.GetPosition(this);
                Point2D worldStart = ViewModel.Viewport.ScreenToWorld(new Point2D(start.X, start.Y), ActualWidth, ActualHeight);
                Point2D worldCurrent = ViewModel.Viewport.ScreenToWorld(new Point2D(position.X, position.Y), ActualWidth, ActualHeight);
                ViewModel.MoveSelectionCommand.Execute(new CanvasMoveRequest(worldStart, worldCurrent));
                moveStart = null;
                moveCurrent = null;
                ReleaseMouseCapture();
                UpdateCursor();
                InvalidateVisual();
                e.Handled = true;
            }
            return;
        }
        // Only a left release that follows a recorded selection press reaches the tool and
        // selection logic.
        if (e.ChangedButton != MouseButton.Left || selectionStart is not Point selectionStartPoint || ViewModel is null)
        {
            return;
        }

        Point end = e.GetPosition(this);
        // For these placement tools a left press and release becomes one tool point at the release
        // position, whatever the distance dragged. No selection is made.
        switch (ViewModel.ActiveTool)
        {
            case CanvasToolMode.Wall:
            case CanvasToolMode.Door:
            case CanvasToolMode.Window:
            case CanvasToolMode.Archway:
            case CanvasToolMode.Floor:
            case CanvasToolMode.Roof:
            case CanvasToolMode.Foundation:
            case CanvasToolMode.VerticalConnector:
            case CanvasToolMode.ElectricalWire:
            case CanvasToolMode.ElectricalOutlet:
            case CanvasToolMode.ElectricalSwitch:
            case CanvasToolMode.ElectricalLight:
            case CanvasToolMode.ElectricalFan:
            case CanvasToolMode.ElectricalPanel:
            case CanvasToolMode.PlumbingColdWater:
            case CanvasToolMode.PlumbingHotWater:
            case CanvasToolMode.PlumbingDrainWaste:
            case CanvasToolMode.PlumbingVent:
            case CanvasToolMode.PlumbingFixture:
            case CanvasToolMode.HvacSupplyRegister:
            case CanvasToolMode.HvacReturnRegister:
            case CanvasToolMode.HvacAirHandler:
            case CanvasToolMode.HvacCondenser:
            case CanvasToolMode.HvacThermostat:
            case CanvasToolMode.HvacZone:
            case CanvasToolMode.Symbol:
            case CanvasToolMode.Cabinet:
                {
                    Point2D point = ViewModel.Viewport.ScreenToWorld(new Point2D(end.X, end.Y), ActualWidth, ActualHeight);
                    ViewModel.ToolPointCommand.Execute(new CanvasToolPointRequest(point));
                    selectionStart = null;
                    selectionCurrent = null;
                    ReleaseMouseCapture();
                    InvalidateVisual();
                    e.Handled = true;
                    return;
                }
        }

        // Modifier keys are read at release time, so pressing Shift during the drag still adds to
        // the selection.
        SelectionMode mode = GetSelectionMode();
        Vector delta = end - selectionStartPoint;
        // Movement under the system drag thresholds on both axes counts as a click and becomes a
        // point selection. Anything larger becomes a rectangle selection.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            Point2D world = ViewModel.Viewport.ScreenToWorld(new Point2D(end.X, end.Y), ActualWidth, ActualHeight);
            // PixelTolerance is in screen pixels. Dividing by Zoom gives world units, so the pick
            // radius looks the same at every zoom level.
            ViewModel.SelectPointCommand.Execute(
                new CanvasPointSelectionRequest(world, ViewModel.SnapSettings.PixelTolerance / ViewModel.Viewport.Zoom, mode));
        }
        else
        {
            Point2D first = ViewModel.Viewport.ScreenToWorld(new Point2D(selectionStartPoint.X, selectionStartPoint.Y), ActualWidth, ActualHeight);
            Point2D second = ViewModel.Viewport.ScreenToWorld(new Point2D(end.X, end.Y), ActualWidth, ActualHeight);
            // Corners are sorted per axis, so the box has proper minimum and maximum points in
            // whichever direction the user dragged.
            BoundingBox bounds = new(
                new Point2D(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y)),
                new Point2D(Math.Max(first.X, second.X), Math.Max(first.Y, second.Y)));
            ViewModel.SelectRectangleCommand.Execute(
                new CanvasRectangleSelectionRequest(bounds, end.X < selectionStartPoint.X, mode));
        }
        selectionStart = null;
        selectionCurrent = null;
        ReleaseMouseCapture();
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Zooms around the cursor position in screen coordinates. The viewport size is passed so the
    /// command can keep the point under the cursor in place.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (ViewModel is null || ActualWidth <= 0 || ActualHeight <= 0)
        {
            return;
        }
        Point position = e.GetPosition(this);
        // Each standard wheel notch of 120 scales by 1.2. One notch forward gives 1.2, two notches
        // back give 1.2^-2, about 0.694, so equal notches in and out cancel exactly.
        ViewModel.ZoomCommand.Execute(new CanvasZoomRequest(
            new Point2D(position.X, position.Y),
            Math.Pow(1.2, e.Delta / 120.0),
            ActualWidth,
            ActualHeight));
        e.Handled = true;
    }

    /// <summary>
    /// Runs both on explicit ReleaseMouseCapture calls and when capture is taken away, for example
    /// by another window. It clears every gesture field so no half-finished drag stays active.
    /// Wall, pipe and duct drags still flagged are cancelled in the view model.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (isWallDrag) ViewModel?.CancelWallDrag();
        if (isPipeDrag) ViewModel?.CancelPipeDrag();
        if (isDuctDrag) ViewModel?.CancelDuctDrag();
        panStart = null;
        panOrigin = null;
        moveStart = null;
        moveCurrent = null;
        selectionStart = null;
        selectionCurrent = null;
        isLeftButtonPan = false;
        isWallDrag = false;
        isWireDrag = false;
        isPipeDrag = false;
        isDuctDrag = false;
        stretchingEndpoint = null;
        stretchCurrentWorld = null;
        editingPolygonHandle = null;
        polygonHandleCurrentWorld = null;
        UpdateCursor();
        InvalidateVisual();
        base.OnLostMouseCapture(e);
    }

    /// <summary>
    /// Picks a grid step that is always 12 to 120 screen pixels wide and draws lines across the
    /// visible world area. Lines on the axes get AxisPen, every tenth line MajorGridPen and the
    /// rest MinorGridPen.
    /// </summary>
    private void DrawGrid(DrawingContext context, CadCanvasViewModel viewModel)
    {
        // Scales the configured grid spacing by powers of ten into range. With spacing 0.1 and
        // Zoom 50 a cell is 5 px, so spacing becomes 1.0 (50 px). At Zoom 2000, 0.1 gives 200 px
        // and becomes 0.01 (20 px).
        double minorSpacing = viewModel.SnapSettings.GridSpacing;
        while (minorSpacing * viewModel.Viewport.Zoom < 12) minorSpacing *= 10;
        while (minorSpacing * viewModel.Viewport.Zoom > 120) minorSpacing /= 10;
        BoundingBox bounds = viewModel.Viewport.GetVisibleBounds(ActualWidth, ActualHeight);
        // Rounding the visible bounds out to whole multiples of the spacing keeps lines on fixed
        // world positions while panning, so they do not drift with the view edge.
        double startX = Math.Floor(bounds.Minimum.X / minorSpacing) * minorSpacing;
        double endX = Math.Ceiling(bounds.Maximum.X / minorSpacing) * minorSpacing;
        double startY = Math.Floor(bounds.Minimum.Y / minorSpacing) * minorSpacing;
        double endY = Math.Ceiling(bounds.Maximum.Y / minorSpacing) * minorSpacing;

        int count = 0;
        // count++ < 2000 caps each direction at 2000 lines, bounding the loop when bounds are huge
        // or the step is tiny.
        for (double x = startX; x <= endX && count++ < 2000; x += minorSpacing)
        {
            Point2D screen = viewModel.Viewport.WorldToScreen(new Point2D(x, 0), ActualWidth, ActualHeight);
            // Floating-point accumulation rarely lands exactly on zero, so the axis is matched
            // within a tolerance relative to the spacing.
            bool axis = Math.Abs(x) <= minorSpacing * 1e-9;
            // A line is major when its world position is within a small tolerance of a multiple of
            // ten steps. IEEERemainder gives a value near zero on both sides of such a multiple.
            bool major = Math.Abs(Math.IEEERemainder(x, minorSpacing * 10)) <= minorSpacing * 1e-6;
            context.DrawLine(axis ? AxisPen : major ? MajorGridPen : MinorGridPen, new Point(screen.X, 0), new Point(screen.X, ActualHeight));
        }
        count = 0;
        for (double y = startY; y <= endY && count++ < 2000; y += minorSpacing)
        {
            Point2D screen = viewModel.Viewport.WorldToScreen(new Point2D(0, y), ActualWidth, ActualHeight);
            bool axis = Math.Abs(y) <= minorSpacing * 1e-9;
            bool major = Math.Abs(Math.IEEERemainder(y, minorSpacing * 10)) <= minorSpacing * 1e-6;
            context.DrawLine(axis ? AxisPen : major ? MajorGridPen : MinorGridPen, new Point(0, screen.Y), new Point(ActualWidth, screen.Y));
        }
    }

    /// <summary>
    /// Rulers are skipped when the control is no wider or taller than one ruler strip. Both rulers
    /// share the same major and minor intervals, chosen from the unit system and zoom.
    /// </summary>
    private void DrawRulers(DrawingContext context, CadCanvasViewModel viewModel)
    {
        if (ActualWidth <= RulerThickness || ActualHeight <= RulerThickness) return;
        context.DrawRectangle(RulerBackgroundBrush, RulerBorderPen, new Rect(RulerThickness, 0, ActualWidth - RulerThickness, RulerThickness));
        context.DrawRectangle(RulerBackgroundBrush, RulerBorderPen, new Rect(0, RulerThickness, RulerThickness, ActualHeight - RulerThickness));
        context.DrawRectangle(RulerCornerBrush, RulerBorderPen, new Rect(0, 0, RulerThickness, RulerThickness));

        BoundingBox bounds = viewModel.Viewport.GetVisibleBounds(ActualWidth, ActualHeight);
        (double major, double minor) = RulerIntervals(viewModel.UnitDisplaySystem, viewModel.Viewport.Zoom);
        DrawHorizontalRuler(context, viewModel, bounds, major, minor);
        DrawVerticalRuler(context, viewModel, bounds, major, minor);
    }

    /// <summary>
    /// Ticks run along the top strip from the bottom edge upward, 16 px for major ticks and 8 px
    /// for minor ones. Only major ticks get a label, placed just right of the tick at the top of
    /// the strip.
    /// </summary>
    private void DrawHorizontalRuler(DrawingContext context, CadCanvasViewModel viewModel, BoundingBox bounds, double major, double minor)
    {
        double start = Math.Floor(bounds.Minimum.X / minor) * minor;
        double end = Math.Ceiling(bounds.Maximum.X / minor) * minor;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        DimensionUnitFormat format = RulerFormat(viewModel.UnitDisplaySystem);
        int count = 0;
        for (double value = start; value <= end && count++ < 3000; value += minor)
        {
            Point2D screen = viewModel.Viewport.WorldToScreen(new Point2D(value, 0), ActualWidth, ActualHeight);
            // Skips ticks under the corner square or beyond the right edge. The one-pixel slack
            // keeps a tick exactly on a boundary.
            if (screen.X < RulerThickness - 1 || screen.X > ActualWidth + 1) continue;
            bool isMajor = IsMajorTick(value, major);
            int height = isMajor ? 16 : 8;
            context.DrawLine(isMajor ? RulerMajorTickPen : RulerMinorTickPen, new Point(screen.X, RulerThickness), new Point(screen.X, RulerThickness - height));
            if (isMajor)
            {
                FormattedText label = new(format.Format(value), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, RulerTextBrush, pixelsPerDip);
                context.DrawText(label, new Point(screen.X + 3, 3));
            }
        }
    }

    /// <summary>
    /// Same tick layout as the horizontal ruler, along the left strip. Labels are rotated so they
    /// read along the vertical strip.
    /// </summary>
    private void DrawVerticalRuler(DrawingContext context, CadCanvasViewModel viewModel, BoundingBox bounds, double major, double minor)
    {
        double start = Math.Floor(bounds.Minimum.Y / minor) * minor;
        double end = Math.Ceiling(bounds.Maximum.Y / minor) * minor;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        DimensionUnitFormat format = RulerFormat(viewModel.UnitDisplaySystem);
        int count = 0;
        for (double value = start; value <= end && count++ < 3000; value += minor)
        {
            Point2D screen = viewModel.Viewport.WorldToScreen(new Point2D(0, value), ActualWidth, ActualHeight);
            if (screen.Y < RulerThickness - 1 || screen.Y > ActualHeight + 1) continue;
            bool isMajor = IsMajorTick(value, major);
            int width = isMajor ? 16 : 8;
            context.DrawLine(isMajor ? RulerMajorTickPen : RulerMinorTickPen, new Point(RulerThickness, screen.Y), new Point(RulerThickness - width, screen.Y));
            if (isMajor)
            {
                FormattedText label = new(format.Format(value), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, RulerTextBrush, pixelsPerDip);
                // Rotates -90 degrees around the label's own anchor, so the text turns in place
                // beside its tick. Pop ends the rotation before the next tick.
                context.PushTransform(new RotateTransform(-90, 5, screen.Y - 3));
                context.DrawText(label, new Point(5, screen.Y - 3));
                context.Pop();
            }
        }
    }

    /// <summary>
    /// While a Move drag is active, draws dashed guides at the edges the selection's bounding box
    /// would have after the move. Nothing is drawn with no active move or no selection bounds.
    /// </summary>
    private void DrawMoveRulerGuides(DrawingContext context, CadCanvasViewModel viewModel)
    {
        if (moveStart is not Point start || moveCurrent is not Point current) return;
        BoundingBox? selectedBounds = viewModel.SelectedElementBounds();
        if (selectedBounds is null) return;
        Point2D worldStart = viewModel.Viewport.ScreenToWorld(new Point2D(start.X, start.Y), ActualWidth, ActualHeight);
        Point2D worldCurrent = viewModel.Viewport.ScreenToWorld(new Point2D(current.X, current.Y), ActualWidth, ActualHeight);
        // The preview offset is the world difference between the press point and the current
        // cursor. This is the same pair that mouse-up sends in the move request.
        BoundingBox previewBounds = selectedBounds.Translate(worldCurrent - worldStart);

        double previewLeftX = viewModel.Viewport.WorldToScreen(new Point2D(previewBounds.Minimum.X, 0), ActualWidth, ActualHeight).X;
        double previewRightX = viewModel.Viewport.WorldToScreen(new Point2D(previewBounds.Maximum.X, 0), ActualWidth, ActualHeight).X;
        // The top guide comes from the maximum world Y and the bottom from the minimum, matching
        // how the viewport maps world Y to the screen.
        double previewTopY = viewModel.Viewport.WorldToScreen(new Point2D(0, previewBounds.Maximum.Y), ActualWidth, ActualHeight).Y;
        double previewBottomY = viewModel.Viewport.WorldToScreen(new Point2D(0, previewBounds.Minimum.Y), ActualWidth, ActualHeight).Y;

        // Guides whose screen position falls outside the control are left out. Each guide starts
        // past the ruler strip, so it extends from the ruler marks into the drawing.
        foreach (double x in new[] { previewLeftX, previewRightX }.Where(x => x >= 0 && x <= ActualWidth))
        {
            context.DrawLine(RulerGuidePen, new Point(x, RulerThickness), new Point(x, ActualHeight));
        }
        foreach (double y in new[] { previewTopY, previewBottomY }.Where(y => y >= 0 && y <= ActualHeight))
        {
            context.DrawLine(RulerGuidePen, new Point(RulerThickness, y), new Point(ActualWidth, y));
        }
    }

    /// <summary>
    /// Start from 0.3048 (one foot in meters) for imperial or 1 for metric, then halve or double
    /// until a major step spans 75 to 180 px. Metric at Zoom 50: 1 gives 50 px, so doubling gives 2
    /// (100 px). Imperial at Zoom 100: 0.3048, 0.6096, then 1.2192 (121.92 px).
    /// </summary>
    private static (double major, double minor) RulerIntervals(UnitDisplaySystem units, double zoom)
    {
        double major = units == UnitDisplaySystem.Imperial ? 0.3048 : 1;
        while (major * zoom > 180) major /= 2;
        while (major * zoom < 75) major *= 2;
        // Imperial minor ticks split a major step into quarters and metric ones into tenths. They
        // are then doubled until at least 5 px apart, so at Zoom 20 a metric minor of 0.4 (8 px)
        // stays.
        double minor = units == UnitDisplaySystem.Imperial ? major / 4 : major / 10;
        while (minor * zoom < 5) minor *= 2;
        return (major, minor);
    }

    /// <summary>
    /// Ruler labels use architectural formatting for imperial and metric formatting otherwise, with
    /// the same 16 argument and zero feet not suppressed.
    /// </summary>
    private static DimensionUnitFormat RulerFormat(UnitDisplaySystem units)
        => units == UnitDisplaySystem.Imperial
            ? new DimensionUnitFormat(DimensionUnitSystem.Architectural, 16, suppressZeroFeet: false)
            : new DimensionUnitFormat(DimensionUnitSystem.Metric, 16, suppressZeroFeet: false);

    /// <summary>
    /// A tick is major when value/major is within 1e-6 of an integer. With major 2, the value
    /// 4.0000000001 counts as major and 4.2 does not, which absorbs rounding drift from repeated
    /// addition.
    /// </summary>
    private static bool IsMajorTick(double value, double major)
        => Math.Abs(value / major - Math.Round(value / major)) <= 1e-6;

    /// <summary>
    /// Draws every primitive the scene returns for the visible bounds. Color and pen width depend
    /// on layer, selection, symbol layer, breaker-circuit highlight and underlay state, and the
    /// geometry is drawn by primitive type.
    /// </summary>
    private void DrawScene(DrawingContext context, CadCanvasViewModel viewModel)
    {
        BoundingBox visible = viewModel.Viewport.GetVisibleBounds(ActualWidth, ActualHeight);
        // Cache for this one render pass. Primitives sharing layer, final color, stroke width and
        // highlight state reuse one frozen pen and brush instead of creating a pair each time.
        Dictionary<(Guid LayerId, DrawingColor Color, double Width, bool Highlighted), (Pen Pen, Brush Brush)> brushes = new();
        foreach (DrawingPrimitive primitive in viewModel.Scene.Query(visible, true))
        {
            DrawingLayer layer = viewModel.Scene.GetLayer(primitive.LayerId);
            bool highlighted = viewModel.SelectedElementIds.Contains(primitive.ElementId);
            bool breakerHighlighted = viewModel.IsHighlightedBreakerPanelCircuitElement(primitive.ElementId);
            // Symbol-layer primitives ignore their own and the layer color. They use one fixed
            // color when selected and another otherwise.
            bool isSymbol = string.Equals(layer.Name, "Symbols", StringComparison.OrdinalIgnoreCase);
            DrawingColor color = primitive.ColorOverride ?? layer.Color;
            if (isSymbol)
            {
                color = highlighted
                    ? new DrawingColor(65, 150, 255)
                    : new DrawingColor(255, 255, 255);
            }
            // A breaker-circuit highlight replaces whatever color was chosen before, including the
            // symbol colors.
            if (breakerHighlighted) color = new DrawingColor(255, 235, 80);
            // Underlay elements keep their color but take opacity from UnderlayOpacity. At 0.5 the
            // alpha is round(127.5) = 128, and the clamp to 1 keeps even 0 opacity from being
            // fully transparent.
            if (viewModel.IsUnderlayElement(primitive.ElementId))
            {
                color = new DrawingColor(color.Red, color.Green, color.Blue,
                    (byte)Math.Clamp(Math.Round(255 * viewModel.UnderlayOpacity), 1, 255));
            }
            // Symbols and breaker-highlighted primitives use the thicker highlighted pen even when
            // not selected. This runs after the color step so the key and pen width reflect it.
            highlighted |= isSymbol || breakerHighlighted;
            var key = (layer.Id, color, primitive.StrokeWidth, highlighted);
            if (!brushes.TryGetValue(key, out var entry))
            {
                SolidColorBrush brush = new(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
                brush.Freeze();
                // Highlighted strokes get at least 2.5 px, or 1.25 px more than their own width. A
                // 1 px stroke becomes 2.5 px and a 2 px stroke becomes 3.25 px.
                Pen pen = new(brush, highlighted ? Math.Max(2.5, primitive.StrokeWidth + 1.25) : primitive.StrokeWidth);
                pen.Freeze();
                entry = (pen, brush);
                brushes.Add(key, entry);
            }

            // Primitive types not in this switch are skipped without drawing, though a pen and
            // brush were already cached for them.
            switch (primitive)
            {
                case LineDrawingPrimitive line:
                    DrawLine(context, viewModel.Viewport, line.Segment, entry.Pen);
                    break;
                case PolygonDrawingPrimitive polygon:
                    DrawPolygon(context, viewModel.Viewport, polygon, entry.Pen, entry.Brush);
                    break;
                case CircleDrawingPrimitive circle:
                    Point center = ToPoint(viewModel.Viewport.WorldToScreen(circle.Circle.Center, ActualWidth, ActualHeight));
                    // A world radius times Zoom gives screen pixels, the same scaling the wall
                    // preview applies to its thickness.
                    double radius = circle.Circle.Radius * viewModel.Viewport.Zoom;
                    context.DrawEllipse(circle.IsFilled ? entry.Brush : null, entry.Pen, center, radius, radius);
                    break;
                case DimensionDrawingPrimitive dimensionPrimitive:
                    DrawDimension(context, viewModel.Viewport, dimensionPrimitive.Dimension, entry.Pen, entry.Brush);
                    break;
                case TextDrawingPrimitive annotation:
                    DrawAnnotationText(context, viewModel.Viewport, annotation, entry.Brush);
                    break;
            }
        }
    }

    /// <summary>
    /// Draws the annotation text centered on its anchor over a rounded dark halo 4 px wider and 2
    /// px taller on each side, so it stays readable over scene lines. The font size is fixed in
    /// screen pixels and does not change with zoom.
    /// </summary>
    private void DrawAnnotationText(DrawingContext context, DrawingViewport viewport, TextDrawingPrimitive annotation, Brush brush)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        FormattedText formattedText = new(annotation.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"), 12, brush, pixelsPerDip);
        Point anchor = ToPoint(viewport.WorldToScreen(annotation.Anchor, ActualWidth, ActualHeight));
        SolidColorBrush haloBrush = new(Color.FromArgb(215, 20, 23, 28));
        haloBrush.Freeze();
        context.DrawRoundedRectangle(haloBrush, null,
            new Rect(anchor.X - formattedText.Width / 2 - 4, anchor.Y - formattedText.Height / 2 - 2,
                formattedText.Width + 8, formattedText.Height + 4), 3, 3);
        context.DrawText(formattedText, new Point(anchor.X - formattedText.Width / 2, anchor.Y - formattedText.Height / 2));
    }

    /// <summary>
    /// Skips drawing until the view model has both preview points and they are more than 1e-9
    /// apart, which avoids a zero-length line and label on the first press.
    /// </summary>
    private void DrawWallPreview(DrawingContext context, CadCanvasViewModel viewModel)
    {
        if (viewModel.WallPreviewStart is not Point2D start ||
            viewModel.WallPreviewEnd is not Point2D end ||
            start.DistanceTo(end) <= 1e-9)
        {
            return;
        }

        SolidColorBrush brush = new(Color.FromArgb(150, 220, 220, 220));
        brush.Freeze();
        // The preview shows the wall's world thickness at the current zoom but never thinner than
        // 2 px. A 0.2 thickness at Zoom 50 draws 10 px, and at Zoom 5 it draws 2 px.
        Pen pen = new(brush, Math.Max(2, viewModel.WallPreviewThicknessMeters * viewModel.Viewport.Zoom));
        pen.Freeze();
        DrawLine(context, viewModel.Viewport, new LineSegment(start, end), pen);

        Point endPoint = ToPoint(viewModel.Viewport.WorldToScreen(end, ActualWidth, ActualHeight));
        context.DrawEllipse(EndpointGripBrush, EndpointGripPen, endPoint, 5, 5);
        DrawWallPreviewLength(context, viewModel, start, end, viewModel.WallPreviewLengthText, viewModel.WallPreviewThicknessMeters);
    }

    /// <summary>
    /// Draws the wire points already placed as a polyline, then the live segment from the preview
    /// start to the cursor end with a grip at the end. Placed points are drawn even when no live
    /// segment exists.
    /// </summary>
    private void DrawWirePreview(DrawingContext context, CadCanvasViewModel viewModel)
    {
        IReadOnlyList<Point2D> points = viewModel.PendingWirePoints;
        SolidColorBrush pathBrush = new(Color.FromArgb(210, 45, 125, 225));
        pathBrush.Freeze();
        Pen pathPen = new(pathBrush, 1.5);
        pathPen.Freeze();
        for (int i = 1; i < points.Count; i++)
        {
            DrawLine(context, viewModel.Viewport, new LineSegment(points[i - 1], points[i]), pathPen);
        }

        if (viewModel.WirePreviewStart is not Point2D start ||
            viewModel.WirePreviewEnd is not Point2D end)
        {
            return;
        }

        // The end grip is drawn even for a zero-length live segment, so the cursor position shows
        // right after the drag starts.
        if (start.DistanceTo(end) > 1e-9)
            DrawLine(context, viewModel.Viewport, new LineSegment(start, end), pathPen);
        Point endPoint = ToPoint(viewModel.Viewport.WorldToScreen(end, ActualWidth, ActualHeight));
        context.DrawEllipse(EndpointGripBrush, EndpointGripPen, endPoint, 4, 4);
    }

    private void DrawPipePreview(DrawingContext context, CadCanvasViewModel viewModel)
    {
        if (viewModel.PipePreviewStart is not Point2D start ||
            viewModel.PipePreviewEnd is not Point2D end ||
            start.DistanceTo(end) <= 1e-9)
        {
            return;
        }

        // The preview color follows the active plumbing tool, with a default for any other tool.
        // Drain-waste previews also get a thicker pen.
        Color color = viewModel.ActiveTool switch
        {
            CanvasToolMode.PlumbingColdWater => Color.FromRgb(45, 135, 230),
            CanvasToolMode.PlumbingHotWater => Color.FromRgb(225, 75, 65),
            CanvasToolMode.PlumbingDrainWaste => Color.FromRgb(80, 165, 105),
            CanvasToolMode.PlumbingVent => Color.FromRgb(165, 110, 210),
            _ => Color.FromRgb(80, 195, 205)
        };
        SolidColorBrush brush = new(Color.FromArgb(220, color.R, color.G, color.B));
        brush.Freeze();
        Pen pen = new(brush, viewModel.ActiveTool == CanvasToolMode.PlumbingDrainWaste ? 2.5 : 1.75);
        pen.Freeze();
        DrawLine(context, viewModel.Viewport, new LineSegment(start, end), pen);
        Point endPoint = ToPoint(viewModel.Viewport.WorldToScreen(end, ActualWidth, ActualHeight));
        context.DrawEllipse(EndpointGripBrush, EndpointGripPen, endPoint, 4, 4);
    }

    private void DrawDuctPreview(DrawingContext context, CadCanvasViewModel viewModel)
    {
        if (viewModel.DuctPreviewStart is not Point2D start ||
            viewModel.DuctPreviewEnd is not Point2D end ||
            start.DistanceTo(end) <= 1e-9)
        {
            return;
        }

        // The preview color follows the active duct tool. Pen width follows the view model's duct
        // shape, thinner for flex duct.
        Color color = viewModel.ActiveTool switch
        {
            CanvasToolMode.HvacSupplyDuct => Color.FromRgb(55, 145, 245),
            CanvasToolMode.HvacReturnDuct => Color.FromRgb(165, 110, 225),
            CanvasToolMode.HvacExhaustDuct => Color.FromRgb(165, 170, 180),
            CanvasToolMode.HvacFreshAirDuct => Color.FromRgb(80, 185, 150),
            _ => Color.FromRgb(80, 170, 245)
        };
        SolidColorBrush brush = new(Color.FromArgb(220, color.R, color.G, color.B));
        brush.Freeze();
        Pen pen = new(brush, viewModel.HvacDuctShape == HvacDuctShape.Flex ? 1.5 : 2.25);
        pen.Freeze();
        DrawLine(context, viewModel.Viewport, new LineSegment(start, end), pen);
        Point endPoint = ToPoint(viewModel.Viewport.WorldToScreen(end, ActualWidth, ActualHeight));
        context.DrawEllipse(EndpointGripBrush, EndpointGripPen, endPoint, 4, 4);
    }

    /// <summary>
    /// These plumbing tools draw by dragging in OnMouseDown. Plumbing fixture placement is not
    /// among them and goes through the tool-point path.
    /// </summary>
    private static bool IsPlumbingPipeTool(CanvasToolMode tool)
        => tool is CanvasToolMode.PlumbingColdWater or CanvasToolMode.PlumbingHotWater or
            CanvasToolMode.PlumbingDrainWaste or CanvasToolMode.PlumbingVent;

    private static bool IsHvacDuctTool(CanvasToolMode tool)
        => tool is CanvasToolMode.HvacSupplyDuct or CanvasToolMode.HvacReturnDuct or
            CanvasToolMode.HvacExhaustDuct or CanvasToolMode.HvacFreshAirDuct;

    /// <summary>
    /// Places the length label beside a wall segment, offset to one side and rotated along the wall
    /// so it reads left to right. Used both for new-wall previews and for endpoint stretches.
    /// </summary>
    private void DrawWallPreviewLength(
        DrawingContext context,
        CadCanvasViewModel viewModel,
        Point2D start,
        Point2D end,
        string lengthText,
        double thicknessMeters)
    {
        if (string.IsNullOrWhiteSpace(lengthText)) return;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        FormattedText formattedText = new(
            lengthText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI Semibold"),
            13,
            Brushes.White,
            pixelsPerDip);

        Point2D screenStart = viewModel.Viewport.WorldToScreen(start, ActualWidth, ActualHeight);
        Point2D screenEnd = viewModel.Viewport.WorldToScreen(end, ActualWidth, ActualHeight);
        Vector2D delta = screenEnd - screenStart;
        double length = delta.Length;
        // A segment of zero screen length has no direction to rotate or offset along, so no label
        // is drawn.
        if (length <= double.Epsilon) return;

        Vector2D direction = delta / length;
        // Unit normal in screen space, perpendicular to the wall. The label center moves along it
        // from the midpoint to sit off to one side of the wall.
        Vector normal = new(-direction.Y, direction.X);
        Point midpoint = new((screenStart.X + screenEnd.X) / 2, (screenStart.Y + screenEnd.Y) / 2);
        // The offset clears half the drawn wall thickness, half the text height and 7 px of gap.
        // With thickness 0.2, Zoom 50 and text 18 px high: 5 + 9 + 7 = 21 px from the centerline.
        double clearance = thicknessMeters * viewModel.Viewport.Zoom / 2 + formattedText.Height / 2 + 7;
        Point labelCenter = midpoint + normal * clearance;

        // Angles past ±90 degrees are flipped by 180 so text is never upside down. A wall drawn at
        // 135 degrees gets its label at -45 degrees.
        double angle = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
        if (angle > 90) angle -= 180;
        if (angle < -90) angle += 180;

        const double horizontalPadding = 5;
        SolidColorBrush haloBrush = new(Color.FromArgb(220, 24, 26, 31));
        haloBrush.Freeze();
        // The halo and text share one rotation around the label center, so the padded rectangle
        // stays behind the text at any angle.
        context.PushTransform(new RotateTransform(angle, labelCenter.X, labelCenter.Y));
        context.DrawRoundedRectangle(
            haloBrush,
            null,
            new Rect(
                labelCenter.X - formattedText.Width / 2 - horizontalPadding,
                labelCenter.Y - formattedText.Height / 2 - 2,
                formattedText.Width + horizontalPadding * 2,
                formattedText.Height + 4),
            3,
            3);
        context.DrawText(
            formattedText,
            new Point(labelCenter.X - formattedText.Width / 2, labelCenter.Y - formattedText.Height / 2));
        context.Pop();
    }

    /// <summary>
    /// Draws a round grip on each endpoint of the selected walls. During a stretch it also draws a
    /// dashed line from the fixed end to the resolved new point, with a grip and a length label.
    /// </summary>
    private void DrawWallEndpointGrips(DrawingContext context, CadCanvasViewModel viewModel)
    {
        foreach (CanvasWallEndpointHandle handle in viewModel.GetSelectedWallEndpointHandles())
        {
            Point point = ToPoint(viewModel.Viewport.WorldToScreen(handle.Point, ActualWidth, ActualHeight));
            context.DrawEllipse(EndpointGripBrush, EndpointGripPen, point, 5, 5);
        }

        if (stretchingEndpoint is { } activeEndpoint && stretchCurrentWorld is Point2D currentWorld)
        {
            // The preview uses the point the view model resolves rather than the raw cursor, so
            // the dashed line matches what the stretch command will receive.
            Point2D preview = viewModel.ResolveWallStretchPoint(activeEndpoint.WallId, activeEndpoint.End, currentWorld);
            DrawLine(context, viewModel.Viewport, new LineSegment(activeEndpoint.OppositePoint, preview), StretchPreviewPen);
            Point previewPoint = ToPoint(viewModel.Viewport.WorldToScreen(preview, ActualWidth, ActualHeight));
            context.DrawEllipse(EndpointGripBrush, EndpointGripPen, previewPoint, 5, 5);
            DrawWallPreviewLength(
                context,
                viewModel,
                activeEndpoint.OppositePoint,
                preview,
                viewModel.WallStretchPreviewLengthText(activeEndpoint.WallId, activeEndpoint.End, currentWorld),
                viewModel.WallStretchPreviewThicknessMeters(activeEndpoint.WallId));
        }
    }

    /// <summary>
    /// Vertex handles are drawn as 8 px squares and other handle kinds as 6 px circles. While a
    /// handle is dragged, an extra circle follows the cursor.
    /// </summary>
    private void DrawPolygonHandles(DrawingContext context, CadCanvasViewModel viewModel)
    {
        foreach (CanvasPolygonHandle handle in viewModel.GetSelectedPolygonHandles())
        {
            Point point = ToPoint(viewModel.Viewport.WorldToScreen(handle.Point, ActualWidth, ActualHeight));
            double size = handle.Kind == CanvasPolygonHandleKind.Vertex ? 8 : 6;
            Rect rectangle = new(point.X - size / 2, point.Y - size / 2, size, size);
            if (handle.Kind == CanvasPolygonHandleKind.Vertex)
                context.DrawRectangle(EndpointGripBrush, EndpointGripPen, rectangle);
            else
                context.DrawEllipse(EndpointGripBrush, EndpointGripPen, point, size / 2, size / 2);
        }
        if (editingPolygonHandle is { } activeHandle && polygonHandleCurrentWorld is Point2D currentWorld)
        {
            Point point = ToPoint(viewModel.Viewport.WorldToScreen(currentWorld, ActualWidth, ActualHeight));
            int size = activeHandle.Kind == CanvasPolygonHandleKind.Vertex ? 5 : 4;
            context.DrawEllipse(EndpointGripBrush, EndpointGripPen, point, size, size);
        }
    }

    private void DrawFootprintPreview(DrawingContext context, CadCanvasViewModel viewModel)
    {
        IReadOnlyList<Point2D> points = viewModel.PendingFootprintPoints;
        if (points.Count == 0) return;
        // The live end follows the active snap point when there is one, otherwise the raw pointer,
        // so the preview matches where the next click would snap.
        Point2D current = viewModel.ActiveSnap?.Point ?? viewModel.PointerWorld;
        // Rectangle mode uses only the first placed point and the cursor as opposite corners. It
        // builds the four corners first, (current.X, first.Y), current, (first.X, current.Y), and
        // closes the loop.
        if (viewModel.RectangleFootprintMode)
        {
            Point2D first = points[0];
            Point2D[] rectangle = { first, new(current.X, first.Y), current, new(first.X, current.Y) };
            for (int i = 0; i < rectangle.Length; i++)
                DrawLine(context, viewModel.Viewport, new LineSegment(rectangle[i], rectangle[(i + 1) % rectangle.Length]), StretchPreviewPen);
            return;
        }
        for (int i = 1; i < points.Count; i++)
            DrawLine(context, viewModel.Viewport, new LineSegment(points[i - 1], points[i]), StretchPreviewPen);
        // In polygon mode the rubber-band segment from the last placed point to the cursor is
        // skipped when they coincide.
        if (points[^1].DistanceTo(current) > 1e-9)
            DrawLine(context, viewModel.Viewport, new LineSegment(points[^1], current), StretchPreviewPen);
    }

    /// <summary>
    /// Converts both world endpoints to screen points and draws one line. Every world-space line in
    /// this control goes through here.
    /// </summary>
    private void DrawLine(DrawingContext context, DrawingViewport viewport, LineSegment segment, Pen pen)
    {
        Point start = ToPoint(viewport.WorldToScreen(segment.Start, ActualWidth, ActualHeight));
        Point end = ToPoint(viewport.WorldToScreen(segment.End, ActualWidth, ActualHeight));
        context.DrawLine(pen, start, end);
    }

    /// <summary>
    /// Builds a closed screen-space figure from the polygon vertices and fills it only when the
    /// primitive is filled. The vertex array is indexed from its first element, so the polygon
    /// needs at least one vertex.
    /// </summary>
    private void DrawPolygon(
        DrawingContext context,
        DrawingViewport viewport,
        PolygonDrawingPrimitive primitive,
        Pen pen,
        Brush brush)
    {
        StreamGeometry geometry = new();
        using (StreamGeometryContext geometryContext = geometry.Open())
        {
            Point[] points = primitive.Polygon.Vertices
                .Select(point => ToPoint(viewport.WorldToScreen(point, ActualWidth, ActualHeight)))
                .ToArray();
            geometryContext.BeginFigure(points[0], primitive.IsFilled, true);
            geometryContext.PolyLineTo(points[1..], true, true);
        }
        geometry.Freeze();
        context.DrawGeometry(primitive.IsFilled ? brush : null, pen, geometry);
    }

    /// <summary>
    /// Draws the dimension line, its witness lines, a tick at each end and the measurement text,
    /// all with the pen and brush picked for the primitive in DrawScene.
    /// </summary>
    private void DrawDimension(
        DrawingContext context,
        DrawingViewport viewport,
        DimensionAnnotation dimension,
        Pen pen,
        Brush brush)
    {
        DrawLine(context, viewport, dimension.DimensionLine, pen);
        foreach (LineSegment witness in dimension.GetWitnessLines())
        {
            DrawLine(context, viewport, witness, pen);
        }
        DrawArrowTick(context, viewport, dimension.DimensionLine.Start, dimension.MeasuredDirection, dimension.Style.ArrowSizeMeters, pen);
        DrawArrowTick(context, viewport, dimension.DimensionLine.End, dimension.MeasuredDirection, dimension.Style.ArrowSizeMeters, pen);
        DrawDimensionText(context, viewport, dimension, brush);
    }

    /// <summary>
    /// Draws a tick perpendicular to the measured direction and centered on the anchor, with a
    /// total length of sizeMeters in world units. A size of 0.2 gives 0.1 on each side of the
    /// dimension line end.
    /// </summary>
    private void DrawArrowTick(
        DrawingContext context,
        DrawingViewport viewport,
        Point2D anchor,
        Vector2D measuredDirection,
        double sizeMeters,
        Pen pen)
    {
        Vector2D unit = measuredDirection.Normalize();
        Vector2D halfTick = new Vector2D(-unit.Y, unit.X) * (sizeMeters / 2);
        Point2D start = anchor - halfTick;
        Point2D end = anchor + halfTick;
        DrawLine(context, viewport, new LineSegment(start, end), pen);
    }

    private void DrawDimensionText(
        DrawingContext context,
        DrawingViewport viewport,
        DimensionAnnotation dimension,
        Brush brush)
    {
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;
        // Text height follows the style's world height times Zoom but never goes below 10, so
        // labels stay legible when zoomed far out.
        FormattedText formattedText = new(
            dimension.Text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            Math.Max(10, dimension.Style.TextHeightMeters * viewport.Zoom),
            brush,
            pixelsPerDip);
        Point textLocation = ToPoint(viewport.WorldToScreen(dimension.TextLocation, ActualWidth, ActualHeight));
        Vector2D direction = dimension.DimensionLine.Direction.Normalize();
        // Y is negated because the direction is in world space while the rotation applies in
        // screen space, where Y grows downward. The same ±90 degree flip as the wall labels keeps
        // the text upright.
        double textAngle = Math.Atan2(-direction.Y, direction.X) * 180 / Math.PI;
        if (textAngle > 90) textAngle -= 180;
        if (textAngle < -90) textAngle += 180;
        context.PushTransform(new RotateTransform(textAngle, textLocation.X, textLocation.Y));
        context.DrawText(
            formattedText,
            new Point(textLocation.X - formattedText.Width / 2, textLocation.Y - formattedText.Height / 2));
        context.Pop();
    }

    /// <summary>
    /// Rect accepts two corners in any order, so dragging up or to the left still draws a proper
    /// rectangle.
    /// </summary>
    private void DrawSelectionRectangle(DrawingContext context)
    {
        if (selectionStart is not Point start || selectionCurrent is not Point end) return;
        context.DrawRectangle(SelectionFill, SelectionPen, new Rect(start, end));
    }

    /// <summary>
    /// Marks the active snap point with a 10 px square centered on its screen position. It draws
    /// nothing when there is no snap.
    /// </summary>
    private void DrawSnap(DrawingContext context, CadCanvasViewModel viewModel)
    {
        if (viewModel.ActiveSnap is null) return;
        Point point = ToPoint(viewModel.Viewport.WorldToScreen(viewModel.ActiveSnap.Point, ActualWidth, ActualHeight));
        context.DrawRectangle(null, SnapPen, new Rect(point.X - 5, point.Y - 5, 10, 10));
    }

    /// <summary>
    /// When several modifiers are held, Alt wins over Control and Control over Shift. With none
    /// held, the selection is replaced.
    /// </summary>
    private static SelectionMode GetSelectionMode()
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return SelectionMode.Remove;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return SelectionMode.Toggle;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return SelectionMode.Add;
        return SelectionMode.Replace;
    }

    private static Point ToPoint(Point2D point) => new(point.X, point.Y);

    /// <summary>
    /// Freezes the object and returns it, so frozen pens can be built inline inside static field
    /// initializers.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one, so a replaced
    /// view model no longer triggers redraws of this canvas. It then repaints at once.
    /// </summary>
    private static void OnViewModelChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        CadCanvas canvas = (CadCanvas)dependencyObject;
        if (args.OldValue is CadCanvasViewModel oldViewModel) oldViewModel.PropertyChanged -= canvas.OnViewModelPropertyChanged;
        if (args.NewValue is CadCanvasViewModel viewModel) viewModel.PropertyChanged += canvas.OnViewModelPropertyChanged;
        // Clears the pending-redraw flag so changes from the new view model can queue a redraw
        // even if one was still pending for the old one.
        canvas.redrawQueued = false;
        canvas.InvalidateVisual();
    }

    /// <summary>
    /// A change to ActiveTool updates the cursor right away. Every other change only queues one
    /// InvalidateVisual through the dispatcher, so a burst of notifications costs one repaint.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CadCanvasViewModel.ActiveTool))
            UpdateCursor();
        if (redrawQueued) return;
        redrawQueued = true;
        Dispatcher.InvokeAsync(() => { redrawQueued = false; InvalidateVisual(); });
    }

    /// <summary>
    /// Pan shows a hand, Move and EditFootprint show a move cursor, and everything else, including
    /// no view model, shows a crosshair. Drag branches set their own cursor and call this on
    /// release to restore it.
    /// </summary>
    private void UpdateCursor()
    {
        Cursor = ViewModel?.ActiveTool switch
        {
            CanvasToolMode.Pan => Cursors.Hand,
            CanvasToolMode.Move => Cursors.SizeAll,
            CanvasToolMode.EditFootprint => Cursors.SizeAll,
            _ => Cursors.Cross
        };
    }
}
