/*
 * The constructor fills the caption and date controls from the account info in the cache's local
 * root, and fills the three file-cache limits in megabytes. Save writes the account settings back
 * through an UpdateContext and Cache.UpdateAccountInfo, then stores the limits in the user
 * settings and applies them to the live file cache. Without a local root, the account controls
 * keep their XAML state and Save stores only the limits. Cancel closes with DialogResult false and
 * writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Meldatec.Backend;
using Meldatec.ObjectModel;

namespace Meldatec.UI.Dialogs
{
	/// <summary>
	/// The program options: how imported items are captioned and new albums dated (account
	/// settings, sent to the service through the cache), and how much disk space this computer's
	/// file cache may use (user settings).
	/// </summary>
	public partial class OptionsDialog : Window
	{
		/// <summary>
		/// 1,048,576 bytes. Limits are shown and typed in whole megabytes.
		/// </summary>
		private const long Megabyte = 1024 * 1024;

		/// <summary>Separates the banned caption strings in the account setting.</summary>
		private const char BannedCaptionSeparator = 'æ';

		private Cache _cache;

		public static readonly RoutedUICommand SaveCommand = new RoutedUICommand( "Save the options", "SaveCommand", typeof( OptionsDialog ) );
		public static readonly RoutedUICommand CancelCommand = new RoutedUICommand( "Close without saving", "CancelCommand", typeof( OptionsDialog ) );

		public OptionsDialog()
		{
			this.InitializeComponent();

			this.CommandBindings.Add( new CommandBinding( OptionsDialog.SaveCommand, this.SaveCommand_Executed ) );
			this.CommandBindings.Add( new CommandBinding( OptionsDialog.CancelCommand, this.CancelCommand_Executed ) );
		}

		public OptionsDialog( Cache cache )
			: this()
		{
			_cache = cache;

			LocalRoot root = cache.GetLocalRoot();
			if (root != null)
			{
				// When exactly one flag is on, its button is ticked. When neither or both are on,
				// None is ticked, and saving from that state writes both flags as false.
				ServiceUserAccountInfo account = root.AccountInfo;
				// The import ignores both caption settings when both are on.
				if (account.AutoCaption && !account.AutoCaptionFromFilename)
					this.CaptionMetadataRadioButton.IsChecked = true;
				else if (account.AutoCaptionFromFilename && !account.AutoCaption)
					this.CaptionFilenameRadioButton.IsChecked = true;
				else
					this.CaptionNoneRadioButton.IsChecked = true;

				// The setting holds the strings joined by the separator. They are shown one per
				// line, so two stored strings become two lines.
				if (!String.IsNullOrEmpty( account.BannedAutoCaptionStrings ))
					this.BannedCaptionsTextBox.Text = String.Join( Environment.NewLine, account.BannedAutoCaptionStrings.Split( BannedCaptionSeparator ) );

				this.AutoDateCheckBox.IsChecked = account.AutoDate;
			}

			// A limit with no value shows as an empty box.
			this.ThumbnailsTextBox.Text = ToMegabytes( cache.FileCache.Thumbnails.MaximumCapacity );
			this.NormalFilesTextBox.Text = ToMegabytes( cache.FileCache.NormalFiles.MaximumCapacity );
			this.LargeFilesTextBox.Text = ToMegabytes( cache.FileCache.LargeFiles.MaximumCapacity );
		}

		private static string ToMegabytes( long? bytes )
		{
			// Integer division truncates, so 1,572,864 bytes shows as 1.
			return bytes.HasValue ? (bytes.Value / Megabyte).ToString() : String.Empty;
		}

		/// <summary>
		/// The size typed in the box, or the current one when the box holds no positive number.
		/// </summary>
		private static long? FromMegabytes( string text, long? current )
		{
			long megabytes;
			// "200" gives 209,715,200 bytes. Blank, zero, negative or non-numeric text such as
			// "abc" returns current instead, so the limit stays as it was. The text must not be
			// null.
			if (long.TryParse( text.Trim(), out megabytes ) && megabytes > 0)
				return megabytes * Megabyte;
			return current;
		}

		private void SaveCommand_Executed( object sender, ExecutedRoutedEventArgs e )
		{
			e.Handled = true;

			LocalRoot root = _cache.GetLocalRoot();
			if (root != null)
			{
				List<string> banned = new List<string>();
				// Splitting on both CR and LF with empty entries removed keeps Windows line breaks
				// from making blank strings. Lines that are only spaces are dropped by the trim
				// check below.
				foreach (string line in this.BannedCaptionsTextBox.Text.Split( new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries ))
				{
					if (line.Trim().Length > 0)
						banned.Add( line.Trim() );
				}
				// When there are no lines, null is stored rather than an empty string.
				string bannedText = banned.Count > 0 ? String.Join( BannedCaptionSeparator.ToString(), banned.ToArray() ) : null;

				ObjectChange[] changes;
				// The setters run while the context is open, and its recorded changes are copied
				// to an array before the block ends. They are then sent with the account info.
				using (UpdateContext context = new UpdateContext( root.AccountInfo ))
				{
					// IsChecked is a nullable bool, so an indeterminate or null state counts as
					// off.
					root.AccountInfo.AutoCaption = this.CaptionMetadataRadioButton.IsChecked == true;
					root.AccountInfo.AutoCaptionFromFilename = this.CaptionFilenameRadioButton.IsChecked == true;
					root.AccountInfo.BannedAutoCaptionStrings = bannedText;
					root.AccountInfo.AutoDate = this.AutoDateCheckBox.IsChecked == true;

					changes = context.Changes.ToArray();
				}

				_cache.UpdateAccountInfo( root.AccountInfo, changes );
			}

			UserLocalSettings local = UserSettings.Instance.Local;
			// The current capacity is the fallback, so a blank or invalid box keeps the existing
			// limit.
			local.ThumbnailsSizeQuota = FromMegabytes( this.ThumbnailsTextBox.Text, _cache.FileCache.Thumbnails.MaximumCapacity );
			local.NormalFilesSizeQuota = FromMegabytes( this.NormalFilesTextBox.Text, _cache.FileCache.NormalFiles.MaximumCapacity );
			local.LargeFilesSizeQuota = FromMegabytes( this.LargeFilesTextBox.Text, _cache.FileCache.LargeFiles.MaximumCapacity );
			UserSettings.Instance.Save();

			// The values saved above are also applied to the running file cache, so the limits
			// take effect in this session.
			_cache.FileCache.Thumbnails.MaximumCapacity = local.ThumbnailsSizeQuota;
			_cache.FileCache.NormalFiles.MaximumCapacity = local.NormalFilesSizeQuota;
			_cache.FileCache.LargeFiles.MaximumCapacity = local.LargeFilesSizeQuota;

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
