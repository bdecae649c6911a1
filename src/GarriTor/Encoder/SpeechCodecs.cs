namespace GarriTor.Encoder;

/// <summary>
/// The speech formats that FLV names (FLVSoundFormats), numbered as the native CodecTypes.
/// </summary>
public enum SpeechCodecs
{
	G711A = 0,
	G711U = 1,
	Speex = 2
}
