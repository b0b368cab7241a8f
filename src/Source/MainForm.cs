/*
 * Scans a TI group archive for function references that name no function in the same archive, and
 * lists them in a tree. After Core.Unzip succeeds on the chosen file, the files in the folder
 * named by the archive's path without its extension are read. They are grouped into folder nodes
 * by the text before the first dot, and each file becomes a caller node whose children are its
 * references, red when missing. Three check boxes decide which nodes survive pruning. Init clears
 * the tree and counters whenever the path or a filter changes, so a stale result is dropped before
 * the next scan.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace UnresRef {
	public class MainForm : Form {
		/// <summary>
		/// Action bound to a key; undef means the key has no binding.
		/// </summary>
		private enum accel {
			undef,
			path,
			scan
		}

		private const char dot = '.';

		/// <summary>
		/// Maps AcceleratorKey entries to accel actions; filled once by MapAccelerators in the
		/// constructor.
		/// </summary>
		private Hashtable accelHash      = null;
		/// <summary>
		/// File names from the last scan; FileExists searches this list, so it must be set before
		/// references are checked.
		/// </summary>
		private List<string> files       = null;
		/// <summary>
		/// Counters shown in the status label after a scan; Init resets both to zero.
		/// </summary>
		private int scanned              = 0;
		private int unres                = 0;
		private bool expanded            = false; // flag of expanding nodes
		private string selPath           = null;  // last used path
		/// <summary>
		/// Folder read by the scan, derived from tbPath; also deleted on close and before each
		/// rescan.
		/// </summary>
		private string path              = null;

		#region Methods
			public MainForm(string path) {
				this.InitializeComponent();
				this.MapAccelerators();

				// show version of program
				this.Text = Application.ProductName + " " + Application.ProductVersion;

				if (path != null) {
					this.tbPath.Text = path;
				}

				this.Init();
				// Enter selects an archive first; bPath_Click later makes Scan the accept button.
				this.AcceptButton = this.bSelect; // first button in form
			}
		#endregion

		#region Control events
			/// <summary>
			/// Ctrl+O opens the file dialog and Ctrl+S scans only while Scan is enabled; returning
			/// true marks the key as handled.
			/// </summary>
			protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
				bool cancel = false;
				accel action = accel.undef;

				if (this.accelHash.ContainsKey(new AcceleratorKey(keyData))) {
					action = (accel)this.accelHash[keyData];

					switch (action) {
						case accel.path:
							this.bPath_Click(null, null); cancel = true;
							break;
						case accel.scan:
							if (this.bScan.Enabled) {
								this.bScan_Click(null, null); cancel = true;
							}
							break;
					}
				}

			return cancel;
			}

			private void bPath_Click(object sender, EventArgs e) {
				string path = this.GetPath();

				if (path != null) {
					this.tbPath.Text = path;
				}

				this.Init();
				this.AcceptButton = this.bScan;
			}

			private void bScan_Click(object sender, EventArgs e) {
				// Drops the extension, e.g. "C:\x\game.tig" becomes "C:\x\game".
				this.path = Path.Combine(Path.GetDirectoryName(this.tbPath.Text), Path.GetFileNameWithoutExtension(this.tbPath.Text));
				this.Cursor = Cursors.WaitCursor;

				this.Init();

				// Deletes the folder left by an earlier scan so files of two archives are not
				// mixed.
				if (Directory.Exists(this.path)) {
					try {
						Directory.Delete(this.path, true);
					}
					catch (Exception ex) {
						Core.Error(ex);
						return;
					}
				}

				if (Core.Unzip(this.tbPath.Text)) {
					this.Scan(this.tvResults, this.prbProgress, this.lblState, this.path);
				}
				else {
					Core.Error("The file you have selected is not a TI group file");
				}

				this.Cursor = Cursors.Default;
			}

			private void Scan(TreeView view, ProgressBar bar, Label lbl, string path) {
				Core core = new Core(path);
				string last = null;

				view.BeginUpdate();
				// A null list means nothing was found and the else branch reports an empty
				// archive.
				this.files = core.GetFiles();

				if (this.files != null) {
					try {
						// One step per file; CallerContUnresRef steps once for every file, skipped
						// ones included.
						bar.Maximum = this.files.Count;
						bar.Step = 1;
						bar.Visible = true;

						TreeNode folderNode = null;
						// Files of one folder must be adjacent in the list: a new folder node
						// starts whenever the name before the first dot changes.
						foreach (string file in this.files) {
							string folder = GetFolderName(file);

							if (folder != last) {
							if (folderNode != null) {
								// Prunes the finished folder by its colour, which is red once any
								// of its files had a missing reference.
								RemoveNode((folderNode.ForeColor == Color.Red), folderNode);
							}

								folderNode = this.tvResults.Nodes.Add(folder);
							}

							if (this.CallerContUnresRef(folderNode, file)) {
								folderNode.ForeColor = Color.Red;
							}

							last = GetFolderName(file);
						}

						// The last folder has no following folder to trigger its pruning, so it is
						// pruned here.
						RemoveNode((folderNode.ForeColor == Color.Red), folderNode);

						bar.Visible = false;
						bar.Value = 0;
					}
					catch (Exception ex) {
						Core.Error(ex);
						return;
					}

					view.EndUpdate();
					lbl.Text = string.Format("{0} unresolved references found ({1} files scanned)", this.unres, this.scanned);
				}
				else {
					lbl.Text = "The TI group file is empty";
					view.EndUpdate();
				}

				core.Dispose();
			}

			private void CB_CheckedChanged(object sender, EventArgs e) {
				this.Init();
			}

			private void tbPath_Validating(object sender, System.ComponentModel.CancelEventArgs e) {
				if (File.Exists(this.tbPath.Text)) {
					e.Cancel = false;
				}
				else {
					Core.Error("The path you have entered does not exist");
					e.Cancel = true;
				}

				this.Init();
			}

			private void tbPath_Enter(object sender, EventArgs e) {
				this.tbPath.SelectAll();
			}

			private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
				e.Cancel = false;

				// remove temporary folder
				if (Directory.Exists(this.path)) {
					try {
						Directory.Delete(this.path, true);
					}
					catch (Exception ex) {
						Core.Error(ex);
					}
				}
			}

			private void tbPath_TextChanged(object sender, EventArgs e) {
				this.Init();

				// ensure the one handler
				try { this.tbPath.Validating -= new System.ComponentModel.CancelEventHandler(this.tbPath_Validating); }
				catch { }
				finally { this.tbPath.Validating += new System.ComponentModel.CancelEventHandler(this.tbPath_Validating); }
			}

			private void tvResults_AfterSelect(object sender, TreeViewEventArgs e) {
				string nodeName = e.Node.Text;

				// if it's file node and not "(n)" node
				if (nodeName.Split(dot).Length == 3) {
					Content form = new Content();

					form.SetText(
						e.Node.Text,
						Core.GetFunction(Path.Combine(this.path, e.Node.Text))
						);

					form.ShowDialog();
				}
			}

			private void tvResults_DoubleClick(object sender, EventArgs e) {
				this.tvResults.BeginUpdate();

				if (this.expanded) {
					// Double-click toggles between fully expanded and fully collapsed; the flag
					// tracks which one comes next.
					this.tvResults.CollapseAll();
					this.expanded = false;
				}
				else {
					this.tvResults.ExpandAll();
					this.expanded = true;
				}

				this.tvResults.EndUpdate();
			}
		#endregion

		#region Private methods
			/// <summary>
			/// Gets the name of corresponding folder using the file's name.
			/// </summary>
			/// <param name="fileName">The name of file.</param>
			/// <returns></returns>
			private string GetFolderName(string fileName) {
				// Returns the text before the first dot, e.g. "main.f.x" gives "main"; a name
				// without a dot makes Substring throw.
				return fileName.Substring(0, fileName.IndexOf(dot));
			}

			/// <summary>
			/// Caller function containing the unresolved reference.
			/// </summary>
			/// <param name="folderNode">The node with folder name.</param>
			/// <param name="file">The file name (caller function).</param>
			/// <returns></returns>
			private bool CallerContUnresRef(TreeNode folderNode, string file) {
				List<string> refs = null;
				bool contUnres = false;
				TreeNode callerNode = null;

				// Files whose extension ends with "z" are not scanned or counted, but still
				// advance the progress bar below.
				if (Path.GetExtension(file).EndsWith("z") == false) {
					this.scanned++;

					// check whether a node with the file already exists
					contUnres = false;
					// Reuses an existing node with this name prefix instead of adding a duplicate.
					callerNode = this.GetSubnode(folderNode, file);

					if (callerNode == null) {
						callerNode = folderNode.Nodes.Add(file);
					}

					refs = Core.GetReferences(Path.Combine(this.path, file));
					if (refs != null) {
						foreach (string r in refs) {
							// Every reference is checked, not just up to the first missing one, so
							// each gets its own node.
							if (this.ReferenceMissing(callerNode, r)) {
								contUnres = true;
							}
						}
					}

					// With "No refs" checked, caller nodes are kept even when they have no
					// children or are filtered out.
					if (!this.cbNoRefs.Checked) {
						this.RemoveNode(contUnres, callerNode);
					}
				}

				this.prbProgress.PerformStep(); // update progress bar
				return contUnres;
			}

			/// <summary>
			/// Checks whether a reference exists.
			/// </summary>
			/// <param name="callerNode">The name of caller node.</param>
			/// <param name="reference">The reference's name.</param>
			/// <returns></returns>
			private bool ReferenceMissing(TreeNode callerNode, string reference) {
				bool refMissing = false;
				// Turns the separator between folder and function into a dot so the reference
				// matches file names like "folder.func...".
				reference = reference.Replace(Core.DivFoldFunc, dot);
				bool exists = this.FileExists(reference);

				// Adds a node only for references the filters show: missing ones under "Missing
				// refs", all under "Found refs".
				if ((this.cbMissing.Checked && !exists) || this.cbFound.Checked) {
					TreeNode refNode = this.GetSubnode(callerNode, Core.ConvertAll(Core.Greek, reference));

					if (refNode == null) {
						TreeNode newRefNode = callerNode.Nodes.Add(Core.ConvertAll(Core.Greek, reference));

						// Only the first time a missing reference is seen under a caller counts
						// toward unres and turns the nodes red.
						if (!exists) {
							refMissing = true;
							callerNode.ForeColor = Color.Red;
							newRefNode.ForeColor = Color.Red;
							this.unres++;
						}
					}
					else if (!refNode.Text.EndsWith(" (n)")) {
						// A repeat of an existing reference gets the suffix once; GetSubnode's
						// prefix match still finds the suffixed node.
						refNode.Text = refNode.Text + " (n)"; // (n) - not defined		
					}
				}

				return refMissing;
			}

			/// <summary>
			/// Gets the path to archive.
			/// </summary>
			/// <returns></returns>
			private string GetPath() {
				string path             = null;
				OpenFileDialog dlg      = new OpenFileDialog();

				if (this.selPath == null) {
					// On first use the dialog opens in the user's documents folder; later it opens
					// where the last archive was chosen.
					dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal); // user's path in Documents and Settings
				}
				else {
					dlg.InitialDirectory = this.selPath; // select the last used path
				}

				dlg.Title  = "Select archive with functions";
				dlg.Filter = "TI Group|*.tig|Voyage 200 Group|*.vig|All files|*.*";

				if (dlg.ShowDialog(this) == DialogResult.OK) {
					path = dlg.FileName;
					this.selPath = Path.GetDirectoryName(path); // store the path
				}

				// Null when the dialog is cancelled, so callers keep the current text.
				return path;
			}

			/// <summary>
			/// Checks whether a function exists.
			/// </summary>
			/// <param name="name">The name of reference.</param>
			/// <returns></returns>
			private bool FileExists(string name) {
				bool exist = false;

				if (string.IsNullOrEmpty(name) == false) {
					foreach (string f in this.files) {
						// Prefix match: reference "main.f" counts as existing when a file
						// "main.foo.x" is present.
						if (f.StartsWith(Core.ConvertAll(Core.Greek, name))) {
							exist = true;
							break;
						}
					}
				}

				return exist;
			}

			/// <summary>
			/// Initializes the main form.
			/// </summary>
			private void Init() {
				this.scanned  = 0;
				this.unres    = 0;
				this.lblState.Text = string.Empty;

				this.tvResults.BeginUpdate();
				this.tvResults.Nodes.Clear();
				this.tvResults.EndUpdate();

				// Scanning needs an existing file and at least one of Found or Missing checked,
				// otherwise no reference node could show.
				this.bScan.Enabled = File.Exists(this.tbPath.Text) && (this.cbFound.Checked || this.cbMissing.Checked);
			}

			/// <summary>
			/// Gets a node that contains specific child.
			/// </summary>
			/// <param name="parent">The parent node.</param>
			/// <param name="child">The name of child node.</param>
			/// <returns></returns>
			private TreeNode GetSubnode(TreeNode parent, string child) {
				TreeNode found = null;

				foreach (TreeNode tn in parent.Nodes) {
					// First child whose text starts with the name, so suffixed nodes like "x (n)"
					// still match "x".
					if (tn.Text.StartsWith(child)) {
						found = tn;
						break;
					}
				}

				return found;
			}

			/// <summary>
			/// Removes the node.
			/// </summary>
			/// <param name="missing">if set to <c>true</c> [missing].</param>
			/// <param name="node">The node.</param>
			private void RemoveNode(bool missing, TreeNode node) {
				// Removes a node whose kind is filtered out (missing without "Missing refs",
				// resolved without "Found refs") or that has no children; e.g. missing=false with
				// Found unchecked is removed.
				if (((!missing && !this.cbFound.Checked) || (missing && !this.cbMissing.Checked)) || (node.Nodes.Count == 0)) {
					node.Remove();
				}
			}

			/// <summary>
			/// Maps the accelerators.
			/// </summary>
			private void MapAccelerators() {
				this.accelHash = new Hashtable();

				// let's add available accelerator keys
				this.accelHash.Add(new AcceleratorKey(Keys.O | Keys.Control), accel.path);
				// Ctrl+O selects an archive, Ctrl+S runs a scan; ProcessCmdKey looks these up.
				this.accelHash.Add(new AcceleratorKey(Keys.S | Keys.Control), accel.scan);
			}
		#endregion

		#region Infrastructure
			protected override void Dispose(bool disposing) {
				if (disposing && (components != null)) {
					components.Dispose();
				}

				base.Dispose(disposing);
			}

			private void InitializeComponent() {
				this.bSelect = new System.Windows.Forms.Button();
				this.bScan = new System.Windows.Forms.Button();
				this.cbFound = new System.Windows.Forms.CheckBox();
				this.cbMissing = new System.Windows.Forms.CheckBox();
				this.tvResults = new System.Windows.Forms.TreeView();
				this.lblState = new System.Windows.Forms.Label();
				this.tbPath = new System.Windows.Forms.TextBox();
				this.lblPath = new System.Windows.Forms.Label();
				this.prbProgress = new System.Windows.Forms.ProgressBar();
				this.cbNoRefs = new System.Windows.Forms.CheckBox();
				this.SuspendLayout();
				// 
				// bSelect
				// 
				this.bSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
				this.bSelect.Location = new System.Drawing.Point(324, 13);
				this.bSelect.Name = "bSelect";
				this.bSelect.Size = new System.Drawing.Size(75, 23);
				this.bSelect.TabIndex = 1;
				this.bSelect.Text = "Select...";
				this.bSelect.UseVisualStyleBackColor = true;
				this.bSelect.Click += new System.EventHandler(this.bPath_Click);
				// 
				// bScan
				// 
				this.bScan.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
				this.bScan.Enabled = false;
				this.bScan.Location = new System.Drawing.Point(324, 50);
				this.bScan.Name = "bScan";
				this.bScan.Size = new System.Drawing.Size(75, 23);
				this.bScan.TabIndex = 4;
				this.bScan.Text = "Scan";
				this.bScan.UseVisualStyleBackColor = true;
				this.bScan.Click += new System.EventHandler(this.bScan_Click);
				// 
				// cbFound
				// 
				this.cbFound.AutoSize = true;
				this.cbFound.Location = new System.Drawing.Point(122, 53);
				this.cbFound.Name = "cbFound";
				this.cbFound.Size = new System.Drawing.Size(76, 17);
				this.cbFound.TabIndex = 2;
				this.cbFound.Text = "Found refs";
				this.cbFound.UseVisualStyleBackColor = true;
				this.cbFound.CheckedChanged += new System.EventHandler(this.CB_CheckedChanged);
				// 
				// cbMissing
				// 
				this.cbMissing.AutoSize = true;
				this.cbMissing.Checked = true;
				this.cbMissing.CheckState = System.Windows.Forms.CheckState.Checked;
				this.cbMissing.Location = new System.Drawing.Point(235, 53);
				this.cbMissing.Name = "cbMissing";
				this.cbMissing.Size = new System.Drawing.Size(81, 17);
				this.cbMissing.TabIndex = 3;
				this.cbMissing.Text = "Missing refs";
				this.cbMissing.UseVisualStyleBackColor = true;
				this.cbMissing.CheckedChanged += new System.EventHandler(this.CB_CheckedChanged);
				// 
				// tvResults
				// 
				this.tvResults.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
									| System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
				this.tvResults.Location = new System.Drawing.Point(16, 88);
				this.tvResults.Name = "tvResults";
				this.tvResults.Size = new System.Drawing.Size(383, 240);
				this.tvResults.TabIndex = 5;
				this.tvResults.DoubleClick += new System.EventHandler(this.tvResults_DoubleClick);
				this.tvResults.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvResults_AfterSelect);
				// 
				// lblState
				// 
				this.lblState.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
				this.lblState.AutoSize = true;
				this.lblState.Location = new System.Drawing.Point(18, 344);
				this.lblState.Name = "lblState";
				this.lblState.Size = new System.Drawing.Size(0, 13);
				this.lblState.TabIndex = 7;
				// 
				// tbPath
				// 
				this.tbPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
				this.tbPath.Location = new System.Drawing.Point(48, 13);
				this.tbPath.Name = "tbPath";
				this.tbPath.Size = new System.Drawing.Size(262, 20);
				this.tbPath.TabIndex = 0;
				this.tbPath.Text = "Click button to select the path";
				this.tbPath.TextChanged += new System.EventHandler(this.tbPath_TextChanged);
				this.tbPath.Enter += new System.EventHandler(this.tbPath_Enter);
				// 
				// lblPath
				// 
				this.lblPath.AutoSize = true;
				this.lblPath.Location = new System.Drawing.Point(12, 17);
				this.lblPath.Name = "lblPath";
				this.lblPath.Size = new System.Drawing.Size(32, 13);
				this.lblPath.TabIndex = 6;
				this.lblPath.Text = "Path:";
				// 
				// prbProgress
				// 
				this.prbProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
				this.prbProgress.Location = new System.Drawing.Point(16, 338);
				this.prbProgress.Name = "prbProgress";
				this.prbProgress.Size = new System.Drawing.Size(383, 23);
				this.prbProgress.TabIndex = 8;
				this.prbProgress.Visible = false;
				// 
				// cbNoRefs
				// 
				this.cbNoRefs.AutoSize = true;
				this.cbNoRefs.Location = new System.Drawing.Point(17, 53);
				this.cbNoRefs.Name = "cbNoRefs";
				this.cbNoRefs.Size = new System.Drawing.Size(60, 17);
				this.cbNoRefs.TabIndex = 9;
				this.cbNoRefs.Text = "No refs";
				this.cbNoRefs.UseVisualStyleBackColor = true;
				this.cbNoRefs.CheckedChanged += new System.EventHandler(this.CB_CheckedChanged);
				// 
				// MainForm
				// 
				this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
				this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
				this.ClientSize = new System.Drawing.Size(417, 373);
				this.Controls.Add(this.cbNoRefs);
				this.Controls.Add(this.prbProgress);
				this.Controls.Add(this.lblPath);
				this.Controls.Add(this.tbPath);
				this.Controls.Add(this.lblState);
				this.Controls.Add(this.tvResults);
				this.Controls.Add(this.cbMissing);
				this.Controls.Add(this.cbFound);
				this.Controls.Add(this.bScan);
				this.Controls.Add(this.bSelect);
				this.MinimumSize = new System.Drawing.Size(425, 400);
				this.Name = "MainForm";
				this.Text = "Name Version";
				this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
				this.ResumeLayout(false);
				this.PerformLayout();

			}

			private System.ComponentModel.IContainer components = null;
			private System.Windows.Forms.Button bSelect;
			private System.Windows.Forms.Button bScan;
			private System.Windows.Forms.CheckBox cbFound;
			private System.Windows.Forms.CheckBox cbMissing;
			private System.Windows.Forms.TreeView tvResults;
			private System.Windows.Forms.Label lblState;
			private System.Windows.Forms.TextBox tbPath;
			private System.Windows.Forms.Label lblPath;
			private System.Windows.Forms.ProgressBar prbProgress;
			private System.Windows.Forms.CheckBox cbNoRefs;
		#endregion
	}
}
