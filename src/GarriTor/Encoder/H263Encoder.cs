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
				H263FramingTypes framingType;
				// Reads the native framing field as a raw int, so a value outside H263FramingTypes
				// comes back unchanged rather than failing.
				global::Encoder.H263Encoder.FrameTypes nativeType = (global::Encoder.H263Encoder.FrameTypes)(*(int*)((nint)encoder + 100));
				framingType = (H263FramingTypes)nativeType;
				return framingType;
			}
			set {
				*(int*)((nint)encoder + 100) = (int)value;
			}
		}
		public unsafe bool AdvancedIntraPrediction {
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				int flag;
				// Any positive native value counts as enabled; zero or negative reads as disabled.
				// The setter always writes 1 or 0.
				if (*(int*)((nint)encoder + 280) > 0) {
					flag = 1;
				} else {
					flag = 0;
				}
				bool enabled = flag != 0;
				return enabled;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				*(int*)((nint)encoder + 280) = value ? 1 : 0;
			}
		}
		public unsafe bool AdvancedPrediction {
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				int flag;
				// Same rule as AdvancedIntraPrediction: only a positive native value reads as
				// enabled.
				if (*(int*)((nint)encoder + 268) > 0) {
					flag = 1;
				} else {
					flag = 0;
				}
				bool enabled = flag != 0;
				return enabled;
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				*(int*)((nint)encoder + 268) = value ? 1 : 0;
			}
		}
		/// <summary>
		/// Any control type other than the two handled leaves the native settings untouched.
		/// </summary>
		public unsafe void SetRateControl(RateControlTypes controlType, int IQuantizer, int PQuantizer) {
			global::Encoder.H263Encoder* nativeEncoder = encoder;
			if (controlType == RateControlTypes.CONSTANT_QUALITY) {
				*(int*)((nint)nativeEncoder + 300) = 0;
				*(int*)((nint)nativeEncoder + 232) = IQuantizer;
				*(int*)((nint)nativeEncoder + 236) = PQuantizer;
			} else if (controlType == RateControlTypes.CONSTANT_BITRATE) {
				*(int*)((nint)nativeEncoder + 300) = 1;
				*(int*)((nint)nativeEncoder + 232) = 0;
				*(int*)((nint)nativeEncoder + 236) = 0;
			}
		}
		/// <summary>
		/// This field is one byte wide, unlike the int-sized flags above, so it is read and written
		/// as a byte.
		/// </summary>
		public unsafe bool RemoveStartCodes {
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				*(bool*)((nint)encoder + 440) = value;
			}
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				bool enabled;
				byte flag = *(byte*)((nint)encoder + 440);
				enabled = flag != 0;
				return enabled;
			}
		}
		public unsafe bool MaintainBaseline {
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set {
				*(bool*)((nint)encoder + 104) = value;
			}
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get {
				bool enabled;
				byte flag = *(byte*)((nint)encoder + 104);
				enabled = flag != 0;
				return enabled;
			}
		}
		/// <summary>
		/// In the disposing path the delegate manager is disposed in finally, so it is released
		/// even if native teardown throws.
		/// </summary>
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				try {
					DestroyEncoder();
				} finally {
					((System.IDisposable)delManager).Dispose();
				}
			} else {
				// The non-disposing path frees only native memory and leaves the managed delegate
				// manager alone.
				ReleaseNativeEncoder();
			}
		}
		public void Dispose() {
			Dispose(true);
			System.GC.SuppressFinalize((object)this);
		}
	}
}
#pragma warning restore 1591
