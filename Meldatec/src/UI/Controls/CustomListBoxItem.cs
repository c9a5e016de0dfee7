// concept and approach (protected virtual event handlers, so ListBoxExt is child-agnostic) - http://stackoverflow.com/questions/1679920/multiple-selection-and-drag-and-drop-in-the-wpf-4-listbox/3488222#3488222
// slot for virtualized ListBox-derived items, especially for resizability - http://stackoverflow.com/questions/551300/wpf-listboxitem/552067#552067

using System.Windows.Controls;
using System.Windows.Input;

namespace Meldatec.UI.Controls {
    public class CustomListBoxItem : ListBoxItem {
        /// <summary>
        /// Down-event args from a press on an already selected item, kept until the matching button
        /// release and replayed then; null means nothing is pending.
        /// </summary>
        private MouseButtonEventArgs _deferredLeftEvent;
        private MouseButtonEventArgs _deferredRightEvent;

        /// <summary>
        /// On an unselected item the press goes to the base handler at once, so the item is
        /// selected on press. On a selected item the base selection handling waits for release, so
        /// the press does not first reduce an existing multiple selection to this item.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            if (!IsSelected) {
                base.OnMouseLeftButtonDown(e);
                return;
            }

            _deferredLeftEvent = e;
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e) {
            if (!IsSelected) {
                base.OnMouseRightButtonDown(e);
                return;
            }

            // Marking the press handled stops it routing further while its base handling waits for
            // the release.
            e.Handled = true;
            _deferredRightEvent = e;
        }

        /// <summary>
        /// Replays the postponed press through the base handler, then clears it, so a release with
        /// no deferred press does nothing here.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            if (null != _deferredLeftEvent)
                base.OnMouseLeftButtonDown(_deferredLeftEvent);

            _deferredLeftEvent = null;
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e) {
            if (null != _deferredRightEvent)
                base.OnMouseRightButtonDown(_deferredRightEvent);

            _deferredRightEvent = null;
        }
    }
}
