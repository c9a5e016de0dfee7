/*
 * Shows a dialog that reads the iTunes XML library from the user's My Music folder, keeps the
 * tracks whose files exist and have a supported audio extension, and lets the user search, sort,
 * preview and pick one of them. OnLoad calls BeginLoadLibrary, which either reuses a cached track
 * list or starts LibraryLoader on a worker thread. The worker fills _library, then
 * CompleteLibraryLoad marshals the result to the UI thread through Invoke, where FinishLoadLibrary
 * either shows the list or reports an error and closes the dialog. RefreshListing rebuilds
 * _filteredList from the search box and repopulates the list view, tagging each row with its
 * track. After DialogResult.OK the caller reads AudioTrack for a LocalAudioClip built from the
 * selected row, and can keep PersistentCache to pass to the next dialog's constructor.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Meldatec.ObjectModel;
using Meldatec.UI.Interop;
using Meldatec.UI.Utilities;
using Meldatec.Utilities;

namespace Meldatec.UI.Dialogs.MusicLibrary
{
	/// <summary>
	/// Dialog for choosing a track from the iTunes library.
	/// </summary>
	public class ITunesImportDialog : Form
	{
		#region ITunesTrack

        /// <summary>iTunes track container.</summary>
		private class ITunesTrack
        {
            /// <summary>Title.</summary>
			public string Title;
			/// <summary>Album.</summary>
            public string Album;
            /// <summary>Artist.</summary>
            public string Artist;
			/// <summary>Duration (in milliseconds).</summary>
			public long Duration;
			/// <summary>File location.</summary>
            public string Location;
        }

		#endregion

		#region LibraryLoadResult

        /// <summary>Result of Library load operation.</summary>
		private enum LibraryLoadResult
		{
            ///<summary>Load completed ok.</summary>
            LoadedOk,
            ///<summary>Library file was not found.</summary>
            NotFound,
            ///<summary>No valid tracks were found.</summary>
            NoTracks,
            ///<summary>General load error.</summary>
            GeneralError
        }

		/// <summary>Library load complete delegate.</summary>
		private delegate void FinishLoadLibraryDelegate(LibraryLoadResult result);

		#endregion

		#region TrackSortColumn

        /// <summary>Track sort column enum.</summary>
		private enum TrackSortColumn
        {
            /// <summary>Sort by title.</summary>
			Title,
			/// <summary>Sort by album.</summary>
            Album,
            /// <summary>Sort by artist.</summary>
            Artist
        }

		#endregion

		#region TrackSorter

        /// <summary>List sorter class.</summary>
		private class TrackSorter : System.Collections.IComparer
        {
            /// <summary>Comparison column.</summary>
			public TrackSortColumn Column = TrackSortColumn.Artist;
            /// <summary>Invert sorting?</summary>
            public bool Invert = false;

            /// <summary>Comparison method.</summary>
			public int Compare(object x, object y)
            {
                // Both arguments must be ListViewItems whose Tag is an ITunesTrack; otherwise a
                // cast yields null and the next lines throw.
                ListViewItem ix = x as ListViewItem;
                ListViewItem iy = y as ListViewItem;
                ITunesTrack itx = ix.Tag as ITunesTrack;
                ITunesTrack ity = iy.Tag as ITunesTrack;

                // All three comparisons ignore case. Null Album or Artist is compared as "", so
                // null and empty sort together; Title is compared as is, and String.Compare orders
                // null before any string.
                int titleComp = String.Compare(itx.Title, ity.Title, true);
                int albumComp = String.Compare((itx.Album == null) ? "" : itx.Album, (ity.Album == null) ? "" : ity.Album, true);
                int artistComp = String.Compare((itx.Artist == null) ? "" : itx.Artist, (ity.Artist == null) ? "" : ity.Artist, true);

				// All three keys are negated, so the tie-breakers reverse along with the primary
				// column.
				if(Invert)
                {
                    titleComp = -titleComp;
                    albumComp = -albumComp;
                    artistComp = -artistComp;
                }

                // Each column falls back to the other two: Title, then Album, then Artist; Album,
                // then Artist, then Title; Artist, then Album, then Title. Example: sorting by
                // Artist, two tracks by the same artist on albums "X" and "Y" give artistComp 0
                // and a negative albumComp, so the "X" track comes first.
                switch (Column)
                {
                    case TrackSortColumn.Title:
                        if (titleComp != 0) return titleComp;
                        if (albumComp != 0) return albumComp;
                        return artistComp;
                    case TrackSortColumn.Album:
                        if (albumComp != 0) return albumComp;
                        if (artistComp != 0) return artistComp;
                        return titleComp;
                    case TrackSortColumn.Artist:
                        if (artistComp != 0) return artistComp;
                        if (albumComp != 0) return albumComp;
                        return titleComp;
                }

                // Reached only if Column holds a value outside the enum.
                return 0;
            }
		}

		#endregion


		private System.Windows.Forms.Button previewButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button uploadButton;
		private System.Windows.Forms.Panel containerPanel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox searchTextBox;
		private System.Windows.Forms.Label loadingLabel;
		private ListView libraryListView;
		private ColumnHeader titleHeader;
		private ColumnHeader albumHeader;
		private ColumnHeader artistHeader;
		private Label labelNoMatches;
		private Button resetSearchButton;

		/// <summary>Required designer variable.</summary>
		private System.ComponentModel.Container components = null;

		/// <summary>Media player control instance.</summary>
		private MediaPlayerControl _mpc = null;

		/// <summary>All valid tracks of the library.</summary>
		private List<ITunesTrack> _library = new List<ITunesTrack>();

		/// <summary>Contains any library items that match the search text.</summary>
        private List<ITunesTrack> _filteredList = new List<ITunesTrack>();

		/// <summary>Default constructor.</summary>
		public ITunesImportDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>Constructor.</summary>
		/// <param name="persistentCache">Storage space for items that the dialog should remember when reopened.</param>
		public ITunesImportDialog(object persistentCache) : this()
        {
            this.Icon = ImageUtils.LoadIconResource("Small/iTunes.png");

			// Initialize media player
			_mpc = new MediaPlayerControl();
			// Playing and Buffering set the preview button to "Stop" and Ended sets it back to
			// "Listen", so the button toggles between these two states.
			_mpc.Playing += new EventHandler(_mpc_Playing);
			_mpc.Buffering += new EventHandler(_mpc_Buffering);
			_mpc.Ended += new EventHandler(_mpc_Ended);

			// libraryListView_ColumnClick casts ListViewItemSorter back to TrackSorter, so it must
			// be set here; it starts as ascending by Artist.
			libraryListView.ListViewItemSorter = new TrackSorter();

			// A list from an earlier dialog's PersistentCache makes BeginLoadLibrary skip reading
			// the file. The as cast yields null for any other type.
			if(persistentCache != null)
				_library = persistentCache as List<ITunesTrack>;
		}

		/// <summary>Initialization logic.</summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// By OnLoad the form's handle exists, which the worker's Invoke in CompleteLibraryLoad
			// needs.
			BeginLoadLibrary();
		}

		/// <summary>Closure logic.</summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// Stops a running preview however the dialog is closed.
			AbortPreview();
		}

		/// <summary>Clean up any resources being used.</summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.containerPanel = new System.Windows.Forms.Panel();
			this.libraryListView = new System.Windows.Forms.ListView();
			this.titleHeader = new System.Windows.Forms.ColumnHeader();
			this.albumHeader = new System.Windows.Forms.ColumnHeader();
			this.artistHeader = new System.Windows.Forms.ColumnHeader();
			this.previewButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.uploadButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.searchTextBox = new System.Windows.Forms.TextBox();
			this.loadingLabel = new System.Windows.Forms.Label();
			this.labelNoMatches = new System.Windows.Forms.Label();
			this.resetSearchButton = new System.Windows.Forms.Button();
			this.containerPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// containerPanel
			// 
			this.containerPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.containerPanel.Controls.Add(this.libraryListView);
			this.containerPanel.Location = new System.Drawing.Point(8, 8);
			this.containerPanel.Name = "containerPanel";
			this.containerPanel.Size = new System.Drawing.Size(608, 408);
			this.containerPanel.TabIndex = 0;
			this.containerPanel.Visible = false;
			// 
			// libraryListView
			// 
			this.libraryListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.titleHeader,
            this.albumHeader,
            this.artistHeader});
			this.libraryListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.libraryListView.FullRowSelect = true;
			this.libraryListView.HideSelection = false;
			this.libraryListView.Location = new System.Drawing.Point(0, 0);
			this.libraryListView.MultiSelect = false;
			this.libraryListView.Name = "libraryListView";
			this.libraryListView.Size = new System.Drawing.Size(608, 408);
			this.libraryListView.TabIndex = 0;
			this.libraryListView.View = System.Windows.Forms.View.Details;
			this.libraryListView.ItemActivate += new System.EventHandler(this.libraryListView_ItemActivate);
			this.libraryListView.DoubleClick += new System.EventHandler(this.libraryListView_DoubleClick);
			this.libraryListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.libraryListView_KeyUp);
			this.libraryListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.libraryListView_ColumnClick);
			this.libraryListView.SelectedIndexChanged += new System.EventHandler(this.libraryListView_SelectedIndexChanged);
			// 
			// titleHeader
			// 
			this.titleHeader.Text = "Title";
			this.titleHeader.Width = 221;
			// 
			// albumHeader
			// 
			this.albumHeader.Text = "Album";
			this.albumHeader.Width = 178;
			// 
			// artistHeader
			// 
			this.artistHeader.Text = "Artist";
			this.artistHeader.Width = 186;
			// 
			// previewButton
			// 
			this.previewButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.previewButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.previewButton.Location = new System.Drawing.Point(344, 424);
			this.previewButton.Name = "previewButton";
			this.previewButton.TabIndex = 5;
			this.previewButton.Text = "&Listen";
			this.previewButton.Click += new System.EventHandler(this.previewButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(544, 424);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 7;
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// uploadButton
			// 
			this.uploadButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.uploadButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.uploadButton.Location = new System.Drawing.Point(424, 424);
			this.uploadButton.Name = "uploadButton";
			this.uploadButton.Size = new System.Drawing.Size(112, 23);
			this.uploadButton.TabIndex = 6;
			this.uploadButton.Text = "&Upload Selected";
			this.uploadButton.Click += new System.EventHandler(this.uploadButton_Click);
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label1.Location = new System.Drawing.Point(8, 424);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(48, 20);
			this.label1.TabIndex = 8;
			this.label1.Text = "Search:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// searchTextBox
			// 
			this.searchTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.searchTextBox.Location = new System.Drawing.Point(64, 424);
			this.searchTextBox.Name = "searchTextBox";
			this.searchTextBox.Size = new System.Drawing.Size(136, 20);
			this.searchTextBox.TabIndex = 9;
			this.searchTextBox.Text = "";
			this.searchTextBox.TextChanged += new System.EventHandler(this.searchTextBox_TextChanged);
			// 
			// loadingLabel
			// 
			this.loadingLabel.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.loadingLabel.Location = new System.Drawing.Point(164, 216);
			this.loadingLabel.Name = "loadingLabel";
			this.loadingLabel.Size = new System.Drawing.Size(296, 23);
			this.loadingLabel.TabIndex = 10;
			this.loadingLabel.Text = "Please wait while your iTunes library is loaded...";
			this.loadingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.loadingLabel.Visible = false;
			// 
			// labelNoMatches
			// 
			this.labelNoMatches.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.labelNoMatches.Location = new System.Drawing.Point(224, 216);
			this.labelNoMatches.Name = "labelNoMatches";
			this.labelNoMatches.Size = new System.Drawing.Size(176, 23);
			this.labelNoMatches.TabIndex = 11;
			this.labelNoMatches.Text = "No Matches Found";
			this.labelNoMatches.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.labelNoMatches.Visible = false;
			// 
			// resetSearchButton
			// 
			this.resetSearchButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.resetSearchButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.resetSearchButton.Location = new System.Drawing.Point(208, 424);
			this.resetSearchButton.Name = "resetSearchButton";
			this.resetSearchButton.Size = new System.Drawing.Size(48, 20);
			this.resetSearchButton.TabIndex = 12;
			this.resetSearchButton.Text = "Reset";
			this.resetSearchButton.Click += new System.EventHandler(this.resetSearchButton_Click);
			// 
			// ITunesImportDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(624, 454);
			this.Controls.Add(this.resetSearchButton);
			this.Controls.Add(this.labelNoMatches);
			this.Controls.Add(this.searchTextBox);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.previewButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.uploadButton);
			this.Controls.Add(this.containerPanel);
			this.Controls.Add(this.loadingLabel);
			this.MinimizeBox = false;
			this.Name = "ITunesImportDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "iTunes Library Importer";
			this.containerPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

        /// <summary>Persistent cache object (passes library track list back to caller).</summary>
        public object PersistentCache
        {
            // Returns the live list that LibraryLoader fills, not a copy.
            get
            {
                return _library;
            }
        }

		/// <summary>Trims text and ensures it is no longer than 128 characters.</summary>
		private static string TrimAndFix(string source)
		{
			// Null passes through, so a track without Album or Artist gives null fields on the
			// clip.
			if(source == null) return null;

			// Trim
			source = source.Trim();

			// Ensure text does not exceed 128 characters
			if(source.Length > 128) source = source.Substring(0, 128);

			// Return result
			return source;
		}

		/// <summary>Returns the LocalAudioClip constructed from the selected track.</summary>
		public LocalAudioClip AudioTrack
		{
			// Meaningful only while exactly one row is selected; otherwise it returns null.
			get
			{
				// This should never happen
				if(libraryListView.SelectedItems.Count != 1)
					return null;

				// Get tag
				ITunesTrack track = (ITunesTrack)libraryListView.SelectedItems[0].Tag;
				if(track == null) return null;
			
				LocalAudioClip result = Factory.Create<LocalAudioClip>();
				result.Filename = track.Location;
				// FileInfo.Length throws FileNotFoundException if the file has been removed since
				// the library was loaded.
				result.FileSize = new FileInfo(result.Filename).Length;
				result.Artist = TrimAndFix(track.Artist);
				result.Album = TrimAndFix(track.Album);
				result.Title = TrimAndFix(track.Title);
				// Trimming can empty a whitespace-only title, so the default is applied again.
				if(String.IsNullOrEmpty(result.Title))
					result.Title = "Unknown Title";

				// Automatically extract the audio format based on the document extension
				switch(Path.GetExtension(result.Filename).ToLower())
				{
					case ".mp3": result.Format = Meldatec.MediaService.AudioFormat.AUDIOFORMAT_MP3; break;
					case ".wma": result.Format = Meldatec.MediaService.AudioFormat.AUDIOFORMAT_WMA; break;
					case ".ogg": result.Format = Meldatec.MediaService.AudioFormat.AUDIOFORMAT_OGG; break;
					case ".m4a":
					case ".mp4":
						result.Format = Meldatec.MediaService.AudioFormat.AUDIOFORMAT_M4A;
						break;
				}

				// Determine duration (in millis)
				if(track.Duration >= Int32.MaxValue)
					result.Duration = 0;
				else
					result.Duration = Math.Min((int)track.Duration, 90000000);

				return result;
			}
		}

        /// <summary>Determines if a file is valid (it exists and has an extension we're interested in).</summary>
		private bool IsFileValid(string fileName)
        {
            // The extension check uses ToLower, so ".MP3" and ".mp3" both pass.
            if (!File.Exists(fileName)) return false;
            string ext = Path.GetExtension(fileName).ToLower();
            switch (ext)
            {
                case ".mp3":
                case ".wma":
                case ".m4a":
                case ".mp4":
                case ".ogg":
                    return true;
            }
            return false;
        }

        /// <summary>Rebuilds the library list.</summary>
        private void BeginLoadLibrary()
        {
			// A non-empty list can only have come from the persistent cache here; it is shown at
			// once without a worker thread. containerPanel starts hidden and is made visible here
			// or in FinishLoadLibrary.
			if(_library.Count > 0)
			{
				RefreshListing();
				containerPanel.Visible = true;
				return;
			}

            // Set loading indicators
			this.Cursor = Cursors.WaitCursor;
			loadingLabel.Cursor = Cursors.WaitCursor;

			// Disable controls
			searchTextBox.Enabled = false;
			// These stay disabled until FinishLoadLibrary re-enables them on the UI thread.
			previewButton.Enabled = false;
			uploadButton.Enabled = false;
			resetSearchButton.Enabled = false;

            // Show loading label
            loadingLabel.Visible = true;

            // Start thread to load library
			Thread loadingThread = new Thread(new ThreadStart(LibraryLoader));
			// LibraryLoader adds to _library directly from this thread and reaches the controls
			// only through CompleteLibraryLoad.
			loadingThread.Name = "iTunes Library Loader";
			loadingThread.Priority = ThreadPriority.BelowNormal;
			loadingThread.Start();
        }

		/// <summary>Actual workhorse of the library loader.</summary>
        private void LibraryLoader()
        {
			// Get My Music path
            string sourcePath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

			// e.g. \iTunes
            sourcePath = Path.Combine(sourcePath, "iTunes");

			// e.g. \iTunes Music Library.xml
            sourcePath = Path.Combine(sourcePath, "iTunes Music Library.xml");

			// Check file exists
			if(File.Exists(sourcePath) == false)
			{
                // The path is My Music\iTunes\iTunes Music Library.xml. When that file is missing,
                // the load ends with NotFound before any parsing.
                CompleteLibraryLoad(LibraryLoadResult.NotFound);
				return;
			}
			
			try
			{
				// Load iTunes XML library
				XmlDocument doc = new XmlDocument();
				// With no resolver, Load does not fetch external resources such as the plist DTD.
				doc.XmlResolver = null;
				// A parse failure is reported as GeneralError here; the outer catch covers
				// failures in the walk below.
				try
				{
					doc.Load(sourcePath);
				}
				catch
				{
					CompleteLibraryLoad(LibraryLoadResult.GeneralError);
					return;
				}

				// Access document root
				XmlElement root = doc.SelectSingleNode("/plist/dict") as XmlElement;
                // In the plist root dict, key elements and their values alternate, so the element
                // after <key>Tracks</key> is the dict holding every track. If /plist/dict is
                // absent, root is null and the foreach throws into the outer catch.
                XmlElement tracks = null;

				// Find <key>Tracks</key>
				foreach (XmlNode node in root.ChildNodes)
				{
					if (node.LocalName == "key" && node.InnerText == "Tracks")
					{
						tracks = node.NextSibling as XmlElement;
						break;
					}
				}

				// A library with no Tracks key is reported as NoTracks rather than as an error.
				if(tracks == null)
				{
                    CompleteLibraryLoad(LibraryLoadResult.NoTracks);
                    return;
				}

				// Iterate through child nodes to build track list
				foreach(XmlNode trackRoot in tracks.ChildNodes)
				{
					// Skip key nodes
					if(trackRoot.LocalName == "key")
						continue;

					// Construct new iTunes track
                    ITunesTrack track = new ITunesTrack();
					// Inside a track dict, each key is followed by its value, so lastKey carries
					// the key's text to the next non-key node. Keys not in the switch are ignored.
					string lastKey = null;

					// Iterate through items inside the track node
					foreach(XmlNode trackItem in trackRoot.ChildNodes)
					{
						// Remember the key for the following value
						if(trackItem.LocalName == "key")
						{
							lastKey = trackItem.InnerText;
							continue;
						}
						
						// Map values onto track
						switch(lastKey)
						{
							case "Album":
								track.Album = trackItem.InnerText;
								break;
							case "Artist":
								track.Artist = trackItem.InnerText;
								break;
							case "Name":
								track.Title = trackItem.InnerText;
								break;
							case "Total Time":
								// XmlConvert.ToInt64 throws on non-integer text, which aborts the
								// whole load as GeneralError.
								track.Duration = XmlConvert.ToInt64(trackItem.InnerText);
								break;
							case "Location":
								track.Location = trackItem.InnerText;
								break;
						}
					}

					// Fix titles
					if(track.Title == null || track.Title.Length == 0)
						track.Title = "Unknown Title";

					// Check file exists
					if(track.Location != null)
					{
						// The location is a file URI. LocalPath turns it into a file system path,
						// and any "\\localhost\" segment is removed. Malformed URI text throws
						// into the outer catch, and tracks with no Location are dropped.
						Uri uri = new Uri(track.Location);
						track.Location = uri.LocalPath.Replace(@"\\localhost\", "");

						// Only tracks whose file exists with a supported extension enter _library.
						if(IsFileValid(track.Location))
							_library.Add(track);
					}
				}
			}
			catch(Exception)
			{
				CompleteLibraryLoad(LibraryLoadResult.GeneralError);
				return;
			}

			// Also covers a library where every track was dropped for a missing or unsupported
			// file.
			if(_library.Count == 0)
			{
                CompleteLibraryLoad(LibraryLoadResult.NoTracks);
				return;
			}

             CompleteLibraryLoad(LibraryLoadResult.LoadedOk);
        }

		/// <summary>Invokes once the library has been loaded.</summary>
		private void CompleteLibraryLoad(LibraryLoadResult result)
        {
			// Construct delegate
			FinishLoadLibraryDelegate finishedProc = new FinishLoadLibraryDelegate(FinishLoadLibrary);

			// Invoke blocks this thread until FinishLoadLibrary has run on the UI thread. If the
			// form was closed first, Invoke throws, and the empty catch lets the thread end
			// quietly.
			try
			{
				// Invoke delegate
				this.Invoke(finishedProc, new object[] {result});
			}
			catch
			{}
		}

		/// <summary>Called once loading is complete.</summary>
        private void FinishLoadLibrary(LibraryLoadResult result)
        {
			// Reset cursor
			this.Cursor = Cursors.Default;

			// Reenable controls
			searchTextBox.Enabled = true;
			// The controls are re-enabled for every result; on success EnsureButtonStates then
			// disables preview and upload again until a row is selected.
			resetSearchButton.Enabled = true;
			previewButton.Enabled = true;
			uploadButton.Enabled = true;

			switch(result)
            {
                case LibraryLoadResult.LoadedOk:
			        RefreshListing();
					EnsureButtonStates();
                    loadingLabel.Visible = false;
                    containerPanel.Visible = true;
                    break;
                // Each failure shows a message and then closes the dialog through
                // cancelButton_Click, so the caller sees DialogResult.Cancel.
                case LibraryLoadResult.NotFound:
					MessageBox.Show(this, "The iTunes library file was not found. Ensure that it exists in your My Music folder and try again.", "iTunes Importer", MessageBoxButtons.OK, MessageBoxIcon.Error);
					cancelButton_Click(null, EventArgs.Empty);
					break;
                case LibraryLoadResult.NoTracks:
					MessageBox.Show(this, "No importable tracks were found in your iTunes library. Meldatec can only import tracks you have\nadded yourself and not tracks purchased through the iTunes Music Service.", "iTunes Importer", MessageBoxButtons.OK, MessageBoxIcon.Error);
					cancelButton_Click(null, EventArgs.Empty);
					break;
                case LibraryLoadResult.GeneralError:
                default:
					MessageBox.Show(this, "There was an error loading your iTunes Library. It may be corrupt or from a version of iTunes not supported\nby Meldatec.", "iTunes Importer", MessageBoxButtons.OK, MessageBoxIcon.Error);
					cancelButton_Click(null, EventArgs.Empty);
					break;
            }
        }

		/// <summary>Updates the filtered list from the search box.</summary>
		private void BuildFilteredList()
		{
			// Get search text
			string searchText = searchTextBox.Text.ToLower();

			// Cheeky, but it helps with usability
			if(searchText == "search for music") searchText = "";

			// Clear existing list
			_filteredList.Clear();

			// Matching is a case-insensitive substring test on Artist, then Album, then Title, and
			// the else-if chain adds each track at most once. Example: "beat" matches the artist
			// "The Beatles". The placeholder "search for music" counts as empty, so every track is
			// listed.
			foreach(ITunesTrack track in _library)
			{
				// No search text? Include in results
				if(searchText.Length == 0)
					_filteredList.Add(track);
					
					// Check Artist matches search text
				else if(track.Artist != null && track.Artist.ToLower().IndexOf(searchText) >= 0)
					_filteredList.Add(track);
					
					// Check Album matches search text
				else if(track.Album != null && track.Album.ToLower().IndexOf(searchText) >= 0)
					_filteredList.Add(track);
					
					// Check Title matches search text
				else if(track.Title != null && track.Title.ToLower().IndexOf(searchText) >= 0)
					_filteredList.Add(track);
			}
		}

		/// <summary>Updates the library list view.</summary>
		private void RefreshListing()
		{
			BuildFilteredList();

			// Show no matches label
			labelNoMatches.Visible = (_filteredList.Count == 0);
			// When nothing matches, the list view is disabled and labelNoMatches is shown over it.
			libraryListView.Enabled = !labelNoMatches.Visible;

			// Begin updating list view
			libraryListView.BeginUpdate();

			// Clear existing data
			libraryListView.Items.Clear();

			// Override list sorting during this loop
			System.Collections.IComparer comparer = libraryListView.ListViewItemSorter;
			// Detaching the sorter avoids sorting on each Add; assigning it back after the loop
			// makes the ListView sort once.
			libraryListView.ListViewItemSorter = null;

			foreach(ITunesTrack track in _filteredList)
			{
                ListViewItem item = new ListViewItem();
                item.Text = track.Title;
                item.SubItems.Add(track.Album);
                item.SubItems.Add(track.Artist);
				// TrackSorter, AudioTrack and previewButton_Click all reach the track through this
				// Tag.
				item.Tag = track;

				libraryListView.Items.Add(item);
			}

			// Restore list sorter
			libraryListView.ListViewItemSorter = comparer;

			// Finish updating list view
			libraryListView.EndUpdate();

			// Clearing the items also clears the selection, so after each refresh the preview and
			// upload buttons end up disabled.
			EnsureButtonStates();
		}

		/// <summary>Clears the search text and the search filter.</summary>
		private void ClearSearchText()
		{
			// Changing non-empty text raises TextChanged, which already refreshes; the explicit
			// call covers a box that was already empty, where no event fires.
			searchTextBox.Text = "";
			RefreshListing();
		}

		/// <summary>Text box change handler.</summary>
		private void searchTextBox_TextChanged(object sender, EventArgs e)
		{
			// Every edit of the search box rebuilds the filtered list and the whole list view.
			RefreshListing();
		}

		/// <summary>Clear search button click handler.</summary>
		private void resetSearchButton_Click(object sender, EventArgs e)
		{
			ClearSearchText();
			// Focus returns to the list after the Reset button took it.
			this.Activate();
			libraryListView.Focus();
		}

		/// <summary>Library view column header click handler.</summary>
		private void libraryListView_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			// Retrieve sorter object
			TrackSorter sorter = libraryListView.ListViewItemSorter as TrackSorter;

			// Work out clicked column
			switch (e.Column)
            {
                // Clicking the current sort column reverses the direction, and clicking another
                // column sorts it ascending. Example: with the default Artist sort, clicking
                // Artist gives descending; clicking Title then gives Title ascending.
                case 0: // Title
					if (sorter.Column == TrackSortColumn.Title)
						sorter.Invert = !sorter.Invert;
					else
                        sorter.Invert = false;
					sorter.Column = TrackSortColumn.Title;
					break;
				case 1: // Album
					if (sorter.Column == TrackSortColumn.Album)
						sorter.Invert = !sorter.Invert;
					else
                        sorter.Invert = false;
					sorter.Column = TrackSortColumn.Album;
					break;
				case 2: // Artist
					if (sorter.Column == TrackSortColumn.Artist)
						sorter.Invert = !sorter.Invert;
					else
                        sorter.Invert = false;
					sorter.Column = TrackSortColumn.Artist;
					break;
			}

			// Sort by column
			libraryListView.Sort();
		}

		/// <summary>Ensures sensitivity of the preview and upload buttons.</summary>
		private void EnsureButtonStates()
		{
			// MultiSelect is off, so in practice this means exactly one row is selected.
			bool result = (libraryListView.SelectedItems.Count >= 1);
			previewButton.Enabled = result;
			uploadButton.Enabled = result;
		}

		private void libraryListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Any selection change stops the preview of the previous track.
			AbortPreview();
			EnsureButtonStates();
		}

		private void libraryListView_ItemActivate(object sender, EventArgs e)
		{
			AbortPreview();
			EnsureButtonStates();
		}

		private void previewButton_Click(object sender, EventArgs e)
		{
			// Is MPC active? Kill it.
			if(_mpc.IsPlaying || _mpc.IsBuffering)
			{
				// While playing or buffering, the button acts as Stop.
				_mpc.Stop();
				return;
			}

			// Play selected track
			if (libraryListView.SelectedItems.Count == 0) return;
			ListViewItem item = libraryListView.SelectedItems[0];
			if(item != null)
			{
				ITunesTrack track = item.Tag as ITunesTrack;
				PreviewClip(track);
			}
		}

		private void libraryListView_KeyUp(object sender, KeyEventArgs e)
		{
		}

		private void libraryListView_DoubleClick(object sender, EventArgs e)
		{
			// Double-clicking a row accepts it, just as the Upload button does.
			if(libraryListView.SelectedItems.Count != 1) return;
			uploadButton_Click(null, EventArgs.Empty);
		}

		/// <summary>Plays the specified clip.</summary>
		private void PreviewClip(ITunesTrack clip)
		{
			// This should never happen
			if(clip == null)
				return;

			// Clean up
			_mpc.Stop();
			
			// Set the media player source to this track's file location
			_mpc.SourceUrl = clip.Location;
			// If the built-in player cannot start, the file is handed to BrowserUtils.Launch, and
			// the message appears only if that also fails.
			if(_mpc.Start() == false)
			{
				if(BrowserUtils.Launch(_mpc.SourceUrl) == false)
				{
					// Worst case scenario, popup a friendly message telling them they need an application to play this audio file
					MessageBox.Show(this, "No application could be found to preview this audio file. Please try playing it from within the application you normally use to play audio files.", "Meldatec");
				}
			}
		}

		private void AbortPreview()
		{
			_mpc.Stop();
		}

		private void _mpc_Playing(object sender, EventArgs e)
		{
			// Buffering and Playing both show "Stop", since a click in either state stops
			// playback.
			previewButton.Text = "Stop";
		}

		private void _mpc_Buffering(object sender, EventArgs e)
		{
			previewButton.Text = "Stop";
		}

		private void _mpc_Ended(object sender, EventArgs e)
		{
			previewButton.Text = "Listen";
		}

		private void uploadButton_Click(object sender, EventArgs e)
		{
			AbortPreview();

			// OK tells the caller to read AudioTrack while the selection is still set.
			this.DialogResult = DialogResult.OK;
			Close();
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			AbortPreview();

			// Also reached from FinishLoadLibrary with a null sender when loading fails.
			this.DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
