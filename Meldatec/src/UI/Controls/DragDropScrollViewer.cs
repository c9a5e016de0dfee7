using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Meldatec.UI.Controls
{
    /// <summary>
    /// A scroll viewer that scrolls by itself while something is dragged near its top or bottom
    /// edge: items dragged over it, or a selection dragged inside it while IsManualDragging is
    /// set.
    /// </summary>
    public class DragDropScrollViewer : ScrollViewer
    {
        private const double EdgeSize = 24.0;
        private const double ScrollStep = 12.0;

        private readonly DispatcherTimer _manualDragTimer;
        private bool _isManualDragging;

        public DragDropScrollViewer()
        {
            _manualDragTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher);
            _manualDragTimer.Interval = TimeSpan.FromMilliseconds(50);
            _manualDragTimer.Tick += ManualDragTimer_Tick;
        }

        public bool IsManualDragging
        {
            get { return _isManualDragging; }
            set
            {
                _isManualDragging = value;
                _manualDragTimer.IsEnabled = value;
            }
        }

        protected override void OnPreviewDragOver(DragEventArgs e)
        {
            base.OnPreviewDragOver(e);
            ScrollNearEdge(e.GetPosition(this));
        }

        private void ManualDragTimer_Tick(object sender, EventArgs e)
        {
            ScrollNearEdge(Mouse.GetPosition(this));
        }

        private void ScrollNearEdge(Point position)
        {
            if (position.Y < EdgeSize)
                ScrollToVerticalOffset(VerticalOffset - ScrollStep);
            else if (position.Y > ActualHeight - EdgeSize)
                ScrollToVerticalOffset(VerticalOffset + ScrollStep);
        }
    }
}
