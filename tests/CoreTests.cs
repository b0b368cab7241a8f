/*
 * Checks the static helpers of Core that a scan relies on: pulling references out of a file's
 * text, listing calculator files in a folder, and refusing an archive that is not a zip.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UnresRef.Tests {
	/// <summary>
	/// The rules of Core that the scan rests on.
	/// </summary>
	public class CoreTests : TempFolder {
		#region Tests
			[Fact]
			public void ReferencesAreCallsOfFolderAndName() {
				string file = Path.Combine(this.dir, "main.prog.89p");
				// The 88 characters fill the header length; code page 28591 (ISO-8859-1) writes
				// each character as one byte, so "\x80" stays a single byte.
				File.WriteAllText(file, new string('H', 88) + "\r 2*main\\found(1)\r main\\plain\r ab\x80\\fn(2)", System.Text.Encoding.GetEncoding(28591));

				// Only folder\name followed by an opening parenthesis counts, so main\plain is
				// left out and the leading "2*" is not part of the name.
				Assert.Equal(new List<string>() { "main\\found", "ab\x80\\fn" }, Core.GetReferences(file));
			}

			[Fact]
			public void FilesAreTheCalculatorsOnly() {
				Core core = new Core(this.dir);
				// With no files yet the result is null, not an empty list.
				Assert.Null(core.GetFiles());

				File.WriteAllText(Path.Combine(this.dir, "main.a.89p"), string.Empty);
				File.WriteAllText(Path.Combine(this.dir, "main.b.v2z"), string.Empty);
				File.WriteAllText(Path.Combine(this.dir, "main.c.txt"), string.Empty);
				// The .txt file is excluded while both other extensions are listed.
				Assert.Equal(new List<string>() { "main.a.89p", "main.b.v2z" }, core.GetFiles());
			}

			[Fact]
			public void AFileThatIsNoZipIsNotUnpacked() {
				string file = Path.Combine(this.dir, "text.tig");
				File.WriteAllText(file, "this is no TI group file");

				Assert.False(Core.Unzip(file));
			}
		#endregion
	}
}
