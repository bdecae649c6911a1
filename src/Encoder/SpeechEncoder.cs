namespace Encoder;

/// <summary>
/// Native half of GarriTor.Encoder.SpeechEncoder: the speech encoder's codec and settings.
/// </summary>
internal struct SpeechEncoder
{
	/// <summary>
	/// Numbered as GarriTor.Encoder.SpeechCodecs, one to one.
	/// </summary>
	public enum CodecTypes
	{
		G711A = 0,
		G711U = 1,
		Speex = 2
	}

	public CodecTypes Codec;
	public int InputSampleRate;
	public int InputBitsPerSample;
	public int InputChannels;
	public int InputByteBufferSize;
	public int OutputBitrate;
	public int PacketDuration;
	public int PayloadType;
}
