/*
 * Fixed-size welcome window with no control box. On load it centres itself on screen, fills an
 * embedded browser with a page built as one HTML string, and closes when its single button is
 * clicked. The layout is a horizontal split with the browser above and the button in a fixed lower
 * panel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TalteNex
{
	public class Intro : Form
	{
		/// <summary>
		/// Owns toolTip1, so Dispose releases the tooltip through this container.
		/// </summary>
		private IContainer components;
		private ToolTip toolTip1;
		private SplitContainer splitContainer1;
		private WebBrowser webBrowser1;
		private Button btnContinue;
		private string rootTagName = String.Empty;

		public Intro()
		{
			InitializeComponent();
		}

		private void frmIntro_Load(object sender, EventArgs e)
		{
			this.CenterToScreen();

			string docText = "<html><body style=' background-color:#DCDCDC; margin:top:3%;margin:left:1%;margin:right:1%;'> <h1 style='color:#FF4500; text-align:center; font-size:x-large'>Welcome To TalteNex Viewer</h1>";

			docText += "<br /><br />";
			docText += "<div style='color:#000080; font-size:medium; text-align:left '>";
			docText += "<ul style='line-height:1.2'>";
			docText += "<li>Browse any XML file in tree view or source view.<br /><br /></li>";
			docText += "<li>No file size limit.<br /><br /></li>";
			docText += "<li><b style='color:#FF4500'>Free</b> to use, but not for resale and not for distribution with commercial products. The full license agreement is in the help menu.<br /><br /></li>";
			docText += "<li>From the makers of TalteNex Editor. Visit us on the Web at www.vendor.example.</li>";
			docText += "</ul>";
			docText += "</div>";

			docText += "</body></html>";
			// The whole page is handed over at once as markup, so no file or network load is
			// involved.
			this.webBrowser1.DocumentText = docText;
			// Colour (255, 69, 0) is the same #FF4500 used for the page heading.
			this.btnContinue.BackColor = Color.FromArgb(255, 69, 0);
		}

		private void btnContinue_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// With the 484-pixel-high split set at 438, the browser takes the top 438 pixels and the
		/// button panel gets what remains below the splitter.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			this.toolTip1 = new ToolTip(components);
			this.splitContainer1 = new SplitContainer();
			this.webBrowser1 = new WebBrowser();
			this.btnContinue = new Button();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();

			this.splitContainer1.Dock = DockStyle.Fill;
			this.splitContainer1.FixedPanel = FixedPanel.Panel2;
			this.splitContainer1.IsSplitterFixed = true;
			this.splitContainer1.Location = new Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = Orientation.Horizontal;
			this.splitContainer1.Panel1.Controls.Add(this.webBrowser1);
			this.splitContainer1.Panel2.Controls.Add(this.btnContinue);
			this.splitContainer1.Size = new Size(485, 484);
			this.splitContainer1.SplitterDistance = 438;
			this.splitContainer1.TabIndex = 0;

			this.webBrowser1.AllowNavigation = false;
			this.webBrowser1.AllowWebBrowserDrop = false;
			this.webBrowser1.Dock = DockStyle.Fill;
			this.webBrowser1.Location = new Point(0, 0);
			this.webBrowser1.MinimumSize = new Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.ScriptErrorsSuppressed = true;
			this.webBrowser1.Size = new Size(485, 438);
			this.webBrowser1.TabIndex = 0;

			this.btnContinue.Location = new Point(155, 3);
			this.btnContinue.Name = "btnContinue";
			this.btnContinue.Size = new Size(143, 25);
			this.btnContinue.TabIndex = 0;
			this.btnContinue.Text = "Start TalteNex Viewer";
			this.btnContinue.UseVisualStyleBackColor = true;
			this.btnContinue.Click += new EventHandler(this.btnContinue_Click);

			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoValidate = AutoValidate.Disable;
			this.BackColor = Color.Gainsboro;
			this.CausesValidation = false;
			this.ClientSize = new Size(485, 484);
			this.ControlBox = false;
			this.Controls.Add(this.splitContainer1);
			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.MaximumSize = new Size(501, 500);
			this.MinimumSize = new Size(501, 500);
			this.Name = "Intro";
			this.SizeGripStyle = SizeGripStyle.Hide;
			this.Load += new EventHandler(this.frmIntro_Load);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

	}
}
