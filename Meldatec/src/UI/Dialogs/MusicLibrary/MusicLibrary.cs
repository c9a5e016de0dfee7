using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Meldatec.Backend;
using Meldatec.ObjectModel;
using Meldatec.UI.Interop;
using Meldatec.UI.Utilities;
using Meldatec.Utilities;
using MediaService = Meldatec.MediaService;
using WMPLib;
using MeldatecUtilities;

namespace Meldatec.UI.Dialogs.MusicLibrary
{
	public class MusicLibrary : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panelDockFill;
		private System.Windows.Forms.Panel panelTreePad;
		private System.Windows.Forms.Label labelNoMatches;
		private EditableListView clipsListView;
		private System.Windows.Forms.ColumnHeader titleColumnHeader;
		private System.Windows.Forms.ColumnHeader albumColumnHeader;
		private System.Windows.Forms.ColumnHeader artistColumnHeader;
		private System.Windows.Forms.ColumnHeader readyColumnHeader;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ToolStrip toolStrip1;
		private System.Windows.Forms.ToolStripButton importButton;
		private System.Windows.Forms.ToolStripButton itunesButton;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripButton previewButton;
		private System.Windows.Forms.ToolStripButton deleteButton;
		private System.Windows.Forms.ToolStripButton resetSearchButton;
		private System.Windows.Forms.ToolStripTextBox searchComboBoxItem;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.ToolStripStatusLabel itemsStatusBarItem;
		private System.Windows.Forms.ToolStripStatusLabel previewStatusBarItem;
		private System.Windows.Forms.PictureBox pictureBox1;

		private Cache _cache;
		private List<LocalAudioClip> _filteredList = new List<LocalAudioClip>();
		private int _libraryCount = 0;
		private MediaPlayerControl _mpc;
		private object _iTunesCache;
		private const int BlankIcon = 0;
		private const int UploadingIcon = 1;
		private const int ErrorIcon = 2;
		private const int PlayingIcon = 3;
		private Image _playingIcon;
		private Image _stoppedIcon;


		public MusicLibrary()
		{
			InitializeComponent();
		}

		public MusicLibrary( Cache cache )
			: this()
		{
			_cache = cache;

			this.Icon = ImageUtils.LoadIconResource( "Small/Music.png" );

			_playingIcon = this.previewButton.Image;
			_stoppedIcon = this.pictureBox1.Image;

			this.readyColumnHeader.Width = 0;

			_mpc = new MediaPlayerControl();
			_mpc.Playing += new EventHandler( _mpc_Playing );
			_mpc.Buffering += new EventHandler( _mpc_Buffering );
			_mpc.Ended += new EventHandler( _mpc_Ended );

			this.clipsListView.ListViewItemSorter = new ClipSorter();
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );

			RefreshListing( );
		}

		protected override void OnClosing( CancelEventArgs e )
		{
			base.OnClosing( e );

			AbortPreview();
		}

		protected override void Dispose( bool disposing )
		{
			if ( disposing & ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}
		protected override void OnKeyUp( KeyEventArgs e )
		{
			base.OnKeyUp( e );
		}

		public static bool AlertNoPreviewIfNotConverted( Form parent, LocalAudioClip clip )
		{
			if ( clip == null )
				return true;

			if ( ( clip.Converted != MediaService.AudioStatus.Terra )
				&& ( clip.Format != MediaService.AudioFormat.Mp3 ) )
			{
				TaskDialog.Show("Track not yet available", "The track you are trying to preview is not yet " +
					"available on the service. Please wait 5-10 minutes and try again.", "Meldatec", TaskDialogButtons.OK, TaskDialogIcon.Warning );
				return true;
			}
			return false;
		}

		private void InitializeComponent( )
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( MusicLibrary ) );
			this.panelDockFill = new System.Windows.Forms.Panel( );
			this.panelTreePad = new System.Windows.Forms.Panel( );
			this.labelNoMatches = new System.Windows.Forms.Label( );
			this.clipsListView = new EditableListView( );
			this.readyColumnHeader = new System.Windows.Forms.ColumnHeader( );
			this.titleColumnHeader = new System.Windows.Forms.ColumnHeader( );
			this.albumColumnHeader = new System.Windows.Forms.ColumnHeader( );
			this.artistColumnHeader = new System.Windows.Forms.ColumnHeader( );
			this.toolStrip1 = new System.Windows.Forms.ToolStrip( );
			this.importButton = new System.Windows.Forms.ToolStripButton( );
			this.itunesButton = new System.Windows.Forms.ToolStripButton( );
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator( );
			this.previewButton = new System.Windows.Forms.ToolStripButton( );
			this.deleteButton = new System.Windows.Forms.ToolStripButton( );
			this.resetSearchButton = new System.Windows.Forms.ToolStripButton( );
			this.searchComboBoxItem = new System.Windows.Forms.ToolStripTextBox( );
			this.statusStrip1 = new System.Windows.Forms.StatusStrip( );
			this.itemsStatusBarItem = new System.Windows.Forms.ToolStripStatusLabel( );
			this.previewStatusBarItem = new System.Windows.Forms.ToolStripStatusLabel( );
			this.pictureBox1 = new System.Windows.Forms.PictureBox( );
			this.panelDockFill.SuspendLayout( );
			this.panelTreePad.SuspendLayout( );
			this.toolStrip1.SuspendLayout( );
			this.statusStrip1.SuspendLayout( );
			( (System.ComponentModel.ISupportInitialize)( this.pictureBox1 ) ).BeginInit( );
			this.SuspendLayout( );
			// 
			// panelDockFill
			// 
			this.panelDockFill.Controls.Add( this.panelTreePad );
			this.panelDockFill.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelDockFill.Location = new System.Drawing.Point( 0, 25 );
			this.panelDockFill.Name = "panelDockFill";
			this.panelDockFill.Padding = new System.Windows.Forms.Padding( 3 );
			this.panelDockFill.Size = new System.Drawing.Size( 624, 375 );
			this.panelDockFill.TabIndex = 15;
			// 
			// panelTreePad
			// 
			this.panelTreePad.Controls.Add( this.labelNoMatches );
			this.panelTreePad.Controls.Add( this.clipsListView );
			this.panelTreePad.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelTreePad.Location = new System.Drawing.Point( 3, 3 );
			this.panelTreePad.Name = "panelTreePad";
			this.panelTreePad.Padding = new System.Windows.Forms.Padding( 1 );
			this.panelTreePad.Size = new System.Drawing.Size( 618, 369 );
			this.panelTreePad.TabIndex = 9;
			// 
			// labelNoMatches
			// 
			this.labelNoMatches.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
				| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.labelNoMatches.BackColor = System.Drawing.SystemColors.Control;
			this.labelNoMatches.Location = new System.Drawing.Point( 108, 40 );
			this.labelNoMatches.Name = "labelNoMatches";
			this.labelNoMatches.Size = new System.Drawing.Size( 408, 23 );
			this.labelNoMatches.TabIndex = 5;
			this.labelNoMatches.Text = "No Matches Found";
			this.labelNoMatches.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelNoMatches.Visible = false;
			// 
			// clipsListView
			// 
			this.clipsListView.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
				this.readyColumnHeader,
				this.titleColumnHeader,
				this.albumColumnHeader,
				this.artistColumnHeader} );
			this.clipsListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.clipsListView.ExtendedStyle = ( (ListViewExtendedStyle)( ( ( ( ListViewExtendedStyle.FullRowSelect | ListViewExtendedStyle.InfoTip )
				| ListViewExtendedStyle.BorderSelect )
				| ListViewExtendedStyle.DoubleBuffer ) ) );
			this.clipsListView.FullRowSelect = true;
			this.clipsListView.HideSelection = false;
			this.clipsListView.Location = new System.Drawing.Point( 1, 1 );
			this.clipsListView.MaximumLength = 128;
			this.clipsListView.Name = "clipsListView";
			this.clipsListView.ShowItemToolTips = true;
			this.clipsListView.Size = new System.Drawing.Size( 616, 367 );
			this.clipsListView.TabIndex = 6;
			this.clipsListView.UseCompatibleStateImageBehavior = false;
			this.clipsListView.View = System.Windows.Forms.View.Details;
			this.clipsListView.ItemActivate += new System.EventHandler( this.clipsListView_ItemActivate );
			this.clipsListView.SelectedIndexChanged += new System.EventHandler( this.clipsListView_SelectedIndexChanged );
			this.clipsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler( this.clipsListView_ColumnClick );
			this.clipsListView.SubItemBeginEditing += new SubItemEventHandler( this.clipsListView_SubItemBeginEditing );
			this.clipsListView.KeyUp += new System.Windows.Forms.KeyEventHandler( this.clipsListView_KeyUp );
			this.clipsListView.SubItemEndEditing += new SubItemEventHandler( this.clipsListView_SubItemEndEditing );
			// 
			// readyColumnHeader
			// 
			this.readyColumnHeader.Text = "";
			this.readyColumnHeader.Width = 21;
			// 
			// titleColumnHeader
			// 
			this.titleColumnHeader.Text = "Title";
			this.titleColumnHeader.Width = 205;
			// 
			// albumColumnHeader
			// 
			this.albumColumnHeader.Text = "Album";
			this.albumColumnHeader.Width = 178;
			// 
			// artistColumnHeader
			// 
			this.artistColumnHeader.Text = "Artist";
			this.artistColumnHeader.Width = 193;
			// 
			// toolStrip1
			// 
			this.toolStrip1.Items.AddRange( new System.Windows.Forms.ToolStripItem[] {
				this.importButton,
				this.itunesButton,
				this.toolStripSeparator1,
				this.previewButton,
				this.deleteButton,
				this.resetSearchButton,
				this.searchComboBoxItem} );
			this.toolStrip1.Location = new System.Drawing.Point( 0, 0 );
			this.toolStrip1.Name = "toolStrip1";
			this.toolStrip1.Size = new System.Drawing.Size( 624, 25 );
			this.toolStrip1.TabIndex = 16;
			this.toolStrip1.Text = "toolStrip1";
			// 
			// importButton
			// 
			this.importButton.Image = ( (System.Drawing.Image)( resources.GetObject( "importButton.Image" ) ) );
			this.importButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.importButton.Name = "importButton";
			this.importButton.Size = new System.Drawing.Size( 84, 22 );
			this.importButton.Text = "Add Music";
			this.importButton.Click += new System.EventHandler( this.importButton_Activate );
			// 
			// itunesButton
			// 
			this.itunesButton.Image = ( (System.Drawing.Image)( resources.GetObject( "itunesButton.Image" ) ) );
			this.itunesButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.itunesButton.Name = "itunesButton";
			this.itunesButton.Size = new System.Drawing.Size( 130, 22 );
			this.itunesButton.Text = "Import from iTunes";
			this.itunesButton.Click += new System.EventHandler( this.itunesButton_Activate );
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size( 6, 25 );
			// 
			// previewButton
			// 
			this.previewButton.Image = ( (System.Drawing.Image)( resources.GetObject( "previewButton.Image" ) ) );
			this.previewButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.previewButton.Name = "previewButton";
			this.previewButton.Size = new System.Drawing.Size( 58, 22 );
			this.previewButton.Text = "Listen";
			this.previewButton.Click += new System.EventHandler( this.previewButton_Activate );
			// 
			// deleteButton
			// 
			this.deleteButton.Image = ( (System.Drawing.Image)( resources.GetObject( "deleteButton.Image" ) ) );
			this.deleteButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.deleteButton.Name = "deleteButton";
			this.deleteButton.Size = new System.Drawing.Size( 60, 22 );
			this.deleteButton.Text = "Delete";
			this.deleteButton.Click += new System.EventHandler( this.deleteButton_Activate );
			// 
			// resetSearchButton
			// 
			this.resetSearchButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.resetSearchButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.resetSearchButton.Image = ( (System.Drawing.Image)( resources.GetObject( "resetSearchButton.Image" ) ) );
			this.resetSearchButton.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.resetSearchButton.Name = "resetSearchButton";
			this.resetSearchButton.Size = new System.Drawing.Size( 23, 22 );
			this.resetSearchButton.Text = "Reset Search";
			this.resetSearchButton.Click += new System.EventHandler( this.resetSearchButton_Activate );
			// 
			// searchComboBoxItem
			// 
			this.searchComboBoxItem.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
			this.searchComboBoxItem.Name = "searchComboBoxItem";
			this.searchComboBoxItem.Size = new System.Drawing.Size( 150, 25 );
			this.searchComboBoxItem.TextChanged += new System.EventHandler( this.ComboBox_TextChanged );
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange( new System.Windows.Forms.ToolStripItem[] {
				this.itemsStatusBarItem,
				this.previewStatusBarItem} );
			this.statusStrip1.Location = new System.Drawing.Point( 0, 400 );
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size( 624, 22 );
			this.statusStrip1.TabIndex = 17;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// itemsStatusBarItem
			// 
			this.itemsStatusBarItem.Name = "itemsStatusBarItem";
			this.itemsStatusBarItem.Size = new System.Drawing.Size( 609, 17 );
			this.itemsStatusBarItem.Spring = true;
			// 
			// previewStatusBarItem
			// 
			this.previewStatusBarItem.Name = "previewStatusBarItem";
			this.previewStatusBarItem.Size = new System.Drawing.Size( 0, 17 );
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ( (System.Drawing.Image)( resources.GetObject( "pictureBox1.Image" ) ) );
			this.pictureBox1.Location = new System.Drawing.Point( 116, 0 );
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size( 100, 50 );
			this.pictureBox1.TabIndex = 18;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Visible = false;
			// 
			// MusicLibrary
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
			this.ClientSize = new System.Drawing.Size( 624, 422 );
			this.Controls.Add( this.pictureBox1 );
			this.Controls.Add( this.panelDockFill );
			this.Controls.Add( this.statusStrip1 );
			this.Controls.Add( this.toolStrip1 );
			this.KeyPreview = true;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size( 550, 400 );
			this.Name = "MusicLibrary";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Slideshow Music Library";
			this.panelDockFill.ResumeLayout( false );
			this.panelTreePad.ResumeLayout( false );
			this.toolStrip1.ResumeLayout( false );
			this.toolStrip1.PerformLayout( );
			this.statusStrip1.ResumeLayout( false );
			this.statusStrip1.PerformLayout( );
			( (System.ComponentModel.ISupportInitialize)( this.pictureBox1 ) ).EndInit( );
			this.ResumeLayout( false );
			this.PerformLayout( );
		}

		private void BuildFilteredList( )
		{
			string filter = this.searchComboBoxItem.TextBox.Text.ToLowerInvariant( );

			if ( filter == "search for music" )
				filter = "";

			this._filteredList.Clear( );
			_libraryCount = 0;

			LocalRoot root = this._cache.GetLocalRoot( );
			foreach ( LocalAudioClip clip in root.AudioClips )
			{
				_libraryCount++;
				
				if ( filter.Length == 0 )
				{
					this._filteredList.Add( clip );	
				}
				else if
					(
						( clip.Artist != null && clip.Artist.ToLowerInvariant( ).IndexOf( filter ) >= 0 )
						||
						( clip.Album != null && clip.Album.ToLowerInvariant( ).IndexOf( filter ) >= 0 )
						||
						( clip.Title != null && clip.Title.ToLowerInvariant( ).IndexOf( filter ) >= 0 )
					)
				{
					this._filteredList.Add( clip );
				}
			}
		}

		private void RefreshListing()
		{
			this.BuildFilteredList( );

			this.labelNoMatches.Visible = this._filteredList.Count == 0;
			this.clipsListView.Enabled = !this.labelNoMatches.Visible;

			this.clipsListView.BeginUpdate( );
			this.clipsListView.Items.Clear( );
			IComparer icomparer = this.clipsListView.ListViewItemSorter;
			this.clipsListView.ListViewItemSorter = null; //Don't resort on insert

			foreach (LocalAudioClip clip in this._filteredList )
			{
				ListViewItem item = new ListViewItem( );

				item.Text = " ";
				item.SubItems.Add( clip.Title );
				if ( clip.IsUserTrack )
				{
					item.SubItems.Add( clip.Album );
					item.SubItems.Add( clip.Artist );
				}
				else
				{
					item.SubItems.Add( "Meldatec Audio Clip" );
					item.SubItems.Add( "Meldatec Audio Clip" );
				}

				item.Tag = clip;

				this.clipsListView.Items.Add( item );

				// Ensures that track status is displayed correctly.
				bool converting = false;
				bool error = false;
				bool playing = false;

				switch ( clip.Converted )
				{
					case MediaService.AudioStatus.Ready:
					case MediaService.AudioStatus.ReadyNotConvertible:
						converting = clip.Format != MediaService.AudioFormat.Mp3;
						break;
					case MediaService.AudioStatus.Virus:
						error = true;
						break;
				}

				// Sets the status notification indicator.
				if ( error )
				{
                    item.SubItems[0].Text += " (ERROR)";
                    item.ImageIndex = ErrorIcon;
					item.ToolTipText = "Error: this clip could not be converted, and may not be playable in the slideshow";
					item.Font = new Font( item.Font, FontStyle.Bold );
					item.ForeColor = Color.Red;
				}
				else if ( playing )
				{
					item.ImageIndex = PlayingIcon;
				}
				else if ( converting )
				{
					item.ImageIndex = UploadingIcon;
				}
				else
				{
					item.ImageIndex = BlankIcon;
				}

				item.StateImageIndex = item.ImageIndex;
			}

			this.clipsListView.ListViewItemSorter = icomparer;
            this.clipsListView.EndUpdate();
			this.EnsureButtonStates( );
		}

		private void ClearSearchText( )
		{
			this.searchComboBoxItem.Text = "";
			RefreshListing( );
		}

		private void ComboBox_TextChanged( object sender, EventArgs e )
		{
			RefreshListing( );
		}

		private void resetSearchButton_Activate( object sender, EventArgs e )
		{
			this.ClearSearchText( );

			this.Activate( );
			this.clipsListView.Focus( );
		}

		private void clipsListView_ColumnClick( object sender, ColumnClickEventArgs e )
		{
			ClipSorter cs = this.clipsListView.ListViewItemSorter as ClipSorter;

			switch (e.Column)
			{
				case 1:
				default:
					if ( cs.Column == ClipSortColumn.Title )
						cs.Invert = !cs.Invert;
					else
						cs.Invert = false;

					cs.Column = ClipSortColumn.Title;
					break;
				case 2:
					if ( cs.Column == ClipSortColumn.Album )
						cs.Invert = !cs.Invert;
					else
						cs.Invert = false;

					cs.Column = ClipSortColumn.Album;
					break;
				case 3:
					if ( cs.Column == ClipSortColumn.Artist )
						cs.Invert = !cs.Invert;
					else
						cs.Invert = false;

					cs.Column = ClipSortColumn.Artist;
					break;
			}

			this.clipsListView.Sort( );
		}

		private void EnsureButtonStates( )
		{
			bool anySelection = ( this.clipsListView.SelectedItems.Count >= 1 );
			bool moreThanOneSelected = ( this.clipsListView.SelectedItems.Count > 1 );

			this.previewButton.Enabled = anySelection && ( !moreThanOneSelected );
			this.deleteButton.Enabled = anySelection;

			foreach ( ListViewItem item in this.clipsListView.SelectedItems )
			{
				LocalAudioClip clip = item.Tag as LocalAudioClip;
				if ( !clip.IsUserTrack )
				{
					this.deleteButton.Enabled = false;
					break;
				}
			}

			this.UpdateStatusBar( );
		}

		private void clipsListView_SelectedIndexChanged( object sender, EventArgs e )
		{
			this.AbortPreview( );

			this.EnsureButtonStates( );
		}

		private void clipsListView_ItemActivate( object sender, EventArgs e )
		{
			AbortPreview( );

			this.EnsureButtonStates( );
		}

		private bool Gate( )
		{
			LocalRoot root = _cache.GetLocalRoot();

			if ( root == null )
				return false;

			if ( root.UserGlobal.Type != MediaService.RegisteredUserType.Premium ) //Premium
			{
				int count = 0;
				foreach ( LocalAudioClip clip in root.AudioClips )
				{
					if ( clip.IsUserTrack )
						count++;
				}

				if ( count >= CommonSettings.User.MaximumAudioClips )
				{
					TaskDialogResult result =
						TaskDialog.Show("Maximum number of audio clips reached", "Free accounts are limited to 20 audio tracks. " +
						"Add more storage to receive unlimited space for your photos and videos, as well as an unlimited number of audio tracks.", "Meldatec",
						TaskDialogButtons.None, TaskDialogIcon.Warning, true, new TaskDialogButtonData(0, "Add More Storage", "Get unlimited space " +
						"for images, video and music!", true), new TaskDialogButtonData(1, "Cancel", false, true));

					if ( result.ButtonData != null && result.ButtonData.Value == 0 )
						BrowserUtils.Launch( BrowserUtils.UpgradeToPremiumUri, this._cache.SessionCookie );

					return false;
				}
			}

			return true;
		}

		private void importButton_Activate( object sender, EventArgs e )
		{
			this.AbortPreview();

			if (!Gate())
				return;

			ImportMusicDialog dialog = new ImportMusicDialog();

			if (dialog.ShowDialog() == DialogResult.OK)
			{
				// If track is determined to be Protected, show dialog stating so.
				if ( dialog.IsProtectedClip )
				{
					MessageBox.Show( this, "The music file you selected is protected and cannot be uploaded." +
						"\nPlease selected a song that does not have protection on it." + "\n\nMeldatec supports " +
						"MP3s, unprotected WMAs, and unprotected AACs only.", "Meldatec", MessageBoxButtons.OK, MessageBoxIcon.Stop );
					return;
				}
				else
				{
					this.CompleteUpload( dialog.AudioTrack );
				}
			}
		}

		private void itunesButton_Activate( object sender, EventArgs e )
		{
			this.AbortPreview();

			if (!Gate())
				return;

			ITunesImportDialog itunesDialog = new ITunesImportDialog( this._iTunesCache );

			if ( itunesDialog.ShowDialog( this ) == DialogResult.OK )
			{
				CompleteUpload( itunesDialog.AudioTrack );
			}

			this._iTunesCache = itunesDialog.PersistentCache;
		}

		private void CompleteUpload(LocalAudioClip newClip)
		{
			if ( newClip == null )
				return;

			newClip.Album = StringUtils.truncate( newClip.Album, 128 );
			newClip.Artist = StringUtils.truncate( newClip.Artist, 128 );
			newClip.Copyright = StringUtils.truncate( newClip.Copyright, 128 );
			newClip.Title = StringUtils.truncate( newClip.Title, 128 );

			if ( _cache.AddAudioClips( new LocalAudioClip[] { newClip } ) == CacheResult.Success )
			{
				this.RefreshListing();

				if ( newClip.Format != MediaService.AudioFormat.Mp3 )
				{
					TaskDialog.Show("Track may not be immediately available", "Windows Media (.wma), Apple AAC (.aac), and " +
						"Ogg Vorbis (.ogg) files may take several minutes to become available on the service. You can still set " +
						"your albums to play this track, but you will not hear it in the preview or the album immediately.", "Meldatec", 
						TaskDialogButtons.OK );
				}
			}
		}

		private void previewButton_Activate( object sender, EventArgs e )
		{
			if ( _mpc.IsPlaying || _mpc.IsBuffering )
			{
				_mpc.Stop( );
				return;
			}

			if ( this.clipsListView.SelectedItems.Count == 0 )
				return;

			ListViewItem item = this.clipsListView.SelectedItems[0];
			if ( item != null )
			{
				LocalAudioClip clip = item.Tag as LocalAudioClip;
				this.PreviewClip( clip );
			}
		}

		private void deleteButton_Activate( object sender, EventArgs e )
		{
			this.AbortPreview();

			List<LocalAudioClip> list = new List<LocalAudioClip>();

			foreach (ListViewItem item in this.clipsListView.SelectedItems)
			{
				LocalAudioClip clip = item.Tag as LocalAudioClip;

				if ( !clip.IsUserTrack )
					continue;

				list.Add(clip);
			}

			if ( list.Count == 0 )
				return;

			string messageText;
			if ( list.Count == 1 )
				messageText = "Are you sure you want to delete this audio track?";
			else
				messageText = String.Format("Are you sure you want to delete these {0} audio tracks?", list.Count);

			DialogResult result = MessageBox.Show(this, messageText, "Confirm Music Deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
			if (result == DialogResult.No)
				return;

			_cache.RemoveAudioClips(list.ToArray());

			this.RefreshListing( );
		}

		private void clipsListView_KeyUp( object sender, KeyEventArgs e )
		{
			if ( e.KeyCode == Keys.Delete )
			{
				this.deleteButton_Activate( sender, EventArgs.Empty );
				return;
			}

			if ( e.KeyCode == Keys.Return )
			{
				this.previewButton_Activate( sender, EventArgs.Empty );
				
				this.clipsListView.BeginEditing( );
				return;
			}
		}

		private static string TrimAndFix( string source )
		{
			source = source.Trim();
			if ( source.Length > 128 )
				source = source.Substring( 0, 128 );
			return source;
		}

		private void clipsListView_SubItemBeginEditing( object sender, SubItemEventArgs e )
		{
			this.clipsListView.MaximumLength = 128;
		}

		private void clipsListView_SubItemEndEditing( object sender, SubItemEventArgs e )
		{
			LocalAudioClip clip = e.Item.Tag as LocalAudioClip;
			if ( clip == null )
				return;

			ObjectChange[] changes = null;
			using ( UpdateContext context = new UpdateContext( clip ) )
			{
				switch ( e.Index )
				{
					case 1:
						if ( clip.Title != e.NewValue )
						{
							clip.Title = TrimAndFix(e.NewValue);
							if ( clip.Title.Length == 0 )
								clip.Title = "Unknown Title";
							else
								clip.Title = StringUtils.truncate( clip.Title, 128 );
						}
						break;
					case 2:
						if ( clip.Album != e.NewValue )
							clip.Album = StringUtils.truncate( TrimAndFix(e.NewValue), 128 );
						break;
					case 3:
						if ( clip.Artist != e.NewValue )
							clip.Artist = StringUtils.truncate( TrimAndFix(e.NewValue), 128 );
						break;
				}

				changes = context.Changes.ToArray( );
			}

			if ( changes != null && changes.Length > 0 )
			{
				this._cache.UpdateAudioClip( clip, changes );
				this.RefreshListing( );

				foreach ( ListViewItem item in this.clipsListView.Items )
				{
					LocalAudioClip clipNew = item.Tag as LocalAudioClip;
					if (clipNew != null && clipNew.UniqueID == clip.UniqueID)
					{
						item.Selected = true;
						item.Focused = true;
						break;
					}
				}
			}
		}

		private void PreviewClip(LocalAudioClip clip)
		{
			if ( clip == null )
				return;

			_mpc.Stop();

			if ( AlertNoPreviewIfNotConverted( this, clip ) )
				return;

			if ( !clip.ServiceID.HasValue )
			{
				_mpc.SourceUrl = clip.Filename;
			}
			else if ( ( clip.IsUserTrack )
				&& ( !this._cache.IsActive ) )
			{
				return; //Can't do a local play, user's not logged in
			}
			else if ( ( clip.IsUserTrack )
				&& ( this._cache.IsActive ) )
			{
				long userId = this._cache.UserID;
				string sessionCookie = this._cache.SessionCookie;
				string mediaNodeHostname = this._cache.MediaNode.hostname;
				if ( sessionCookie == null )
					return;
				_mpc.SourceUrl = string.Format( "https://{3}/mediaservice/x.transfer?method=GetAudio&target_uid={0}&session_cookie={1}&audio_clip_id={2}", userId, sessionCookie, clip.ServiceID.Value, mediaNodeHostname );
			}
			else if ( !clip.IsUserTrack )
			{
				string photoshareNodeHostname = this._cache.MediaNode.hostname;
				_mpc.SourceUrl = string.Format( "http://{0}/photoshare/psaudio/{1}", photoshareNodeHostname, clip.Filename );
			}

			if ( !_mpc.Start() )
			{
				if (!BrowserUtils.Launch(_mpc.SourceUrl))
				{
					//Couldn't play
					MessageBox.Show( this, "No application could be found to preview this audio file. Please " +
						"try playing it from within the application you normally use to play audio files.", "Meldatec" );
				}
			}

			UpdateStatusBar( );
		}

		private void AbortPreview()
		{
			_mpc.Stop( );
		}

		private class ClipSorter : IComparer
		{
			public bool Invert = false;

			public int Compare(object x, object y)
			{
				//x first
				ListViewItem lvix = x as ListViewItem;
				ListViewItem lviy = y as ListViewItem;

				LocalAudioClip clipx = lvix.Tag as LocalAudioClip;
				LocalAudioClip clipy = lviy.Tag as LocalAudioClip;

				int titleDelta = String.Compare(clipx.Title, clipy.Title, true);
				int albumDelta = String.Compare((clipx.Album == null ? "" : clipx.Album), (clipy.Album == null ? "" : clipy.Album), true);
				int artistDelta = String.Compare((clipx.Artist == null ? "" : clipx.Artist), (clipy.Artist == null ? "" : clipy.Artist), true);
				if (Invert)
				{
					titleDelta = -titleDelta;
					albumDelta = -albumDelta;
					artistDelta = -artistDelta;
				}

				switch (this.Column)
				{
					case ClipSortColumn.Title:
						if (titleDelta != 0)
							return titleDelta;
						if (albumDelta != 0)
							return albumDelta;
						return artistDelta;

					case ClipSortColumn.Album:
						if (albumDelta != 0)
							return albumDelta;
						if (artistDelta != 0)
							return artistDelta;
						return titleDelta;

					case ClipSortColumn.Artist:
						if (artistDelta != 0)
							return artistDelta;
						if (albumDelta != 0)
							return albumDelta;
						return titleDelta;

					default:
						break;
				}

				return 0;
			}

			public ClipSortColumn Column = ClipSortColumn.Artist;
		}

		private enum ClipSortColumn
		{
			Title = 0,
			Album = 1,
			Artist = 2,
		}

		private void _mpc_Playing( object sender, EventArgs e )
		{
			this.previewButton.Text = "Stop";
			this.previewButton.Image = _stoppedIcon;
			this.UpdateStatusBar( );
		}

		private void _mpc_Buffering( object sender, EventArgs e )
		{
			previewButton.Text = "Stop";
			previewButton.Image = _stoppedIcon;
			this.UpdateStatusBar( );
		}

		private void _mpc_Ended( object sender, EventArgs e )
		{
			this.previewButton.Text = "Listen";
			this.previewButton.Image = this._playingIcon;
			this.UpdateStatusBar( );
		}

		private void UpdateStatusBar( )
		{
			int libraryTotalCount = this._libraryCount;
			string librarySizeAndFilteredString = "";

			if ( libraryTotalCount != this._filteredList.Count )
				librarySizeAndFilteredString = String.Format("of {0} in library", libraryTotalCount);

			string librarySizeString = String.Format("{0} audio tracks {1}", this._filteredList.Count, librarySizeAndFilteredString);
			string selectedItemCount = "";

			if ( this.clipsListView.SelectedItems.Count > 0 )
				selectedItemCount = String.Format("({0} selected)", this.clipsListView.SelectedItems.Count);

			this.itemsStatusBarItem.Text = String.Format("{0} {1}", librarySizeString, selectedItemCount);

			if ( this._mpc.IsBuffering )
			{
				this.previewStatusBarItem.Text = "Buffering...";
				return;
			}

			if ( this._mpc.IsPlaying )
			{
				this.previewStatusBarItem.Text = "Playing...";
				return;
			}

			this.previewStatusBarItem.Text = "";
			
		}
	}
}
