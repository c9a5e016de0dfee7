/*
 * A Windows Forms dialog whose browser opens the connections page at a session address built from
 * the cache's cookie. Close, or Escape through CancelButton, just closes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Meldatec.Utilities;

namespace Meldatec.UI.Dialogs {
	/// <summary>
	/// Shows the service's connections page, signed in with the session, where friends and
	/// family are invited. The invitations are made on the service, so the caller validates
	/// afterwards to bring the new connections into the cache.
	/// </summary>
	public class InviteDialog : Form {
		private WebBrowser webBrowser1;
		private Button closeButton;

		public InviteDialog() {
			InitializeComponent();
		}

		public InviteDialog(Cache cache)
			: this() {
			// Navigation starts in the constructor, before the dialog is shown.
			this.webBrowser1.Navigate(BrowserUtils.GetSessionUri(BrowserUtils.ConnectionsUri, cache.SessionCookie));
		}

		private void closeButton_Click(object sender, EventArgs e) {
			this.Close();
		}

		private void InitializeComponent() {
			this.webBrowser1 = new WebBrowser();
			this.closeButton = new Button();
			this.SuspendLayout();
			// 
			// webBrowser1
			// 
			this.webBrowser1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.webBrowser1.AllowWebBrowserDrop = false;
			this.webBrowser1.Location = new Point(0, 0);
			this.webBrowser1.MinimumSize = new Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new Size(640, 440);
			this.webBrowser1.TabIndex = 0;
			// 
			// closeButton
			// 
			this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.closeButton.DialogResult = DialogResult.Cancel;
			this.closeButton.Location = new Point(557, 448);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new Size(75, 23);
			this.closeButton.TabIndex = 1;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new EventHandler(this.closeButton_Click);
			// 
			// InviteDialog
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.CancelButton = this.closeButton;
			this.ClientSize = new Size(640, 479);
			this.Controls.Add(this.closeButton);
			this.Controls.Add(this.webBrowser1);
			this.MinimizeBox = false;
			this.MinimumSize = new Size(320, 240);
			this.Name = "InviteDialog";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Invite Friends and Family";
			this.ResumeLayout(false);
		}
	}
}
