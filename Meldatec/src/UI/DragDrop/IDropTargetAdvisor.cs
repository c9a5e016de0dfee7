using System.Windows;
using System.Windows.Controls;

namespace Meldatec.UI.DragDrop
{
    /// <summary>
    /// What DragDropManager asks of an element that items can be dropped on.
    /// </summary>
    public interface IDropTargetAdvisor
    {
        UIElement TargetUI { get; set; }

        bool IsValidDataObject(IDataObject obj);

        /// <summary>
        /// The element shown under the cursor while dragging, or null for none.
        /// </summary>
        UIElement GetVisualFeedback(IDataObject obj, DragDropEffects dropEffects);

        void OnDropCompleted(IDataObject obj, Point dropPoint, Control targetControl, DragDropEffects dropEffects);

        DropReorderMode GetReorderMode(DragEventArgs e);

        Orientation ReorderOrientation { get; }

        double ReorderMargin { get; }

        Control GetTargetControl(DragEventArgs e);

        /// <summary>
        /// The item delta places away from control (or next to the end when control is null), or
        /// null when there is none.
        /// </summary>
        Control GetAdjacentControl(DragEventArgs e, Control control, int delta);

        /// <summary>
        /// Called when the cursor has rested on the control for a while.
        /// </summary>
        void ExpandControl(Control control);
    }
}
