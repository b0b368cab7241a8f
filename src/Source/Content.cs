/*
 * Read-only dialog that shows one named text: SetText puts the name in the title bar and the text
 * in a scrollable multiline box.
 */
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace UnresRef {
	public class Content : Form {
		public Content() {
			InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.tbContent = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// tbContent
			// 
			this.tbContent.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
									| System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this.tbContent.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.tbContent.Location = new System.Drawing.Point(0, 0);
			this.tbContent.Multiline = true;
			this.tbContent.Name = "tbContent";
			this.tbContent.ReadOnly = true;
			this.tbContent.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbContent.Size = new System.Drawing.Size(293, 273);
			this.tbContent.TabIndex = 0;
			// 
			// Content
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 273);
			this.Controls.Add(this.tbContent);
			this.Name = "Content";
			this.Text = "Content";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public void SetText(string name, string src) {
			this.Text = name;
			this.tbContent.Text = src;
			// Puts the caret at the start with nothing selected, so no text opens highlighted.
			this.tbContent.Select(0, 0);
		}

		#region Variables
			private System.ComponentModel.IContainer components = null;
			private System.Windows.Forms.TextBox tbContent;
		#endregion
	}
}
