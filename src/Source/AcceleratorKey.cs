using System.Windows.Forms;

namespace UnresRef {
	/// <summary>
	/// The key of the accelerator table: equal to another accelerator key or to a bare <see cref="Keys"/> value with the same keys.
	/// </summary>
	internal class AcceleratorKey {
		#region Variables
			private Keys keys;
		#endregion

		#region Methods
			public AcceleratorKey(Keys keys) {
				this.keys = keys;
			}

			/// <summary>
			/// Equality works in both forms, so a Hashtable lookup can use a bare Keys value.
			/// </summary>
			public override bool Equals(object obj) {
				AcceleratorKey key = obj as AcceleratorKey;

				// A bare Keys counts as equal too, so table[Keys.Control | Keys.O] finds the entry
				// stored under an AcceleratorKey.
				return (key != null) ? key.keys == this.keys : (obj is Keys) && (Keys)obj == this.keys;
			}

			/// <summary>
			/// This must match the hash of the bare Keys so such a lookup lands in the same bucket.
			/// </summary>
			public override int GetHashCode() {
				return this.keys.GetHashCode();
			}
		#endregion
	}
}
