#pragma warning disable 1591
namespace GarriTor.Encoder {
	/// <summary>
	/// Base of the video encoder wrappers.
	/// </summary>
	public abstract class VideoEncoderBase {
	}
}
#pragma warning restore 1591
