using System;
using System.IO;

namespace UnresRef.Tests {
	/// <summary>
	/// A new folder for each test, deleted after it.
	/// </summary>
	public abstract class TempFolder : IDisposable {
		#region Variables
			/// <summary>
			/// The "N" format gives 32 hex digits without hyphens. xUnit makes a new instance for
			/// each test, so each test gets its own folder.
			/// </summary>
			protected string dir = Path.Combine(Path.GetTempPath(), "UnresRef.Tests." + Guid.NewGuid().ToString("N"));
		#endregion

		#region Methods
			protected TempFolder() {
				Directory.CreateDirectory(this.dir);
			}

			public void Dispose() {
				// This is recursive because scans create the unpack folder inside.
				Directory.Delete(this.dir, true);
			}
		#endregion
	}
}
