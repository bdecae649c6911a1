using System;
using System.Runtime.InteropServices;

/// <summary>
/// The functions of Module1.cs that the encoder wrappers call, written for .NET: the native
/// objects are unmanaged memory from Marshal.AllocHGlobal, freed by delete.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Allocates p0 bytes of native memory, cleared to zero.
	/// </summary>
	public unsafe static void* @new(uint p0)
	{
		void* memory = (void*)Marshal.AllocHGlobal((IntPtr)p0);
		new Span<byte>(memory, (int)p0).Clear();
		return memory;
	}

	public unsafe static global::Encoder.SpeechEncoder* EncoderConstruct(global::Encoder.SpeechEncoder* p0)
	{
		*p0 = default;
		return p0;
	}

	/// <summary>
	/// False for a codec that CodecTypes does not name.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool EncoderSetCodec(global::Encoder.SpeechEncoder* p0, global::Encoder.SpeechEncoder.CodecTypes p1)
	{
		if (!Enum.IsDefined(p1))
		{
			return false;
		}
		p0->Codec = p1;
		return true;
	}

	/// <summary>
	/// True when the settings that the encoder needs were given: sample rate, channels, bits per
	/// sample and packet duration.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe static bool EncoderInit(global::Encoder.SpeechEncoder* p0)
	{
		return p0->InputSampleRate != 0 && p0->InputChannels != 0 && p0->InputBitsPerSample != 0 && p0->PacketDuration != 0;
	}

	/// <summary>
	/// The encoder holds nothing but its settings, so there is nothing to release before delete.
	/// </summary>
	public unsafe static void EncoderDestroy(global::Encoder.SpeechEncoder* p0)
	{
	}
}
