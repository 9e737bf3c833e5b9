/*
 * Options dialog that shows and edits the shared parsing flag Form1.OptimizeParsing through one
 * check box. The box is loaded from the flag when the form opens and writes back on every toggle,
 * so OK only closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TalteNex
{
	public class FormOptions : Form
	{
		private IContainer components;
		private CheckBox chkOptimize;
		private TextBox txtWarning;
		private Button btnOK;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.chkOptimize = new CheckBox();
			this.txtWarning = new TextBox();
			this.btnOK = new Button();
			this.SuspendLayout();

			this.chkOptimize.AutoSize = true;
			this.chkOptimize.Location = new Point(12, 46);
			this.chkOptimize.Name = "chkOptimize";
			this.chkOptimize.Size = new Size(146, 17);
			this.chkOptimize.TabIndex = 0;
			this.chkOptimize.Text = "Ignore XML Namespaces";
			this.chkOptimize.UseVisualStyleBackColor = true;
			this.chkOptimize.CheckedChanged += new EventHandler(this.chkOptimize_CheckedChanged);

			this.txtWarning.Location = new Point(11, 78);
			this.txtWarning.Multiline = true;
			this.txtWarning.Name = "txtWarning";
			this.txtWarning.Size = new Size(391, 130);
			this.txtWarning.TabIndex = 1;

			this.btnOK.Location = new Point(165, 220);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new Size(71, 20);
			this.btnOK.TabIndex = 2;
			this.btnOK.Text = "OK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new EventHandler(this.btnOK_Click);

			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(418, 262);
			this.ControlBox = false;
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.txtWarning);
			this.Controls.Add(this.chkOptimize);
			this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
			this.MaximumSize = new Size(434, 296);
			this.MinimumSize = new Size(434, 296);
			this.Name = "FormOptions";
			this.Text = "Options";
			this.Load += new EventHandler(this.FormOptions_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		public FormOptions()
		{
			InitializeComponent();
		}

		private void FormOptions_Load(object sender, EventArgs e)
		{
			this.CenterToParent();
			// Setting Checked here raises CheckedChanged, which writes the same value back to the
			// flag, so loading leaves it unchanged.
			this.chkOptimize.Checked = Form1.OptimizeParsing;
			this.txtWarning.Text = "Check this option if the XML file has a very large (10,000+) number of uniquely named elements, ";
			this.txtWarning.Text += "but only if the XML has no declared namespaces.";
			this.txtWarning.Text += "In such cases this option can significantly increase parsing speed." + Environment.NewLine + Environment.NewLine;
			this.txtWarning.Text += "WARNING: if this option is checked and a namespace is referenced, a warning message will display and the file will be closed";

		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		private void chkOptimize_CheckedChanged(object sender, EventArgs e)
		{
			// The flag changes as soon as the box is toggled; no cancel path restores the earlier
			// value.
			Form1.OptimizeParsing = chkOptimize.Checked;
			
		}
	}
}
