/*
 * Builds family and friends check lists from the groups of the cache's local root and reports the
 * service IDs of the ticked rows. The constructor fills one list per group and binds it.
 * SetSelected ticks rows from ID lists, and SelectedFamilyUserIDs and SelectedFriendUserIDs read
 * the ticks back after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// Picks the family and friends members who are notified about an album.
	/// </summary>
	public partial class ConnectionPickerDialog : Window
	{
		/// <summary>
		/// Bound as ItemsSource once in the constructor. Later calls only change the ticks, not the
		/// rows.
		/// </summary>
		private List<ConnectionEntry> _family = new List<ConnectionEntry>();
		private List<ConnectionEntry> _friends = new List<ConnectionEntry>();

		public static readonly RoutedUICommand OkCommand = new RoutedUICommand( "Keep the ticked people", "OkCommand", typeof( ConnectionPickerDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Close without changes", "CancelCommand", typeof( ConnectionPickerDialog ) );

		public ConnectionPickerDialog()
		{
			this.InitializeComponent();

			this.CommandBindings.Add( new CommandBinding( ConnectionPickerDialog.OkCommand, this.OkCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( ConnectionPickerDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		public ConnectionPickerDialog( Cache cache )
			: this()
		{
			LocalRoot root = cache.GetLocalRoot();
			if (root != null)
			{
				// Without a local root both lists stay empty, and the selected ID lists come back
				// empty.
				AddEntries( root, root.FamilyGroup, _family );
				AddEntries( root, root.FriendGroup, _friends );
			}

			this.FamilyListBox.ItemsSource = _family;
			this.FriendsListBox.ItemsSource = _friends;
		}

		/// <summary>
		/// One row for each member of the group whose public profile is known.
		/// </summary>
		private static void AddEntries( LocalRoot root, ServiceGroup group, List<ConnectionEntry> entries )
		{
			foreach (ServiceGroupMember member in group.Members)
			{
				// A member with no known public profile gets no row, so it can neither be ticked
				// nor returned.
				ServicePublicProfile profile = root.GetPublicProfile( member.UserID );
				if (profile == null)
					continue;

				ConnectionEntry entry = new ConnectionEntry();
				entry.PublicProfile = profile;
				// Trim drops the joining space when either name part is empty, so a first name
				// alone shows without a trailing space.
				entry.Name = (profile.FirstName + " " + profile.LastName).Trim();
				entries.Add( entry );
			}
		}

		/// <summary>
		/// Ticks the given members; a null list ticks the whole group.
		/// </summary>
		public void SetSelected( List<long> familyUserIds, List<long> friendUserIds )
		{
			foreach (ConnectionEntry entry in _family)
				entry.IsChecked = familyUserIds == null || familyUserIds.Contains( entry.ServiceID );

			foreach (ConnectionEntry entry in _friends)
				entry.IsChecked = friendUserIds == null || friendUserIds.Contains( entry.ServiceID );
		}

		public List<long> SelectedFamilyUserIDs
		{
			get { return GetChecked( _family ); }
		}

		public List<long> SelectedFriendUserIDs
		{
			get { return GetChecked( _friends ); }
		}

		/// <summary>
		/// Builds a fresh list on each call, in row order. With nothing ticked it is empty, never
		/// null.
		/// </summary>
		private static List<long> GetChecked( List<ConnectionEntry> entries )
		{
			List<long> result = new List<long>();
			foreach (ConnectionEntry entry in entries)
			{
				if (entry.IsChecked)
					result.Add( entry.ServiceID );
			}
			return result;
		}

		private void OkCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.DialogResult = true;
			this.Close();
		}

		private void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.DialogResult = false;
			this.Close();
		}
	}
}
