/*
 * Shows a video preview in an embedded web browser, loading a page whose address is built from the
 * session cookie and the album, section and image ids. The form itself is handed to the page as
 * its scripting object, so page script can call public methods such as SetSize to fit the window
 * to the video. Closing stops and blanks the browser, and Escape closes through a hidden cancel
 * button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

using Meldatec.Backend;
using Meldatec.UI.Utilities;
using Meldatec.Utilities;

namespace Meldatec.UI.Dialogs {
	/// <summary>
	/// ComVisible is required for the form to serve as the browser's ObjectForScripting.
	/// </summary>
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	[ComVisible(true)]
	public class VideoPreviewDialog : Form {
		private readonly Cache Cache;
		private IContainer components;
		private WebBrowser webBrowser1;
		private Button cancelButton;

		public VideoPreviewDialog() {
			InitializeComponent();
		}

		public VideoPreviewDialog(Cache cache, Meldatec.ObjectModel.LocalImage image, long serviceAlbumId, long serviceSectionId, long serviceImageId)
            : this() {
            
            Icon = ImageUtils.LoadIconResource("Small/Play.png");
            Cache = cache;
            webBrowser1.ObjectForScripting = this;
            String uri = BrowserUtils.GetVideoPreviewUri(cache.SessionCookie, 
                                                         serviceAlbumId, 
                                                         serviceSectionId, 
                                                         serviceImageId, 
                                                         "F3F3F3");
            this.webBrowser1.Navigate(uri);
            this.webBrowser1.AllowWebBrowserDrop = false;

		}

		protected override void OnClosed(EventArgs e) {
			// clear the display.
			// this is an ugly hack to stop the audio playback of an open preview
			// when the dialog closes
			webBrowser1.Stop();
			webBrowser1.DocumentText = "";
			webBrowser1.Update();
			base.OnClosed(e);
		}

		/// <summary>
		/// The button sits off-screen at a negative position; it exists so Escape, via
		/// CancelButton, closes the form.
		/// </summary>
		private void cancelButton_Click(object sender, EventArgs e) {
			this.Close();
		}

		public void SetSize(int width, int height) {
			// Allow a margin around the video and keep the dialog centred.
			int realWidth = width + 80;
			int realHeight = height + 80;
			// For a 400x300 video on a 560-wide form, the new width is 480, widthDiff is 80, and
			// Left moves right by 40.
			int widthDiff = this.Width - realWidth;
			int heightDiff = this.Height - realHeight;
			this.Left += widthDiff / 2;
			this.Top += heightDiff / 2;
			this.Width = realWidth;
			this.Height = realHeight;
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.webBrowser1 = new WebBrowser();
			this.cancelButton = new Button();
			this.SuspendLayout();
			// 
			// webBrowser1
			// 
			this.webBrowser1.AllowNavigation = false;
			this.webBrowser1.Dock = DockStyle.Fill;
			this.webBrowser1.Location = new Point(0, 0);
			this.webBrowser1.MinimumSize = new Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.ScrollBarsEnabled = false;
			this.webBrowser1.Size = new Size(558, 457);
			this.webBrowser1.TabIndex = 0;
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(-20, 0);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(10, 10);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "button1";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			// 
			// VideoPreviewDialog
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(558, 457);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.webBrowser1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new Size(100, 100);
			this.Name = "VideoPreviewDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Meldatec Video Preview";
			this.ResumeLayout(false);
		}
	}
}
