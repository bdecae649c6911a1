/*
 * Wraps a native speech encoder for managed callers. The constructor allocates native memory,
 * constructs the encoder in it and sets its codec. From then on, the properties read and write the
 * native object's fields directly, and Init runs the native setup. Dispose destroys and frees the
 * native object, then disposes the delegate manager. The properties and Init dereference the
 * pointer, so they need a live object and cannot be used after Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Permissions;

namespace GarriTor.Encoder;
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
		// Construction has two steps: @new supplies raw memory of the native struct's size, then
		// EncoderConstruct runs on it. ReleaseNativeEncoder undoes them in reverse.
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
		if (encoder != null)
		{
			Module1.EncoderDestroy(encoder);
			Module1.delete(encoder);
			encoder = null;
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool Init()
	{
		return Module1.EncoderInit(encoder);
	}

	public unsafe uint InputSampleRate
	{
		get
		{
			// Every property casts between uint and the native int field. A value above
			// int.MaxValue is stored negative, and a negative field reads back large; for example,
			// 3000000000 is stored as -1294967296.
			return (uint)encoder->InputSampleRate;
		}
		set
		{
			encoder->InputSampleRate = (int)value;
		}
	}

	public unsafe uint InputBitsPerSample
	{
		get
		{
			return (uint)encoder->InputBitsPerSample;
		}
		set
		{
			encoder->InputBitsPerSample = (int)value;
		}
	}

	public unsafe uint InputChannels
	{
		get
		{
			return (uint)encoder->InputChannels;
		}
		set
		{
			encoder->InputChannels = (int)value;
		}
	}

	public unsafe uint MaximumInputDataLength
	{
		get
		{
			// This property maps to the native InputByteBufferSize field.
			return (uint)encoder->InputByteBufferSize;
		}
		set
		{
			encoder->InputByteBufferSize = (int)value;
		}
	}

	public unsafe uint OutputBitrate
	{
		get
		{
			return (uint)encoder->OutputBitrate;
		}
		set
		{
			encoder->OutputBitrate = (int)value;
		}
	}

	public unsafe uint PacketDuration
	{
		get
		{
			return (uint)encoder->PacketDuration;
		}
		set
		{
			encoder->PacketDuration = (int)value;
		}
	}

	public unsafe uint PayloadType
	{
		get
		{
			return (uint)encoder->PayloadType;
		}
		set
		{
			encoder->PayloadType = (int)value;
		}
	}

	/// <summary>
	/// With disposing false, nothing is released. The finally still disposes delManager when
	/// releasing the native encoder throws.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				ReleaseNativeEncoder();
			}
			finally
			{
				delManager.Dispose();
			}
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
