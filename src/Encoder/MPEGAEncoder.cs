namespace Encoder
{
	/// <summary>
	/// Native half of GarriTor.Encoder.MP3Encoder: the MPEG audio encoder's settings, which
	/// Module1's get_ and put_ functions read and write.
	/// </summary>
	internal struct MPEGAEncoder
	{
		/// <summary>
		/// Numbered as GarriTor.Encoder.StereoModes, which the wrapper casts to and from.
		/// </summary>
		public enum StereoModes
		{
			MONO = 0,
			LEFT_RIGHT_STEREO = 1,
			JOINT_STEREO = 2,
			MID_SIDE_STEREO = 3
		}

		public int InputSampleFrequency;
		public int InputChannels;
		public int InputBitsPerSample;
		public int OutputBitrate;
		public int Layer;
		public bool MPEG1Upsample;
		/// <summary>0 for a constant bitrate, 1 for a variable one.</summary>
		public int BitrateMode;
		public bool LowPassFilter;
		public bool AdvancedNoiseShaping;
		public StereoModes StereoMode;
	}
}
