/*
 * Adds drag-and-drop to WPF elements through attached properties, with drag-source and drop-target
 * advisor objects making the decisions for each element. Setting a DragSourceAdvisor hooks the
 * element's preview mouse events: a left-button press records the start point, and a move past the
 * system drag distance runs DoDragDrop with the advisor's data object. Setting a DropTargetAdvisor
 * hooks the element's preview drag events. These check the data, choose Move or Copy, show a
 * feedback adorner, flag or mark the hovered item, run a hover timer that asks the advisor to
 * expand it, and hand the drop to the advisor. All state is held in static fields, so a single
 * drag is tracked for the whole application, and every exit path clears the adorner, the marker,
 * the item flags and the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Timers;

namespace Meldatec.UI.DragDrop
{
    // Implements drag-drop as an attached behavior.
    // You can use this as a pattern for other attached behaviors. Or, just
    // use it as it is to add limited drag-drop capabilities to your app.
    public class DragDropManager
    {
        /// <summary>
        /// StartHoverTimer multiplies this by 1000 because System.Timers.Timer takes milliseconds,
        /// which gives a 750 ms hover before the hovered item is expanded.
        /// </summary>
        private const double DragHoverExpandDuration = 0.75;  // seconds

        #region Private Fields

        /// <summary>
        /// The element under the mouse at button-down that the source advisor accepted as
        /// draggable. It is passed to GetDataObject, DoDragDrop and FinishDrag, and is set back to
        /// null when the drag ends.
        /// </summary>
        private static UIElement _draggedElement;
        /// <summary>
        /// Set by an accepted button-down and cleared by mouse-up or by the start of a drag, so
        /// only moves between those points can count as a drag gesture.
        /// </summary>
        private static bool _isMouseDown;
        /// <summary>
        /// The button-down position relative to the main window's content; IsDragGesture compares
        /// later move positions against it.
        /// </summary>
        private static Point _dragStartPoint;

        /// <summary>
        /// The feedback adorner on the current drop target, or null when the advisor chose no
        /// feedback; the drag-over and drop handlers check for null before using it.
        /// </summary>
        private static DropPreviewAdorner _overlayElement;

        /// <summary>
        /// The item control hovered at the last drag-over. Its IsDraggingIn and IsReorderingOver
        /// flags are cleared when the hover moves to another item, and the hover timer expands it.
        /// </summary>
        private static Control _lastReorderItem;

        //Used to determine if enough time has elapsed that we want to visually indicate the user can drop onto the hovered item
        private static Timer _hoverTimer;
        /// <summary>
        /// The advisor from the latest StartHoverTimer call; the timer callback uses it to expand
        /// _lastReorderItem.
        /// </summary>
        private static IDropTargetAdvisor _lastAdvisor;

        #endregion

        #region Dependency Properties

        // Reorder element. Just a rectangle that is used to indicate that "inner reordering" is about to happen.
        public static readonly DependencyProperty ReorderElementProperty =
            DependencyProperty.RegisterAttached("ReorderElement", typeof(UIElement), typeof(DragDropManager),
                new UIPropertyMetadata(null));

        /// <summary>
        /// The drag-over handler positions this element with Canvas.SetLeft and SetTop, and
        /// Show/HideReorderElement toggle its Visibility, so it is expected to sit inside a Canvas.
        /// </summary>
        public static UIElement GetReorderElement(DependencyObject obj)
        {
            return (UIElement)obj.GetValue(ReorderElementProperty);
        }

        public static void SetReorderElement(DependencyObject obj, UIElement value)
        {
            obj.SetValue(ReorderElementProperty, value);
        }

        // Is Dragging In
        public static readonly DependencyProperty IsDraggingInProperty =
            DependencyProperty.RegisterAttached("IsDraggingIn", typeof(bool),
            typeof(DragDropManager), new UIPropertyMetadata(false));

        /// <summary>
        /// Set true on the hovered item in Into mode and cleared when the hover moves on, the drag
        /// leaves or the drop completes. Its metadata registers no change callback, so setting it
        /// runs no code in this class.
        /// </summary>
        public static bool GetIsDraggingIn(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDraggingInProperty);
        }

        public static void SetIsDraggingIn(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDraggingInProperty, value);
        }

        // Is Reordering Over
        public static readonly DependencyProperty IsReorderingOverProperty =
            DependencyProperty.RegisterAttached("IsReorderingOver", typeof(bool),
            typeof(DragDropManager), new UIPropertyMetadata(false));

        /// <summary>
        /// The Attached-mode counterpart of IsDraggingIn: set true on the hovered item and cleared
        /// by the same paths.
        /// </summary>
        public static bool GetIsReorderingOver(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsReorderingOverProperty);
        }

        public static void SetIsReorderingOver(DependencyObject obj, bool value)
        {
            obj.SetValue(IsReorderingOverProperty, value);
        }

        #endregion

        #region DragSourceAdvisor Property (attached)

        /// <summary>
        /// The change callback does the wiring, so assigning an advisor in XAML or code is enough
        /// to make an element a drag source.
        /// </summary>
        public static readonly DependencyProperty DragSourceAdvisorProperty =
            DependencyProperty.RegisterAttached("DragSourceAdvisor", typeof(IDragSourceAdvisor),
            typeof(DragDropManager), new FrameworkPropertyMetadata(OnDragSourceAdvisorChanged));

        /// <summary>
        /// Each read also sets the advisor's SourceUI to the queried element, so an advisor shared
        /// by several elements points at whichever one was read last; a non-UIElement gives a null
        /// SourceUI.
        /// </summary>
        public static IDragSourceAdvisor GetDragSourceAdvisor(DependencyObject obj)
        {
            var result = obj.GetValue(DragSourceAdvisorProperty) as IDragSourceAdvisor;
            if (result != null)
                result.SourceUI = obj as UIElement;

            // We don't throw an exception here if the result is null, so that we make this property inheritable
            return result;
        }

        public static void SetDragSourceAdvisor(DependencyObject obj, IDragSourceAdvisor advisor)
        {
            obj.SetValue(DragSourceAdvisorProperty, advisor);
        }

        /// <summary>
        /// Handlers change only on a null-to-value or value-to-null transition. Replacing one
        /// advisor with another leaves the subscriptions as they are, and the new advisor's
        /// SourceUI is only set on the next GetDragSourceAdvisor call.
        /// </summary>
        private static void OnDragSourceAdvisorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var uie = obj as UIElement;
            if (args.NewValue != null && args.OldValue == null)
            {
                uie.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                uie.PreviewMouseMove += DragSource_PreviewMouseMove;
                uie.PreviewMouseUp += DragSource_PreviewMouseUp;
                var uieSource = args.NewValue as IDragSourceAdvisor;
                uieSource.SourceUI = uie;
            }
            else if (args.NewValue == null && args.OldValue != null)
            {
                uie.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
                uie.PreviewMouseMove -= DragSource_PreviewMouseMove;
                uie.PreviewMouseUp -= DragSource_PreviewMouseUp;
            }
        }

        /// <summary>
        /// A release before the move threshold is reached cancels the pending drag and releases
        /// mouse capture.
        /// </summary>
        static void DragSource_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isMouseDown)
            {
                _isMouseDown = false;
                Mouse.Capture(null);
            }
        }

        #endregion

        #region DropTargetAdvisor Property (attached)

        /// <summary>
        /// Works like DragSourceAdvisor: the change callback subscribes the drag handlers when a
        /// first advisor is assigned.
        /// </summary>
        public static readonly DependencyProperty DropTargetAdvisorProperty =
            DependencyProperty.RegisterAttached("DropTargetAdvisor", typeof(IDropTargetAdvisor),
            typeof(DragDropManager), new FrameworkPropertyMetadata(OnDropTargetAdvisorChanged));

        /// <summary>
        /// Sets TargetUI on each read in the same way GetDragSourceAdvisor sets SourceUI.
        /// </summary>
        public static IDropTargetAdvisor GetDropTargetAdvisor(DependencyObject obj)
        {
            var result = obj.GetValue(DropTargetAdvisorProperty) as IDropTargetAdvisor;
            if (result != null)
                result.TargetUI = obj as UIElement;

            // We don't throw an exception here if the result is null, so that we make this property inheritable
            return result;
        }

        public static void SetDropTargetAdvisor(DependencyObject obj, IDropTargetAdvisor advisor)
        {
            obj.SetValue(DropTargetAdvisorProperty, advisor);
        }

        private static void OnDropTargetAdvisorChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var uie = obj as UIElement;
            if (args.NewValue != null && args.OldValue == null)
            {
                uie.PreviewDragEnter += DropTarget_PreviewDragEnter;
                uie.PreviewDragLeave += DropTarget_PreviewDragLeave;
                uie.PreviewDragOver += DropTarget_PreviewDragOver;
                uie.PreviewDrop += DropTarget_PreviewDrop;

                // WPF raises drag events on an element only when AllowDrop is true, so the
                // handlers would never run without this; removing the advisor sets it back to
                // false.
                uie.AllowDrop = true;

                var uieSource = args.NewValue as IDropTargetAdvisor;
                uieSource.TargetUI = uie;
            }
            else if (args.NewValue == null && args.OldValue != null)
            {
                uie.PreviewDragEnter -= DropTarget_PreviewDragEnter;
                uie.PreviewDragLeave -= DropTarget_PreviewDragLeave;
                uie.PreviewDragOver -= DropTarget_PreviewDragOver;
                uie.PreviewDrop -= DropTarget_PreviewDrop;
                uie.AllowDrop = false;
            }
        }

        #endregion

        #region Drag Source Event Handlers
        /// <summary>
        /// The advisor judges e.OriginalSource, the innermost element hit, which can be a child of
        /// the element carrying the advisor. The event is not marked handled, so normal click
        /// handling still runs.
        /// </summary>
        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var dragSource = GetDragSourceAdvisor(sender as DependencyObject);
            if (!dragSource.IsDraggable(e.OriginalSource as UIElement))
                return;

            _draggedElement = e.OriginalSource as UIElement;

            // Both this point and the move points are taken relative to the main window's content,
            // so they share one coordinate space whichever element raised the event.
            _dragStartPoint = e.GetPosition(GetTopContainer());

            // Enable tracking DragDelta.
            _isMouseDown = true;
        }

        /// <summary>
        /// Marking the move handled once the gesture fires keeps it from reaching further handlers.
        /// </summary>
        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_isMouseDown && IsDragGesture(e.GetPosition(GetTopContainer()), _dragStartPoint))
            {
                // Drag Gesture is detected.
                var draggedItem = sender as UIElement;
                DragStarted(draggedItem);
                e.Handled = true;
            }

        }

        /// <summary>
        /// _isMouseDown is cleared first so moves during the modal DoDragDrop cannot start a nested
        /// drag. The capture goes to the advisor-carrying element, while the data and DoDragDrop
        /// use _draggedElement. DoDragDrop blocks until a drop or cancel, and the target handlers
        /// run during that time; FinishDrag then receives the resulting effect.
        /// </summary>
        private static void DragStarted(UIElement element)
        {
            _isMouseDown = false;
            Mouse.Capture(element);

            var dragSourceAdvisor = GetDragSourceAdvisor(element);

            DataObject data = dragSourceAdvisor.GetDataObject(_draggedElement);
            DragDropEffects effects = dragSourceAdvisor.SupportedEffects;

            // A null data object means the advisor declined the drag, so the cleanup runs without
            // calling DoDragDrop or FinishDrag.
            if (data == null)
            {
                Mouse.Capture(null);
                RemovePreviewAdorner();
                HideReorderElement(element);
                StopHoverTimer();
                _draggedElement = null;
                return;
            }

            DragDropEffects resultantEffect = System.Windows.DragDrop.DoDragDrop(_draggedElement, data, effects);
            dragSourceAdvisor.FinishDrag(_draggedElement, resultantEffect);

            // Reset
            RemovePreviewAdorner();
            // The target-side cleanup is repeated here so that no adorner, reorder marker or
            // running hover timer outlives the drag, however it ended.
            HideReorderElement(element);
            StopHoverTimer();
            Mouse.Capture(null);
            _draggedElement = null;
        }

        // Helper to determine if drag gesture is performed
        public static bool IsDragGesture(Point point, Point startPoint)
        {
            // The test is strictly greater-than, on either axis. With both minimums at 4, start
            // (100,100) and point (103,106): horizontal 3 is not above 4, vertical 6 is, so the
            // result is true.
            bool hGesture = Math.Abs(point.X - startPoint.X) > SystemParameters.MinimumHorizontalDragDistance;
            bool vGesture = Math.Abs(point.Y - startPoint.Y) > SystemParameters.MinimumVerticalDragDistance;

            return (hGesture || vGesture);
        }
        #endregion

        #region Drop Target Event Handlers

        // This overlay element could provide a visual feedback that elements can now be dropped.

        private static void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // The event is marked handled before validation, so it is handled even when the data
            // is rejected.
            e.Handled = true;

            // UpdateEffects returns false only when the advisor rejects the data; no feedback is
            // shown in that case.
            if (!UpdateEffects(sender, e))
                return;

            var advisor = GetDropTargetAdvisor(sender as DependencyObject);
            // CreatePreviewAdorner replaces any earlier adorner, and the new one starts at the
            // cursor's position relative to the target.
            var feedbackUI = advisor.GetVisualFeedback(e.Data, e.Effects);

            if (feedbackUI != null)  // Client can elect not to display feedback
            {
                CreatePreviewAdorner(sender as UIElement, feedbackUI);

                Point p = e.GetPosition(sender as UIElement);
                _overlayElement.Left = p.X;
                _overlayElement.Top = p.Y;
                _overlayElement.UpdatePosition();
            }

        }

        /// <summary>
        /// The advisor's data check comes first. For accepted data, the adorner, reorder marker,
        /// item flags and hover timer are cleared.
        /// </summary>
        private static void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            var advisor = GetDropTargetAdvisor(sender as DependencyObject);

            e.Handled = true;
            if (!UpdateEffects(sender, e))
                return;

            RemovePreviewAdorner();
            HideReorderElement(sender);
            StopHoverTimer();
            // This is cleared only after HideReorderElement, because that method uses it to reset
            // the flags on the last item.
            _lastReorderItem = null;
        }

        /// <summary>
        /// The timer is created once and reused. AutoReset false makes it fire once per start.
        /// Calling this while it is running only swaps the advisor and does not restart the
        /// countdown, so the 0.75 s counts from when the current item was first hovered; a change
        /// of item calls StopHoverTimer first.
        /// </summary>
        private static void StartHoverTimer(IDropTargetAdvisor advisor)
        {

            if (_hoverTimer == null)
            {
                _hoverTimer = new Timer(DragHoverExpandDuration * 1000);
                _hoverTimer.AutoReset = false;
                _hoverTimer.Elapsed += _hoverTimer_Elapsed;
            }

            _lastAdvisor = advisor;

            if (!_hoverTimer.Enabled)
                _hoverTimer.Enabled = true;
        }

        /// <summary>
        /// Disabling cancels a pending Elapsed; the timer object is kept for the next
        /// StartHoverTimer.
        /// </summary>
        private static void StopHoverTimer()
        {
            if (_hoverTimer != null)
            {
                _hoverTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Both fields are read into locals once, so the callback uses the values current when the
        /// timer fired.
        /// </summary>
        private static void _hoverTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var lastTarget = _lastReorderItem;
            if (lastTarget != null)
            {
                var lastAdvisor = _lastAdvisor;
                lastAdvisor.ExpandControl(lastTarget);
            }
        }

        /// <summary>
        /// After validation, the adorner follows the cursor, and the advisor's reorder mode decides
        /// how the hovered item is tracked, flagged and marked.
        /// </summary>
        private static void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (!UpdateEffects(sender, e))
                return;

            Point p = e.GetPosition(sender as UIElement);
            if (_overlayElement != null)
            {
                _overlayElement.Left = p.X;
                _overlayElement.Top = p.Y;
                _overlayElement.UpdatePosition();
            }

            var advisor = GetDropTargetAdvisor(sender as DependencyObject);

            // In None mode a change of item clears the old item's flags and hides the marker. The
            // hover timer still runs so the item can expand, but Effects is forced to None so no
            // drop is accepted at this position.
            var reorderMode = advisor.GetReorderMode(e);
            if (reorderMode == DropReorderMode.None)
            {
                // Get rid of the InnerReorder element if any
                var curTarget = advisor.GetTargetControl(e);
                // Because of the null check, a drag over empty space repeats this reset on every
                // drag-over event.
                if (curTarget != _lastReorderItem || curTarget == null)
                {
                    StopHoverTimer();
                    if (_lastReorderItem != null)
                    {
                        SetIsDraggingIn(_lastReorderItem, false);
                        SetIsReorderingOver(_lastReorderItem, false);
                    }
                    HideReorderElement(sender);
                    _lastReorderItem = curTarget;
                }

                StartHoverTimer(advisor);

                // Disable drop
                e.Effects = DragDropEffects.None;
                return;
            }

            // Attached mode flags the hovered item with IsReorderingOver, after clearing the
            // previous item's flags if the item changed.
            if (reorderMode == DropReorderMode.Attached)
            {
                var curTarget = advisor.GetTargetControl(e);
                if (curTarget != _lastReorderItem)
                {
                    StopHoverTimer();
                    if (_lastReorderItem != null)
                    {
                        SetIsDraggingIn(_lastReorderItem, false);
                        SetIsReorderingOver(_lastReorderItem, false);
                    }
                    HideReorderElement(sender);
                    _lastReorderItem = curTarget;
                }

                SetIsReorderingOver(curTarget, true);
                StartHoverTimer(advisor);
            }
            else if (reorderMode == DropReorderMode.Into)
            {
                // Into mode works like Attached but sets IsDraggingIn instead.
                var curTarget = advisor.GetTargetControl(e);
                if (curTarget != _lastReorderItem)
                {
                    StopHoverTimer();
                    if (_lastReorderItem != null)
                    {
                        SetIsDraggingIn(_lastReorderItem, false);
                        SetIsReorderingOver(_lastReorderItem, false);
                    }
                    HideReorderElement(sender);
                    _lastReorderItem = curTarget;
                }

                SetIsDraggingIn(curTarget, true);
                StartHoverTimer(advisor);
            }
            else if (reorderMode == DropReorderMode.Adjacency)
            {
                // Adjacency mode shows the marker between items. Unlike the other modes, it
                // neither starts nor stops the hover timer.
                var curTarget = advisor.GetTargetControl(e);
                if (curTarget != _lastReorderItem)
                {
                    if (_lastReorderItem != null)
                    {
                        SetIsDraggingIn(_lastReorderItem, false);
                        SetIsReorderingOver(_lastReorderItem, false);
                    }
                    ShowReorderElement(sender);
                    _lastReorderItem = curTarget;
                }

                // left and top default to 0. width is never assigned and height only in some
                // branches; a null size leaves the marker's current size unchanged.
                double? left = 0;
                double? top = 0;
                double? width = null;
                double? height = null;

                // With no item under the cursor, GetAdjacentControl(e, null, 1) supplies the item
                // to place after. With no such item, the marker goes to (ReorderMargin,
                // ReorderMargin); otherwise it goes ReorderMargin to the right of that item,
                // matching its top and height.
                if (curTarget == null)
                {
                    var priorTarget = advisor.GetAdjacentControl(e, null, 1);
                    if (priorTarget == null)
                    {
                        left = advisor.ReorderMargin;
                        top = advisor.ReorderMargin;
                    }
                    else
                    {
                        // GetDescendantBounds is in the item's own coordinates, and offsetting by
                        // GetOffset moves it into its parent's. Example: bounds (0,0,80,20) with
                        // offset (120,40) give (120,40,80,20), so Right is 200.
                        Vector targOffset = VisualTreeHelper.GetOffset(priorTarget);
                        Rect targBounds = VisualTreeHelper.GetDescendantBounds(priorTarget);
                        targBounds.Offset(targOffset);

                        left = targBounds.Right + advisor.ReorderMargin;
                        top = targBounds.Top;
                        height = targBounds.Height;
                    }
                }
                else
                {
                    Vector targOffset = VisualTreeHelper.GetOffset(curTarget);
                    Rect targBounds = VisualTreeHelper.GetDescendantBounds(curTarget);
                    targBounds.Offset(targOffset);

                    ReorderSide orientPos;
                    int targetIndexOffset;
                    // The side depends on which half of the item holds the cursor; any orientation
                    // other than Horizontal takes the vertical branch. Example: Left 120 and Width
                    // 80 give a midpoint of 160, so p.X 150 picks Left (-1) and p.X 170 picks
                    // Right (+1).
                    switch (advisor.ReorderOrientation)
                    {
                        case Orientation.Horizontal:
                            if (p.X < targBounds.Left + (targBounds.Width / 2))
                            {
                                orientPos = ReorderSide.Left;
                                targetIndexOffset = -1;
                            }
                            else
                            {
                                orientPos = ReorderSide.Right;
                                targetIndexOffset = 1;
                            }
                            break;
                        case Orientation.Vertical:
                        default:
                            if (p.Y < targBounds.Top + (targBounds.Height / 2))
                            {
                                orientPos = ReorderSide.Top;
                                targetIndexOffset = -1;
                            }
                            else
                            {
                                orientPos = ReorderSide.Bottom;
                                targetIndexOffset = 1;
                            }
                            break;
                    }

                    var adjTarget = advisor.GetAdjacentControl(e, curTarget, targetIndexOffset);
                    // With no neighbour on the chosen side, the marker goes ReorderMargin outside
                    // the item's left or right edge. Top and Bottom have no case here, so left and
                    // top keep their initial 0.
                    if (adjTarget == null)
                    {
                        switch (orientPos)
                        {
                            case ReorderSide.Left:
                                left = targBounds.Left - advisor.ReorderMargin;
                                top = targBounds.Top;
                                height = targBounds.Height;
                                break;
                            case ReorderSide.Right:
                                left = targBounds.Right + advisor.ReorderMargin;
                                top = targBounds.Top;
                                height = targBounds.Height;
                                break;
                        }
                    }
                    else
                    {
                        // With a neighbour, the marker is centred in the horizontal gap and moved
                        // 3 left; top averages the two tops and height the two heights. Example:
                        // prior Right 110 and target Left 120 give 115 - 3 = 112; tops 40 and 50
                        // give 45; heights 20 and 30 give 25.
                        Vector priorOffset = VisualTreeHelper.GetOffset(adjTarget);
                        Rect priorBounds = VisualTreeHelper.GetDescendantBounds(adjTarget);
                        priorBounds.Offset(priorOffset);

                        switch (orientPos)
                        {
                            case ReorderSide.Left:
                                left = priorBounds.Right + ((targBounds.Left - priorBounds.Right) / 2);
                                left -= 3;
                                top = Math.Min(priorBounds.Top, targBounds.Top) + ((Math.Max(priorBounds.Top, targBounds.Top) - Math.Min(priorBounds.Top, targBounds.Top)) / 2);
                                height = (priorBounds.Height + targBounds.Height) / 2;
                                break;
                            case ReorderSide.Right:
                                left = targBounds.Right + ((priorBounds.Left - targBounds.Right) / 2);
                                left -= 3;
                                top = Math.Min(priorBounds.Top, targBounds.Top) + ((Math.Max(priorBounds.Top, targBounds.Top) - Math.Min(priorBounds.Top, targBounds.Top)) / 2);
                                height = (priorBounds.Height + targBounds.Height) / 2;
                                break;
                        }
                    }
                }

                // Only a sender with a ReorderElement gets the marker moved, and only a Rectangle
                // is resized; other element types are positioned only.
                var reorderElt = GetReorderElement(sender as DependencyObject);
                if (reorderElt != null)
                {
                    Canvas.SetLeft(reorderElt, (double)left);
                    Canvas.SetTop(reorderElt, (double)top);

                    if (reorderElt is Rectangle)
                    {
                        if (width.HasValue)
                            ((Rectangle)reorderElt).Width = (double)width;
                        if (height.HasValue)
                            ((Rectangle)reorderElt).Height = (double)height;
                    }
                }
            }
        }

        /// <summary>
        /// The dropped point is moved by the cursor's position inside the overlay, which gives the
        /// overlay's top-left relative to the target. Example: cursor (200,150) and 10,5 inside the
        /// overlay give (190,145).
        /// </summary>
        private static void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            if (!UpdateEffects(sender, e))
                return;

            var advisor = GetDropTargetAdvisor(sender as DependencyObject);

            Point p = e.GetPosition(sender as UIElement);

            Point offset;
            if (_overlayElement != null)
            {
                offset = e.GetPosition(_overlayElement);
                p.X -= offset.X;
                p.Y -= offset.Y;
            }

            var targetItem = advisor.GetTargetControl(e);

            // For horizontal lists, a drop on the right half of an item targets the next item
            // instead, which is null when there is none. Vertical drops keep the item under the
            // cursor.
            if (advisor.ReorderOrientation == Orientation.Horizontal && targetItem != null)
            {
                // We want to trigger the reorder/collection modification on the mid-point of the
                //  element, since we're using the "replace" functionality for reordering.
                Vector targOffset = VisualTreeHelper.GetOffset(targetItem);
                Rect targBounds = VisualTreeHelper.GetDescendantBounds(targetItem);
                targBounds.Offset(targOffset);

                int targetIndexOffset = -1;
                if (p.X < targBounds.Left + (targBounds.Width / 2))
                {
                    targetIndexOffset = -1;
                }
                else
                {
                    targetIndexOffset = 1;
                }

                if (targetIndexOffset > 0)
                {
                    //Assign the bound control to the "next" element
                    var adjTarget = advisor.GetAdjacentControl(e, targetItem, 1);
                    targetItem = adjTarget;
                }
            }

            //Drop the item on the advisor
            advisor.OnDropCompleted(e.Data, p, targetItem, e.Effects);

            // Reset
            RemovePreviewAdorner();
            // The cleanup matches the leave handler, and the source side repeats it after
            // DoDragDrop returns.
            HideReorderElement(sender);
            StopHoverTimer();
            _lastReorderItem = null;
        }

        /// <summary>
        /// Returns false only when the advisor rejects the data. If neither Move nor Copy is
        /// allowed, Effects becomes None but the result is still true, so callers carry on. When
        /// both are allowed, Ctrl picks Copy and otherwise Move; with only one allowed, e.Effects
        /// is left as WPF set it. Example: Move|Copy|Link without Ctrl gives Move.
        /// </summary>
        private static bool UpdateEffects(object uiObject, DragEventArgs e)
        {
            var advisor = GetDropTargetAdvisor(uiObject as DependencyObject);

            if (!advisor.IsValidDataObject(e.Data))
            {
                e.Effects = DragDropEffects.None;
                return false;
            }

            // Check that we have either move or copy, and allow those, disabling the rest
            if ((e.AllowedEffects & (DragDropEffects.Move | DragDropEffects.Copy)) == 0)
            {
                e.Effects = DragDropEffects.None;
                return true;
            }

            // If we have both move and copy, use ctrl to allow the user to pick.
            if ((e.AllowedEffects & DragDropEffects.Move) != 0 &&
                (e.AllowedEffects & DragDropEffects.Copy) != 0)
            {
                e.Effects = ((e.KeyStates & DragDropKeyStates.ControlKey) != 0) ?
                    DragDropEffects.Copy :
                    DragDropEffects.Move;
            }

            return true;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// This is the Content of the window returned by MainWindow.FindMainWindow. It serves as
        /// the coordinate space for gesture detection and as the owner of the adorner layer.
        /// </summary>
        static UIElement GetTopContainer()
        {
            return MainWindow.FindMainWindow().Content as UIElement;
        }

        // Create the OverlayElement on demand
        private static void CreatePreviewAdorner(UIElement adornedElt,
            UIElement feedbackUI)
        {
            // Removing first keeps at most one adorner. The adorner wraps the drop target but is
            // added to the top container's layer.
            RemovePreviewAdorner();
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(GetTopContainer());
            _overlayElement = new DropPreviewAdorner(feedbackUI, adornedElt);
            layer.Add(_overlayElement);
        }

        /// <summary>
        /// Does nothing when no adorner exists, so every cleanup path can call it.
        /// </summary>
        private static void RemovePreviewAdorner()
        {
            if (_overlayElement != null)
            {
                AdornerLayer layer =
                    AdornerLayer.GetAdornerLayer(GetTopContainer());
                layer.Remove(_overlayElement);
                _overlayElement = null;
            }
        }

        static void ShowReorderElement(object sender)
        {
            var reorderElt = GetReorderElement(sender as DependencyObject);
            if (reorderElt != null)
            {
                reorderElt.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hidden keeps the element's layout space, unlike Collapsed. The last item's flags are
        /// reset, but _lastReorderItem itself is left for the caller to clear.
        /// </summary>
        static void HideReorderElement(object sender)
        {
            var reorderElt = GetReorderElement(sender as DependencyObject);
            if (reorderElt != null)
            {
                reorderElt.Visibility = Visibility.Hidden;
            }

            if (_lastReorderItem != null)
            {
                SetIsDraggingIn(_lastReorderItem, false);
                SetIsReorderingOver(_lastReorderItem, false);
            }
        }
        #endregion
    }
}
