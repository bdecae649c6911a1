/*
 * Gives MP3Encoder read and write access to each setting of the MPEGAEncoder struct through its
 * pointer, one get_ and put_ pair per field, and Init reports whether the settings the encoder
 * needs have all been given.
 */
using System.Runtime.InteropServices;
using Encoder;

/// <summary>
/// The native functions that GarriTor.Encoder.MP3Encoder calls.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Each accessor dereferences p0 without a check, so p0 must be the live struct that
	/// Module1.@new allocated; values are stored as given, with no range enforced.
	/// </summary>
	public unsafe static int get_InputSampleFrequency(MPEGAEncoder* p0) => p0->InputSampleFrequency;

	public unsafe static void put_InputSampleFrequency(MPEGAEncoder* p0, int p1) => p0->InputSampleFrequency = p1;

	public unsafe static int get_InputChannels(MPEGAEncoder* p0) => p0->InputChannels;

	public unsafe static void put_InputChannels(MPEGAEncoder* p0, int p1) => p0->InputChannels = p1;

	public unsafe static int get_InputBitsPerSample(MPEGAEncoder* p0) => p0->InputBitsPerSample;

	public unsafe static void put_InputBitsPerSample(MPEGAEncoder* p0, int p1) => p0->InputBitsPerSample = p1;

	public unsafe static int get_OutputBitrate(MPEGAEncoder* p0) => p0->OutputBitrate;

	public unsafe static void put_OutputBitrate(MPEGAEncoder* p0, int p1) => p0->OutputBitrate = p1;

	public unsafe static int get_Layer(MPEGAEncoder* p0) => p0->Layer;

	public unsafe static void put_Layer(MPEGAEncoder* p0, int p1) => p0->Layer = p1;

	/// <summary>
	/// U1 marshalling passes the bool across as a single byte, in both the get_ and put_ functions
	/// of each bool setting.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool get_MPEG1Upsample(MPEGAEncoder* p0) => p0->MPEG1Upsample;

	public unsafe static void put_MPEG1Upsample(MPEGAEncoder* p0, [MarshalAs(UnmanagedType.U1)] bool p1) => p0->MPEG1Upsample = p1;

	public unsafe static int get_BitrateMode(MPEGAEncoder* p0) => p0->BitrateMode;

	public unsafe static void put_BitrateMode(MPEGAEncoder* p0, int p1) => p0->BitrateMode = p1;

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool get_LowPassFilter(MPEGAEncoder* p0) => p0->LowPassFilter;

	public unsafe static void put_LowPassFilter(MPEGAEncoder* p0, [MarshalAs(UnmanagedType.U1)] bool p1) => p0->LowPassFilter = p1;

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool get_AdvancedNoiseShaping(MPEGAEncoder* p0) => p0->AdvancedNoiseShaping;

	public unsafe static void put_AdvancedNoiseShaping(MPEGAEncoder* p0, [MarshalAs(UnmanagedType.U1)] bool p1) => p0->AdvancedNoiseShaping = p1;

	public unsafe static MPEGAEncoder.StereoModes get_StereoMode(MPEGAEncoder* p0) => p0->StereoMode;

	/// <summary>
	/// Any value cast to StereoModes is stored; unlike EncoderSetCodec, this does not call
	/// Enum.IsDefined.
	/// </summary>
	public unsafe static void put_StereoMode(MPEGAEncoder* p0, MPEGAEncoder.StereoModes p1) => p0->StereoMode = p1;

	/// <summary>
	/// True when the settings that the encoder needs were given: sample rate, channels, bits per
	/// sample, bitrate and layer.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool Init(MPEGAEncoder* p0)
	{
		// Module1.@new clears the struct to zero, so a setting that was never put reads 0 and
		// fails this test; for example, with Layer never set, Init is false even when every other
		// setting is given.
		return p0->InputSampleFrequency != 0 && p0->InputChannels != 0 && p0->InputBitsPerSample != 0
			&& p0->OutputBitrate != 0 && p0->Layer != 0;
	}
}
