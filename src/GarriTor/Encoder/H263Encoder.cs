/*
 * Exposes a native H.263 encoder's settings through a raw pointer. Each property reads or writes a
 * field on that native object, casting enums by number and turning the advanced prediction flags
 * into 1 or 0. Disposal releases the native encoder, then the delegate manager.
 */
#pragma warning disable 1591
namespace GarriTor.Encoder {
	public partial class H263Encoder : VideoEncoderBase {
		private unsafe global::Encoder.H263Encoder* encoder;
		private readonly GarriTor.DelegateManager delManager;
		private void DestroyEncoder() {
			ReleaseNativeEncoder();
		}
		private void ReleaseNativeEncoder() {
			destruct();
		}
		public unsafe H263FramingTypes FramingType {
			get {
				// The cast is by number, so RFC_2429 arrives as 1 and RFC_2190 as 0.
				return (H263FramingTypes)encoder->FramingType;
			}
			set {
				encoder->FramingType = (global::Encoder.H263Encoder.FrameTypes)value;
			}
		}
		public unsafe bool AdvancedIntraPrediction {
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				// The setter stores only 1 or 0, but any positive value reads as true.
				return encoder->AdvancedIntraPrediction > 0;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				encoder->AdvancedIntraPrediction = value ? 1 : 0;
			}
		}
		public unsafe bool AdvancedPrediction {
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				return encoder->AdvancedPrediction > 0;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				encoder->AdvancedPrediction = value ? 1 : 0;
			}
		}
		/// <summary>
		/// Constant quality writes mode 0 with the given quantizers. Constant bitrate writes mode 1
		/// and zeroes both quantizers, ignoring the arguments. Any other value leaves the encoder
		/// untouched.
		/// </summary>
		public unsafe void SetRateControl(RateControlTypes controlType, int IQuantizer, int PQuantizer) {
			if (controlType == RateControlTypes.CONSTANT_QUALITY) {
				encoder->RateControlMode = 0;
				encoder->IQuantizer = IQuantizer;
				encoder->PQuantizer = PQuantizer;
			} else if (controlType == RateControlTypes.CONSTANT_BITRATE) {
				encoder->RateControlMode = 1;
				encoder->IQuantizer = 0;
				encoder->PQuantizer = 0;
			}
		}
		public unsafe bool RemoveStartCodes {
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				encoder->RemoveStartCodes = value;
			}
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				return encoder->RemoveStartCodes;
			}
		}
		public unsafe bool MaintainBaseline {
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				encoder->MaintainBaseline = value;
			}
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				return encoder->MaintainBaseline;
			}
		}
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				// The finally still disposes the delegate manager if destroying the encoder
				// throws.
				try {
					DestroyEncoder();
				} finally {
					delManager.Dispose();
				}
			} else {
				// With disposing false, only the native encoder is released and the delegate
				// manager is not touched.
				ReleaseNativeEncoder();
			}
		}
		public void Dispose() {
			Dispose(true);
			// Suppressing finalization after cleanup keeps the native encoder from being released
			// a second time.
			System.GC.SuppressFinalize(this);
		}
	}
}
#pragma warning restore 1591
