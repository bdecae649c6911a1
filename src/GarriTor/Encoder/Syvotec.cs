/*
 * Wraps a native MPEG audio encoder held by a pointer. Each property reads or writes one setting
 * by passing that pointer to a matching Module1 function, and Init passes it the same way and
 * returns the result. BitrateMode translates between its enum and the numbers 0 and 1, while
 * StereoMode casts between the managed and native enums by number. Dispose(true) calls Release and
 * then disposes the delegate manager; the finalizer-style path calls only FreeNative.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Encoder;

namespace GarriTor.Encoder
{
	public unsafe partial class MP3Encoder: IDisposable
	{
		/// <summary>
		/// Raw pointer handed to every Module1 call in this class; nothing here checks it for null.
		/// </summary>
		private MPEGAEncoder* encoder;

		/// <summary>
		/// Disposed only on the disposing path of Dispose(bool).
		/// </summary>
		private readonly DelegateManager delManager;

        public int InputSampleFrequency
        {
            get
            {
                return Module1.get_InputSampleFrequency(this.encoder);
            }
            set
            {
                Module1.put_InputSampleFrequency(this.encoder, value);
            }
        }

        public int InputChannels
        {
            get
            {
                return Module1.get_InputChannels(this.encoder);
            }
            set
            {
                Module1.put_InputChannels(this.encoder, value);
            }
        }

        public int InputBitsPerSample
        {
            get
            {
                return Module1.get_InputBitsPerSample(this.encoder);
            }
            set
            {
                Module1.put_InputBitsPerSample(this.encoder, value);
            }
        }

        public int OutputBitrate
        {
            get
            {
                return Module1.get_OutputBitrate(this.encoder);
            }
            set
            {
                Module1.put_OutputBitrate(this.encoder, value);
            }
        }

        public int Layer
        {
            get
            {
                return Module1.get_Layer(this.encoder);
            }
            set
            {
                Module1.put_Layer(this.encoder, value);
            }
        }

        public bool MPEG1Upsample
        {
			// U1 marshals the bool as a single byte.
			[return: MarshalAs(UnmanagedType.U1)]
			get
            {
                return Module1.get_MPEG1Upsample(this.encoder);
            }
            [param: MarshalAs(UnmanagedType.U1)]
			set
            {
                Module1.put_MPEG1Upsample(this.encoder, value);
            }
        }

		public BitrateModes BitrateMode
		{
			get
			{
				BitrateModes result;
				// Any nonzero native value reads as variable; for example, 2 gives
				// VARIABLE_BITRATE.
				if (Module1.get_BitrateMode(this.encoder) == 0)
				{
					result = BitrateModes.CONSTANT_BITRATE;
				}
				else
				{
					result = BitrateModes.VARIABLE_BITRATE;
				}
				return result;
			}
			set
			{
				// Every other value, including an undefined cast such as (BitrateModes)5, is
				// written as 1.
				if (value == BitrateModes.CONSTANT_BITRATE)
				{
					Module1.put_BitrateMode(this.encoder, 0);
				}
				else
				{
					Module1.put_BitrateMode(this.encoder, 1);
				}
			}
		}

        public bool LowPassFilter
        {
			[return: MarshalAs(UnmanagedType.U1)]
			get
            {
                return Module1.get_LowPassFilter(this.encoder);
            }
            [param: MarshalAs(UnmanagedType.U1)]
			set
            {
                Module1.put_LowPassFilter(this.encoder, value);
            }
        }

        public bool AdvancedNoiseShaping
        {
			[return: MarshalAs(UnmanagedType.U1)]
			get
            {
                return Module1.get_AdvancedNoiseShaping(this.encoder);
            }
            [param: MarshalAs(UnmanagedType.U1)]
			set
            {
                Module1.put_AdvancedNoiseShaping(this.encoder, value);
            }
        }

        public StereoModes StereoMode
        {
			get
            {
				// A native number with no matching member, such as 4, yields an unnamed
				// StereoModes value rather than an error.
				return (StereoModes)Module1.get_StereoMode(this.encoder);
            }
            set
            {
				// The cast keeps the number, so managed and native members must share values.
				Module1.put_StereoMode(this.encoder, (MPEGAEncoder.StereoModes)value);
            }
        }

		[return: MarshalAs(UnmanagedType.U1)]
		public bool Init()
		{
			return Module1.Init(this.encoder);
		}

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
			if (disposing)
			{
				try
				{
					this.Release();
				}
				finally
				{
					// The finally block still disposes delManager when Release throws.
					this.delManager.Dispose();
				}
			}
			else
			{
				// Only FreeNative runs on this path; delManager is left untouched.
				this.FreeNative();
			}
        }

        public void Dispose()
        {
			this.Dispose(true);
			// Skips finalization, since cleanup has just run through Dispose(true).
			GC.SuppressFinalize(this);
        }
	}

	public enum BitrateModes
	{
		/// <summary>
		/// BitrateMode maps these members to 0 and 1 by comparison, not by these numbers, so
		/// renumbering them does not change what reaches the encoder.
		/// </summary>
		VARIABLE_BITRATE		 = 1,
        CONSTANT_BITRATE		= 0
	}

	public enum StereoModes
	{
		/// <summary>
		/// These numbers pass straight to the native enum through StereoMode's cast, so changing
		/// them changes the mode sent.
		/// </summary>
		MID_SIDE_STEREO			=3,
        JOINT_STEREO			=2,
        LEFT_RIGHT_STEREO		=1,
		MONO					=0
	}
}
