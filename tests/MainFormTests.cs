/*
 * Drives MainForm the way Program does, by constructing it on an archive path, and reaches its
 * protected handlers (ProcessCmdKey, OnValidating, OnDoubleClick) through reflection. Archives are
 * zips built with SharpZipLib whose entries carry 88 zero bytes before their text. A scan unpacks
 * the archive into a folder named after it, next to it, which the closing test expects to be
 * removed. Results are compared by turning the tree into a bracketed string through Texts.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace UnresRef.Tests {
	/// <summary>
	/// The jobs of the main form, run as Program joins them: a MainForm on an archive, keys through ProcessCmdKey.
	/// </summary>
	public class MainFormTests : TempFolder {
		#region Helpers
			/// <summary>
			/// Writes a group archive; entries are pairs of a file's name and its text after the 88-byte header.
			/// </summary>
			private string Archive(string name, params string[] entries) {
				string path = Path.Combine(this.dir, name);

				using (ZipOutputStream zip = new ZipOutputStream(File.Create(path))) {
					// Entries come in name/text pairs, so the loop steps by two and reads
					// entries[i + 1] as the text.
					for (int i = 0; i < entries.Length; i += 2) {
						// The first 88 bytes stay zero; for example "\rReturn 1" (9 characters)
						// gives a 97-byte entry.
						byte[] data = new byte[88 + entries[i + 1].Length];
						for (int c = 0; c < entries[i + 1].Length; c++) {
							// Each character becomes one byte, so "\x80" is written as the byte
							// 0x80.
							data[88 + c] = (byte)entries[i + 1][c];
						}

						zip.PutNextEntry(new ZipEntry(entries[i]));
						zip.Write(data, 0, data.Length);
					}
				}

				return path;
			}

			private static T Get<T>(Form form, string name) where T : Control {
				return (T)form.Controls[name];
			}

			private static bool Key(MainForm form, Keys keys) {
				// ProcessCmdKey is protected, so it is looked up by name; its result tells whether
				// the form handled the key.
				MethodInfo process = typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance);

				return (bool)process.Invoke(form, new object[] { new Message(), keys });
			}

			/// <summary>
			/// Opens the form on a new archive and scans it with Ctrl+S.
			/// </summary>
			private MainForm Scan(params string[] entries) {
				// The archive is always named group.tig, which is why tests look for the unpacked
				// folder "group".
				MainForm form = new MainForm(this.Archive("group.tig", entries));

				Assert.True(Key(form, Keys.Control | Keys.S));
				return form;
			}

			/// <summary>
			/// The tree as text: each node in brackets with its children, "!" after a red one.
			/// </summary>
			private static string Texts(TreeNodeCollection nodes) {
				string s = string.Empty;

				foreach (TreeNode node in nodes) {
					// Example: a red "main" holding a red "main.prog.89p" with no children yields
					// "[main![main.prog.89p!]]".
					s += "[" + node.Text + (node.ForeColor == Color.Red ? "!" : "") + Texts(node.Nodes) + "]";
				}

				return s;
			}
		#endregion

		#region Jobs
			[Fact]
			public void StartFillsThePathAndEnablesScanForAnArchiveAndAFilter() {
				string tig = this.Archive("start.tig");
				MainForm form = new MainForm(tig);

				Assert.Equal("UnresRef 1.0.0", form.Text);
				Assert.Equal(tig, Get<TextBox>(form, "tbPath").Text);
				Assert.True(Get<Button>(form, "bScan").Enabled);
				// With cbMissing cleared and the other filters as they start, no filter is chosen
				// and Scan turns off.
				Get<CheckBox>(form, "cbMissing").Checked = false;
				Assert.False(Get<Button>(form, "bScan").Enabled);
				// A path to no existing file keeps Scan disabled even with a filter on.
				Assert.False(Get<Button>(new MainForm(tig + ".none"), "bScan").Enabled);
			}

			[Fact]
			public void CtrlOIsTheSelectKeyAndOtherKeysGoOn() {
				MainForm form = new MainForm(null);
				// accelHash is private, so it is read by reflection.
				Hashtable table = (Hashtable)typeof(MainForm).GetField("accelHash", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

				Assert.True(table.ContainsKey(new AcceleratorKey(Keys.Control | Keys.O)));
				// The bare Keys value finds the same entry because AcceleratorKey hashes its Keys
				// value and its Equals accepts a Keys operand.
				Assert.Equal("path", table[Keys.Control | Keys.O].ToString());
				// A key with no entry returns false, so it is passed on to default handling.
				Assert.False(Key(form, Keys.Control | Keys.X));
			}

			[Fact]
			public void LeavingThePathBoxValidatesTheTypedPath() {
				MainForm form = new MainForm(this.Archive("typed.tig"));
				// Cancel starts true, so false afterwards shows the handler cleared it for a valid
				// path.
				CancelEventArgs e = new CancelEventArgs(true);

				typeof(Control).GetMethod("OnValidating", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Get<TextBox>(form, "tbPath"), new object[] { e });
				Assert.False(e.Cancel);
			}

			[Fact]
			public void ScanShowsMissingReferencesInRedAndCountsThem() {
				Directory.CreateDirectory(Path.Combine(this.dir, "group"));
				// A file left from an earlier scan must not appear in the results.
				File.WriteAllText(Path.Combine(this.dir, "group", "main.stale.89p"), "from an earlier scan");

				MainForm form = this.Scan(
					"main.prog.89p", "\rprog()\rPrgm\r main\\helper(1)\r main\\gone(2)\r main\\gone(3)\rEndPrgm",
					"main.helper.89f", "\rhelper(x)\rFunc\rReturn x\rEndFunc",
					"main.lib.89z", "\r main\\none(1)",
					"util.other.89p", "\rother()\rPrgm\r main\\prog()\rEndPrgm");

				// main\gone is called twice but gives one red node; main\helper resolves and, with
				// cbFound off, is not listed.
				Assert.Equal("[main![main.prog.89p![main.gone (n)!]]]", Texts(Get<TreeView>(form, "tvResults").Nodes));
				Assert.Equal("1 unresolved references found (3 files scanned)", Get<Label>(form, "lblState").Text);

				Get<TextBox>(form, "tbPath").Text = string.Empty;
				// With an empty path Ctrl+S is not handled.
				Assert.False(Key(form, Keys.Control | Keys.S));
			}

			[Fact]
			public void ScanGivesOneNodeForEachFolder() {
				string[] entries = new string[32];
				string[] folders = { "alpha", "beta", "gamma", "delta" };

				for (int i = 0; i < 16; i++) {
					// i = 5 gives "beta.p1.89p"; each folder gets four files, each with one
					// missing call.
					entries[2 * i] = folders[i % 4] + ".p" + i / 4 + ".89p";
					entries[2 * i + 1] = "\r main\\none(1)";
				}

				TreeNodeCollection nodes = Get<TreeView>(this.Scan(entries), "tvResults").Nodes;

				Assert.Equal(4, nodes.Count);
				foreach (TreeNode node in nodes) {
					Assert.Equal(4, node.Nodes.Count);
				}
			}

			[Fact]
			public void AnEmptyArchiveIsReportedAndTheNextScanIsShown() {
				MainForm form = new MainForm(this.Archive("empty.tig"));
				// The form is shown so that nodes can report IsVisible.
				form.Show();

				Assert.True(Key(form, Keys.Control | Keys.S));
				Assert.Equal("The TI group file is empty", Get<Label>(form, "lblState").Text);

				Get<TextBox>(form, "tbPath").Text = this.Archive("next.tig", "main.a.89p", "\r main\\gone(1)");
				Key(form, Keys.Control | Keys.S);
				// The second scan's first node is on screen after the empty-archive message.
				Assert.True(Get<TreeView>(form, "tvResults").Nodes[0].IsVisible);
				form.Close();
			}

			[Fact]
			public void ChangingAFilterClearsTheResults() {
				MainForm form = this.Scan("main.a.89p", "\r main\\gone(1)");

				Get<CheckBox>(form, "cbFound").Checked = true;
				// Changing any filter clears both the tree and the status text.
				Assert.Empty(Get<TreeView>(form, "tvResults").Nodes);
				Assert.Equal(string.Empty, Get<Label>(form, "lblState").Text);
			}

			[Fact]
			public void FiltersChooseCallersAndReferences() {
				MainForm form = new MainForm(this.Archive("group.tig",
					"main.prog.89p", "\r main\\helper(1)\r main\\gone(2)\r ab\x80\\fn(3)\r ab\x80\\fn(4)",
					"main.helper.89f", "\rReturn 1",
					"ab_alpha_.fn.89f", "\rReturn 2"));

				Get<CheckBox>(form, "cbFound").Checked = true;
				Get<CheckBox>(form, "cbNoRefs").Checked = true;
				Key(form, Keys.Control | Keys.S);

				// With cbFound and cbNoRefs on, files without references and resolved calls are
				// listed unmarked next to the red missing call.
				Assert.Equal("[ab_alpha_[ab_alpha_.fn.89f]][main![main.helper.89f][main.prog.89p![main.helper][main.gone!][ab_alpha_.fn (n)]]]", Texts(Get<TreeView>(form, "tvResults").Nodes));
			}

			[Fact]
			public void ACallersFileIsShownAsTextWithSymbols() {
				MainForm form = this.Scan("main.show.89f", "\rshow()\rFunc\r a\x0016b\x9c\x8c\x80\r main\\gone()\rEndFunc");
				Content content = new Content();
				string name = Get<TreeView>(form, "tvResults").Nodes[0].Nodes[0].Text;

				// GetFunction reads the unpacked file from the group folder; SetText puts the name
				// in the window title.
				content.SetText(name, Core.GetFunction(Path.Combine(this.dir, "group", name)));

				Assert.Equal("main.show.89f", content.Text);
				// The text is split into lines at each "\r", and the raw byte values come out as
				// the symbols expected here.
				Assert.Equal(new[] { "", "show()", "Func", " a→b≤πα", " main\\gone()", "EndFunc" }, Get<TextBox>(content, "tbContent").Lines);
			}

			[Fact]
			public void DoubleClickExpandsAndCollapsesAllNodes() {
				TreeView tree = Get<TreeView>(this.Scan("main.a.89p", "\r main\\gone(1)"), "tvResults");
				MethodInfo doubleClick = typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);

				// The first double-click expands every level, the second collapses them all.
				doubleClick.Invoke(tree, new object[] { EventArgs.Empty });
				Assert.True(tree.Nodes[0].Nodes[0].IsExpanded);
				doubleClick.Invoke(tree, new object[] { EventArgs.Empty });
				Assert.False(tree.Nodes[0].IsExpanded);
			}

			[Fact]
			public void ClosingDeletesTheUnpackedFolder() {
				MainForm form = this.Scan("main.a.89p", "\r main\\gone(1)");
				// Showing creates the window handle, so Close raises the closing events instead of
				// only disposing the form.
				form.Show();

				Assert.True(Directory.Exists(Path.Combine(this.dir, "group")));
				form.Close();
				Assert.False(Directory.Exists(Path.Combine(this.dir, "group")));
			}
		#endregion
	}
}
