using System;
using System.Windows.Forms;

namespace UnresRef {
	internal static class Program {
		#region Methods
			/// <summary>
			/// The main entry point of the program: opens the main form on the archive given as first argument.
			/// </summary>
			[STAThread]
			private static void Main(string[] args) {
				// With no argument the form gets null and starts with no path.
				Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
			}
		#endregion
	}
}
