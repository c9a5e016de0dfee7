using System;
using System.Windows.Forms;

namespace Meldatec.UI.Interop
{
    /// <summary>
    /// The list view's extended styles that the library lists use.
    /// </summary>
    [Flags]
    public enum ListViewExtendedStyle
    {
        None = 0,
        FullRowSelect = 1,
        InfoTip = 2,
        BorderSelect = 4,
        DoubleBuffer = 8
    }

    /// <summary>
    /// A list view that paints through an off-screen buffer, so it does not flicker while its
    /// items are refilled.
    /// </summary>
    public class DoubleBufferedListView : ListView
    {
        private ListViewExtendedStyle _extendedStyle = ListViewExtendedStyle.DoubleBuffer;

        public DoubleBufferedListView()
        {
            this.DoubleBuffered = true;
        }

        /// <summary>
        /// FullRowSelect, InfoTip and DoubleBuffer set FullRowSelect, ShowItemToolTips and
        /// DoubleBuffered; BorderSelect only changes icon views, which these lists do not use.
        /// </summary>
        public ListViewExtendedStyle ExtendedStyle
        {
            get { return _extendedStyle; }
            set
            {
                _extendedStyle = value;
                this.FullRowSelect = (value & ListViewExtendedStyle.FullRowSelect) != 0;
                this.ShowItemToolTips = (value & ListViewExtendedStyle.InfoTip) != 0;
                this.DoubleBuffered = (value & ListViewExtendedStyle.DoubleBuffer) != 0;
            }
        }
    }
}
