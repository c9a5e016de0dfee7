/*
 * Holds the cache and the id of the group to edit, both supplied by the three-argument
 * constructor; no other behaviour is defined here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Meldatec.MediaService;

namespace Meldatec.UI.Dialogs
{
	public partial class EditGroupDialog : Window
	{
		private Cache _cache;
		private long _groupId;

		public EditGroupDialog()
		{
			InitializeComponent();
		}

		public EditGroupDialog( MainWindow mainWindow, Window owner, long groupId )
		{
			InitializeComponent();
			this.Owner = owner;
			_cache = mainWindow.Cache;
			_groupId = groupId;
		}
	}
}
