using System.Windows;

namespace Meldatec.UI.DragDrop
{
    /// <summary>
    /// What DragDropManager asks of an element that items can be dragged from.
    /// </summary>
    public interface IDragSourceAdvisor
    {
        UIElement SourceUI { get; set; }

        DragDropEffects SupportedEffects { get; }

        bool IsDraggable(UIElement dragElement);

        /// <summary>
        /// The data to drag, or null to refuse the drag.
        /// </summary>
        DataObject GetDataObject(UIElement draggedElement);

        void FinishDrag(UIElement draggedElement, DragDropEffects finalEffects);
    }
}
