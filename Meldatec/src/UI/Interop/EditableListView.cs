/*
 * Turns a list view into one whose cells can be edited in place, by laying a single hidden TextBox
 * child over the chosen cell. An edit starts from a double-click or a BeginEditing call, which
 * finds the cell by adding up column widths, then shows the box, hooks its Leave and KeyPress
 * handlers and records the cell in _editing. EndEditing writes the text back, unhooks those
 * handlers, raises SubItemEndEditing and clears _editing, so later EndEditing calls return at
 * once. Enter and focus loss commit, while Escape, scrolling, resizing and header drags or width
 * changes cancel. ListViewPointer names an item and column, and SubItemEventArgs carries that pair
 * plus the final text to both events.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Interop
{
    public class EditableListView : DoubleBufferedListView
    {
        #region External API's and Structs
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wPar, IntPtr lPar);
        const int LVM_FIRST = 0x1000;
        const int LVM_GETCOLUMNORDERARRAY = LVM_FIRST + 59;

        /// <summary>
        /// These are decimal forms of the standard window message ids: 276 and 277 are 0x114 and
        /// 0x115, and 78 is 0x4E.
        /// </summary>
        const int WM_HSCROLL = 276;
        const int WM_VSCROLL = 277;
        const int WM_SIZE = 5;
        const int WM_NOTIFY = 78;
        /// <summary>
        /// Header notification codes count down from HDN_FIRST, so HDN_BEGINDRAG is -310,
        /// HDN_ITEMCHANGINGA is -300 and HDN_ITEMCHANGINGW is -320.
        /// </summary>
        const int HDN_FIRST = (0 - 300);
        const int HDN_BEGINDRAG = (HDN_FIRST - 10);
        const int HDN_ITEMCHANGINGA = (HDN_FIRST - 0);
        const int HDN_ITEMCHANGINGW = (HDN_FIRST - 20);

        /// <summary>
        /// Sequential layout lets WndProc copy a WM_NOTIFY LParam into this struct with
        /// Marshal.PtrToStructure; only code is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NMHDR
        {
            public IntPtr hwndFrom;
            public int idFrom;
            public int code;
            public NMHDR(IntPtr _hwndFrom, int _idFrom, int _code)
            {
                hwndFrom = _hwndFrom;
                idFrom = _idFrom;
                code = _code;
            }
        }

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, Int32 len,
            ref Int32[] order);
        #endregion

        #region Events
        public event SubItemEventHandler SubItemBeginEditing;
        public event SubItemEventHandler SubItemEndEditing;
        #endregion

        #region Instance Variables
        /// <summary>
        /// The one TextBox made by SetupEditControl, reused for every edit.
        /// </summary>
        private Control _editingControl;
        /// <summary>
        /// Non-null only while an edit is open; EndEditing uses null to mean nothing to end.
        /// </summary>
        private ListViewPointer _editing;
        #endregion

        #region Constructor
        public EditableListView()
        {
            SetupEditControl();
        }
        #endregion

        #region Properties
        [DefaultValue(0)]
        public int MaximumLength
        {
            // Proxies TextBox.MaxLength, which starts at 128; if the editing control is not a
            // TextBox, get returns 0 and set does nothing.
            get
            {
                TextBox box = _editingControl as TextBox;
                if (box == null)
                    return 0;
                else
                    return box.MaxLength;
            }
            set
            {
                TextBox box = _editingControl as TextBox;
                if (box == null)
                    return;
                else
                    box.MaxLength = value;
            }
        }
        #endregion

        #region Public Methods
        public void BeginEditing()
        {
            // With no selection nothing happens; otherwise the first column of the first selected
            // item is edited.
            if (this.SelectedItems.Count == 0)
                return;

            ListViewItem item = this.SelectedItems[0];

            BeginEditing(new ListViewPointer(item, 0));
        }

        public void BeginEditing(Point point)
        {
            BeginEditing(point.X, point.Y);
        }

        public void BeginEditing(int x, int y)
        {
            // A point that misses every cell yields null, which the pointer overload ignores.
            BeginEditing(GetSubItemAt(x, y));
        }

        public void BeginEditing(ListViewPointer ptr)
        {
            if (ptr == null)
                return;

            // Rows tagged with a LocalAudioClip that is not a user track stay read-only; rows with
            // any other tag or none can be edited.
            LocalAudioClip audioClip = ptr.Item.Tag as LocalAudioClip;
            if (audioClip != null && !audioClip.IsUserTrack)
                return;

            Rectangle rect = GetSubItemBounds(ptr.Item, ptr.Index);
            // Clips the cell to the control's width. For example, a cell at X -20 and Width 100
            // becomes X 0 and Width 80.
            if (rect.X < 0)
            {
                rect.Width += rect.X;
                rect.X = 0;
            }

            // With this.Width 300, a cell at Left 250 and Width 100 shrinks to Width 50.
            if (rect.X + rect.Width > this.Width)
            {
                rect.Width = this.Width - rect.Left;
            }

            //FUDGE: Make these editable controls semi-sane 
            rect.X += 3;
            rect.Width -= 3;
            rect.Y -= 1;

            // The rect begins in this control's client space. Adding Left and Top moves it into
            // the parent's space, and the difference of the two screen origins moves it into the
            // space of the edit box's own parent.
            rect.Offset(this.Left, this.Top); //convert to parent space (the way the TreeView's has set itself up)

            // convert to screen space
            Point zero = Point.Empty;
            Point treeOrigin = this.Parent.PointToScreen(zero);
            Point myOrigin = _editingControl.Parent.PointToScreen(zero);

            //and back into parent space
            rect.Offset(treeOrigin.X - myOrigin.X, treeOrigin.Y - myOrigin.Y);
            _editingControl.Bounds = rect;
            _editingControl.Text = ptr.Item.SubItems[ptr.Index].Text;
            _editingControl.Visible = true;
            _editingControl.BringToFront();
            _editingControl.Focus();

            // Handlers are attached per edit, so Leave and KeyPress only act while an edit is
            // open.
            _editingControl.Leave += _editControl_Leave;
            _editingControl.KeyPress += _editControl_KeyPress;

            _editing = ptr;

            OnSubItemBeginEditing(new SubItemEventArgs(ptr.Item, ptr.Index, null));
        }

        public void EndEditing(bool commit)
        {
            if (_editingControl == null || _editing == null)
                return; //already ended

            // On cancel the cell's current text is written back unchanged, so the end event
            // reports the text that stays.
            string value = commit ? _editingControl.Text : _editing.Item.SubItems[_editing.Index].Text;

            _editing.Item.SubItems[_editing.Index].Text = value;

            // Unhooking before the box is hidden stops the focus loss from hiding it from
            // re-entering EndEditing through Leave.
            _editingControl.Leave -= _editControl_Leave;
            _editingControl.KeyPress -= _editControl_KeyPress;

            OnSubItemEndEditing(new SubItemEventArgs(_editing.Item, _editing.Index, value));
            _editingControl.Visible = false;
            _editing = null;
        }
        #endregion

        #region Private Methods
        private void SetupEditControl()
        {
            TextBox box = new TextBox();
            box.Visible = false;
            box.MaxLength = 128;

            this.Controls.Add(box);

            _editingControl = box;
        }
        #endregion

        #region Event Handlers
        private void _editControl_Leave(object sender, EventArgs e)
        {
            this.EndEditing(true);
        }

        private void _editControl_KeyPress(object sender, KeyPressEventArgs e)
        {
            switch (e.KeyChar)
            {
                // 27 is Escape, which cancels, and 13 is Enter, which commits; Handled keeps the
                // key from the TextBox.
                case (Char)27:
                    EndEditing(false);
                    e.Handled = true;
                    break;

                case (char)13:
                    EndEditing(true);
                    e.Handled = true;
                    break;
            }
        }
        #endregion

        #region Helpers
        protected void OnSubItemBeginEditing(SubItemEventArgs e)
        {
            if (SubItemBeginEditing != null)
                SubItemBeginEditing(this, e);
        }

        protected void OnSubItemEndEditing(SubItemEventArgs e)
        {
            if (SubItemEndEditing != null)
                SubItemEndEditing(this, e);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Returns the sub item at the point
        /// </summary>
        public ListViewPointer GetSubItemAt(Point point)
        {
            return GetSubItemAt(point.X, point.Y);
        }

        public ListViewPointer GetSubItemAt(int x, int y)
        {
            // Walks the Columns collection in index order, adding widths from the item's left
            // edge. For example, with left 0 and widths 100 and 80, x 150 falls in column 1, and x
            // 200 matches no column and returns null.
            ListViewItem item = base.GetItemAt(x, y);
            if (item != null)
            {
                Rectangle rect = item.GetBounds(ItemBoundsPortion.Entire);
                int ll = rect.Left;

                foreach (ColumnHeader col in this.Columns)
                {
                    if (x < ll + col.Width)
                    {
                        return new ListViewPointer(item, col.Index);
                    }
                    ll += col.Width;
                }
            }

            return null;
        }

        public Rectangle GetSubItemBounds(ListViewItem item, int index)
        {
            // Adds up the widths of the columns before the one at index. If no column has that
            // index, hit stays null and reading hit.Width throws NullReferenceException.
            Rectangle rect = item.GetBounds(ItemBoundsPortion.Entire);
            int ll = rect.Left;
            ColumnHeader hit = null;
            foreach (ColumnHeader col in this.Columns)
            {
                if (col.Index == index)
                {
                    hit = col;
                    break;
                }
                ll += col.Width;
            }
            return new Rectangle(ll, rect.Y, hit.Width, rect.Height);
        }
        #endregion

        #region Overrides
        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);

            // Uses the cursor position at the time the event is handled, turned into client
            // coordinates.
            Point point = this.PointToClient(Cursor.Position);

            this.BeginEditing(point);
        }

        protected override void WndProc(ref Message msg)
        {

            // Each of these messages can move the cell under the overlay, so the edit is cancelled
            // before the base list view handles the message.
            switch (msg.Msg)
            {
                case WM_SIZE:
                case WM_HSCROLL:
                case WM_VSCROLL:
                    EndEditing(false);
                    break;

                case WM_NOTIFY:
                    NMHDR nmhdr = (NMHDR)Marshal.PtrToStructure(msg.LParam, typeof(NMHDR));
                    // Both the ANSI and the wide item-changing codes are checked, so a column
                    // width change ends the edit whichever one the header sends.
                    if (nmhdr.code == HDN_BEGINDRAG ||
                        nmhdr.code == HDN_ITEMCHANGINGA ||
                        nmhdr.code == HDN_ITEMCHANGINGW)
                    {
                        EndEditing(false);
                    }
                    break;
            }

            base.WndProc(ref msg);
        }
        #endregion
    }

    /// <summary>
    /// Index selects an entry in Item.SubItems, where 0 is the item's own text.
    /// </summary>
    public class ListViewPointer
    {
        public ListViewItem Item;
        public int Index;
        public ListViewPointer(ListViewItem item, int index)
        {
            this.Item = item;
            this.Index = index;
        }
    }

    public class SubItemEventArgs : EventArgs
    {
        public ListViewItem Item;
        public int Index;
        /// <summary>
        /// Null for the begin event, and the text left in the cell for the end event.
        /// </summary>
        public string NewValue;

        public SubItemEventArgs(ListViewItem item, int index, string newValue)
        {
            this.Item = item;
            this.Index = index;
            this.NewValue = newValue;
        }
    }
}
