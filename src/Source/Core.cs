using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;

namespace UnresRef {
	/// <summary>
	/// Wraps one extracted folder. The static members read calculator files one char per byte and
	/// find "folder\name(" calls. Greek and sym are keyed by the same byte codes: Greek gives
	/// file-name spellings and sym gives display glyphs.
	/// </summary>
	internal class Core : IDisposable {
		#region Variables
			// greek letters
			public static Dictionary<char, string> Greek = new Dictionary<char, string>() {
				{'\x80', "_alpha_"},  {'\x81', "_beta_"},    {'\x82', "_GAMMA_"}, {'\x83', "_gamma_"},
				{'\x84', "_DELTA_"},  {'\x85', "_delta_"},   {'\x86', "_epsilon_"}, {'\x87', "_zeta_"},
				{'\x88', "_theta_"},  {'\x89', "_lambda_"},  {'\xB5', "_mu_"},    {'\x8A', "_xi_"},
				{'\x8D', "_rho_"},    {'\x8F', "_sigma_"},   {'\x90', "_tau_"}, {'\x91', "_phi_"},
				{'\x92', "_psi_"},    {'\x93', "_OMEGA_"},   {'\x94', "_omega_"}
			};

			// statics
			public const char DivFoldFunc = '\\'; // folder divider for function's name
			
			/// <summary>
			/// Returned by FindBegin and FindEnd when no boundary qualifies.
			/// </summary>
			private const int notFound    = -1;	
		
			// extensions of the calculators' function and program files
			private static List<string> extension = new List<string>() {
				".89f", ".89p", ".89z",
				".92f", ".92p", ".92z",
				".v2f", ".v2p", ".v2z"
			};

			// all symbols
			private static Dictionary<char, string> sym = new Dictionary<char, string>() {
				{'\x12', "►"}, {'\x16', "→"}, {'\x95', " E "}, {'\x96', "℮"}, {'\x97', " imag "}, {'\x98', " rad "}, {'\x99', " trans "},
				{'\x9C', "≤"}, {'\x9D', "≠"}, {'\x9E', "≥"},
                {'\x9F', " ang "}, {'¨', "√"}, {'ª', " gon "}, {'­', "−"}, {'´', "inv"}, {'¼', "dif"}, {'½', "∫"},
				{'\x80', "α"}, {'\x81', "β"}, {'\x82', "Γ"}, {'\x83', "γ"}, {'\x84', "Δ"}, {'\x85', "δ"}, {'\x86', "ε"}, {'\x87', "ζ"},
				{'\x88', "θ"}, {'\x89', "λ"}, {'\xB5', "μ"}, {'\x8A', "ξ"}, {'\x8B', "Π"}, {'\x8C', "π"}, {'\x8D', "ρ"}, {'\x8E', "Σ"},
				{'\x8F', "σ"}, {'\x90', "τ"}, {'\x91', "φ"}, {'\x92', "Ψ"}, {'\x93', "Ω"}, {'\x94', "ω"}
			};

			// begin function
			private static List<char> funcBegin = new List<char>() {
				' ', '\r', '\x000', '(', '[', '{', '<', '?', '>', '\x9E', '=', '\x9D', ',', '­', '+', '-', '*', '/', '^', '\x9F', '&', '"', '©'
			};

			// end function
			private static List<char> funcEnd = new List<char>() {
				'\r', '\x000', '('
			};

			private string path;
		#endregion

		#region Methods
			public Core(string path) {
				// The directory must already exist, otherwise construction throws
				// InvalidDataException.
				if (Directory.Exists(path)) {
					this.path = path;
				}
				else {
					throw new InvalidDataException("path");
				}
			}

			public void Dispose() {
				this.path = null;
			}

			/// <summary>
			/// Gets the list of files in directory.
			/// </summary>
			public List<string> GetFiles() {
				List<string> colFiles    = new List<string>();

				try {
					DirectoryInfo folder = new DirectoryInfo(this.path);

					foreach (FileInfo fl in folder.GetFiles()) {
						// Contains compares exactly, so only the lowercase extensions listed are
						// taken.
						if (Core.extension.Contains(Path.GetExtension(fl.Name))) {
							colFiles.Add(fl.Name);
						}
					}
				}
				catch (Exception ex) {
					Core.Error(ex);
				}
				// MainForm.Scan relies on this order, starting a new folder node whenever the text
				// before the first dot changes.
				colFiles.Sort(StringComparer.Ordinal); // folders one after another, as on Windows
				
				// Callers get null, never an empty list, when nothing matched or listing failed.
				if (colFiles.Count == 0) {
					colFiles = null;
				}

				return colFiles;
			}

			/// <summary>
			/// Gets the references.
			/// </summary>
			/// <param name="path">The file name.</param>
			public static List<string> GetReferences(string path) {
				// A missing file throws. An unreadable or empty one reaches FindReferences as null
				// or empty and throws ArgumentNullException.
				if (File.Exists(path)) {
					return FindReferences(ReadFile(path));
				}
				else {
					throw new InvalidDataException("path");
				}
			}

			/// <summary>
			/// Gets the function.
			/// </summary>
			/// <param name="path">The path.</param>
			public static string GetFunction(string path) {
				string r = null; 
			
				try {
					r = ReadFile(path);
					// The first 88 characters are skipped as the header, and lone CRs become CRLF
					// for the TextBox. Failures are swallowed: a failed read returns null, and a
					// text shorter than 88 returns the raw text unconverted.
					r = Core.ConvertAll(Core.sym, r.Substring(88, r.Length - 88).Replace("\r", "\r\n"));
				}
				catch {
				}

				return r;
			}

			/// <summary>
			/// Unpacks the specified archive.
			/// </summary>
			public static bool Unzip(string archive) {
				bool completed = false;
				// Extracts next to the archive into a folder named after it, e.g. a\lib.tig goes
				// to a\lib. This is the same folder MainForm.bScan_Click computes.
				string path = Path.Combine(Path.GetDirectoryName(archive), Path.GetFileNameWithoutExtension(archive));

				if (Directory.Exists(path) == false) {
					try {
						Directory.CreateDirectory(path);
					}
					catch (Exception ex) {
						Core.Error(ex);
						return completed;
					}
				}

				FileStream streamToZip = null;

				try {
					streamToZip = new FileStream(archive, FileMode.Open);
				}
				catch (Exception ex) {
					Core.Error(ex);
					return completed;
				}
				
				ZipInputStream zipInputStream = new ZipInputStream(streamToZip);
				ZipEntry entry = null;
				
				try {
					while ((entry = zipInputStream.GetNextEntry()) != null) {
						if (entry.IsFile) {
							// Only the entry's file name is kept, so archive subfolders are
							// flattened and entries with equal names overwrite each other.
							FileStream streamWriter = File.Create(Path.Combine(path, Path.GetFileName(entry.Name)));
                    
							int size = 2048;
							byte[] data = new byte[1024];
							do {
								// Read returns 0 at the end of the current entry, which ends the
								// copy.
								size = zipInputStream.Read(data, 0, data.Length);
								if (size > 0) {
								   streamWriter.Write(data, 0, size);
								}
							}
							while (size > 0);

							streamWriter.Close();
						}
					}
					
					streamToZip.Close();
					completed = true;
				}
				catch (ICSharpCode.SharpZipLib.Zip.ZipException) {
					streamToZip.Close();
				}

				return completed;
			}

			public static void Error(Exception ex) {
				// Shows a modal box and returns, and callers then go on.
				Core.Error(ex.Message + '\n' + ex.StackTrace);
			}

			public static void Error(string msg) {
				MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);			
			}

			/// <summary>
			/// Converts all characters in the string.
			/// </summary>
			public static string ConvertAll(Dictionary<char, string> dic, string input) {
				StringBuilder sb = new StringBuilder();

				// Characters absent from dic are copied unchanged.
				foreach (char c in input) {
					sb.Append(Core.ConvertChar(dic, c));
				}

				return sb.ToString();
			}
		#endregion

		#region Private methods
			/// <summary>
			/// Finds the references.
			/// </summary>
			private static List<string> FindReferences(string func) {
				List<string> lst = new List<string>();
				int s = 0, b = 0, e = 0;

				if (string.IsNullOrEmpty(func) == false) {
					try {
						foreach (char c in func) {
							// A name is taken only where a backslash follows a letter, digit or
							// Greek code and is not the last character. Example: in "(util\foo(x)"
							// the backslash at 5 gives begin 1 and end 9, so "util\foo" is added.
							if (c == DivFoldFunc && (char.IsLetterOrDigit(func[s - 1]) || Core.Greek.ContainsKey(func[s - 1])) && s < func.Length - 1) {
								b = FindBegin(ref func, s - 1);

								if (b != notFound) {
									e = FindEnd(ref func, s + 1);

									if (e != notFound) {
										lst.Add(func.Substring(b, e - b)); // only function's name
									}
								}
							}

							s++;
						}
					}
					catch (Exception ex) {
						Core.Error(ex);
					}

					// null rather than an empty list when no call was found.
					if (lst.Count == 0) {
						lst = null;
					}
				}
				else {
					// Null or empty input throws.
					throw new ArgumentNullException("func");
				}

				return lst;
			}

            /// <summary>
			/// Finds the begin search.
			/// </summary>
			/// <param name="func">The function.</param>
			/// <param name="start">The start position.</param>
			private static int FindBegin(ref string func, int start) {
				int found = notFound;

				for (int s = start; s >= 0; s--) {
					if (Core.funcBegin.Contains(func[s])) {
						// The delimiter must sit at least two characters before start, so
						// one-letter folder names are not taken. Text with no delimiter before it
						// also gives notFound.
						if (s + 1 < start) {
							found = s + 1;
						}

						break;
					}
				}

				return found;
			}

			/// <summary>
			/// Finds the end search.
			/// </summary>
			/// <param name="func">The function.</param>
			/// <param name="start">The start.</param>
			private static int FindEnd(ref string func, int start) {
				int found = notFound;

				for (int s = start; s < func.Length; s++) {
					if (Core.funcEnd.Contains(func[s])) {
						// Only '(' ends a name, and at least one character must follow the
						// backslash. A line end or NUL first means the text is not a call.
						if (func[s] == '(' && s > start) {
							found = s;
						}

						break;
					}
				}

				return found;
			}
            
			/// <summary>
			/// Reads the file with function.
			/// </summary>
			/// <param name="path">The path.</param>
			private static string ReadFile(string path) {
				byte[] b = null; 
				
				try {
					FileStream inputFile = new FileStream(path, FileMode.Open, FileAccess.Read);
					BinaryReader reader = new BinaryReader(inputFile);

					b = reader.ReadBytes((int)inputFile.Length);
					reader.Close();
					inputFile.Close();
				}
				catch (Exception ex) {
					Core.Error(ex);
					return null;
				}

				return Core.ByteArray2Str(b);
			}

			/// <summary>
			/// Byte array to string.
			/// </summary>
			/// <param name="input">The input byte array.</param>
			private static string ByteArray2Str(byte[] input) {
				StringBuilder sb = new StringBuilder();
	
				foreach (byte b in input) {
					// Each byte becomes the char of the same code, e.g. 0x80 becomes '\x80', which
					// is what the symbol tables are keyed by.
					sb.Append((char)b);
				}

				return sb.ToString();
			}

			/// <summary>
			/// Converts the char with dictionary.
			/// </summary>
			/// <param name="dic">The dictionary.</param>
			/// <param name="input">The input character or string.</param>
			private static string ConvertChar(Dictionary<char, string> dic, char input) {
				if (dic.ContainsKey(input)) {
					return dic[input];
				}
				else {
					return input.ToString();
				}
			}
		#endregion
	}
}
