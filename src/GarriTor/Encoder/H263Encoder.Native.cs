#pragma warning disable 1591
namespace GarriTor.Encoder {
	public partial class H263Encoder {
		public unsafe H263Encoder() {
			encoder = (global::Encoder.H263Encoder*)Module1.@new((uint)sizeof(global::Encoder.H263Encoder));
			delManager = new GarriTor.DelegateManager();
		}
		/// <summary>
		/// Frees the native encoder when the object is collected without Dispose having been called.
		/// </summary>
		~H263Encoder() {
			Dispose(false);
		}
		/// <summary>
		/// The field is cleared, so a second call frees nothing.
		/// </summary>
		private unsafe void destruct() {
			if (encoder != null) {
				Module1.delete(encoder);
				encoder = null;
			}
		}
	}
}
#pragma warning restore 1591
