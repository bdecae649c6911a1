#pragma warning disable 1591
namespace Encoder {
	/// <summary>
	/// Native half of GarriTor.Encoder.H263Encoder: the H.263 encoder's settings, at their native
	/// byte offsets.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Size = 448)]
	internal struct H263Encoder {
		/// <summary>
		/// Numbered as GarriTor.Encoder.H263FramingTypes.
		/// </summary>
		public enum FrameTypes {
			RFC_2190 = 0,
			RFC_2429 = 1,
		}
		[System.Runtime.InteropServices.FieldOffset(100)]
		public FrameTypes FramingType;
		[System.Runtime.InteropServices.FieldOffset(104)]
		public bool MaintainBaseline;
		[System.Runtime.InteropServices.FieldOffset(232)]
		public int IQuantizer;
		[System.Runtime.InteropServices.FieldOffset(236)]
		public int PQuantizer;
		[System.Runtime.InteropServices.FieldOffset(268)]
		public int AdvancedPrediction;
		[System.Runtime.InteropServices.FieldOffset(280)]
		public int AdvancedIntraPrediction;
		/// <summary>0 for constant quality, 1 for constant bitrate.</summary>
		[System.Runtime.InteropServices.FieldOffset(300)]
		public int RateControlMode;
		[System.Runtime.InteropServices.FieldOffset(440)]
		public bool RemoveStartCodes;
	}
}
#pragma warning restore 1591
