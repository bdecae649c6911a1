using System;
using Encoder;

namespace GarriTor.Encoder
{
	public unsafe partial class MP3Encoder
	{
		public MP3Encoder()
		{
			this.encoder = (MPEGAEncoder*)Module1.@new((uint)sizeof(MPEGAEncoder));
			this.delManager = new DelegateManager();
		}

		/// <summary>
		/// Frees the native encoder when the object is collected without Dispose having been
		/// called.
		/// </summary>
		~MP3Encoder()
		{
			this.Dispose(false);
		}

		private void Release()
		{
			this.FreeNative();
		}

		/// <summary>
		/// The field is cleared, so a second call frees nothing.
		/// </summary>
		private void FreeNative()
		{
			if (this.encoder != null)
			{
				Module1.delete(this.encoder);
				this.encoder = null;
			}
		}
	}
}
