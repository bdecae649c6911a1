using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Permissions;

namespace GarriTor.Encoder;
/// <summary>
/// Wraps a native speech encoder. Every property reads or writes the native object directly, so
/// they must not be used after Dispose.
/// </summary>
public class SpeechEncoder : IDisposable
{
	private unsafe global::Encoder.SpeechEncoder* encoder;

	private global::Encoder.SpeechEncoder.CodecTypes encoderCodec;

	private SpeechCodecs sdCodec;

	private readonly DelegateManager delManager;

	public unsafe SpeechEncoder(SpeechCodecs codec)
	{
		sdCodec = codec;
		// SpeechCodecs and CodecTypes are numbered alike, one to one.
		encoderCodec = (global::Encoder.SpeechEncoder.CodecTypes)codec;
		encoder = Module1.EncoderConstruct((global::Encoder.SpeechEncoder*)Module1.@new((uint)sizeof(global::Encoder.SpeechEncoder)));
		Module1.EncoderSetCodec(encoder, encoderCodec);
		delManager = new DelegateManager();
	}

	/// <summary>
	/// Destroys the native object, then frees its memory, in that order. The field is cleared, so
	/// a second call frees nothing.
	/// </summary>
	private unsafe void ReleaseNativeEncoder()
	{
		global::Encoder.SpeechEncoder* ptr = encoder;
		if (ptr != null)
		{
			Module1.EncoderDestroy(ptr);
			Module1.delete((void*)ptr);
			encoder = null;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Init()
	{
		// Settings are expected to be set before Init; false means the native encoder failed to
		// start.
		var result = Module1.EncoderInit(encoder);
		return result;
	}

	public unsafe uint InputSampleRate
	{
		get
		{
			var value = (uint)encoder->InputSampleRate;
			return value;
		}
		set
		{
			// Values above int.MaxValue wrap to negative when stored, for example 4294967295
			// becomes -1.
			int value2 = (int)value;
			encoder->InputSampleRate = value2;
		}
	}

	public unsafe uint InputBitsPerSample
	{
		get
		{
			var value = (uint)encoder->InputBitsPerSample;
			return value;
		}
		set
		{
			int value2 = (int)value;
			encoder->InputBitsPerSample = value2;
		}
	}

	public unsafe uint InputChannels
	{
		get
		{
			var value = (uint)encoder->InputChannels;
			return value;
		}
		set
		{
			int value2 = (int)value;
			encoder->InputChannels = value2;
		}
	}

	public unsafe uint MaximumInputDataLength
	{
		get
		{
			var value = (uint)encoder->InputByteBufferSize;
			return value;
		}
		set
		{
			int value2 = (int)value;
			encoder->InputByteBufferSize = value2;
		}
	}

	public unsafe uint OutputBitrate
	{
		get
		{
			var value = (uint)encoder->OutputBitrate;
			return value;
		}
		set
		{
			int value2 = (int)value;
			encoder->OutputBitrate = value2;
		}
	}

	public unsafe uint PacketDuration
	{
		get
		{
			var value = (uint)encoder->PacketDuration;
			return value;
		}
		set
		{
			int value2 = (int)value;
			encoder->PacketDuration = value2;
		}
	}

	public unsafe uint PayloadType
	{
		get
		{
			var value = (uint)encoder->PayloadType;
			return value;
		}
		set
		{
			int value2 = (int)value;
			encoder->PayloadType = value2;
		}
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		// The native encoder is released only on explicit dispose; there is no finalizer path for
		// it.
		if (disposing)
		{
			try
			{
				// The finally makes sure delManager is disposed even if freeing the native encoder
				// throws.
				ReleaseNativeEncoder();
			}
			finally
			{
				((IDisposable)delManager).Dispose();
			}
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
