/*
 * Collects a name, description and two permission choices, builds a ServiceGroup plus the
 * service-side Group, and sends them to the media service asynchronously. Create and Cancel are
 * routed commands bound by the two-argument constructor, and both are gated on _isCallingService.
 * The Create handler raises that flag before checking connectivity, so the offline prompt must
 * lower it again. When NewGroupCompleted fires, the handler detaches itself. On SUCCESS it writes
 * the returned group and its memberships to the local data cache in one transaction and attaches
 * them to the local root. An error or non-success result shows a warning and closes with
 * DialogResult false.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Meldatec.Backend;
using Meldatec.MediaService;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Dialogs
{
	public partial class CreateGroupDialog : Window
	{
		/// <summary>
		/// Assigned only by the two-argument constructor; the parameterless constructor binds no
		/// commands and leaves this null.
		/// </summary>
		public Cache Cache;

		private bool _isCallingService = false;

		public static readonly RoutedUICommand CreateCommand = new RoutedUICommand( "Create the new group", "CreateCommand", typeof( CreateGroupDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Cancel group creation", "CancelCommand", typeof( CreateGroupDialog ) );

		public CreateGroupDialog()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Binds the Create and Cancel commands here, so they only work on dialogs built through
		/// this constructor.
		/// </summary>
		public CreateGroupDialog( MainWindow mainWindow, Window owner )
		{
			this.InitializeComponent();

			this.Owner = owner;

			this.Cache = mainWindow.Cache;

			this.CommandBindings.Add( new CommandBinding( CreateGroupDialog.CreateCommand, this.CreateCommand_Executed, this.CreateCommand_CanExecute ) );
			this.CommandBindings.Add( new CommandBinding( CreateGroupDialog.CancelCommand, this.CancelCommand_Executed, this.CancelCommand_CanExecute ) );

			this.Loaded += new RoutedEventHandler( this.CreateGroupDialog_Loaded );
		}

		/// <summary>
		/// Focus plus SelectAll means typing replaces any preset name text rather than appending to
		/// it.
		/// </summary>
		private void CreateGroupDialog_Loaded( object sender, RoutedEventArgs e )
		{
			this.NameTextBox.Focus();
			this.NameTextBox.SelectAll();
		}

		#region Create Command
		private void CreateCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			// Both Create and Cancel are disabled while a service call is in flight; once a call
			// is made nothing resets this flag, so the dialog must close once the call completes.
			e.CanExecute = !_isCallingService;
		}

		private void CreateCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			// Without a local root there is nothing to attach the new group to, so the handler
			// returns with the dialog still open and the flag untouched.
			LocalRoot root = this.Cache.GetLocalRoot();
			if (null == root)
				return;

			// A blank or whitespace-only name, such as "  ", trims to "" and falls back to "New
			// Group".
			string name = this.NameTextBox.Text.Trim();
			if (string.IsNullOrEmpty( name ))
				name = "New Group";

			// An empty description is stored as null here, and is turned into an empty string only
			// on the service copy.
			string description = this.DescriptionTextBox.Text.Trim();
			if (string.IsNullOrEmpty( description ))
				description = null;

			ServiceGroup serviceGroup = Factory.Create<ServiceGroup>( this.Cache.DataCache );
			serviceGroup.Name = name;
			serviceGroup.Description = description;
			// IsChecked is a nullable bool, so an indeterminate radio button counts as false.
			serviceGroup.CanMembersInvite = this.AccessAnyMemberRadioButton.IsChecked ?? false;
			serviceGroup.CanMembersAddContent = this.ContentAnyMemberRadioButton.IsChecked ?? false;
			serviceGroup.IsAdmin = true;
			serviceGroup.OwnerID = this.Cache.UserID;
			serviceGroup.UserCreated = true;

			// Raised before the conversion and the connectivity check. InvalidateRequerySuggested
			// makes WPF re-query CanExecute, so both buttons disable immediately.
			_isCallingService = true;
			CommandManager.InvalidateRequerySuggested();
			this.Cursor = Cursors.Wait;

			Group group = serviceGroup.ConvertTo( this.Cache.DataCache );
			// The request carries empty membership arrays rather than null ones.
			group.user_memberships = new GroupUserMembership[0];
			group.album_memberships = new GroupAlbumMembership[0];
			group.descr = group.descr ?? string.Empty;

			string sessionCookie = this.Cache.SessionCookie;
			MediaService.MediaService service = this.Cache.GetService( false );
			// A missing session cookie or a missing service both lead to the same offline prompt.
			if (null == sessionCookie || null == service)
			{
				TaskDialogResult result = TaskDialog.Show( this, "This feature requires a connection", "In order to create a group you must be connected to the internet.", "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, true,
					new TaskDialogButtonData( 0, "Try Connecting", "Meldatec will attempt to go online.", true ),
					new TaskDialogButtonData( 1, "Cancel", false, true ) );
				// ButtonData is null when the prompt is dismissed without a button. Only button 0
				// starts a connectivity test and keeps the dialog open; anything else closes it
				// with false.
				if (null != result.ButtonData && 0 == result.ButtonData.Value)
				{
					Backend.Connectivity.BeginTestNow();
					// _isCallingService and the wait cursor are cleared along this path, so
					// Create and Cancel become available again.
					_isCallingService = false;
					CommandManager.InvalidateRequerySuggested();
					this.Cursor = null;
					return;
				}

				this.DialogResult = false;
				this.Close();
				return;
			}

			// A handler is attached per call and removed again at the start of the completion
			// handler.
			service.NewGroupCompleted += new NewGroupCompletedEventHandler( service_NewGroupCompleted );
			service.NewGroupAsync( sessionCookie, group, serviceGroup );
		}

		private void service_NewGroupCompleted( object sender, NewGroupCompletedEventArgs e )
		{
			// Fetches the service again to detach this handler, so it is not left attached for
			// later calls.
			MediaService.MediaService service = this.Cache.GetService( false );
			if (null != service)
				service.NewGroupCompleted -= new NewGroupCompletedEventHandler( service_NewGroupCompleted );

			if (null != e.Error)
			{
				Log.Write( "CreateGroupDialog::service_NewGroupCompleted: failed with error " + e.Error.Message );
				TaskDialog.Show( this, "An error occured creating the group", "The group could not be created, please try again later or contact support.", "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, true,
					new TaskDialogButtonData( 0, "Close", true ) );
				this.DialogResult = false;
				this.Close();
				return;
			}

			ReturnCode result = e.Result;
			if (ReturnCode.SUCCESS == result)
			{
				Log.Write( "CreateGroupDialog::service_NewGroupCompleted: succeeded" );

				Group serviceGroup = e.created_group;

				ServiceGroup group = this.Cache.DataCache.ConvertFrom<ServiceGroup, Group>( serviceGroup );
				group.ChildFillDepth = 1;
				// IsAdmin comes from the current user's membership entry. If no entry matches, it
				// keeps the value produced by ConvertFrom.
				foreach (GroupUserMembership userMembership in serviceGroup.user_memberships)
				{
					if (userMembership.uid == this.Cache.UserID)
					{
						group.IsAdmin = userMembership.admin;
						break;
					}
				}

				LocalRoot root = this.Cache.GetLocalRoot();
				if (null == root)
				{
					this.DialogResult = false;
					this.Close();
					return;
				}

				// The group and all its members are written in one transaction. Any exception
				// rolls it back and is rethrown, leaving the dialog open.
				using (DataConnection connection = DataConnection.FromThreadContext( this.Cache.DataCache ))
				using (IDbTransaction trans = connection.BeginTransaction())
				{
					try
					{
						// If the group is not added, nothing is attached to the root and no
						// members are written. The transaction still commits and the dialog still
						// closes with true.
						bool added = connection.DataCache.AddObject<ServiceGroup>( connection, group );
						if (added)
						{
							root.Groups.Add( group );

							foreach (GroupUserMembership userMembership in serviceGroup.user_memberships)
							{
								ServiceGroupMember member = connection.DataCache.ConvertFrom<ServiceGroupMember, GroupUserMembership>( userMembership );
								// Members are linked to the group through the group's ServiceID.
								member.GroupID = group.ServiceID;
								connection.DataCache.AddObject<ServiceGroupMember>( connection, member );
								if (added)
								{
									group.Members.Add( member );
								}
							}
						}
						trans.Commit();
					}
					catch
					{
						trans.Rollback();
						throw;
					}
				}

				this.DialogResult = true;
				this.Close();
				return;
			}

			// The non-success ReturnCode is put into both the log line and the user message.
			Log.Write( "CreateGroupDialog::service_NewGroupCompleted: failed with result " + result );

			TaskDialog.Show( this, "An error occured creating the group", "The group could not be created. The service returned " + result + ", please try again later or contact support.", "Meldatec", TaskDialogButtons.None, TaskDialogIcon.Warning, true,
				new TaskDialogButtonData( 0, "Close", true ) );

			this.DialogResult = false;
			this.Close();
		}
		#endregion

		#region Cancel Command
		/// <summary>
		/// Uses the same flag as Create, so the dialog cannot be cancelled while the service call
		/// is pending.
		/// </summary>
		private void CancelCommand_CanExecute( object sender, CanExecuteRoutedEventArgs e )
		{
			e.Handled = true;
			e.CanExecute = !_isCallingService;
		}

		private void CancelCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			this.DialogResult = false;
			this.Close();
		}
		#endregion
	}
}
